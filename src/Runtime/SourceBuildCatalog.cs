/*
 * Serializable shapes for the JSON building and support catalogs that SourceBuildingAssets reads.
 * Both catalogs must be Version 1, and the support catalog also needs Scale 192.
 */
using System;
using Newtonsoft.Json;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    [Serializable]
    public sealed class SourceBuildDefinition
    {
        /// <summary>
        /// Kind, Material, Mask and EditCode together form the lookup key; a later entry with the
        /// same four values replaces an earlier one.
        /// </summary>
        public int Kind;
        public int Material;
        public int Mask;
        public int EditCode;
        /// <summary>
        /// Added to the requested rotation modulo 4 when meshes are built.
        /// </summary>
        public int Rotation;
        public bool Mirror;
        public string Model;
        public string Collision;
        public string SourcePattern;
        public string Actor;
    }

    [Serializable]
    public sealed class SourceBuildCatalog
    {
        public int Version;
        public string SourceBuild;
        public SourceBuildDefinition[] Definitions;
    }

    [Serializable]
    public sealed class SourceSupportDefinition
    {
        public int Kind;
        public int Material;
        public int Mask;
        public int EditCode;
        public int[] Segments;
    }

    [Serializable]
    public sealed class SourceSupportCatalog
    {
        public int Version;
        public int Scale;
        public SourceSupportDefinition[] Definitions;
    }
}
