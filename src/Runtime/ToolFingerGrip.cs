/*
 * Drives 24 proxy finger joints from a source finger clip. TryCreate finds each native finger bone
 * by name in the character's skinned renderer, walks up to its Hand_L or Hand_R ancestor, and
 * caches bind-pose rotations taken from the mesh bindposes. It returns null if any bone, proxy or
 * usable rotation is missing. Apply recomputes the per-clip bases whenever a different clip
 * instance arrives. It then sets each proxy's world rotation from the sampled source rotation
 * relative to the proxy hand, and for the pickaxe it can blend local rotations back toward the
 * bind pose. Status reports the outcome of the last Apply.
 */
using UnityEngine;

namespace PeakFortnite.Runtime {
    // Overlay the hand/finger pose of a source clip onto the proxy finger
    // joints while retaining the weapon proxy's grip contact.
    internal sealed class ToolFingerGrip {
        /// <summary>
        /// Holds the native bone, its proxy and the proxy of its hand ancestor. HandBodyReference,
        /// BindInHand and BindLocal are fixed at creation; Basis, InverseBasis and
        /// InverseSourceReference are recomputed for each new clip.
        /// </summary>
        sealed class Binding {
            internal Transform Native, Proxy, Hand;
            internal Quaternion HandBodyReference, BindInHand, BindLocal, Basis, InverseBasis,
                InverseSourceReference;
            internal int Index, Depth;
        }
        /// <summary>
        /// After creation these are ordered by Depth. Index keeps the joint's position in
        /// SourceFingerPoses.NativeNames and clip.Joints.
        /// </summary>
        readonly Binding[] _bindings;
        /// <summary>
        /// Clip whose bases are cached in the bindings. It is compared by reference, so a different
        /// instance forces recomputation even if it has the same content.
        /// </summary>
        SourceFingerClip _clip;
        /// <summary>
        /// Scratch buffer reused by every relaxed-pickaxe Apply, with one slot per binding.
        /// </summary>
        readonly Quaternion[] _pickaxeRotations = new Quaternion[24];
        internal string Status { get; private set; } = "native finger pose";
        ToolFingerGrip(Binding[] bindings) { _bindings = bindings; }
        // Each finger binds to its nearest Hand_L/Hand_R ancestor. Bindings are
        // sorted by depth so parents are written before their children.
        internal static ToolFingerGrip TryCreate(
            Character character,
            System.Collections.Generic.IReadOnlyDictionary<
                Transform,
                Transform
            > proxies
        ) {
            // Every missing link returns null rather than a partial grip, so callers get either
            // all 24 joints or none.
            var renderer = character?.refs?.mainRenderer;
            if (renderer == null || renderer.sharedMesh == null) {
                return null;
            }
            var bones = renderer.bones;
            var poses = renderer.sharedMesh.bindposes;
            // bindposes are indexed in parallel with bones, so a length mismatch would make every
            // index lookup below unreliable.
            if (poses.Length != bones.Length) {
                return null;
            }
            var root = character.refs.rigCreator != null
                ? character.refs.rigCreator.transform
                : character.transform;
            // If the renderer is not under root, body space falls back to the character transform.
            var bodyParent = renderer.transform.IsChildOf(root)
                ? root
                : character.transform;
            var rendererToBody =
                bodyParent.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            var bindings = new Binding[24];
            for (int i = 0; i < bindings.Length; i++) {
                // The first bone with a matching name wins. A missing bone, or one without a
                // proxy, aborts the whole creation.
                int index = System.Array.FindIndex(
                    bones,
                    t => t != null && t.name == SourceFingerPoses.NativeNames[i]
                );
                if (index < 0 || !proxies.TryGetValue(bones[index], out var proxy)) {
                    return null;
                }
                var native = bones[index];
                // Depth counts the steps up to the hand. For example, a bone whose parent's parent
                // is Hand_L gets depth 2.
                int depth = 0;
                while (
                    native != null &&
                    native.name != "Hand_L" &&
                    native.name != "Hand_R"
                ) {
                    native = native.parent;
                    depth++;
                }
                // The hand must itself be a skinned bone with a proxy, because both its bind pose
                // and its proxy are used.
                int handIndex = System.Array.IndexOf(bones, native);
                if (
                    native == null ||
                    handIndex < 0 ||
                    !proxies.TryGetValue(native, out var hand)
                ) {
                    return null;
                }
                // poses[handIndex].inverse is the hand's bind-time transform in renderer space, so
                // handInBody is the hand's bind orientation in body space.
                var handInBody = rendererToBody * poses[handIndex].inverse;
                // The finger's bind transform expressed relative to the hand's bind transform.
                var nativeLocal = poses[handIndex] * poses[index].inverse;
                // If the direct parent is not a skinned bone, BindLocal falls back to the bone's
                // current localRotation.
                int parentIndex = System.Array.IndexOf(
                    bones,
                    bones[index].parent
                );
                // Shear and mirroring are not representable by a Quaternion,
                // so such matrices are rejected.
                if (
                    !ProperRotation(handInBody) ||
                    !ProperRotation(nativeLocal)
                ) {
                    return null;
                }
                bindings[i] = new Binding {
                    Native = bones[index],
                    Proxy = proxy,
                    Hand = hand,
                    Index = i,
                    Depth = depth,
                    HandBodyReference = handInBody.rotation.normalized,
                    BindInHand = nativeLocal.rotation.normalized,
                    BindLocal = parentIndex >= 0
                        ? (poses[parentIndex] * poses[index].inverse)
                            .rotation.normalized
                        : bones[index].localRotation
                };
            }
            System.Array.Sort(bindings, (a, b) => a.Depth.CompareTo(b.Depth));
            return new ToolFingerGrip(bindings);
        }
        /// <summary>
        /// Accepts a matrix only if its first three columns are non-degenerate and mutually
        /// orthogonal within 1e-3 after normalizing, and its determinant is finite and positive. A
        /// non-positive determinant rejects mirroring. Uniform or non-uniform scale still passes,
        /// because the columns are normalized before the dot test.
        /// </summary>
        static bool ProperRotation(Matrix4x4 matrix) {
            var x = (Vector3)matrix.GetColumn(0);
            var y = (Vector3)matrix.GetColumn(1);
            var z = (Vector3)matrix.GetColumn(2);
            if (
                x.sqrMagnitude < 1e-10f ||
                y.sqrMagnitude < 1e-10f ||
                z.sqrMagnitude < 1e-10f ||
                float.IsNaN(matrix.determinant) ||
                float.IsInfinity(matrix.determinant) ||
                matrix.determinant <= 0f
            ) {
                return false;
            }
            x.Normalize();
            y.Normalize();
            z.Normalize();
            return Mathf.Abs(Vector3.Dot(x, y)) < 1e-3f &&
                Mathf.Abs(Vector3.Dot(x, z)) < 1e-3f &&
                Mathf.Abs(Vector3.Dot(y, z)) < 1e-3f;
        }
        /// <summary>
        /// Returns false and leaves the proxies untouched when the clip is null or any bound
        /// transform has been destroyed. Otherwise it poses every binding and returns true. frame
        /// is passed straight to SourceFingerPoses.Sample.
        /// </summary>
        internal bool Apply(
            SourceFingerClip clip,
            float frame,
            bool relaxedPickaxe = false
        ) {
            if (clip == null) {
                Status = "native fingers: source clip unavailable";
                return false;
            }
            foreach (var binding in _bindings) {
                if (
                    binding.Native == null ||
                    binding.Proxy == null ||
                    binding.Hand == null
                ) {
                    Status = "native fingers: render hierarchy changed";
                    return false;
                }
            }
            if (!ReferenceEquals(_clip, clip)) {
                foreach (var binding in _bindings) {
                    var joint = clip.Joints[binding.Index];
                    // Indices 0 to 11 use the left reference hand and indices 12 to 23 use the
                    // right.
                    var referenceHand = binding.Index < 12
                        ? clip.LeftReferenceRotation
                        : clip.RightReferenceRotation;
                    // Basis relates the hand's bind orientation in body space to the clip's
                    // reference hand rotation at frame 0. Conjugating by it below re-expresses
                    // each source delta in the proxy hand's frame.
                    binding.Basis = (Quaternion.Inverse(binding.HandBodyReference) *
                        SourceFingerPoses.Read(referenceHand, 0)).normalized;
                    binding.InverseBasis = Quaternion.Inverse(binding.Basis);
                    binding.InverseSourceReference =
                        Quaternion.Inverse(SourceFingerPoses.Read(
                            joint.ReferenceHandRotation,
                            0
                        ));
                }
                _clip = clip;
            }
            // Pickaxe: sample finger local rotations first, then damp them
            // toward the bind pose for a lighter, relaxed grip.
            var pickaxeRotations = relaxedPickaxe ? _pickaxeRotations : null;
            for (int i = 0; i < _bindings.Length; i++) {
                var binding = _bindings[i];
                var joint = clip.Joints[binding.Index];
                // When the sampled rotation equals the joint's reference rotation, sourceDelta is
                // identity and bodyLocal reduces to BindInHand, which is the bind orientation
                // relative to the hand.
                var sourceDelta =
                    SourceFingerPoses.Sample(joint.HandRotations, frame) *
                    binding.InverseSourceReference;
                var bodyLocal = binding.Basis * sourceDelta *
                    binding.InverseBasis * binding.BindInHand;
                // Do not copy Hand_L/R localToWorld: its scale does not match
                // the proxy joints. bodyLocal is a rigid transport; multiply it
                // by the proxy hand's rotation instead.
                binding.Proxy.rotation =
                    (binding.Hand.rotation * bodyLocal).normalized;
                // Parents are written before children, so each captured localRotation is already
                // relative to a posed parent.
                if (pickaxeRotations != null) {
                    pickaxeRotations[i] = binding.Proxy.localRotation;
                }
            }
            if (pickaxeRotations != null) {
                for (int i = 0; i < _bindings.Length; i++) {
                    var b = _bindings[i];
                    // Each hand has 4 fingers of 3 segments. For example, Index 16 gives 16 % 12 /
                    // 3 = 1 for the finger and 16 % 3 = 1 for the segment, so amount is 0.72.
                    // Finger 0 (indices 0–2 and 12–14) uses 0.83 for every segment.
                    int finger = b.Index % 12 / 3;
                    int seg = b.Index % 3;
                    // Top-level joints retain more of the source curl than
                    // tip joints.
                    float amount = finger == 0 ? 0.83f : seg == 0 ? 0.86f :
                        seg == 1 ? 0.72f : 0.62f;
                    // An amount of 1 would keep the sampled rotation and 0 would give BindLocal. A
                    // tip at 0.62 therefore keeps 62% of the sampled curl.
                    b.Proxy.localRotation = Quaternion.Slerp(
                        b.BindLocal,
                        pickaxeRotations[i],
                        amount
                    );
                }
            }
            // Reports the blend mode used and the clip name.
            Status = (relaxedPickaxe
                ? "24 relaxed finger joints; "
                : "24 source finger joints; ") + clip.Name;
            return true;
        }
    }
}
