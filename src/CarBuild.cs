/*
 * Plain data holders: a car body mesh with its materials, model bounds and scale, plus a list of
 * wheels, each with its own mesh, rim and tyre materials, centre, radius and front flag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HorizonCar
{
    public sealed class CarBuild
    {
        public Mesh Mesh;
        public Material[] Materials;
        public string[] MaterialNames;
        public Vector3 ModelMin;
        public Vector3 ModelMax;
        public float ModelScale;
        /// <summary>
        /// Created empty, so a new build starts with no wheels rather than a null list.
        /// </summary>
        public List<WheelBuild> Wheels = new List<WheelBuild>();
    }

    public sealed class WheelBuild
    {
        public Mesh Mesh;
        public Material RimMaterial;
        public Material TyreMaterial;
        public Vector3 Center;
        public float Radius;
        public bool Front;
    }
}
