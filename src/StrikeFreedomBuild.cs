/*
 * Plain data holders with no logic: one pairs a name with a mesh and its materials, and the other
 * groups such parts with a scale and per-name pivot positions and angles.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using Sirenix.Serialization;
using Unity.Entities;
using UnityEngine;

namespace HorizonCar
{
    public sealed class StrikeFreedomPart
    {
        public string Name;
        public Mesh Mesh;
        public Material[] Materials;
    }

    public sealed class StrikeFreedomBuild
    {
        public float Scale;
        /// <summary>
        /// Keys compare ordinally, so lookups are case-sensitive and culture-independent, as in the
        /// two dictionaries below.
        /// </summary>
        public Dictionary<string, StrikeFreedomPart> Parts = new Dictionary<string, StrikeFreedomPart>(StringComparer.Ordinal);
        public Dictionary<string, Vector3> Pivots = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        public Dictionary<string, float> WingBladeAngle = new Dictionary<string, float>(StringComparer.Ordinal);
    }
}
