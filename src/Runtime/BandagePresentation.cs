/*
 * Replaces the bandage item's native look with an imported, bone-animated held model and a static
 * pickup mesh. A postfix on Item.Awake loads the shared pose catalog once, instantiates both
 * models under the item and calls Initialize. Initialize fits the models to the native renderers
 * and only then hides those renderers. Any failure destroys what was created and logs a warning,
 * so the native look stays. After that, SetState switches the visible mesh, use events start an
 * apply cue, and LateUpdate maps cast progress onto the Into, Cycle and Out tracks.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PeakFortnite.Runtime;

// Imported bandage model placed in the hand, with a separate pickup mesh
// fitted to the native dropped footprint. Animation samples are validated
// strictly when loaded.
internal sealed class BandagePresentation : MonoBehaviour
{
    /// <summary>
    /// Compared by IsBandages both bare and with the "(Clone)" suffix that instantiated copies
    /// carry.
    /// </summary>
    internal const string Prefab = "Bandages";
    internal const string HeldModel = "FNBR_Bandages_Gadget";
    internal const string PickupModel = "SM_Bandages_Mark_II";
    internal const string ApplyCue = "BandageApply";
    internal const string PickupCue = "BandagePickup";

    /// <summary>
    /// Also applied to the roll-base offset in Initialize, so the anchor point stays where it was
    /// computed after scaling.
    /// </summary>
    private const float HeldScale = 1.25f;
    private const float PickupScale = .80f;
    /// <summary>
    /// Held-model bone used as the placement anchor; if it is absent, the dictionary lookup in
    /// Initialize throws and the install is rolled back.
    /// </summary>
    private const string RollBase = "bandageBaseScale";

    [Serializable] private sealed class Track
    {
        public int Frames;
        public float FrameRate;
        public float[] Positions, Rotations, Scales;

        /// <summary>
        /// Arrays are flat, frame-major then bone: 3 floats per position or scale, 4 per rotation.
        /// For 10 frames and 20 bones that is 600, 800 and 600 floats. The 3L and 4L force long
        /// arithmetic so large counts cannot overflow int.
        /// </summary>
        public bool Valid(int bones) =>
            Frames > 0 && FrameRate > 0 &&
            Positions?.Length == Frames * bones * 3L &&
            Rotations?.Length == Frames * bones * 4L &&
            Scales?.Length == Positions.Length;
    }

    /// <summary>
    /// Bones fixes the bone order shared by every track's per-frame block.
    /// </summary>
    [Serializable] private sealed class PoseCatalog
    {
        public int Version;
        public string[] Bones;
        public Track Idle, Into, Cycle, Out;
        /// <summary>
        /// MontageSeconds is the span that cast progress 0..1 maps onto. Into covers [0,
        /// IntoSeconds), Cycle loops until OutStartSeconds, and Out then runs at OutRate times real
        /// time.
        /// </summary>
        public float MontageSeconds, IntoSeconds, CycleSeconds,
            OutStartSeconds, OutRate;
    }

    /// <summary>
    /// Static and shared by every instance; it is set only after the catalog passes validation.
    /// </summary>
    private static PoseCatalog _poses;
    private Item _item;
    private SkinnedMeshRenderer _held;
    private MeshRenderer _dropped;
    private Transform[] _bones;
    private bool _using, _primaryUse;

    internal Renderer Surface =>
        _item.itemState == ItemState.Held ? _held : _dropped;
    internal (Renderer HeldSurface, Renderer DroppedSurface)
        CookingSurfaces => (_held, _dropped);
    internal FortniteCuePlayer.CuePlayback UsePlayback { get; private set; }
    /// <summary>
    /// True only during a primary use whose tracked apply cue is still playing at a non-zero mix
    /// volume.
    /// </summary>
    internal bool ReplacesNativeCompletion =>
        _using && _primaryUse && _item.isUsingPrimary &&
        UsePlayback is { Stopped: false } &&
        FortniteAudio.MixVolume > 0;

    /// <summary>
    /// Prepares both models on every call but reads the catalog only until one loads. A throw
    /// leaves _poses null, so the next call retries.
    /// </summary>
    internal static void Prepare()
    {
        ChestModelPool.Prepare(HeldModel);
        ChestModelPool.Prepare(PickupModel);
        if (_poses != null) return;
        var catalog = BuildSerializer.Deserialize<PoseCatalog>(File.ReadAllText(
            Path.Combine(FortniteModelLoader.ModelRoot, HeldModel + ".poses.json")));
        var bones = catalog?.Bones?.Length ?? 0;
        // Requires 0 < IntoSeconds < OutStartSeconds < MontageSeconds. Into 0.5, OutStart 2.0 and
        // Montage 2.5 pass; Into 2.0 with OutStart 2.0 fails.
        if (catalog is not { Version: 1, } || bones == 0 ||
            catalog.Idle?.Valid(bones) != true ||
            catalog.Into?.Valid(bones) != true ||
            catalog.Cycle?.Valid(bones) != true ||
            catalog.Out?.Valid(bones) != true ||
            catalog.MontageSeconds <= catalog.OutStartSeconds ||
            catalog.OutStartSeconds <= catalog.IntoSeconds ||
            catalog.IntoSeconds <= 0 || catalog.CycleSeconds <= 0 ||
            catalog.OutRate <= 0)
            throw new InvalidDataException("Invalid source Bandages animation");
        _poses = catalog;
    }

    private static bool IsBandages(Item item) =>
        item != null && (item.name == Prefab || item.name == Prefab + "(Clone)");

    /// <summary>
    /// Maps the renderer's box into item space. Each half-extent axis is transformed, and the
    /// absolute components are summed per axis, giving the box that encloses the rotated one. A 90°
    /// turn about y swaps the x and z extents.
    /// </summary>
    private static Bounds LocalBounds(Transform item, Renderer renderer)
    {
        var matrix = item.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
        var b = renderer.localBounds;
        var ex = matrix.MultiplyVector(Vector3.right * b.extents.x);
        var ey = matrix.MultiplyVector(Vector3.up * b.extents.y);
        var ez = matrix.MultiplyVector(Vector3.forward * b.extents.z);
        return new Bounds(matrix.MultiplyPoint3x4(b.center), 2 * new Vector3(
            Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
            Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
            Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z)));
    }

    private void Initialize(Item item, SkinnedMeshRenderer held,
        MeshRenderer dropped, Renderer[] native)
    {
        _item = item;
        _held = held;
        _dropped = dropped;
        // native[0] exists because the installer returns early on an empty list; the footprint is
        // the union of every native box.
        var footprint = LocalBounds(item.transform, native[0]);
        foreach (var r in native.Skip(1))
            footprint.Encapsulate(LocalBounds(item.transform, r));
        // ToDictionary throws on duplicate bone names, and the lookups below throw on names the
        // skin lacks; both are caught by the installer.
        var bonesByName = _held.bones.ToDictionary(
            bone => bone.name, StringComparer.Ordinal);
        _bones = _poses.Bones.Select(name => bonesByName[name]).ToArray();
        // The idle first frame is posed before the roll base is measured, so placement uses that
        // pose.
        ApplyPose(_poses.Idle, 0);
        var hand = item.transform.Find("Hand_R");
        var source = hand?.GetComponentInChildren<MeshRenderer>(true);
        if (source == null)
            throw new InvalidDataException("Native Bandages right palm is unavailable");
        var palm = item.transform.InverseTransformPoint(
            source.transform.TransformPoint(source.localBounds.center));
        var center = _held.transform.InverseTransformPoint(bonesByName[RollBase].position);
        // Target point for the roll base: the palm centre plus fixed offsets, one of them turned
        // by the hand's local rotation.
        var topLocal = palm + hand.localRotation * (Vector3.up * .110f) +
            Vector3.up * .037f;
        var rotation = Quaternion.Euler(0, 90, 0);
        var centerLocal = center + Vector3.down * .043f;
        // Solves localPosition + rotation * (centerLocal * HeldScale) = topLocal, so the scaled,
        // turned anchor lands on the target.
        _held.transform.SetLocalPositionAndRotation(
            topLocal - rotation * (centerLocal * HeldScale), rotation);
        _held.transform.localScale *= HeldScale;
        // Skinned bounds are used for culling, so they are grown by 0.35 to keep animated bones
        // from being culled.
        var heldBounds = _held.localBounds;
        heldBounds.Expand(.35f);
        _held.localBounds = heldBounds;
        var dropBounds = _dropped.localBounds;
        _dropped.transform.localScale *= PickupScale;
        // Uses the unscaled bounds times PickupScale to centre the pickup on the footprint and
        // rest its bottom on the footprint's bottom. Footprint min.y 0 and mesh min.y -0.1 give y
        // = 0.08.
        var pose = footprint.center - dropBounds.center * PickupScale;
        pose.y = footprint.min.y - dropBounds.min.y * PickupScale;
        _dropped.transform.localPosition = pose;
        RefreshSurface();
        // Every subscription here is removed in OnDestroy.
        _item.OnPrimaryStarted += BeginPrimary;
        _item.OnPrimaryCancelled += StopUse;
        _item.OnPrimaryFinishedCast += StopUse;
        _item.OnSecondaryStarted += BeginSecondary;
        _item.OnSecondaryCancelled += StopUse;
        _item.OnSecondaryFinishedCast += StopUse;
        // Hidden last, so a throw anywhere above leaves the native renderers visible.
        foreach (var renderer in native) renderer.forceRenderingOff = true;
    }

    private void RefreshSurface()
    {
        var held = _item.itemState == ItemState.Held;
        // Leaving the held state ends any use before the held model is deactivated.
        if (!held) StopUse();
        _held.gameObject.SetActive(held);
        _dropped.gameObject.SetActive(!held);
        _item.mainRenderer = Surface;
    }

    private void BeginPrimary() => BeginUse(primary: true);
    private void BeginSecondary() => BeginUse(primary: false);

    private void BeginUse(bool primary)
    {
        // Any earlier use is ended first, stopping its cue and restoring idle. UsePlayback stays
        // null when the cue is not tracked.
        StopUse();
        _using = true;
        _primaryUse = primary;
        UsePlayback = null;
        if (FortniteCuePlayer.PlayTracked(ApplyCue, transform.position,
            FortniteAudio.MixVolume, out var playback))
            UsePlayback = playback;
    }

    private void StopUse()
    {
        // The guard makes repeated cancel and finish events, and OnDisable, harmless.
        if (!_using) return;
        _using = false;
        _primaryUse = false;
        UsePlayback?.Stop();
        ApplyPose(_poses.Idle, 0);
    }

    private void LateUpdate()
    {
        if (!_using) return;
        // Checked every frame as well as through the finish events.
        if (_item.finishedCast) { StopUse(); return; }
        // With Montage 2.5, Into 0.5, Cycle 0.6 and OutStart 2.0, progress 0.5 gives 1.25 s, which
        // plays Cycle at (0.75 % 0.6) = 0.15 s. Progress 0.9 gives 2.25 s, which plays Out at 0.25
        // × OutRate.
        var seconds = Mathf.Clamp01(_item.castProgress) * _poses.MontageSeconds;
        if (seconds < _poses.IntoSeconds) ApplyPose(_poses.Into, seconds);
        else if (seconds < _poses.OutStartSeconds)
            ApplyPose(_poses.Cycle,
                (seconds - _poses.IntoSeconds) % _poses.CycleSeconds);
        else
            ApplyPose(_poses.Out,
                (seconds - _poses.OutStartSeconds) * _poses.OutRate);
    }

    private void ApplyPose(Track clip, float seconds)
    {
        // A fractional frame index clamped to the clip. At 30 fps, 0.05 s gives 1.5, which blends
        // frames 1 and 2 halfway. On the last frame, right equals left.
        var cursor = Mathf.Clamp(seconds * clip.FrameRate, 0, clip.Frames - 1);
        var left = Mathf.FloorToInt(cursor);
        var right = Mathf.Min(left + 1, clip.Frames - 1);
        var blend = cursor - left;
        for (var bone = 0; bone < _bones.Length; bone++)
        {
            // Block index frame × bone count + bone. ReadVector and ReadRotation multiply it by 3
            // or 4 to find the floats.
            var a = left * _bones.Length + bone;
            var b = right * _bones.Length + bone;
            _bones[bone].SetLocalPositionAndRotation(
                Vector3.Lerp(ReadVector(clip.Positions, a), ReadVector(clip.Positions, b), blend),
                Quaternion.Slerp(ReadRotation(clip.Rotations, a), ReadRotation(clip.Rotations, b), blend));
            _bones[bone].localScale = Vector3.Lerp(
                ReadVector(clip.Scales, a), ReadVector(clip.Scales, b), blend);
        }
    }

    private static Vector3 ReadVector(float[] values, int i) =>
        new(values[3 * i], values[3 * i + 1], values[3 * i + 2]);

    private static Quaternion ReadRotation(float[] values, int i) =>
        new(values[4 * i], values[4 * i + 1], values[4 * i + 2], values[4 * i + 3]);

    private void OnDisable() => StopUse();

    private void OnDestroy()
    {
        // _item is null when Initialize never ran, so there is nothing to unsubscribe.
        if (_item == null) return;
        _item.OnPrimaryStarted -= BeginPrimary;
        _item.OnPrimaryCancelled -= StopUse;
        _item.OnPrimaryFinishedCast -= StopUse;
        _item.OnSecondaryStarted -= BeginSecondary;
        _item.OnSecondaryCancelled -= StopUse;
        _item.OnSecondaryFinishedCast -= StopUse;
    }

    [HarmonyPatch(typeof(Item), "Awake")]
    private static class Install
    {
        private static void Postfix(Item __instance)
        {
            if (!IsBandages(__instance)) return;
            // Skips renderers named "Hand" and anything under a HandVisual; an item with none left
            // keeps its native look.
            var native = __instance.GetComponentsInChildren<Renderer>(true)
                .Where(r => r is MeshRenderer or SkinnedMeshRenderer &&
                    r.name != "Hand" && r.GetComponentInParent<HandVisual>() == null)
                .ToArray();
            if (native.Length == 0) return;
            GameObject held = null;
            GameObject pickup = null;
            BandagePresentation presentation = null;
            try
            {
                Prepare();
                if (!ChestModelPool.TryInstantiateTool(HeldModel, __instance.transform, out held) ||
                    !ChestModelPool.TryInstantiateTool(PickupModel, __instance.transform, out pickup) ||
                    !held.TryGetComponent<SkinnedMeshRenderer>(out var skin) ||
                    !pickup.TryGetComponent<MeshRenderer>(out var dropped))
                    throw new InvalidDataException(
                        "Source Bandages held or pickup mesh could not load");
                presentation = __instance.gameObject.AddComponent<BandagePresentation>();
                presentation.Initialize(__instance, skin, dropped, native);
            }
            catch (Exception exception)
            {
                // Rolls back a partial install, and destroying the component also runs its
                // OnDestroy unsubscribes.
                if (presentation != null) Destroy(presentation);
                if (held != null) Destroy(held);
                if (pickup != null) Destroy(pickup);
                Debug.LogWarning("Original Bandages unavailable: " + exception.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Item), "SetState")]
    private static class PresentationState
    {
        private static void Postfix(Item __instance)
        {
            // Runs after every SetState; only items carrying the component react.
            if (__instance.TryGetComponent<BandagePresentation>(out var presentation))
                presentation.RefreshSurface();
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "OnPickupAccepted")]
    private static class AcceptedPickup
    {
        // Cue a Bandages item only; other pickups keep their native audio.
        private static void Prefix(byte slotID, Character ___character)
        {
            // The null-conditional chain skips the cue when the character, player or slot is
            // missing.
            if (IsBandages(___character?.player?.GetItemSlot(slotID)?.prefab))
                FortniteCuePlayer.Play(
                    PickupCue, ___character.Center, FortniteAudio.MixVolume);
        }
    }
}
