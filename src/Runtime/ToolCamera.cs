/*
 * Drives a local over-the-shoulder camera around the game's own camera update. Harmony patches on
 * MainCameraMovement.LateUpdate call BeforeVanillaCamera, which rolls back the pose this rig last
 * wrote, and AfterVanillaCamera, which finds a collision-safe offset from a head pivot, writes the
 * camera pose and reveals the local body when the camera is far enough out. Tick and Release are
 * the outside switches: they set the request flags and undo the pose and body state. Static fields
 * hold the owned camera, character, eased distance and body snapshot across these calls. A
 * HideTheBody.Update prefix stops the native hiding while the rig holds a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeakFortnite.Runtime;

// Presentation-only local camera. Gameplay still aims from Character.Head; this
// view keeps the native MainCamera rotation and FOV while moving it beside the
// body. The desired offset is pulled in at once by a sphere sweep and eased
// back out when the way clears.
public static class ToolCameraRig
{
    public static Vector3 PivotPosition { get; private set; }
    public static Vector3 CameraPosition { get; private set; }
    public static Quaternion CameraRotation { get; private set; } = Quaternion.identity;
    /// <summary>
    /// Camera-space offset as right, up and back. SafeShoulderOffset falls back to this default
    /// when the value is non-finite or its length is outside 0.2 to 8.
    /// </summary>
    public static Vector3 ShoulderOffset = new(0.62f, 0.2f, -2.6f);
    public static float CollisionPadding = 0.045f;
    public static float MinimumCollisionRadius = 0.18f;
    public static bool ThirdPersonEnabled = true;
    /// <summary>
    /// Extra yaw in degrees about world up. Above 0.01 in size, it also makes the camera look back
    /// at the character instead of keeping the vanilla rotation.
    /// </summary>
    internal static float LabOrbitYaw;

    /// <summary>
    /// Reflected private members. Each use checks for null, so a missing member skips that test or
    /// takes the fallback path.
    /// </summary>
    private static readonly FieldInfo GodCamera = AccessTools.Field(typeof(MainCameraMovement), "isGodCam");
    private static readonly FieldInfo RocketCamera = AccessTools.Field(typeof(MainCameraMovement), "isRocketing");
    private static readonly FieldInfo CameraOverride = AccessTools.Field(typeof(MainCamera), "camOverride");
    private static readonly FieldInfo BodyShowing = AccessTools.Field(typeof(HideTheBody), "isShowing");
    private static readonly MethodInfo ToggleBody = AccessTools.Method(typeof(HideTheBody), "Toggle", new[] { typeof(bool) });
    private static readonly int VertexGhost = Shader.PropertyToID("_VertexGhost");
    /// <summary>
    /// One hit buffer shared by every cast in this class; it is grown by doubling and stays grown.
    /// </summary>
    private static RaycastHit[] _cameraHits = new RaycastHit[64];

    private static bool _requested;
    private static bool _editing;
    private static bool _engaged;
    // Remember only the last pose written by this component. The restore below
    // is strictly a rollback for that same last pose: if another writer has
    // changed the camera afterwards, LateUpdate observes a divergent transform
    // and clears ownership without overwriting that writer's state.
    private static bool _hasAppliedPose;
    private static Transform _camera;
    private static Vector3 _vanillaPosition;
    private static Vector3 _appliedPosition;
    private static Quaternion _vanillaRotation;
    private static Quaternion _appliedRotation;
    private static Character _character;
    private static BodyVisibility _visibility;
    /// <summary>
    /// _distance is the eased offset length. _collisionDistance is the last unsmoothed safe length,
    /// which only Describe reads.
    /// </summary>
    private static float _distance;
    private static float _collisionDistance;
    private static bool _logged;

    public static bool IsActive => _engaged;
    public static bool IsEditing => _editing;

    /// <summary>
    /// Turning off either the passed flag or ThirdPersonEnabled releases everything. If the local
    /// character has changed, the old pose and body are undone and the distance is reset, so the
    /// next apply starts fresh.
    /// </summary>
    public static void Tick(bool active, bool editing)
    {
        _requested = active && ThirdPersonEnabled;
        _editing = editing;
        if (!active || !ThirdPersonEnabled)
        {
            Release();
            return;
        }
        if (_character != null && _character != Character.localCharacter)
        {
            RestoreOwnedPose();
            RestoreBody();
            _character = null;
            _engaged = false;
            _distance = 0;
        }
    }

    /// <summary>
    /// Full teardown. It also zeroes LabOrbitYaw and forgets the camera, so the next apply captures
    /// it again.
    /// </summary>
    public static void Release()
    {
        _requested = _editing = false;
        LabOrbitYaw = 0;
        RestoreOwnedPose();
        RestoreBody();
        _engaged = false;
        _character = null;
        _camera = null;
        _distance = 0;
    }

    /// <summary>
    /// Undoing the owned pose before the vanilla update means that code starts from the pose it
    /// wrote itself, not from the shoulder pose.
    /// </summary>
    internal static void BeforeVanillaCamera(MainCameraMovement movement)
    {
        if (_camera != null && movement is Component component && component.transform == _camera)
            RestoreOwnedPose();
    }

    internal static void AfterVanillaCamera(MainCameraMovement movement)
    {
        if (movement is not Component component || MainCamera.instance == null || component.transform != MainCamera.instance.transform)
            return;
        // When the rig cannot run, ownership is dropped without a restore, because the camera
        // already holds the pose the vanilla update just wrote.
        if (!_requested || !CanUseRig(movement))
        {
            _hasAppliedPose = false;
            RestoreBody();
            _engaged = false;
            _distance = 0;
            return;
        }

        var local = Character.localCharacter;
        var camera = MainCamera.instance.transform;
        // A new camera or character clears _engaged, so the distance below snaps to the safe value
        // instead of easing from a stale one.
        if (_camera != camera || _character != local)
        {
            RestoreBody();
            _camera = camera;
            _character = local;
            _distance = 0;
            _engaged = false;
        }

        _vanillaPosition = camera.position;
        _vanillaRotation = camera.rotation;
        var lens = camera.GetComponent<Camera>();
        var offset = SafeShoulderOffset();
        PivotPosition = local.Head + Vector3.up * 0.08f;
        Quaternion pose = _vanillaRotation;
        if (Mathf.Abs(LabOrbitYaw) > 0.01f)
            pose = Quaternion.AngleAxis(LabOrbitYaw, Vector3.up) * pose;
        // Rotation keeps length, so desired equals the offset length: about 2.68 for the default
        // offset. SafeShoulderOffset's 0.2 minimum keeps the division finite.
        Vector3 desiredWorld = pose * offset;
        float desired = desiredWorld.magnitude;
        Vector3 direction = desiredWorld / desired;

        float targetDistance = FindSafeDistance(
            PivotPosition,
            CollisionRadius(lens),
            direction,
            desired,
            local);

        // Pulling in is immediate and pushing out is eased. At 60 fps the factor is 1 -
        // exp(-10/60), about 0.15, so each frame covers about 15% of the remaining gap. Unscaled
        // time keeps the rate independent of time scale.
        if (!_engaged || targetDistance < _distance)
        {
            _distance = targetDistance;
        }
        else
        {
            _distance = UnityEngine.Mathf.Lerp(
                _distance,
                targetDistance,
                1f - UnityEngine.Mathf.Exp(-10f * UnityEngine.Time.unscaledDeltaTime));
        }
        _collisionDistance = targetDistance;
        CameraPosition = PivotPosition + direction * UnityEngine.Mathf.Min(_distance, targetDistance);
        // With orbit yaw the camera aims at a point 0.4 below the head; otherwise it keeps the
        // vanilla rotation.
        CameraRotation = Mathf.Abs(LabOrbitYaw) > 0.01f
            ? Quaternion.LookRotation(local.Head - Vector3.up * 0.4f - CameraPosition, Vector3.up)
            : _vanillaRotation;

        // BeforeVanillaCamera has already cleared ownership, so returning here writes nothing and
        // claims no pose for this frame.
        if (!Finite(CameraPosition))
            return;

        // The body is revealed only when the eased offset is at least 0.7, so a camera pulled
        // close to the head leaves the native hiding in place.
        if (_distance >= 0.7f)
            ShowLocalBody(local);
        else
            RestoreBody();

        camera.SetPositionAndRotation(CameraPosition, CameraRotation);
        _appliedPosition = CameraPosition;
        _appliedRotation = CameraRotation;
        _hasAppliedPose = true;
        _engaged = true;
        if (!_logged)
        {
            Debug.Log("PEAK Building: local over-shoulder tool camera enabled. Vanilla rotation/FOV retained; terrain sphere collision enabled.");
            _logged = true;
        }
    }

    private static Vector3 SafeShoulderOffset()
    {
        var offset = ShoulderOffset;
        return Finite(offset) && offset.magnitude >= 0.2f && offset.magnitude <= 8f
            ? offset
            : new Vector3(0.62f, 0.2f, -2.6f);
    }

    /// <summary>
    /// Example: near plane 0.3, FOV 60 and aspect 16/9 give 0.3 × tan 30° (0.577) × sqrt(1 + 3.16)
    /// ≈ 0.353. Adding 0.025 gives 0.378, which beats the configured 0.18 and stays under the 0.45
    /// cap.
    /// </summary>
    private static float CollisionRadius(Camera camera)
    {
        float configured = Mathf.Clamp(MinimumCollisionRadius, 0.1f, 0.4f);
        if (camera == null)
            return configured;
        // The near plane can be wider than the over-shoulder head capsule and
        // narrower than the diagonal body box at wide FOV. Cover the camera mesh
        // but leave doorways and ordinary corners usable.
        float frustumMesh = camera.nearClipPlane * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f)
            * Mathf.Sqrt(1f + camera.aspect * camera.aspect);
        return Mathf.Clamp(Mathf.Max(configured, frustumMesh + 0.025f), 0.1f, 0.45f);
    }

    /// <summary>
    /// The camera's direction depends on its own position, so five passes refine it. Each pass aims
    /// from the last estimate at the target, rotates the offset direction and probes again from the
    /// head pivot. LabOrbitYaw and easing are ignored here.
    /// </summary>
    internal static Pose PredictShoulderAim(Character character, Vector3 head, Vector3 target, Camera camera)
    {
        Vector3 pivot = head + Vector3.up * 0.08f;
        Vector3 offset = SafeShoulderOffset();
        float desired = offset.magnitude;
        float radius = CollisionRadius(camera);
        Vector3 cameraPosition = pivot;
        for (int pass = 0; pass < 5; pass++)
        {
            Vector3 direction = Quaternion.LookRotation(target - cameraPosition, Vector3.up) * (offset / desired);
            cameraPosition = pivot + direction * FindSafeDistance(pivot, radius, direction, desired, character);
        }
        return new Pose(cameraPosition, Quaternion.LookRotation(target - cameraPosition, Vector3.up));
    }

    // A sphere cast's hit distance already accounts for its radius; the plain
    // ray probe subtracts the camera radius explicitly.
    internal static float FindSafeDistance(Vector3 pivot, float radius, Vector3 direction, float desired, Character local)
    {
        // Padding is at least 0.01. Only hits that SceneObstruction.IsSolid accepts for this
        // character shorten the result, which stays between 0 and desired. Example: a solid
        // surface at 1.5 with padding 0.045 gives 1.455 from the sphere cast, and 1.275 from the
        // ray with radius 0.18.
        float padding = Mathf.Max(0.01f, CollisionPadding);
        float result = desired;
        int count;
        do
        {
            // When a cast fills the buffer, the buffer doubles and the cast repeats. Once it grows
            // past 4096 the loop ends and uses the 4096 hits from the last full cast.
            count = Physics.SphereCastNonAlloc(pivot, radius, direction, _cameraHits, desired + padding, ~0, QueryTriggerInteraction.Ignore);
            if (count < _cameraHits.Length) break;
            Array.Resize(ref _cameraHits, _cameraHits.Length * 2);
        }
        while (_cameraHits.Length <= 4096);
        for (int index = 0; index < count; index++)
            if (SceneObstruction.IsSolid(_cameraHits[index].collider, local))
                result = Mathf.Min(result, Mathf.Max(0, _cameraHits[index].distance - padding));
        do
        {
            count = Physics.RaycastNonAlloc(pivot, direction, _cameraHits, desired + padding, ~0, QueryTriggerInteraction.Ignore);
            if (count < _cameraHits.Length) break;
            Array.Resize(ref _cameraHits, _cameraHits.Length * 2);
        }
        while (_cameraHits.Length <= 4096);
        for (int index = 0; index < count; index++)
            if (SceneObstruction.IsSolid(_cameraHits[index].collider, local))
                result = Mathf.Min(result, Mathf.Max(0, _cameraHits[index].distance - radius - padding));
        return result;
    }

    // Whether a scout's head sphere, current or predicted, blocks the ray from
    // the view to the point.
    internal static bool ScoutOccludes(
        Character scout,
        Vector3 view,
        Vector3 point,
        Vector3? predictedHead = null)
    {
        Vector3 head = predictedHead ?? scout.Head;
        // A scout whose head is right at the view does not count as occluding.
        if ((view - head).sqrMagnitude < 0.49f)
            return false;

        Vector3 ray = point - view;
        float length = ray.magnitude;
        if (length <= 0.001f)
            return false;
        Vector3 direction = ray / length;
        // Point-to-line test. The vector to a point 0.12 above the head is projected onto the ray;
        // if the projection falls between view and point and the perpendicular distance is under
        // 0.37, the sphere blocks.
        Vector3 toScout = head + Vector3.up * 0.12f - view;
        float along = Vector3.Dot(toScout, direction);
        if (along > 0f && along < length)
        {
            const float scoutRadius = 0.37f;
            if ((toScout - direction * along).sqrMagnitude < scoutRadius * scoutRadius)
                return true;
        }

        // A predicted head is tested only against the sphere above; the
        // collider cast reflects the current pose.
        if (predictedHead.HasValue)
            return false;

        // With the current pose, a ray up to the point counts as occluded only when a collider it
        // hits maps to this same scout; scenery and other characters are ignored.
        int count;
        do
        {
            count = Physics.RaycastNonAlloc(view, direction, _cameraHits, length, ~0, QueryTriggerInteraction.Ignore);
            if (count < _cameraHits.Length) break;
            Array.Resize(ref _cameraHits, _cameraHits.Length * 2);
        }
        while (_cameraHits.Length <= 4096);
        for (int index = 0; index < count; index++)
        {
            if (CharacterRagdoll.TryGetCharacterFromCollider(_cameraHits[index].collider, out Character hit) && hit == scout)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The rig is off while the local character is missing, not fully conscious, dead or passed
    /// out, and during loading, spectating, god camera or rocket camera. It is also off while
    /// MainCamera holds an override, where Unity's null check treats a destroyed override as none.
    /// </summary>
    private static bool CanUseRig(MainCameraMovement movement)
    {
        var local = Character.localCharacter;
        if (local == null || local.data == null || !local.data.fullyConscious || local.data.dead || local.data.fullyPassedOut || LoadingScreenHandler.loading)
            return false;
        if (MainCameraMovement.IsSpectating)
            return false;
        if (GodCamera != null && (bool)GodCamera.GetValue(movement))
            return false;
        if (RocketCamera != null && (bool)RocketCamera.GetValue(movement))
            return false;
        object activeOverride = CameraOverride == null ? null : CameraOverride.GetValue(MainCamera.instance);
        return !(activeOverride is UnityEngine.Object unityOverride && unityOverride != null);
    }

    /// <summary>
    /// The vanilla pose is put back only if the camera still matches the applied pose within 0.001
    /// units and 0.025 degrees; ownership is dropped either way.
    /// </summary>
    private static void RestoreOwnedPose()
    {
        if (!_hasAppliedPose)
            return;
        if (_camera != null && Vector3.SqrMagnitude(_camera.position - _appliedPosition) < 1e-6f
            && Quaternion.Angle(_camera.rotation, _appliedRotation) < 0.025f)
            _camera.SetPositionAndRotation(_vanillaPosition, _vanillaRotation);
        _hasAppliedPose = false;
    }

    // Preserve the body/hat state that preceded the first show. LateUpdate may
    // re-show/hide it as the camera nears a wall, but never leaves HideTheBody
    // permanently altered.
    private static void ShowLocalBody(Character character)
    {
        // Skips hiders whose nearest Character parent is someone else. When the owned snapshot
        // already covers this hider it returns, so the original state is never replaced by the
        // revealed one.
        var hider = character.refs == null ? null : character.refs.hideTheBody;
        if (hider == null || hider.GetComponentInParent<Character>() != character)
            return;
        if (_visibility != null && _visibility.Hider == hider)
            return;
        RestoreBody();
        _visibility = RevealBody(character, hider);
    }

    // Temporary reveal for a camera-only preview, disposed by the caller; it is
    // not stored in the owned visibility slot.
    internal static IDisposable RevealBodyForCamera(Character character)
    {
        // Returns null when the owned slot already covers this hider, since a second snapshot
        // would record values that are already revealed.
        var hider = character == null ? null : character.refs?.hideTheBody;
        if (hider == null || hider.GetComponentInParent<Character>() != character || _visibility?.Hider == hider)
            return null;
        return RevealBody(character, hider);
    }

    private static BodyVisibility RevealBody(Character character, HideTheBody hider)
    {
        // State is recorded before anything changes, so Dispose can put back exactly what was
        // there.
        var snapshot = new BodyVisibility
        {
            Hider = hider,
            Character = character,
            Showing = BodyShowing != null && (bool)BodyShowing.GetValue(hider),
            ShadowActive = hider.shadowCaster != null && hider.shadowCaster.activeSelf,
            ShadowHatActive = hider.shadowCasterHat != null && hider.shadowCasterHat.activeSelf
        };

        CaptureRenderer(snapshot, hider.body);
        CaptureRenderer(snapshot, hider.headRend);
        CaptureRenderer(snapshot, hider.sash);
        CaptureRenderer(snapshot, hider.medal);
        if (hider.costumes != null)
            foreach (var renderer in hider.costumes)
                CaptureRenderer(snapshot, renderer);
        if (hider.face != null)
            foreach (var renderer in hider.face.GetComponentsInChildren<Renderer>(true))
                CaptureRenderer(snapshot, renderer);
        if (hider.refs != null && hider.refs.playerHats != null)
            foreach (var renderer in hider.refs.playerHats)
                CaptureRenderer(snapshot, renderer);

        // Prefers the game's Toggle(true). Without that method it zeroes the recorded ghost values
        // and disables both shadow casters by hand.
        if (ToggleBody != null)
            ToggleBody.Invoke(hider, new object[] { true });
        else
        {
            foreach (var pair in snapshot.GhostValues)
                if (pair.Key != null)
                    pair.Key.SetFloat(VertexGhost, 0f);
            if (hider.shadowCaster != null)
                hider.shadowCaster.SetActive(false);
            if (hider.shadowCasterHat != null)
                hider.shadowCasterHat.SetActive(false);
        }
        return snapshot;
    }

    private static void CaptureRenderer(BodyVisibility snapshot, Renderer renderer)
    {
        // Renderers under another character are skipped, and each material is recorded only once,
        // keeping its first value.
        if (renderer == null || renderer.GetComponentInParent<Character>() != snapshot.Character)
            return;
        foreach (var material in renderer.materials)
            if (material != null && material.HasProperty(VertexGhost) && !snapshot.GhostValues.ContainsKey(material))
                snapshot.GhostValues.Add(material, material.GetFloat(VertexGhost));
    }

    /// <summary>
    /// The slot is cleared before disposing, so this path disposes a snapshot at most once.
    /// </summary>
    private static void RestoreBody()
    {
        var snapshot = _visibility;
        _visibility = null;
        snapshot?.Dispose();
    }

    /// <summary>
    /// Native body updates run unless the rig is requested and engaged and holds a snapshot for
    /// this hider on the current local character.
    /// </summary>
    internal static bool AllowNativeBodyUpdate(HideTheBody hider)
        => !_requested || !_engaged || _visibility == null || (_visibility.Hider != hider)
            || _visibility.Character != Character.localCharacter;

    public static string Describe()
        => $"ToolCamera requested={_requested} active={_engaged} editing={_editing} offset={ShoulderOffset} distance={_distance:F2} collision={_collisionDistance:F2} body={_visibility != null} pivot={PivotPosition} camera={CameraPosition}";

    private static bool Finite(Vector3 value)
        => !float.IsNaN(value.x) && !float.IsInfinity(value.x)
        && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
        && !float.IsNaN(value.z) && !float.IsInfinity(value.z);

    private sealed class BodyVisibility : IDisposable
    {
        public HideTheBody Hider;
        public Character Character;
        public bool Showing;
        public bool ShadowActive;
        public bool ShadowHatActive;
        public readonly Dictionary<Material, float> GhostValues = new();

        /// <summary>
        /// The show flag and shadow objects are restored only while the hider still exists, then
        /// the ghost value of each material that still exists.
        /// </summary>
        public void Dispose()
        {
            if (Hider != null)
            {
                if (ToggleBody != null)
                    ToggleBody.Invoke(Hider, new object[] { Showing });
                if (Hider.shadowCaster != null)
                    Hider.shadowCaster.SetActive(ShadowActive);
                if (Hider.shadowCasterHat != null)
                    Hider.shadowCasterHat.SetActive(ShadowHatActive);
            }
            foreach (var pair in GhostValues)
                if (pair.Key != null)
                    pair.Key.SetFloat(VertexGhost, pair.Value);
        }
    }
}

// Restore the owned pose before the vanilla camera moves and apply the
// shoulder pose after it.
[HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
internal static class ToolShoulderCameraPatch
{
    /// <summary>
    /// First priority on the prefix and last on the postfix put the rollback before, and the
    /// shoulder pose after, other patches on the same method.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(MainCameraMovement __instance) => ToolCameraRig.BeforeVanillaCamera(__instance);

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(MainCameraMovement __instance) => ToolCameraRig.AfterVanillaCamera(__instance);
}

[HarmonyPatch(typeof(HideTheBody), "Update")]
internal static class ToolLocalBodyVisibilityPatch
{
    /// <summary>
    /// Returning false skips the original HideTheBody.Update for that frame, keeping the revealed
    /// body visible.
    /// </summary>
    private static bool Prefix(HideTheBody __instance) => ToolCameraRig.AllowNativeBodyUpdate(__instance);
}
