// Stand-in for UnityEngine's Bounds, Rect and Ray (engine not available here): real geometry
// (axis-aligned box, screen rectangle, ray with normalised direction).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 _center, _extents;

        public Bounds(Vector3 center, Vector3 size) { _center = center; _extents = size * 0.5f; }

        /// <summary>
        /// These Bounds properties are read-only in this stub, whereas Unity lets center, extents,
        /// size, min and max be set.
        /// </summary>
        public Vector3 center { get => _center; }
        public Vector3 extents { get => _extents; }
        public Vector3 size { get => _extents * 2f; }
        public Vector3 min { get => _center - _extents; }
        public Vector3 max { get => _center + _extents; }

        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);

        public bool Equals(Bounds o) => _center.Equals(o._center) && _extents.Equals(o._extents);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => _center.GetHashCode() ^ (_extents.GetHashCode() << 2);
        public override string ToString() => "Center: " + _center + ", Extents: " + _extents;
    }

    public struct Rect : IEquatable<Rect>
    {
        float _xMin, _yMin, _width, _height;

        public Rect(float x, float y, float width, float height) { _xMin = x; _yMin = y; _width = width; _height = height; }

        /// <summary>
        /// Rect values are read-only here; Unity's Rect lets its position, size and edges be
        /// assigned.
        /// </summary>
        public float x { get => _xMin; }
        public float y { get => _yMin; }
        public float width { get => _width; }
        public float height { get => _height; }
        public Vector2 center
        {
            get => new Vector2(_xMin + _width * 0.5f, _yMin + _height * 0.5f);
        }
        public float xMin { get => _xMin; }
        public float yMin { get => _yMin; }
        public float xMax { get => _width + _xMin; }
        public float yMax { get => _height + _yMin; }

        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;

        public bool Equals(Rect o) => _xMin == o._xMin && _yMin == o._yMin && _width == o._width && _height == o._height;
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => _xMin.GetHashCode() ^ (_width.GetHashCode() << 2) ^ (_yMin.GetHashCode() >> 2) ^ (_height.GetHashCode() >> 1);
        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            return "(x:" + x.ToString("F2", c) + ", y:" + y.ToString("F2", c) + ", width:" + width.ToString("F2", c) + ", height:" + height.ToString("F2", c) + ")";
        }
    }

    public struct Ray
    {
        Vector3 _origin, _direction;

        public Ray(Vector3 origin, Vector3 direction) { _origin = origin; _direction = direction.normalized; }

        /// <summary>
        /// Origin and direction have no setters here, unlike Unity's Ray.
        /// </summary>
        public Vector3 origin { get => _origin; }
        public Vector3 direction { get => _direction; }
        public override string ToString() => "Origin: " + _origin + ", Dir: " + _direction;
    }
}
