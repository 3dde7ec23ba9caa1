/*
 * Duplicates the local character's skinned renderer onto a hidden, disabled copy of its bone
 * hierarchy, then rotates each finger bone copy in turn and bakes the mesh to measure which
 * vertices each finger moves. Run first checks that the copy bakes to the same vertices as the
 * native renderer and measures the noise between two identical bakes. The nested Dup and D helpers
 * share Run's copies map, owned list and native renderer. The finally block snapshots and checks
 * the native state, destroys every owned object, and only then is the JSON report written and a
 * summary returned.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakFortnite.Runtime;

/// <summary>
/// Disabled private batch-lab experiment only. Duplicates the native unmodified skeleton and skin,
/// gives each of the 24 distinct PEAK finger bones one isolated change, and compares
/// synchronous owned bakes. It never alters native transforms, renderers or meshes.
/// </summary>
internal static class LabHandSkinInfluence
{
    /// <summary>
    /// Matches names that begin with one of the four prefixes followed by an underscore, ordinally;
    /// a null name becomes empty and never matches.
    /// </summary>
    private static bool Finger(string name) => new[] { "Thumb", "Index", "Middle", "Pinky" }.Any(n => (name ?? "").StartsWith(n + "_", System.StringComparison.Ordinal));
    private static float[] V(Vector3 v) => new[] { v.x, v.y, v.z };
    private static float[] Q(Quaternion q) => new[] { q.x, q.y, q.z, q.w };
    /// <summary>
    /// Copies the matrix through Unity's single-index accessor, which runs column by column, so the
    /// array is column-major.
    /// </summary>
    private static float[] M(Matrix4x4 m) { var a = new float[16]; for (var i = 0; i < 16; i++) a[i] = m[i]; return a; }

    internal static string Run()
    {
        const string expected = @"E:\Games\Modding\peak-fortnite-building\lab\BepInEx\plugins\PeakFortnite.Building\PeakFortnite.Building.dll";
        // Refuses to run unless Unity is in batch mode and this assembly was loaded from one fixed
        // path, compared without case.
        if (!Application.isBatchMode || !System.String.Equals(Path.GetFullPath(typeof(LabHandSkinInfluence).Assembly.Location), expected, System.StringComparison.OrdinalIgnoreCase)) throw new System.InvalidOperationException("Hand skin check requires the private batch lab");
        var native = Character.localCharacter?.refs?.mainRenderer;
        // A tool pose that is driving the bones would make the baseline an altered pose rather
        // than the native one.
        if (native == null || native.sharedMesh == null || ToolPoseRig.IsDriving) throw new System.InvalidOperationException("Native unmodified character skin is required; stow tools first");
        var mesh = native.sharedMesh;
        var original = native.bones;
        var originalRoot = native.rootBone;
        if (mesh.vertexCount <= 0 || mesh.vertexCount > 500000 || original.Length > 2048) throw new System.InvalidOperationException("Unsupported native skin size");
        // Distinct collapses bones that appear more than once in the bone array, so the count of
        // 24 is a count of unique transforms.
        var fingerRoots = original.Where(t => t != null && Finger(t.name)).Distinct().ToArray();
        if (fingerRoots.Length != 24) throw new System.InvalidOperationException("Expected the verified 24 PEAK finger bindings");

        // Snapshots every unique bone's local pose before any work, so Cleanup can later detect
        // writes to native bones.
        var states = original.Where(t => t != null).Distinct().Select(t => new NativeState { Bone = t, Position = t.localPosition, Rotation = t.localRotation, Scale = t.localScale }).ToArray();
        var owned = new List<GameObject>();
        var copies = new Dictionary<Transform, Transform>();
        Mesh baseline = null, control = null, perturbed = null;
        Report report = null;
        try
        {
            var probe = new GameObject("Private disabled hand skin probe") { hideFlags = HideFlags.HideAndDontSave };
            probe.SetActive(false);
            owned.Add(probe);
            probe.transform.SetParent(native.transform, false);
            var renderer = probe.AddComponent<SkinnedMeshRenderer>();
            renderer.enabled = false;
            renderer.sharedMesh = mesh;
            // Keeps the copied bones in the same index order as the native array, so the mesh's
            // bone weights and bindposes line up with the copies.
            renderer.bones = original.Select(Dup).ToArray();
            renderer.rootBone = Dup(originalRoot);
            renderer.quality = native.quality;
            // Copies the blend shape weights so both renderers bake the same deformed shape before
            // skinning.
            for (var i = 0; i < mesh.blendShapeCount; i++) renderer.SetBlendShapeWeight(i, native.GetBlendShapeWeight(i));

            baseline = new Mesh();
            control = new Mesh();
            perturbed = new Mesh();
            native.BakeMesh(baseline);
            // The owned renderer is baked twice with no change between the bakes, so their
            // difference measures bake noise rather than any pose change.
            renderer.BakeMesh(control);
            renderer.BakeMesh(perturbed);
            var a = baseline.vertices; var b = control.vertices; var p = perturbed.vertices;
            if (b.Length != mesh.vertexCount || a.Length != b.Length || p.Length != b.Length) throw new System.InvalidOperationException("Native BakeMesh returned incomplete vertices");
            float baseErr = 0, controlErr = 0;
            // baseErr is the largest gap between the owned and native bakes; controlErr is the
            // largest gap between the two owned bakes.
            for (var i = 0; i < b.Length; i++) { baseErr = Mathf.Max(baseErr, D(b[i], a[i])); controlErr = Mathf.Max(controlErr, D(b[i], p[i])); }
            if (baseErr > 0.00001f) throw new System.InvalidOperationException("Owned skeleton does not reproduce the native skin baseline: " + baseErr);
            // Example: a control noise of 3e-7 gives a threshold of 3e-6, and a noise of zero
            // gives the floor of 1e-6.
            var threshold = Mathf.Max(0.000001f, controlErr * 10f);
            var results = new List<BoneResult>();
            var binds = mesh.bindposes;
            foreach (var root in fingerRoots)
            {
                // Walks up the parents until it reaches Hand_L or Hand_R; if neither is found,
                // hand ends as null and the next check throws.
                Transform hand = root; while (hand != null && hand.name != "Hand_L" && hand.name != "Hand_R") hand = hand.parent;
                var rootIndex = System.Array.IndexOf(original, root); var handIndex = System.Array.IndexOf(original, hand);
                if (hand == null || rootIndex >= binds.Length || handIndex < 0 || handIndex >= binds.Length) throw new System.InvalidOperationException("Verified native finger/hand bind relationship unavailable");
                // Bindposes are inverse bind-time matrices, so the hand's bindpose times the
                // inverse of the finger's bindpose gives the finger's bind pose in the hand's
                // space.
                var result = new BoneResult { Name = root.name, Parent = root.parent?.name, Hand = hand.name, LocalPosition = V(root.localPosition), LocalRotation = Q(root.localRotation), BindInHand = M(binds[handIndex] * binds[rootIndex].inverse), ChangedVertices = new int[3], MaximumDisplacementMetres = new float[3] };
                // Every bone went through Dup, so the copy exists, and q0 is kept so that each
                // axis test starts from the same rotation.
                var copy = copies[root]; var q0 = copy.localRotation;
                for (var axis = 0; axis < 3; axis++)
                {
                    // Multiplying on the right turns the copy 10 degrees about its own local X, Y
                    // or Z axis, and its copied children follow it.
                    copy.localRotation = q0 * Quaternion.AngleAxis(10f, axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward);
                    renderer.BakeMesh(perturbed);
                    var q = perturbed.vertices;
                    if (q.Length != b.Length) throw new System.InvalidOperationException("Perturbed vertex count changed");
                    // Every vertex adds to the largest displacement, but only those above the
                    // noise threshold are counted as changed.
                    for (var i = 0; i < q.Length; i++) { var d = D(b[i], q[i]); if (d > threshold) result.ChangedVertices[axis]++; result.MaximumDisplacementMetres[axis] = Mathf.Max(result.MaximumDisplacementMetres[axis], d); }
                    // Restores the rotation before the next axis or bone, so each test changes
                    // exactly one thing.
                    copy.localRotation = q0;
                }
                results.Add(result);
            }
            report = new Report { Renderer = native.name, Mesh = mesh.name, Vertices = b.Length, BaselineErrorMetres = baseErr, ControlErrorMetres = controlErr, DisplacementThresholdMetres = threshold, Bones = results.ToArray() };
        }
        finally
        {
            // Cleanup runs before the owned objects are destroyed; a throw at the end of this
            // block replaces any exception that is already propagating.
            var nativeUnchanged = Cleanup(native, mesh, originalRoot, original, states);
            if (baseline != null) Object.DestroyImmediate(baseline);
            if (control != null) Object.DestroyImmediate(control);
            if (perturbed != null) Object.DestroyImmediate(perturbed);
            // Destroys in reverse order of creation; afterwards Unity's overloaded == makes
            // destroyed objects compare equal to null.
            for (var i = owned.Count - 1; i >= 0; i--) if (owned[i] != null) Object.DestroyImmediate(owned[i]);
            if (report != null) { report.NativeUnchanged = nativeUnchanged; report.OwnedObjectsDisposed = owned.All(o => o == null); }
            if (!nativeUnchanged) throw new System.InvalidOperationException("Native hand state changed during the synchronous probe");
        }
        if (report == null || !report.OwnedObjectsDisposed) throw new System.InvalidOperationException("Hand skin probe cleanup failed");
        var path = Path.Combine(@"E:\Games\Modding\peak-fortnite-building", "private", "mesh-debug", "peak-hand-skin-influence.json");
        File.WriteAllText(path, JsonConvert.SerializeObject(report, Formatting.Indented));
        // Counts a bone if any of its three axis rotations changed at least one vertex.
        var changed = report.Bones.Count(b => b.ChangedVertices.Any(n => n > 0));
        return "PASS native hand skin influence: " + changed + "/24 joint subtrees move vertices; " + report.Vertices + " vertices; native unchanged=True; owned disposed=True; " + path;

        // Copies a bone and, through recursion, each of its ancestors into a parallel hidden
        // hierarchy. The copy matches the source's local pose, so the copied world pose matches
        // the source's. Each source is copied only once, and more than 4096 copies throws.
        Transform Dup(Transform source)
        {
            if (source == null) return null;
            if (copies.TryGetValue(source, out var existing)) return existing;
            if (copies.Count > 4096) throw new System.InvalidOperationException("Unexpected native skeleton hierarchy size");
            var g = new GameObject("Private hand skin copy " + source.name) { hideFlags = HideFlags.HideAndDontSave };
            g.SetActive(false); owned.Add(g);
            // The source is mapped before the parent recursion, and the copy is attached with its
            // local values kept.
            var t = g.transform; copies.Add(source, t); t.SetParent(Dup(source.parent), false);
            t.localPosition = source.localPosition; t.localRotation = source.localRotation; t.localScale = source.localScale;
            return t;
        }
        float D(Vector3 a, Vector3 b)
        {
            // Baked vertices are in the renderer's local space, so the difference is passed
            // through the native transform to get a distance at world scale.
            var d = native.transform.TransformVector(a - b).magnitude;
            if (float.IsNaN(d) || float.IsInfinity(d)) throw new System.InvalidOperationException("Nonfinite baked skin data");
            return d;
        }
    }

    /// <summary>
    /// One finger bone's bind data and, for each of X, Y and Z in order, its changed vertex count
    /// and its largest displacement.
    /// </summary>
    private sealed class BoneResult
    {
        public string Name;
        public string Parent;
        public string Hand;
        public float[] LocalPosition;
        public float[] LocalRotation;
        public float[] BindInHand;
        public int[] ChangedVertices;
        public float[] MaximumDisplacementMetres;
    }

    private sealed class Report
    {
        public string Renderer;
        public string Mesh;
        public int Vertices;
        public float BaselineErrorMetres;
        public float ControlErrorMetres;
        public float DisplacementThresholdMetres;
        public BoneResult[] Bones;
        public bool NativeUnchanged;
        public bool OwnedObjectsDisposed;
        public string Scope = "Disabled owned renderer and cloned transforms only; no native pose, renderer, input or mesh mutation";
    }
    private sealed class NativeState
    {
        internal Transform Bone;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Scale;
    }
    /// <summary>
    /// Returns false if the renderer, its mesh, its root or its bone order is no longer the same.
    /// Otherwise it requires every snapshotted bone to still exist with the same local pose.
    /// </summary>
    private static bool Cleanup(SkinnedMeshRenderer native, Mesh mesh, Transform originalRoot, Transform[] original, NativeState[] states)
    {
        if (native == null || native.sharedMesh != mesh || native.rootBone != originalRoot || !native.bones.SequenceEqual(original)) return false;
        // Unity's == on Vector3 and Quaternion allows a tiny tolerance, so a write to a native bone
        // counts as a change unless it stays within float noise.
        return states.All(s => s.Bone != null && s.Bone.localPosition == s.Position && s.Bone.localRotation == s.Rotation && s.Bone.localScale == s.Scale);
    }
}
