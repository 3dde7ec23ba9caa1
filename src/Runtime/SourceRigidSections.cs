using System;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Staged rigid-group metadata of one source building model (model.sections.json), read by
    /// SourceSectionVisuals.TryRead. ModelSha256 is the hash of the model file it was built from;
    /// VertexSections holds one section id per model vertex.
    /// </summary>
    [Serializable]
    public sealed class SourceRigidSections
    {
        public int Version;
        public string Model;
        public string ModelSha256;
        public SourceRigidSection[] Sections;
        public int[] VertexSections;
    }

    /// <summary>
    /// One rigid group: its source pivot (3 floats), the three raw UV channels (2 floats each)
    /// that order its assembly and break-up, a random value, and the source triangles it owns.
    /// </summary>
    [Serializable]
    public sealed class SourceRigidSection
    {
        public int Id;
        public int SourceSectionId;
        public float[] Pivot;
        public float[] RawUV1;
        public float[] RawUV2;
        public float[] RawUV3;
        public float Random;
        public int[] Triangles;
        public bool IsFrameCandidate;
    }
}
