/*
 * Collects the local character's skinned-mesh metadata and finger-like ragdoll part names and
 * writes them as indented JSON, without changing pose, mesh or input. Run gathers renderers from
 * the character, its main renderer and its rig creator into one set, turns each into a Skin
 * record, and wraps them with the filtered part names in a Report. Finger is the shared name
 * filter for bones and parts.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PeakFortnite.Runtime;

// Inspect actual hand-part names/data without changing pose, mesh or input.
internal static class LabHandPoseSource
{
    /// <summary>
    /// Newtonsoft serializes these public fields, so their names become the JSON keys.
    /// </summary>
    [Serializable]
    private sealed class Skin
    {
        public string Renderer;
        public string Mesh;
        public string[] Bones;
        public string[] BlendShapes;
        public string[] FingerCandidates;
        public int[] WeightedBoneIndices;
        public bool Readable;
    }

    [Serializable]
    private sealed class Report
    {
        public Skin[] Skins;
        public string[] FingerRagdollParts;
        public string Scope = "Native current-character skin metadata only; no pose/mesh/input changes";
    }

    /// <summary>
    /// Case-insensitive substring match against the token list, with null treated as empty;
    /// "Hand_Index_01" matches through "index".
    /// </summary>
    private static bool Finger(string value) => new[]
    {
        "finger", "thumb", "index", "middle", "ring", "pinky", "pinkie", "little"
    }.Any(token => (value ?? "").IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0);

    internal static string Run()
    {
        string expected = Path.Combine(@"E:\Games\Modding\peak-fortnite-building", "lab", "BepInEx", "plugins",
            "PeakFortnite.Building", "PeakFortnite.Building.dll");
        // Proceeds only when this assembly loads from one expected plugin path and Unity runs in
        // batch mode; otherwise it throws.
        if (!string.Equals(Path.GetFullPath(typeof(LabHandPoseSource).Assembly.Location), expected,
            StringComparison.OrdinalIgnoreCase) || !Application.isBatchMode)
        {
            throw new InvalidOperationException("Hand source probe requires the private batch lab");
        }
        Character me = Character.localCharacter;
        // The null-conditional chain makes a missing character, refs or ragdoll throw "not ready".
        if (me?.refs?.ragdoll == null) throw new InvalidOperationException("Native character is not ready");

        var skins = new System.Collections.Generic.List<Skin>();
        // The set drops renderers found by more than one of the three sources.
        var renderers = new System.Collections.Generic.HashSet<SkinnedMeshRenderer>(me.GetComponentsInChildren<SkinnedMeshRenderer>(true));
        if (me.refs.mainRenderer != null) renderers.Add(me.refs.mainRenderer);
        if (me.refs.rigCreator != null)
            foreach (SkinnedMeshRenderer renderer in me.refs.rigCreator.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                renderers.Add(renderer);
        foreach (SkinnedMeshRenderer renderer in renderers)
        {
            Mesh mesh = renderer.sharedMesh;
            if (mesh == null) continue;
            // Null bone slots are written as "<null>" so indices stay aligned with renderer.bones
            // and WeightedBoneIndices.
            string[] bones = renderer.bones.Select(b => b != null ? b.name : "<null>").ToArray();
            var weighted = new System.Collections.Generic.HashSet<int>();
            // Bone weights are read only from readable meshes; otherwise WeightedBoneIndices stays
            // empty and Readable is false.
            if (mesh.isReadable)
                foreach (BoneWeight weight in mesh.boneWeights)
                {
                    // Each vertex has up to four influences; only nonzero ones are recorded, then
                    // deduplicated and sorted.
                    if (weight.weight0 > 0f) weighted.Add(weight.boneIndex0);
                    if (weight.weight1 > 0f) weighted.Add(weight.boneIndex1);
                    if (weight.weight2 > 0f) weighted.Add(weight.boneIndex2);
                    if (weight.weight3 > 0f) weighted.Add(weight.boneIndex3);
                }
            skins.Add(new Skin{Renderer = renderer.name, Mesh = mesh.name, Bones = bones,
                BlendShapes = Enumerable.Range(0, mesh.blendShapeCount).Select(mesh.GetBlendShapeName).ToArray(),
                FingerCandidates = bones.Where(Finger).ToArray(), WeightedBoneIndices = weighted.OrderBy(i => i).ToArray(),
                Readable = mesh.isReadable});
        }

        string[] parts = me.refs.ragdoll.partDict.Keys.Select(p => p.ToString()).Where(Finger).ToArray();
        string folder = Path.Combine(@"E:\Games\Modding\peak-fortnite-building", "private", "mesh-debug");
        // CreateDirectory leaves an existing folder alone, and WriteAllText overwrites the report
        // on each run.
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "peak-hand-anatomy.json");
        File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(new Report{Skins = skins.ToArray(),
            FingerRagdollParts = parts}, Newtonsoft.Json.Formatting.Indented));
        // Summary counts come from the same records written to the file.
        return "PASS native hand metadata: " + skins.Count + " skins; finger-name candidates=" +
            skins.Sum(s => s.FingerCandidates.Length) + " blendshapes=" + skins.Sum(s => s.BlendShapes.Length) +
            " finger ragdoll parts=" + parts.Length + "; " + path + "; no pose/input changes";
    }
}
