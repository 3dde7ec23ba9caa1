/*
 * Serializable building state: scene, origin and flags, with a world snapshot, upserted pieces and
 * removed ids tied to a base revision.
 */
using System;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    [Serializable]
    public sealed class BuildState
    {
        public int Protocol = 1;
        public string Scene;
        public Vector3 Origin;
        public bool Initialized;
        public bool Full;
        public bool HarvestPatchesIncluded = true;
        public int BaseRevision;
        public WorldSnapshot World;
        public BuildPiece[] Upserts;
        public int[] Removed;
    }
}
