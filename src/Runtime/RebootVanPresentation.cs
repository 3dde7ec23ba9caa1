/*
 * Replaces each revival checkpoint's native statue with a van model and reshapes how revivals play
 * out around it, using Harmony patches on the game's chest classes. A postfix on `Luggage.Awake`
 * attaches this component to every `RespawnChest`. `Start` then fits the van onto the checkpoint
 * platform or the ground, builds its collider, rear outlet and effects, and hides the native
 * renderers, sounds and colliders. The static `Prepare` loads the shared mesh, bounds and four
 * wheel contact points once; `TryPose` and the platform fit read those caches. Further patches
 * move the interaction centre, lift arrivals above the van, stagger revival RPCs and route loot to
 * the rear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    internal sealed class RebootVanPresentation : MonoBehaviour
    {
        /// <summary>
        /// Pool key used both to prepare the source model and to instantiate each van's copy.
        /// </summary>
        internal const string Model = "RebootVan";
        /// <summary>
        /// Height above the van's pivot where revived players arrive. `AirArrival` uses it to place
        /// arrivals, and `FindArrivalVan` and `ContainsArrival` use it to recognise them, so
        /// changing it moves both together.
        /// </summary>
        internal const float SourceSpawnHeight = 40f;
        /// <summary>
        /// Seconds between staggered revivals: the nth revival after the first waits n times this
        /// value.
        /// </summary>
        internal const float SourceReviveInterval = 3f;
        /// <summary>
        /// Static caches shared by all vans. `_mesh` is assigned last in `Prepare` and also serves
        /// as its "already prepared" flag.
        /// </summary>
        private static Mesh _mesh;
        private static Bounds _bounds;
        private static Vector3[] _wheelContacts;
        private RespawnChest _native;
        private Renderer _surface;
        /// <summary>
        /// Last spent state applied to the visuals; `LateUpdate` compares it with the chest to
        /// detect a transition.
        /// </summary>
        private bool _spent;
        private bool _arrivalRiftClaimed;
        /// <summary>
        /// Number of revival RPCs routed through `StaggerRevival` for this van; it only increments,
        /// and its value picks each revival's delay.
        /// </summary>
        private int _revivalsScheduled;
        /// <summary>
        /// Reused property block, so state changes do not allocate a new block.
        /// </summary>
        private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
        private FortniteCuePlayer.CuePlayback _ambient;
        private FortniteCuePlayer.CuePlayback _hologram;

        internal RebootHologram IdleLogo { get; private set; }
        internal RebootHologram StartupLogo { get; private set; }
        internal RebootBeams IdleBeams { get; private set; }
        internal RebootSquares StartupSquares { get; private set; }
        internal RebootSquares PedestalSquares { get; private set; }
        internal RebootPedestal PedestalGlow { get; private set; }
        internal RebootScreen Screen { get; private set; }
        internal RebootClosingFlash ClosingFlash { get; private set; }
        /// <summary>
        /// Human-readable outcome of the fit. It is replaced by the pose reason on success, or by a
        /// "native statue retained" message on failure.
        /// </summary>
        internal string FitResult { get; private set; } = "waiting for checkpoint activation";
        internal FortniteCuePlayer.CuePlayback AmbientPlayback => _ambient;
        internal FortniteCuePlayer.CuePlayback HologramPlayback => _hologram;
        internal Renderer Surface => _surface;
        internal MeshCollider Body { get; private set; }
        internal Transform RearOutlet { get; private set; }
        /// <summary>
        /// Before `Start` creates the outlet, this falls back to the van's backward axis.
        /// </summary>
        internal Vector3 RearDirection => RearOutlet != null ? RearOutlet.forward : -transform.forward;

        /// <summary>
        /// Both accessors call `Prepare` first, so callers never see unpopulated caches.
        /// </summary>
        internal static Bounds SourceBounds { get { Prepare(); return _bounds; } }
        internal static IReadOnlyList<Vector3> WheelContacts { get { Prepare(); return _wheelContacts; } }

        /// <summary>
        /// Validates the audio cues and prepares every effect type before touching the model. Any
        /// throw leaves `_mesh` null, so the next call retries the whole preparation instead of
        /// using half-filled caches.
        /// </summary>
        internal static void Prepare()
        {
            if (_mesh != null) return;
            FortniteCuePlayer.ValidateAction("RebootVanAmbient");
            FortniteCuePlayer.ValidateAction("RebootVanHologram");
            RebootHologram.Prepare();
            RebootBeams.Prepare();
            RebootSquares.Prepare();
            RebootPedestal.Prepare();
            RebootScreen.Prepare();
            GameObject source = ChestModelPool.Prepare(Model);
            if (source == null) throw new InvalidOperationException("Original Reboot Van is unavailable");
            Mesh mesh = source.GetComponent<MeshFilter>().sharedMesh;
            Bounds bounds = mesh.bounds;
            Vector3[] contacts = FindWheelContacts(mesh, bounds);
            // This edits the shared mesh in place; the `_mesh` guard ensures the flip happens only
            // once.
            RestoreScreenUVs(mesh, source.GetComponent<MeshRenderer>().sharedMaterials);
            // Pre-bakes non-convex collision data for the shared mesh, so each van's
            // `MeshCollider` can reuse it.
            Physics.BakeMesh(mesh.GetEntityId(), false);
            _wheelContacts = contacts;
            _bounds = bounds;
            _mesh = mesh;
        }

        /// <summary>
        /// Flips the V coordinate of vertices used only by the screen submesh; for example, a V of
        /// 0.2 becomes 0.8. It throws when no screen vertices exist or when any are shared with
        /// body submeshes, since flipping shared vertices would also distort the body.
        /// </summary>
        private static void RestoreScreenUVs(Mesh mesh, Material[] materials)
        {
            var screen = new HashSet<int>();
            var body = new HashSet<int>();
            for (int index = 0; index < mesh.subMeshCount; index++)
            {
                int[] indices = mesh.GetIndices(index);
                // A submesh counts as screen purely by its material's shader name; every other
                // submesh counts as body.
                if (materials[index].shader.name == "PeakFortnite/RebootScreenURP") screen.UnionWith(indices);
                else body.UnionWith(indices);
            }
            if (screen.Count == 0 || screen.Overlaps(body)) throw new InvalidOperationException("The original Reboot screen must have dedicated UV vertices");
            Vector2[] uv = mesh.uv;
            foreach (int index in screen) uv[index].y = 1f - uv[index].y;
            mesh.uv = uv;
        }

        /// <summary>
        /// Averages the lowest vertices (within 0.001 of the bounds bottom) in each quadrant around
        /// the bounds centre, giving four local-space wheel contacts. Bit 0 of the index means the
        /// +x side and bit 1 the +z side: a vertex with x above centre and z below centre lands in
        /// slot 1. It throws if any quadrant is empty, which also avoids dividing by zero.
        /// </summary>
        private static Vector3[] FindWheelContacts(Mesh mesh, Bounds bounds)
        {
            var contacts = new Vector3[4];
            var counts = new int[4];
            foreach (Vector3 vertex in mesh.vertices)
            {
                if (vertex.y > bounds.min.y + 0.001f) continue;
                int quadrant = (vertex.x >= bounds.center.x ? 1 : 0) + (vertex.z >= bounds.center.z ? 2 : 0);
                contacts[quadrant] += vertex;
                counts[quadrant]++;
            }
            for (int index = 0; index < contacts.Length; index++)
            {
                if (counts[index] == 0) throw new InvalidOperationException("Original Reboot Van wheel contact geometry is incomplete");
                contacts[index] /= counts[index];
            }
            return contacts;
        }

        internal static MeshCollider FindNativePlatform(RespawnChest native)
        {
            // The platform is a sibling named "Cube" under the chest's parent, accepted only if
            // its collider mesh has that exact name. A chest with no parent yields null.
            GameObject cube = native.transform.parent?.Find("Cube")?.gameObject;
            var platform = cube?.GetComponent<MeshCollider>();
            return platform != null && platform.sharedMesh != null && platform.sharedMesh.name == "Tower Simplified collider" ? platform : null;
        }

        /// <summary>
        /// With an active platform, the anchor is the platform mesh's centre x,y at its maximum
        /// local z, moved into world space. Without one, the anchor is the chest position lowered
        /// to its lowest renderer bound. It returns false only for a non-finite anchor; a failed
        /// wheel fit still succeeds with zero offset.
        /// </summary>
        internal static bool TryPose(RespawnChest native, out Pose pose, out string reason)
        {
            Prepare();
            MeshCollider platform = FindNativePlatform(native);
            var renderers = native.GetComponentsInChildren<MeshRenderer>(true);
            bool hasPlatform = platform != null && platform.enabled && platform.gameObject.activeInHierarchy;
            Vector3 anchor = native.transform.position;
            var up = Vector3.up;
            if (hasPlatform)
            {
                Bounds platformBounds = platform.sharedMesh.bounds;
                anchor = platform.transform.TransformPoint(new Vector3(platformBounds.center.x, platformBounds.center.y, platformBounds.max.z));
                // The platform's local +z axis is treated as a surface normal; the
                // inverse-transpose keeps it perpendicular under non-uniform scale.
                up = platform.transform.localToWorldMatrix.inverse.transpose.MultiplyVector(Vector3.forward).normalized;
            }
            else if (renderers.Length != 0)
            {
                anchor.y = renderers.Min(renderer => renderer.bounds.min.y);
            }
            Vector3 forward = Vector3.ProjectOnPlane(native.transform.forward, up);
            // If the chest's forward is parallel to `up`, its projection vanishes, so a forward is
            // rebuilt from the right axis.
            if (forward.sqrMagnitude <= 0.0001f) forward = Vector3.Cross(native.transform.right, up);
            Quaternion facing = Quaternion.LookRotation(forward, up);
            if (!ChestReplacement.Finite(anchor.y) || !ChestReplacement.Finite(anchor.x) || !ChestReplacement.Finite(anchor.z))
            {
                pose = default;
                reason = "invalid native revival checkpoint anchor";
                return false;
            }
            // Subtracting the rotated horizontal centre of the wheels centres the wheel footprint,
            // rather than the mesh pivot, on the anchor.
            var center = Vector3.zero;
            foreach (Vector3 wheel in _wheelContacts) center += wheel;
            center /= _wheelContacts.Length;
            Vector3 localCenter = facing * new Vector3(center.x, 0f, center.z);
            Vector3 centered = anchor - localCenter;
            bool fitsPlatform = TryPlatformOffset(native, hasPlatform ? platform : null, centered, facing, up, out float platformOffset);
            float offset = fitsPlatform ? platformOffset : 0f;
            // Raising by `-min.y` puts the mesh bottom at anchor plus support. For example,
            // `min.y` of -0.3 and an offset of 0.05 place the pivot 0.35 above the anchor along
            // `up`.
            Vector3 position = centered + up * (offset - _bounds.min.y);
            pose = new Pose(position, facing);
            reason = fitsPlatform ? "all four original wheels supported by the checkpoint platform" : "full-size original van centered over the native revival checkpoint";
            return true;
        }

        /// <summary>
        /// Casts from 0.75 above each rotated wheel contact down 1.5 units, so each support height
        /// (0.75 minus hit distance) lies between -0.75 and 0.75. A platform hit must face within
        /// about 11° of `up`. Ground hits ignore triggers, rigidbodies, the chest's own children
        /// and build pieces, and the highest remaining support wins. The fit fails on any
        /// unsupported wheel or a spread over 0.02; otherwise the offset is the mean. For example,
        /// supports of 0.10, 0.11, 0.10 and 0.11 have a spread of 0.01 and give an offset of 0.105.
        /// </summary>
        private static bool TryPlatformOffset(RespawnChest native, Collider platform, Vector3 centered, Quaternion facing, Vector3 up, out float offset)
        {
            var lowest = float.PositiveInfinity;
            var highest = float.NegativeInfinity;
            offset = 0f;
            foreach (Vector3 wheel in _wheelContacts)
            {
                Vector3 probe = centered + facing * new Vector3(wheel.x, 0f, wheel.z) + up * 0.75f;
                var wheelSupport = float.NegativeInfinity;
                if (platform != null)
                {
                    if (!platform.Raycast(new Ray(probe, -up), out RaycastHit hit, 1.5f) || Vector3.Dot(hit.normal, up) < 0.98f) return false;
                    wheelSupport = 0.75f - hit.distance;
                }
                else
                {
                    foreach (RaycastHit hit in Physics.RaycastAll(probe, -up, 1.5f, BuildSession.TerrainMask, QueryTriggerInteraction.Ignore))
                    {
                        if (hit.normal.y < 0.98f || hit.rigidbody != null || hit.transform.IsChildOf(native.transform)
                            || hit.collider.GetComponentInParent<BuildPieceTag>() != null) continue;
                        wheelSupport = Mathf.Max(wheelSupport, 0.75f - hit.distance);
                    }
                }
                if (float.IsNegativeInfinity(wheelSupport)) return false;
                lowest = Mathf.Min(lowest, wheelSupport);
                highest = Mathf.Max(highest, wheelSupport);
                offset += wheelSupport;
            }
            if (highest - lowest > 0.02f) return false;
            offset /= _wheelContacts.Length;
            return true;
        }

        /// <summary>
        /// Waits one physics step and one frame before fitting, so the raycasts in `TryPose` see
        /// the scene's colliders.
        /// </summary>
        private IEnumerator Start()
        {
            yield return new WaitForFixedUpdate();
            yield return null;
            if (_native == null || !isActiveAndEnabled) yield break;
            GameObject surface = null;
            try
            {
                // On a failed pose the native statue is left untouched.
                if (!TryPose(_native, out Pose pose, out string reason)) { FitResult = "native statue retained: " + reason; yield break; }
                Collider[] nativeColliders = _native.GetComponentsInChildren<Collider>(true);
                Collider nativeBody = nativeColliders.FirstOrDefault(c => !c.isTrigger);
                Renderer[] nativeRenderers = _native.GetComponentsInChildren<Renderer>(true);
                // Sets the base class's `_mr` field to the renderer array captured before the van
                // is parented in, so it holds only the native renderers.
                AccessTools.Field(typeof(Luggage), "_mr").SetValue(_native, nativeRenderers);
                surface = ChestModelPool.Instantiate(Model, _native.transform);
                surface.transform.SetPositionAndRotation(pose.position, pose.rotation);
                // The van is a child of the chest, so inherited scale is cancelled with its
                // reciprocal: a parent scale of 2 gives a local scale of 0.5. Zero or non-finite
                // scale throws, because the reciprocal would be infinite.
                Vector3 scale = surface.transform.lossyScale;
                if (scale.x == 0f || scale.y == 0f || scale.z == 0f || !ChestReplacement.Finite(scale.x) || !ChestReplacement.Finite(scale.y) || !ChestReplacement.Finite(scale.z))
                    throw new InvalidOperationException("Native statue transform cannot preserve the source van scale");
                surface.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);

                // The collider takes the layer of the native's first non-trigger collider, or this
                // object's layer, and copies its physics material and contact offset, so the van
                // keeps the native layer and contact settings.
                var collider = new GameObject("Original Reboot Van physical surface") { layer = nativeBody != null ? nativeBody.gameObject.layer : gameObject.layer };
                collider.transform.SetParent(surface.transform, false);
                Body = collider.AddComponent<MeshCollider>();
                Body.sharedMesh = _mesh;
                if (nativeBody != null)
                {
                    Body.sharedMaterial = nativeBody.sharedMaterial;
                    Body.contactOffset = nativeBody.contactOffset;
                }
                _surface = surface.GetComponent<Renderer>();
                var rear = new GameObject("Reboot Van rear loot outlet");
                rear.transform.SetParent(surface.transform, false);
                // Places the outlet at the centre of the rear face, pushed out by the default
                // contact offset and turned 180° so its forward points away from the van.
                rear.transform.localPosition = new Vector3(_bounds.center.x, _bounds.center.y, _bounds.min.z - Physics.defaultContactOffset);
                rear.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                RearOutlet = rear.transform;
                IdleLogo = RebootHologram.Create(surface.transform, false);
                StartupLogo = RebootHologram.Create(surface.transform, true);
                IdleBeams = RebootBeams.Create(surface.transform);
                StartupSquares = RebootSquares.Create(surface.transform, true);
                PedestalSquares = RebootSquares.Create(surface.transform, false);
                PedestalGlow = RebootPedestal.Create(surface.transform);
                // The closing flash is optional: its failure only logs, whereas any other failure
                // here aborts the whole setup.
                try { ClosingFlash = RebootClosingFlash.Create(surface.transform); }
                catch (Exception flashFailure) { Debug.LogWarning("Reboot closing flash unavailable: " + flashFailure.Message); }
                Screen = RebootScreen.Create(this, _surface);
                // Native renderers are hidden, not destroyed. Colliders are disabled before
                // `Destroy` because destruction is deferred to the end of the frame.
                foreach (Renderer renderer in nativeRenderers) renderer.forceRenderingOff = true;
                foreach (SFX_PlayOneShot cue in _native.GetComponentsInChildren<SFX_PlayOneShot>(true)) cue.enabled = false;
                foreach (Collider body in nativeColliders)
                {
                    body.enabled = false;
                    Destroy(body);
                }
                FitResult = reason;
                ApplyState();
                StartAmbient();
            }
            catch (Exception exception)
            {
                // Destroying the surface also removes the collider, outlet and effects, since all
                // are its children.
                if (surface != null) Destroy(surface);
                FitResult = "native statue retained: " + exception.Message;
                Debug.LogWarning("Original Reboot Van unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Copies the chest's spent flag, shows the idle and startup effects only while unspent,
        /// and writes black emission into the renderer's property block once spent.
        /// </summary>
        private void ApplyState()
        {
            if (_surface == null) return;
            _spent = _native.IsSpent;
            if (IdleLogo != null) IdleLogo.gameObject.SetActive(!_spent);
            if (StartupLogo != null) StartupLogo.gameObject.SetActive(!_spent);
            if (IdleBeams != null) IdleBeams.gameObject.SetActive(!_spent);
            if (StartupSquares != null) StartupSquares.gameObject.SetActive(!_spent);
            if (PedestalSquares != null) PedestalSquares.gameObject.SetActive(!_spent);
            if (PedestalGlow != null) PedestalGlow.gameObject.SetActive(!_spent);
            _surface.GetPropertyBlock(_properties);
            if (_spent) _properties.SetColor("_EmissionColor", Color.black);
            _surface.SetPropertyBlock(_properties);
        }

        private void StartAmbient()
        {
            // Skips if not yet fitted, already spent, inactive or already playing. `OnEnable` can
            // run before `Start` has built the surface, so `Start` calls this again afterwards.
            if (_surface == null || _native == null || _native.IsSpent || !isActiveAndEnabled || (_ambient != null && _ambient.Active)) return;
            if (FortniteCuePlayer.PlayTracked("RebootVanAmbient", _surface.transform.position, 1f, out _ambient)) _ambient.SetGain(ChestReplacement.MixGain);
        }

        private void LateUpdate()
        {
            if (_surface == null) return;
            // Only a change in the spent flag reapplies state. Becoming spent stops the ambient
            // loop and plays the hologram cue once.
            if (_native.IsSpent != _spent)
            {
                ApplyState();
                if (_spent)
                {
                    _ambient?.Stop();
                    FortniteCuePlayer.PlayTracked("RebootVanHologram", _surface.transform.position, ChestReplacement.MixGain, out _hologram);
                }
            }
            // Gain is refreshed every frame so mix changes apply to a loop that is already
            // playing.
            _ambient?.SetGain(ChestReplacement.MixGain);
        }

        private void OnEnable() { StartAmbient(); }
        /// <summary>
        /// Both cues stop whenever the van is disabled or destroyed; re-enabling restarts only the
        /// ambient loop.
        /// </summary>
        private void OnDisable() { _ambient?.Stop(); _hologram?.Stop(); }
        private void OnDestroy() { _ambient?.Stop(); _hologram?.Stop(); }

        [HarmonyPatch(typeof(Luggage), "Center")]
        private static class InteractionCenter
        {
            /// <summary>
            /// Once a van is fitted, the chest's interaction centre becomes the centre of the van
            /// renderer's bounds.
            /// </summary>
            private static void Postfix(Luggage __instance, ref Vector3 __result)
            {
                var van = __instance.GetComponent<RebootVanPresentation>();
                if (van?._surface != null) __result = van._surface.bounds.center;
            }
        }

        [HarmonyPatch(typeof(RespawnChest), "RespawnAllPlayersHere")]
        private static class StaggerRevival
        {
            /// <summary>
            /// Finds the single call to `PhotonView.RPC(string, RpcTarget, object[])`; if it is
            /// missing or appears more than once, the method is left unchanged with a warning. The
            /// call becomes a call to `Send`, with an `ldarg.0` (the chest instance) inserted
            /// before it, so the stack matches `Send`'s parameters.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var code = instructions.ToList();
                MethodInfo rpc = AccessTools.Method(typeof(PhotonView), "RPC", new Type[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
                int index = rpc == null ? -1 : code.FindIndex(instruction => instruction.Calls(rpc));
                if (index < 0 || index != code.FindLastIndex(instruction => instruction.Calls(rpc)))
                {
                    Debug.LogWarning("Reboot Van revival timing hook could not find the native revival RPC");
                    return code;
                }
                var argument = new CodeInstruction(OpCodes.Ldarg_0);
                // Moving the call's labels to the inserted load keeps any branch that targeted the
                // call pushing the chest first.
                code[index].MoveLabelsTo(argument);
                code[index].opcode = OpCodes.Call;
                code[index].operand = AccessTools.Method(typeof(StaggerRevival), nameof(Send));
                code.Insert(index, argument);
                return code;
            }

            /// <summary>
            /// Falls back to a plain RPC unless the van is fitted, active, and the arrival point in
            /// `arguments[0]` is within its arrival sphere. Within the sphere, the first revival is
            /// immediate and later ones wait their ordinal times three seconds, so the second waits
            /// 3 s and the third 6 s.
            /// </summary>
            private static void Send(PhotonView view, string method, RpcTarget target, object[] arguments, RespawnChest chest)
            {
                var van = chest.GetComponent<RebootVanPresentation>();
                if (van?._surface == null || !van.isActiveAndEnabled || !van.ContainsArrival((Vector3)arguments[0]))
                {
                    view.RPC(method, target, arguments);
                    return;
                }
                int ordinal = van._revivalsScheduled++;
                if (ordinal == 0)
                {
                    view.RPC(method, target, arguments);
                    return;
                }
                van.StartCoroutine(SendLater(view, method, target, arguments, ordinal * SourceReviveInterval));
            }

            /// <summary>
            /// The room is captured at scheduling time. After the wait, the RPC is sent only if
            /// this client is still master in the same room, the view still exists, and its
            /// character is still dead or fully passed out. This skips players who recovered in the
            /// meantime.
            /// </summary>
            private static IEnumerator SendLater(PhotonView view, string method, RpcTarget target, object[] arguments, float delay)
            {
                Room room = PhotonNetwork.CurrentRoom;
                yield return new WaitForSeconds(delay);
                if (PhotonNetwork.IsMasterClient && ReferenceEquals(room, PhotonNetwork.CurrentRoom) && view != null
                    && view.TryGetComponent(out Character character) && character.data != null
                    && (character.data.dead || character.data.fullyPassedOut)) view.RPC(method, target, arguments);
            }
        }

        [HarmonyPatch(typeof(RespawnChest), "get_RandomRevivePoint")]
        private static class AirArrival
        {
            /// <summary>
            /// Replaces the revive point with one 40 units above the van, keeping the native
            /// point's offset from the chest position shifted 5 units along chest up. For example,
            /// native chest + up·5 + (1,0,0) becomes van + (0,40,0) + (1,0,0). It keeps the native
            /// point if the parasol setup throws or the open umbrella model is unavailable.
            /// </summary>
            private static void Postfix(RespawnChest __instance, ref Vector3 __result)
            {
                var van = __instance.GetComponent<RebootVanPresentation>();
                if (van?._surface == null) return;
                try
                {
                    RebootGlide.NativeParasol();
                    if (ChestModelPool.Prepare("VictoryUmbrella_Open") == null) return;
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("Retaining native revival height: " + exception.Message);
                    return;
                }
                Vector3 offset = __result - __instance.transform.position - __instance.transform.up * 5f;
                __result = van._surface.transform.position + Vector3.up * SourceSpawnHeight + offset;
            }
        }

        [HarmonyPatch(typeof(RespawnChest), "SpawnItems")]
        private static class RearLoot
        {
            /// <summary>
            /// Keeps the number of spawn spots but points every one at the rear outlet, so all loot
            /// leaves from the back of the van.
            /// </summary>
            private static void Prefix(RespawnChest __instance, ref List<Transform> spawnSpots)
            {
                var van = __instance.GetComponent<RebootVanPresentation>();
                if (van?.RearOutlet == null || spawnSpots == null) return;
                spawnSpots = Enumerable.Repeat(van.RearOutlet, spawnSpots.Count).ToList();
            }
        }

        internal static bool IsVanArrival(Vector3 position, int segment) => FindArrivalVan(position, segment) != null;

        /// <summary>
        /// Returns the nearest fitted van whose arrival point is within a squared distance of 4.01
        /// (about 2 units). A negative segment matches any segment. Starting `best` at the
        /// threshold makes it the cutoff, and the negated comparison also rejects NaN distances.
        /// </summary>
        internal static RebootVanPresentation FindArrivalVan(Vector3 position, int segment)
        {
            RebootVanPresentation found = null;
            float best = 4.01f;
            foreach (RebootVanPresentation van in FindObjectsByType<RebootVanPresentation>(FindObjectsSortMode.None))
            {
                if (van._native == null || van._surface == null || segment >= 0 && (int)van._native.SegmentNumber != segment) continue;
                Vector3 source = van._surface.transform.position + Vector3.up * SourceSpawnHeight;
                float distance = (position - source).sqrMagnitude;
                if (!(distance <= best)) continue;
                best = distance;
                found = van;
            }
            return found;
        }

        /// <summary>
        /// Returns true only on the first call for this van.
        /// </summary>
        internal bool TryClaimArrivalRift()
        {
            if (_arrivalRiftClaimed) return false;
            _arrivalRiftClaimed = true;
            return true;
        }

        /// <summary>
        /// Uses the same squared radius as `FindArrivalVan`, but checks only this van and ignores
        /// segments.
        /// </summary>
        private bool ContainsArrival(Vector3 position)
        {
            Vector3 source = _surface.transform.position + Vector3.up * SourceSpawnHeight;
            return (position - source).sqrMagnitude <= 4.01f;
        }

        [HarmonyPatch(typeof(Luggage), "Awake")]
        private static class Install
        {
            /// <summary>
            /// Runs after every `Luggage.Awake`, but only respawn chests get the component, and an
            /// existing one is reused rather than duplicated.
            /// </summary>
            private static void Postfix(Luggage __instance)
            {
                if (__instance is not RespawnChest native) return;
                var van = native.GetComponent<RebootVanPresentation>() ?? native.gameObject.AddComponent<RebootVanPresentation>();
                van._native = native;
            }
        }
    }
}
