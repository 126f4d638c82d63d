/*
 * Plain data holders: GundamBuild maps part names to a GundamPart, which holds a mesh and
 * materials, and to pivot positions, with exact case-sensitive keys and one scale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HorizonCar
{
    public sealed class GundamPart
    {
        public string Name;
        public Mesh Mesh;
        public Material[] Materials;
    }

    public sealed class GundamBuild
    {
        public Dictionary<string, GundamPart> Parts = new Dictionary<string, GundamPart>(StringComparer.Ordinal);

        public Dictionary<string, Vector3> Pivots = new Dictionary<string, Vector3>(StringComparer.Ordinal);

        public float Scale;
    }
}
