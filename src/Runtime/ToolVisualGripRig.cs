/*
 * Builds a parallel set of proxy transforms for a character's body and points the bones of that
 * character's skinned renderers at them, so the rendered arms, hips, legs, torso and optionally
 * head can be bent each frame while the native skeleton keeps its own pose. TryCreate finds Torso,
 * Hip, Head and Collar by name, creates proxies through Ensure, and records a lease per renderer
 * before swapping any bones. Every frame call first checks with OwnsSkins that the renderers still
 * use the proxies, then resets the proxies from the native pose with CopyNativePose before solving
 * hips, torso, arms, fingers and head in that order. Dispose maps every proxy bone back to its
 * source, restores renderer flags and destroys the proxy hierarchies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Render-only ownership of a tool.
    /// </summary>
    internal sealed class ToolVisualGripRig : IDisposable
    {
        /// <summary>
        /// The character whose renderers are leased; Apply and ApplyFingersOnly also refuse to run
        /// unless it is the local character.
        /// </summary>
        private readonly Character _character;
        private readonly ArmProxy _left;
        private readonly ArmProxy _right;
        /// <summary>
        /// One lease per skinned renderer whose bone array was swapped, kept so ownership can be
        /// checked each frame and flags restored on Dispose.
        /// </summary>
        private readonly List<SkinLease> _skins;
        /// <summary>
        /// Maps each native bone to its proxy; _sources below is the exact inverse, which Dispose
        /// uses to hand bones back to renderers.
        /// </summary>
        private readonly Dictionary<Transform, Transform> _proxies;
        private readonly Dictionary<Transform, Transform> _sources;
        /// <summary>
        /// Native bones in proxy creation order; Ensure adds a parent before its child, so walks
        /// over this list visit parents first.
        /// </summary>
        private readonly List<Transform> _order;
        /// <summary>
        /// When false, IsProxyBone excludes the head subtree, so the head keeps rendering from
        /// native bones.
        /// </summary>
        private readonly bool _animateHead;
        /// <summary>
        /// Each "...Source" field is a native bone found by name and its plain partner is that
        /// bone's proxy; a proxy stays null when its source was not found.
        /// </summary>
        private Transform _torsoSource;
        private Transform _torso;
        private Transform _headSource;
        private Transform _head;
        private Transform _collarSource;
        private Transform _collar;
        private Transform _hipSource;
        private Transform _hip;
        /// <summary>
        /// Leases for head MeshRenderers plus scratch material list and property block reused on
        /// every Show to avoid per-frame allocation.
        /// </summary>
        private readonly List<HeadMeshLease> _headMeshes = new List<HeadMeshLease>();
        private readonly List<Material> _headMaterials = new List<Material>();
        private MaterialPropertyBlock _headProperties;
        /// <summary>
        /// True between ApplyHead and HideHead; the head queries below only report an offset while
        /// it is set, since otherwise the native head is what renders.
        /// </summary>
        private bool _headMeshesShown;
        private LegProxy _leftLeg, _rightLeg;
        private bool _disposed;
        private FirstPersonPickaxeSkin _firstPersonSkin;
        /// <summary>
        /// Makes first-person skin creation a single attempt, even when it produced nothing.
        /// </summary>
        private bool _triedFirstPersonSkin;
        private ToolFingerGrip _fingers;
        internal string FingerStatus => _fingers == null ? "native fingers: unsupported skin reference" : _fingers.Status;
        /// <summary>
        /// Distance between each solved proxy hand and its requested target, updated only by a
        /// successful Apply.
        /// </summary>
        internal float LeftError { get; private set; }
        internal float RightError { get; private set; }
        /// <summary>
        /// Set when Apply failed only because the arms could not be solved, after the frame was
        /// already suspended back to the native pose.
        /// </summary>
        internal bool TransientFailure { get; private set; }
        /// <summary>
        /// Degrees between the proxy and native torso rotations; 0 when either transform is
        /// missing.
        /// </summary>
        internal float TorsoAngle => _torso == null || _torsoSource == null ? 0f : Quaternion.Angle(_torso.rotation, _torsoSource.rotation);
        /// <summary>
        /// Positive when the proxy hip renders below the native hip.
        /// </summary>
        internal float HipDrop => _hip == null || _hipSource == null ? 0f : _hipSource.position.y - _hip.position.y;
        /// <summary>
        /// The larger of the two feet's distances from their native feet; 0 without both legs.
        /// </summary>
        internal float FootError => _leftLeg == null || _rightLeg == null ? 0f : Mathf.Max(_leftLeg.FootError, _rightLeg.FootError);
        /// <summary>
        /// Maps a world point that moves rigidly with the native torso to where it renders:
        /// expressed in native torso local space, then transformed back out through the proxy
        /// torso. If the proxy torso sits 0.1 lower with the same rotation, the point comes back
        /// 0.1 lower.
        /// </summary>
        internal Vector3 RenderedTorsoPoint(Vector3 point)
        {
            return _torso == null || _torsoSource == null ? point : _torso.TransformPoint(_torsoSource.InverseTransformPoint(point));
        }
        /// <summary>
        /// Falls back to the torso mapping when there is no collar proxy, which happens when Collar
        /// or Head was not found.
        /// </summary>
        internal Vector3 RenderedCollarPoint(Vector3 point)
        {
            return _collar == null || _collarSource == null ? RenderedTorsoPoint(point) : _collar.TransformPoint(_collarSource.InverseTransformPoint(point));
        }
        /// <summary>
        /// The point is returned unchanged unless head meshes are shown, because only then are the
        /// head copies drawn from the proxy head.
        /// </summary>
        internal Vector3 RenderedHeadPoint(Vector3 point)
        {
            return _head == null || !_headMeshesShown ? point : _head.TransformPoint(_headSource.InverseTransformPoint(point));
        }
        internal float HeadTravel => _head == null || !_headMeshesShown ? 0f : Vector3.Distance(_head.position, _headSource.position);
        internal float HeadTurn => _head == null || !_headMeshesShown
            ? 0f : Quaternion.Angle(_head.rotation, _headSource.rotation);
        /// <summary>
        /// How much the proxy head-to-collar distance differs from the native one; 0 means the neck
        /// length is kept.
        /// </summary>
        internal float CollarAnchorError => _head == null || _collar == null || !_headMeshesShown ? 0f
            : Mathf.Abs(Vector3.Distance(_head.position, _collar.position) - Vector3.Distance(_headSource.position, _collarSource.position));
        internal int VisibleHeadMeshes { get; private set; }

        /// <summary>
        /// Diagnostic text combining both arms' anatomical, measured and target lengths, used in
        /// the temporary-reach failure reason.
        /// </summary>
        internal string GeometryDescription => "L[" + _left.Describe() + "] R[" + _right.Describe() + "]";

        /// <summary>
        /// Pairs a native head MeshRenderer with a copy added to the same bone's proxy object;
        /// while shown, the native renderer is forced off and the copy draws instead.
        /// </summary>
        private sealed class HeadMeshLease
        {
            internal MeshRenderer Source;
            internal MeshRenderer Proxy;
            internal MeshFilter SourceMesh;
            internal MeshFilter ProxyMesh;
            private bool _hiddenSource;

            /// <summary>
            /// Refuses and restores when the source is missing, disabled, inactive, lacks a mesh,
            /// or was forced off by something other than this lease. Otherwise layer, mesh,
            /// materials and property blocks are mirrored on every call, so changes made to the
            /// native renderer reach the copy.
            /// </summary>
            internal bool Show(List<Material> materials, MaterialPropertyBlock properties)
            {
                if (Source == null || SourceMesh == null || SourceMesh.sharedMesh == null || !Source.enabled
                    || !Source.gameObject.activeInHierarchy || (Source.forceRenderingOff && !_hiddenSource))
                {
                    Hide();
                    return false;
                }
                Proxy.gameObject.layer = Source.gameObject.layer;
                ProxyMesh.sharedMesh = SourceMesh.sharedMesh;
                // GetSharedMaterials refills the shared list, and its Count then sets how many
                // per-slot property blocks are copied.
                Source.GetSharedMaterials(materials);
                Proxy.SetSharedMaterials(materials);
                // The renderer-wide block is copied first, then each material slot's block;
                // without a source block, blocks left on the copy from an earlier frame are
                // cleared.
                if (Source.HasPropertyBlock())
                {
                    Source.GetPropertyBlock(properties);
                    Proxy.SetPropertyBlock(properties);
                    for (var slot = 0; slot < materials.Count; slot++)
                    {
                        Source.GetPropertyBlock(properties, slot);
                        Proxy.SetPropertyBlock(properties, slot);
                    }
                }
                else
                {
                    Proxy.SetPropertyBlock(null);
                    for (var slot = 0; slot < materials.Count; slot++) Proxy.SetPropertyBlock(null, slot);
                }
                // The native renderer is hidden only after the copy is fully set up, and
                // _hiddenSource records that this lease set the flag.
                Source.forceRenderingOff = true;
                _hiddenSource = true;
                Proxy.enabled = true;
                return true;
            }

            /// <summary>
            /// Can be called repeatedly; it clears forceRenderingOff only when this lease set it,
            /// so a renderer hidden by other code stays hidden.
            /// </summary>
            internal void Hide()
            {
                if (Proxy != null) Proxy.enabled = false;
                if (_hiddenSource && Source != null) Source.forceRenderingOff = false;
                _hiddenSource = false;
            }
        }

        /// <summary>
        /// Snapshot taken when a renderer was swapped: original and proxy bone arrays, both root
        /// bones, the mesh and the original offscreen flag. OwnsSkins compares against Proxy,
        /// ProxyRoot and Mesh.
        /// </summary>
        private sealed class SkinLease
        {
            internal SkinnedMeshRenderer Renderer;
            internal Transform[] Original;
            internal Transform[] Proxy;
            internal Transform OriginalRoot;
            internal Transform ProxyRoot;
            internal Mesh Mesh;
            internal bool UpdateOffscreen;
        }

        /// <summary>
        /// Only TryCreate builds instances; the arm proxy transforms and all dictionaries are
        /// filled in afterwards.
        /// </summary>
        private ToolVisualGripRig(Character character, ArmProxy left, ArmProxy right, bool animateHead)
        {
            _character = character;
            _left = left;
            _right = right;
            _animateHead = animateHead;
            _skins = new List<SkinLease>();
            _proxies = new Dictionary<Transform, Transform>();
            _sources = new Dictionary<Transform, Transform>();
            _order = new List<Transform>();
        }

        /// <summary>
        /// Returns false with a generic reason when validation fails before any proxy exists. Once
        /// the rig object is created, any exception, including Ensure rejecting a bone or no
        /// renderer being swapped, disposes the partial rig and reports the exception message as
        /// reason.
        /// </summary>
        internal static bool TryCreate(
            Character character,
            TwoBoneIKConstraint left,
            TwoBoneIKConstraint right,
            float leftUpper,
            float leftLower,
            float rightUpper,
            float rightLower,
            out ToolVisualGripRig visual,
            out string reason,
            bool animateHead = false)
        {
            visual = null;
            reason = "native visual arm chain unavailable";
            if (character == null || left == null || right == null)
                return false;

            var leftData = left.data;
            var rightData = right.data;
            // Each joint must lie below the previous one; IsChildOf also accepts a transform as
            // its own child.
            bool Chain(Transform root, Transform mid, Transform tip) { return root != null && mid != null && tip != null && mid.IsChildOf(root) && tip.IsChildOf(mid); }
            // The two arms must be separate branches: a shared root, or one root below the other,
            // is rejected.
            if (!Chain(leftData.root, leftData.mid, leftData.tip) || !Chain(rightData.root, rightData.mid, rightData.tip)
                || leftData.root == rightData.root || leftData.root.IsChildOf(rightData.root) || rightData.root.IsChildOf(leftData.root))
                return false;
            var created = new ToolVisualGripRig(
                character,
                new ArmProxy { SourceRoot = leftData.root, SourceMid = leftData.mid, SourceTip = leftData.tip, Upper = leftUpper, Lower = leftLower },
                new ArmProxy { SourceRoot = rightData.root, SourceMid = rightData.mid, SourceTip = rightData.tip, Upper = rightUpper, Lower = rightLower },
                animateHead);
            try
            {
                // Walks up from the left shoulder to the first ancestor named Torso that also
                // contains the right arm; the loop stops at that match.
                for (var source = leftData.root.parent; source != null; source = source.parent)
                {
                    if (source.name == "Torso" && rightData.root.IsChildOf(source))
                    {
                        created._torsoSource = source;
                        created._headSource = source.Find("Head");
                        // _hipSource must be set before any Ensure call, because IsProxyBone then
                        // uses the hip as region root and the torso proxy is built under a hip
                        // proxy.
                        for (var hip = source.parent; hip != null; hip = hip.parent)
                            if (hip.name == "Hip") { created._hipSource = hip; break; }
                        if (created._hipSource != null) created._hip = created.Ensure(created._hipSource);
                        created._torso = created.Ensure(source);
                        // The head proxy and its mesh copies exist only when head animation was
                        // requested; otherwise IsProxyBone would reject the head anyway.
                        if (animateHead && created._headSource != null)
                        {
                            created._head = created.Ensure(created._headSource);
                            created.CreateHeadMeshes();
                        }
                        // The collar proxy is made only alongside a head, since it serves the head
                        // queries and ApplyHead.
                        created._collarSource = source.Find("Detail/Chest/Collar");
                        if (created._collarSource != null && created._headSource != null)
                            created._collar = created.Ensure(created._collarSource);
                        break;
                    }
                }

                // Both legs are null without a hip proxy, and ApplyHips then leaves the hips
                // alone.
                created._leftLeg = created.CreateLeg("L");
                created._rightLeg = created.CreateLeg("R");

                // The arm chains are proxied explicitly so they exist even if no renderer lists
                // them; with neither torso nor hip found, IsProxyBone limits the region to the arm
                // subtrees.
                created.Ensure(leftData.root);
                created.Ensure(leftData.mid);
                created.Ensure(leftData.tip);
                created.Ensure(rightData.root);
                created.Ensure(rightData.mid);
                created.Ensure(rightData.tip);

                // Scans all skinned renderers under the character, inactive ones included,
                // skipping those owned by a nested Character or under an ImportedModelLifetime,
                // and bone arrays that are empty or longer than 2048.
                foreach (var renderer in character.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (renderer == null
                        || renderer.GetComponentInParent<Character>() != character
                        || renderer.GetComponentInParent<ImportedModelLifetime>() != null)
                        continue;
                    var original = renderer.bones;
                    if (original == null || original.Length == 0 || original.Length > 2048) continue;
                    var touchesPalm = false;
                    // Every bone inside the proxy region gets a proxy; a renderer with no such
                    // bone keeps its native bones and gets no lease.
                    foreach (var bone in original) if (created.IsProxyBone(bone)) { created.Ensure(bone); touchesPalm = true; }
                    if (!touchesPalm) continue;

                    // The proxy array keeps each index and swaps only bones that have proxies, so
                    // vertex weights still match; the stored original is a separate clone.
                    var copied = (Transform[])original.Clone();
                    for (var i = 0; i < copied.Length; i++)
                    {
                        if (original[i] != null && created._proxies.TryGetValue(original[i], out var proxy))
                            copied[i] = proxy;
                    }
                    var originalRoot = renderer.rootBone;
                    // The root bone is remapped the same way when it has a proxy.
                    var proxyRoot = originalRoot != null && created._proxies.TryGetValue(originalRoot, out var movedRoot) ? movedRoot : originalRoot;
                    created._skins.Add(new SkinLease
                    {
                        Renderer = renderer,
                        Original = (Transform[])original.Clone(),
                        Proxy = copied,
                        OriginalRoot = originalRoot,
                        ProxyRoot = proxyRoot,
                        Mesh = renderer.sharedMesh,
                        UpdateOffscreen = renderer.updateWhenOffscreen
                    });
                }
                // Reaches the catch below, which disposes the rig and reports this message.
                if (created._skins.Count == 0) throw new InvalidOperationException("no PEAK skinned arm renderer");

                // The indexer throws if an arm proxy were missing, but all six arm joints were
                // ensured above.
                created._left.Root = created._proxies[leftData.root];
                created._left.Mid = created._proxies[leftData.mid];
                created._left.Tip = created._proxies[leftData.tip];
                created._right.Root = created._proxies[rightData.root];
                created._right.Mid = created._proxies[rightData.mid];
                created._right.Tip = created._proxies[rightData.tip];
                // Any proxied bone strictly between shoulder and elbow becomes an upper helper,
                // and any strictly between elbow and hand a lower helper; PrepareGeometry moves
                // these with their segment when the arm is resized.
                foreach (var source in created._order)
                {
                    void AddHelpers(ArmProxy arm)
                    {
                        if (source != arm.SourceRoot && source != arm.SourceMid
                            && arm.SourceMid.IsChildOf(source) && source.IsChildOf(arm.SourceRoot))
                            arm.UpperHelpers.Add(new ValueTuple<Transform, Transform>(source, created._proxies[source]));
                        if (source != arm.SourceMid && source != arm.SourceTip
                            && arm.SourceTip.IsChildOf(source) && source.IsChildOf(arm.SourceMid))
                            arm.LowerHelpers.Add(new ValueTuple<Transform, Transform>(source, created._proxies[source]));
                    }
                    AddHelpers(created._left);
                    AddHelpers(created._right);
                }

                // May yield null, which FingerStatus and ApplyFingersOnly report as an unsupported
                // skin reference.
                created._fingers = ToolFingerGrip.TryCreate(character, created._proxies);
                // Proxies are matched to the native pose before the swap, so the first rendered
                // frame looks like the native one.
                created.CopyNativePose();
                // Swap a renderer's own bone transforms, not the whole character hierarchy.
                // This preserves the native Torso, Hip, clavicle and mechanics constraints.
                foreach (var skin in created._skins)
                {
                    skin.Renderer.bones = skin.Proxy;
                    skin.Renderer.rootBone = skin.ProxyRoot;
                    // Keeps skinning updated even when the renderer is judged offscreen, since its
                    // bones now move apart from the native ones; the original value is restored in
                    // Dispose.
                    skin.Renderer.updateWhenOffscreen = true;
                }
                visual = created;
                reason = "render-only two-hand grip";
                return true;
            }
            catch (Exception ex)
            {
                // Dispose hands back any bones already swapped and destroys the proxies created so
                // far.
                reason = ex.Message;
                created.Dispose();
                return false;
            }
        }

        /// <summary>World length of the two native arm segments, taken from the bind poses.</summary>
        internal static bool TryReferenceLengths(Character character, Transform root, Transform mid, Transform tip,
            out float upper, out float lower)
        {
            // The main renderer is tried first, then every other skinned renderer until one yields
            // plausible lengths.
            upper = lower = 0f;
            if (character == null || root == null || mid == null || tip == null) return false;

            var main = character.refs == null ? null : character.refs.mainRenderer;
            if (TryMeasure(main, out upper, out lower)) return true;
            foreach (var renderer in character.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer != main && TryMeasure(renderer, out upper, out lower)) return true;
            return false;

            // A bind pose maps world space to a bone's local space at bind time, so the inverse of
            // mid's bind pose applied to the origin gives mid's bind position, and root's bind
            // pose puts that into root local space. TransformVector through the live root then
            // applies current scale; a mid 0.3 along root's local x with unit scale gives upper
            // 0.3.
            bool TryMeasure(SkinnedMeshRenderer renderer, out float measuredUpper, out float measuredLower)
            {
                measuredUpper = measuredLower = 0f;
                if (renderer == null || renderer.sharedMesh == null || renderer.GetComponentInParent<ImportedModelLifetime>() != null) return false;
                var bones = renderer.bones;
                var binds = renderer.sharedMesh.bindposes;
                var r = Array.IndexOf(bones, root);
                var m = Array.IndexOf(bones, mid);
                var t = Array.IndexOf(bones, tip);
                // All three bones must be listed by the renderer and have a bind pose at their
                // index.
                if (r < 0 || m < 0 || t < 0 || r >= binds.Length || m >= binds.Length || t >= binds.Length) return false;
                var midInRoot = binds[r].MultiplyPoint3x4(binds[m].inverse.MultiplyPoint3x4(Vector3.zero));
                var tipInMid = binds[m].MultiplyPoint3x4(binds[t].inverse.MultiplyPoint3x4(Vector3.zero));
                measuredUpper = root.TransformVector(midInRoot).magnitude;
                measuredLower = mid.TransformVector(tipInMid).magnitude;
                // Accepts only finite lengths, each above 0.02, with a sum below 3.
                return !float.IsNaN(measuredUpper) && !float.IsInfinity(measuredUpper) && !float.IsNaN(measuredLower) && !float.IsInfinity(measuredLower)
                    && measuredUpper > 0.02f && measuredLower > 0.02f && measuredUpper + measuredLower < 3f;
            }
        }

        /// <summary>
        /// True for either shoulder or anything below it, hands and fingers included.
        /// </summary>
        private bool IsArmBone(Transform t)
        {
            return t != null && (t == _left.SourceRoot || t.IsChildOf(_left.SourceRoot) || t == _right.SourceRoot || t.IsChildOf(_right.SourceRoot));
        }

        /// <summary>
        /// The proxy region is everything under the hip, else under the torso, else only the arm
        /// subtrees; the head subtree is left out unless head animation is on. The answer changes
        /// as TryCreate fills in the hip and torso sources.
        /// </summary>
        private bool IsProxyBone(Transform t)
        {
            var root = _hipSource != null ? _hipSource : _torsoSource;
            if (t == null) return false;
            if (root == null) return IsArmBone(t);
            return (t == root || t.IsChildOf(root))
                && (_animateHead || _headSource == null || !t.IsChildOf(_headSource));
        }

        /// <summary>
        /// Collects MeshRenderers from the body-hiding references that sit under the native head
        /// and carry a MeshFilter; the HashSet drops references repeated across these lists. Each
        /// gets a disabled copy on the matching proxy object, with static render settings copied
        /// once; per-frame data is mirrored later by HeadMeshLease.Show.
        /// </summary>
        private void CreateHeadMeshes()
        {
            var hide = _character.refs?.hideTheBody;
            if (hide == null) return;
            var registered = new HashSet<MeshRenderer>();
            void Add(Renderer renderer)
            {
                var source = renderer as MeshRenderer;
                if ((object)source == null || !source.transform.IsChildOf(_headSource)
                    || !source.TryGetComponent<MeshFilter>(out var sourceMesh) || !registered.Add(source)) return;
                // Ensure builds the proxy chain for this renderer's transform under the head
                // proxy, which is allowed because this only runs when head animation is on.
                var proxyObject = Ensure(source.transform).gameObject;
                var filter = proxyObject.AddComponent<MeshFilter>();
                var proxyRenderer = proxyObject.AddComponent<MeshRenderer>();
                proxyRenderer.enabled = false;
                proxyRenderer.shadowCastingMode = source.shadowCastingMode;
                proxyRenderer.receiveShadows = source.receiveShadows;
                proxyRenderer.lightProbeUsage = source.lightProbeUsage;
                proxyRenderer.lightProbeProxyVolumeOverride = source.lightProbeProxyVolumeOverride;
                proxyRenderer.reflectionProbeUsage = source.reflectionProbeUsage;
                proxyRenderer.probeAnchor = source.probeAnchor;
                proxyRenderer.renderingLayerMask = source.renderingLayerMask;
                proxyRenderer.sortingLayerID = source.sortingLayerID;
                proxyRenderer.sortingOrder = source.sortingOrder;
                proxyRenderer.motionVectorGenerationMode = source.motionVectorGenerationMode;
                proxyRenderer.allowOcclusionWhenDynamic = source.allowOcclusionWhenDynamic;
                _headMeshes.Add(new HeadMeshLease { Source = source, Proxy = proxyRenderer, SourceMesh = sourceMesh, ProxyMesh = filter });
            }
            Add(hide.headRend);
            if (hide.face != null) foreach (var r in hide.face.GetComponentsInChildren<MeshRenderer>(true)) Add(r);
            if (hide.refs != null)
            {
                Add(hide.refs.headShadow);
                Add(hide.refs.accessoryRenderer);
                Add(hide.refs.blindRenderer);
                if (hide.refs.thirdEye != null) Add(hide.refs.thirdEye.GetComponent<Renderer>());
                if (hide.refs.playerHats != null) foreach (var r in hide.refs.playerHats) Add(r);
                if (hide.refs.hatShadowMeshFilter != null) Add(hide.refs.hatShadowMeshFilter.GetComponent<Renderer>());
            }
            // Created only here; when there is no hide reference, _headMeshes stays empty and Show
            // is never called with it.
            _headProperties = new MaterialPropertyBlock();
        }

        /// <summary>
        /// U and N convert component-wise between Unity and System.Numerics types for the
        /// ToolVisualArmMath calls.
        /// </summary>
        private static Quaternion U(System.Numerics.Quaternion q) { return new Quaternion(q.X, q.Y, q.Z, q.W); }
        private static System.Numerics.Vector3 N(Vector3 v) { return new System.Numerics.Vector3(v.x, v.y, v.z); }
        private static Vector3 U(System.Numerics.Vector3 v) { return new Vector3(v.X, v.Y, v.Z); }

        /// <summary>
        /// Finds the thigh, knee and foot by fixed paths; side "L" looks up "Hip_L/Leg_L", then
        /// "Knee_L" and "Foot_L". A missing joint yields no leg, while the shoe bone is optional.
        /// </summary>
        private LegProxy CreateLeg(string side)
        {
            if (_hipSource == null) return null;
            var thigh = _hipSource.Find("Hip_" + side + "/Leg_" + side);
            var knee = thigh == null ? null : thigh.Find("Knee_" + side);
            var foot = knee == null ? null : knee.Find("Foot_" + side);
            if (foot == null) return null;
            var shoe = knee.Find("ShoeWeight_" + side);
            return new LegProxy
            {
                Thigh = Ensure(thigh), Knee = Ensure(knee), Foot = Ensure(foot),
                NativeKnee = knee, NativeFoot = foot, Shoe = shoe == null ? null : Ensure(shoe), NativeShoe = shoe
            };
        }

        /// <summary>
        /// Returns the existing proxy, or creates one after recursively ensuring its parent, so the
        /// proxy chain mirrors the native one up to the region root; the root's proxy is parented
        /// to the native parent and so follows the native body. Bones outside the region throw.
        /// </summary>
        private Transform Ensure(Transform source)
        {
            if (_proxies.TryGetValue(source, out var existing)) return existing;
            if (!IsProxyBone(source)) throw new InvalidOperationException("proxy outside native upper body hierarchy");
            var parent = IsProxyBone(source.parent) ? Ensure(source.parent) : source.parent;
            var proxy = new GameObject("Pickaxe render bone " + source.name).transform;
            // Parenting without keeping world position and then copying local values puts the
            // proxy at the same world pose as its source.
            proxy.SetParent(parent, false);
            proxy.localPosition = source.localPosition;
            proxy.localRotation = source.localRotation;
            proxy.localScale = source.localScale;
            _proxies.Add(source, proxy);
            _sources.Add(proxy, source);
            _order.Add(source);
            return proxy;
        }

        /// <summary>
        /// Resets every proxy's local transform to its native bone's current one so each solve
        /// starts from this frame's animation instead of last frame's result. A destroyed source or
        /// proxy throws, which callers report as a failure.
        /// </summary>
        private void CopyNativePose()
        {
            foreach (var source in _order)
            {
                if (source == null || !_proxies.TryGetValue(source, out var proxy) || proxy == null)
                    throw new InvalidOperationException("native visual arm changed");
                proxy.localPosition = source.localPosition;
                proxy.localRotation = source.localRotation;
                proxy.localScale = source.localScale;
            }
        }

        /// <summary>
        /// Fails once disposed or when a renderer no longer uses the proxies; otherwise reports
        /// both proxy hand positions and palm points.
        /// </summary>
        internal bool TryGetRenderedGrip(out Vector3 left, out Vector3 right, out Vector3 leftPalm, out Vector3 rightPalm)
        {
            left = default(Vector3);
            right = default(Vector3);
            leftPalm = default(Vector3);
            rightPalm = default(Vector3);
            if (_disposed || !OwnsSkins()) return false;
            left = _left.Tip.position;
            right = _right.Tip.position;
            // Palm offsets are in hand-local space and come from ToolPoseRig.
            leftPalm = _left.Tip.TransformPoint(ToolPoseRig.LeftPickaxePalm);
            rightPalm = _right.Tip.TransformPoint(ToolPoseRig.RightPickaxePalm);
            return true;
        }

        /// <summary>
        /// Cosine between the right forearm direction and the hand's up axis; 1 when the hand's up
        /// points straight along the forearm.
        /// </summary>
        internal float RightGripAlignment()
        {
            return Vector3.Dot((_right.Tip.position - _right.Mid.position).normalized, _right.Tip.up);
        }

        /// <summary>
        /// Twist of the right hand about the forearm: the angle between elbow and hand right axes
        /// after both are projected onto the plane across the forearm.
        /// </summary>
        internal float RightWristRoll()
        {
            var forward = _right.Tip.position - _right.Mid.position;
            return Vector3.Angle(
                Vector3.ProjectOnPlane(_right.Mid.right, forward),
                Vector3.ProjectOnPlane(_right.Tip.right, forward));
        }

        /// <summary>
        /// Order matters: native pose copy, hips, torso, then arms, fingers and head. Half of the
        /// hip shift actually applied goes to the torso, and the torso rotation actually applied is
        /// passed to the arms so their helper bones turn with the body.
        /// </summary>
        internal bool Apply(Pose left, Pose right, Vector3 leftHint, Vector3 rightHint, Quaternion torsoMotion, Pose hipMotion, bool worldView, out string reason)
        {
            bool ApplyArms(Quaternion delta)
            {
                return _left.PrepareGeometry(delta) && _right.PrepareGeometry(delta)
                    && _left.Apply(left, leftHint, false, false)
                    && _right.Apply(right, rightHint, true, worldView);
            }
            reason = "render proxy ownership changed";
            TransientFailure = false;
            // Also fails when a renderer has lost its proxy bones, so a swapped renderer is never
            // driven blindly.
            if (_disposed || _character == null || _character != Character.localCharacter || !OwnsSkins()) return false;
            try
            {
                // In non-world views the head copies are hidden first so the native head renders.
                if (!worldView) HideHead();
                CopyNativePose();
                var shift = ApplyHips(hipMotion);
                var appliedMotion = ApplyTorso(torsoMotion, shift * 0.5f, left.position, right.position);
                var solved = ApplyArms(appliedMotion);
                // When body motion was applied and the arms failed, the pose is reset and the arms
                // are solved again with no body motion; the threshold 1e-8 on the squared shift is
                // 0.0001 in length.
                if (!solved && (appliedMotion != Quaternion.identity || shift.sqrMagnitude > 0.00000001f))
                {
                    CopyNativePose();
                    solved = ApplyArms(Quaternion.identity);
                }
                if (!solved)
                {
                    reason = "temporary render reach: " + GeometryDescription;
                    TransientFailure = true;
                    // Puts the proxies back on the native pose so this frame renders unbent.
                    SuspendFrame();
                    return false;
                }
                LeftError = Vector3.Distance(_left.Tip.position, left.position);
                RightError = Vector3.Distance(_right.Tip.position, right.position);
                // Fingers are posed from the two-handed melee source clip at frame 0.
                _fingers?.Apply(SourceFingerPoses.Find("M_Melee_TwoHanded"), 0f, true);
                if (worldView && _head != null) ApplyHead();
                reason = "render-only two-hand grip";
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Tries the full hip motion, then half, a quarter and an eighth, until both legs can keep
        /// their feet planted. The torso is a child of the hip, so its world pose is put back after
        /// each accepted hip move. Returns the hip offset actually used, or zero.
        /// </summary>
        private Vector3 ApplyHips(Pose motion)
        {
            if (_hip == null || _leftLeg == null || _rightLeg == null
                || motion.position.sqrMagnitude < 0.00000001f && motion.rotation == Quaternion.identity)
                return Vector3.zero;
            var torso = new Pose(_torso.position, _torso.rotation);
            var hip = new Pose(_hip.position, _hip.rotation);
            for (var scale = 1f; scale >= 0.125f; scale *= 0.5f)
            {
                var rotation = Quaternion.Slerp(Quaternion.identity, motion.rotation, scale);
                _hip.SetPositionAndRotation(hip.position + motion.position * scale, rotation * hip.rotation);
                Vector3 leftKnee; Quaternion leftThigh, leftKneeRotation;
                Vector3 rightKnee; Quaternion rightThigh, rightKneeRotation;
                if (_leftLeg.Plan(out leftKnee, out leftThigh, out leftKneeRotation)
                    && _rightLeg.Plan(out rightKnee, out rightThigh, out rightKneeRotation))
                {
                    _leftLeg.Apply(leftKnee, leftThigh, leftKneeRotation);
                    _rightLeg.Apply(rightKnee, rightThigh, rightKneeRotation);
                    _torso.SetPositionAndRotation(torso.position, torso.rotation);
                    return motion.position * scale;
                }
            }
            // No scale worked, so the hip returns to its starting pose.
            _hip.SetPositionAndRotation(hip.position, hip.rotation);
            return Vector3.zero;
        }

        private sealed class LegProxy
        {
            internal Transform Thigh, Knee, Foot, NativeKnee, NativeFoot, Shoe, NativeShoe;

            /// <summary>
            /// Solves thigh, knee and foot to reach the native foot, using the native knee as bend
            /// hint, then turns the solver's rotation deltas into absolute world rotations; the
            /// knee gets the thigh delta and then its own.
            /// </summary>
            internal bool Plan(out Vector3 knee, out Quaternion thighRotation, out Quaternion kneeRotation)
            {
                var solved = ToolVisualArmMath.Solve(
                    N(Thigh.position), N(Knee.position), N(Foot.position), N(NativeFoot.position), N(NativeKnee.position),
                    out var solvedKnee, out var thigh, out var lower);
                knee = U(solvedKnee);
                thighRotation = U(thigh) * Thigh.rotation;
                kneeRotation = U(lower) * U(thigh) * Knee.rotation;
                return solved;
            }

            internal void Apply(Vector3 knee, Quaternion thighRotation, Quaternion kneeRotation)
            {
                Thigh.rotation = thighRotation;
                Knee.SetPositionAndRotation(knee, kneeRotation);
                // The foot and shoe are snapped to their native world poses, so the feet stay
                // where the native animation put them.
                Foot.SetPositionAndRotation(NativeFoot.position, NativeFoot.rotation);
                if (Shoe != null && NativeShoe != null) Shoe.SetPositionAndRotation(NativeShoe.position, NativeShoe.rotation);
            }

            internal float FootError
            {
                get { return Vector3.Distance(Foot.position, NativeFoot.position); }
            }
        }

        /// <summary>
        /// Gives the head 55% of the proxy torso's rotation away from the native torso; a torso
        /// turned 20 degrees turns the head about 11. The collar moves halfway from its current
        /// proxy rotation toward that same offset, and head copies are then shown and counted.
        /// </summary>
        private void ApplyHead()
        {
            var headRotation = _torso.rotation * Quaternion.Inverse(_torsoSource.rotation);
            headRotation = Quaternion.Slerp(Quaternion.identity, headRotation, 0.55f);
            _head.rotation = headRotation * _headSource.rotation;
            if (_collar != null) _collar.rotation = Quaternion.Slerp(_collar.rotation, headRotation * _collarSource.rotation, 0.5f);
            _headMeshesShown = true;
            VisibleHeadMeshes = 0;
            foreach (var lease in _headMeshes) if (lease.Show(_headMaterials, _headProperties)) VisibleHeadMeshes++;
        }

        private void HideHead()
        {
            if (!_headMeshesShown) return;
            foreach (var lease in _headMeshes) lease.Hide();
            _headMeshesShown = false;
            VisibleHeadMeshes = 0;
        }

        /// <summary>
        /// False when any leased renderer was destroyed, got another mesh, or has a different root
        /// bone or any bone differing from the proxy array.
        /// </summary>
        private bool OwnsSkins()
        {
            foreach (var skin in _skins)
            {
                if (skin.Renderer == null || skin.Renderer.sharedMesh != skin.Mesh || skin.Renderer.rootBone != skin.ProxyRoot)
                    return false;
                var bones = skin.Renderer.bones;
                if (bones.Length != skin.Proxy.Length) return false;
                for (var i = 0; i < bones.Length; i++)
                    if (bones[i] != skin.Proxy[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Rotates the torso about its position and shifts it, then checks that each shoulder can
        /// still reach its wrist: ConstrainOrigin gets each arm's reach range, from the length
        /// difference plus 0.001 to the length sum minus 0.001. A fit counts when its origin lands
        /// within 0.05 of the wanted shift. Returns the rotation actually applied.
        /// </summary>
        private Quaternion ApplyTorso(Quaternion motion, Vector3 shift, Vector3 leftWrist, Vector3 rightWrist)
        {
            if (_torso == null || (motion == Quaternion.identity && shift.sqrMagnitude < 0.00000001f)) return Quaternion.identity;
            var pivot = _torso.position;
            var leftShoulder = _left.Root.position - pivot;
            var rightShoulder = _right.Root.position - pivot;
            bool Try(Quaternion rotation, Vector3 wanted, out Vector3 fitted)
            {
                var detached = ToolVisualArmMath.ConstrainOrigin(
                    N(wanted),
                    N(leftWrist - pivot - rotation * leftShoulder),
                    N(rightWrist - pivot - rotation * rightShoulder),
                    Mathf.Abs(_left.Upper - _left.Lower) + 0.001f,
                    Mathf.Abs(_right.Upper - _right.Lower) + 0.001f,
                    _left.Upper + _left.Lower - 0.001f,
                    _right.Upper + _right.Lower - 0.001f,
                    out var origin);
                fitted = U(origin);
                return detached && (wanted - fitted).sqrMagnitude <= 0.0025000002f;
            }
            var applied = motion;
            Vector3 positionShift;
            // When the full motion fails, eight bisection steps on the motion's scale keep the
            // largest passing scale, to within 1/256 of the range. Example: failing at 0.5 and
            // passing at 0.25 narrows the search to between 0.25 and 0.5.
            if (!Try(motion, shift, out positionShift))
            {
                var low = 0f;
                var high = 1f;
                applied = Quaternion.identity;
                positionShift = Vector3.zero;
                for (var i = 0; i < 8; i++)
                {
                    var scale = (low + high) * 0.5f;
                    var rotation = Quaternion.SlerpUnclamped(Quaternion.identity, motion, scale);
                    Vector3 trial;
                    if (Try(rotation, shift * scale, out trial))
                    {
                        low = scale;
                        applied = rotation;
                        positionShift = trial;
                    }
                    else high = scale;
                }
            }
            // The torso moves about its own position, so the shoulders follow from the rotation
            // applied here.
            _torso.SetPositionAndRotation(pivot + positionShift, applied * _torso.rotation);
            return applied;
        }

        /// <summary>
        /// Poses only the fingers, from a given clip frame, after resetting all proxies to the
        /// native pose; the reason then carries the finger grip's status.
        /// </summary>
        internal bool ApplyFingersOnly(SourceFingerClip fingers, float frame, out string reason)
        {
            reason = "finger render proxy ownership changed";
            if (_disposed || _character == null || _character != Character.localCharacter || !OwnsSkins()) return false;
            try
            {
                CopyNativePose();
                if (_fingers == null)
                {
                    reason = "native fingers: unsupported skin reference";
                    return false;
                }
                var applied = _fingers.Apply(fingers, frame, false);
                reason = _fingers.Status;
                return applied;
            }
            catch (Exception exception)
            {
                reason = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Drops this frame's bending: hides head copies and returns every proxy to the native
        /// pose; does nothing once disposed.
        /// </summary>
        internal void SuspendFrame()
        {
            if (_disposed) return;
            HideHead();
            CopyNativePose();
        }

        /// <summary>
        /// The first call builds the first-person skin from the main renderer's lease, marking
        /// which original bones belong to the arms; later calls reuse that result, and false is
        /// returned when there is none.
        /// </summary>
        internal bool ShowFirstPersonSkin()
        {
            if (_disposed || _character == null) return false;
            if (!_triedFirstPersonSkin)
            {
                _triedFirstPersonSkin = true;
                var skin = _skins.Find(candidate => candidate.Renderer == _character.refs.mainRenderer);
                if (skin != null)
                {
                    var armBones = Array.ConvertAll<Transform, bool>(skin.Original, IsArmBone);
                    _firstPersonSkin = FirstPersonPickaxeSkin.Create(skin.Renderer, armBones);
                }
            }
            return _firstPersonSkin?.Show() ?? false;
        }

        internal void HideFirstPersonSkin()
        {
            _firstPersonSkin?.Hide();
        }

        /// <summary>
        /// Runs once. Every skinned renderer on the character has any proxy bone or root bone
        /// mapped back through _sources, not only the leased ones. Only proxies whose native parent
        /// lies outside the region are destroyed; destroying a GameObject removes its children,
        /// including the head mesh copies.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            HideHead();
            _firstPersonSkin?.Dispose();
            if (_character != null)
            {
                foreach (var renderer in _character.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (renderer == null) continue;
                    var current = renderer.bones;
                    var changed = false;
                    for (var i = 0; i < current.Length; i++)
                    {
                        if (current[i] != null && _sources.TryGetValue(current[i], out var original))
                        {
                            current[i] = original;
                            changed = true;
                        }
                    }
                    if (changed) renderer.bones = current;
                    if (renderer.rootBone != null && _sources.TryGetValue(renderer.rootBone, out var root))
                        renderer.rootBone = root;
                }
            }
            foreach (var skin in _skins)
            {
                // The offscreen flag is restored only while it is still on.
                if (skin.Renderer != null && skin.Renderer.updateWhenOffscreen)
                    skin.Renderer.updateWhenOffscreen = skin.UpdateOffscreen;
            }
            foreach (var pair in _proxies)
            {
                if (pair.Value != null && !IsProxyBone(pair.Key.parent))
                    UnityEngine.Object.Destroy(pair.Value.gameObject);
            }
            _skins.Clear();
            _proxies.Clear();
            _sources.Clear();
            _order.Clear();
        }
        /// <summary>
        /// One arm's native joints and their proxies, with helper bones between joints, anatomical
        /// segment lengths (Upper, Lower) and the lengths last measured on the proxies.
        /// </summary>
        private sealed class ArmProxy
        {
            internal Transform SourceRoot, SourceMid, SourceTip, Root, Mid, Tip;
            internal readonly List<ValueTuple<Transform, Transform>> UpperHelpers = new List<ValueTuple<Transform, Transform>>();
            internal readonly List<ValueTuple<Transform, Transform>> LowerHelpers = new List<ValueTuple<Transform, Transform>>();
            internal float Upper, Lower;
            internal float NativeUpper, NativeLower;
            internal float TargetDistance;

            internal string Describe()
            {
                return "anatomical=" + Upper.ToString("F4") + "/" + Lower.ToString("F4")
                    + " physical=" + NativeUpper.ToString("F4") + "/" + NativeLower.ToString("F4")
                    + " target=" + TargetDistance.ToString("F4");
            }

            /// <summary>
            /// Measures the proxy segments, then has NormalizeSegments place elbow and hand for the
            /// anatomical lengths. Helper bones keep their native offset from the joint above,
            /// turned by the body rotation and scaled by the length ratio; an upper arm of 0.30
            /// measured at 0.25 scales the offsets by 1.2.
            /// </summary>
            internal bool PrepareGeometry(Quaternion bodyDelta)
            {
                if (SourceRoot == null || SourceMid == null || SourceTip == null || Root == null || Mid == null || Tip == null) return false;
                var rootPosition = Root.position;
                var midPosition = Mid.position;
                var tipPosition = Tip.position;
                NativeUpper = Vector3.Distance(rootPosition, midPosition);
                NativeLower = Vector3.Distance(midPosition, tipPosition);

                System.Numerics.Vector3 normalizedMid, normalizedTip;
                if (!ToolVisualArmMath.NormalizeSegments(N(rootPosition), N(midPosition), N(tipPosition), Upper, Lower, out normalizedMid, out normalizedTip))
                    return false;
                // Upper helpers are placed before the elbow moves, and lower helpers after it, so
                // each hangs off its segment's final start point.
                for (var i = 0; i < UpperHelpers.Count; i++)
                {
                    var pair = UpperHelpers[i];
                    pair.Item2.position = rootPosition + bodyDelta * (pair.Item1.position - SourceRoot.position) * (Upper / NativeUpper);
                }
                Mid.position = U(normalizedMid);
                for (var i = 0; i < LowerHelpers.Count; i++)
                {
                    var pair = LowerHelpers[i];
                    pair.Item2.position = Mid.position + bodyDelta * (pair.Item1.position - SourceMid.position) * (Lower / NativeLower);
                }
                Tip.position = U(normalizedTip);
                return true;
            }

            /// <summary>
            /// Solves the two-bone chain to the target with a bend hint. In follow-wrist mode, when
            /// the hand's up axis lines up poorly with the solved forearm (dot below 0.35), the
            /// hint moves from the elbow's outward side toward the thumb-down side: fully at -0.15,
            /// halfway at 0.1. The solve is then repeated with that hint.
            /// </summary>
            internal bool Apply(Pose target, Vector3 hint, bool distributeWristRoll = false, bool followWrist = false)
            {
                if (Root == null || Mid == null || Tip == null) return false;
                TargetDistance = Vector3.Distance(Root.position, target.position);
                System.Numerics.Vector3 mid;
                System.Numerics.Quaternion rootDelta, midDelta;
                if (!ToolVisualArmMath.Solve(
                    N(Root.position), N(Mid.position), N(Tip.position),
                    N(target.position), N(hint), out mid, out rootDelta, out midDelta))
                    return false;
                if (followWrist)
                {
                    var handUp = target.rotation * Vector3.up;
                    var stableAlignment = Vector3.Dot((target.position - U(mid)).normalized, handUp);
                    if (stableAlignment < 0.35f)
                    {
                        var shoulderAxis = (target.position - Root.position).normalized;
                        var padOut = Vector3.ProjectOnPlane(U(mid) - Root.position, shoulderAxis).normalized;
                        var thumbDown = Vector3.ProjectOnPlane(-handUp, shoulderAxis).normalized;
                        if (padOut.sqrMagnitude >= 0.001f && thumbDown.sqrMagnitude >= 0.001f)
                        {
                            var wristFollow = Mathf.InverseLerp(0.35f, -0.15f, stableAlignment);
                            var wristSide = Vector3.Slerp(padOut, thumbDown, wristFollow);
                            var adaptiveHint = Root.position + wristSide;
                            if (!ToolVisualArmMath.Solve(
                                N(Root.position), N(Mid.position), N(Tip.position),
                                N(target.position), N(adaptiveHint), out mid, out rootDelta, out midDelta))
                                return false;
                        }
                    }
                }
                // The solver returns rotation deltas, applied on top of the current world
                // rotations.
                Root.rotation = U(rootDelta) * Root.rotation;
                Mid.rotation = U(midDelta) * Mid.rotation;
                // Turns the forearm so its forward runs along the solved forearm and its up comes
                // from the hand's thumb direction, moving wrist roll into the forearm; skipped
                // when the thumb is nearly parallel to the forearm.
                if (distributeWristRoll)
                {
                    var forward = (target.position - U(mid)).normalized;
                    var thumb = Vector3.ProjectOnPlane(target.rotation * Vector3.right, forward);
                    if (thumb.sqrMagnitude > 0.0001f)
                        Mid.rotation = Quaternion.LookRotation(Vector3.Cross(thumb, forward), forward);
                }
                Mid.position = U(mid);
                Tip.position = target.position;
                Tip.rotation = target.rotation;
                // The hand is placed exactly on the target pose, and the result reports whether it
                // ended within 0.002 of it.
                return Vector3.Distance(Tip.position, target.position) < 0.002f;
            }
        }
    }
}
