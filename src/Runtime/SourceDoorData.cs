/*
 * Serializable data holders: a catalog with a version, a source build string and door entries,
 * each with names, cues and a float offset.
 */
using System;

namespace PeakFortnite.Runtime
{
    [Serializable]
    public sealed class SourceDoorDefinition
    {
        public string Actor;
        public string Model;
        public string Collision;
        public string SourcePackage;
        public string OpeningCue;
        public string ClosingCue;
        public float[] Offset;
    }

    [Serializable]
    public sealed class SourceDoorCatalog
    {
        public int Version;
        public string SourceBuild;
        public SourceDoorDefinition[] Entries;
    }
}
