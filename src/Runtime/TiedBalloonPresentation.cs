/*
 * Replaces a tied balloon's native renderer and line renderer with a skinned model whose bones
 * follow the native start and end points every frame. A postfix on TiedBalloon.RPC_Init adds the
 * component, and Fit checks the model, records a per-bone pose relative to the end-to-neck line,
 * reparents the bones to the model root and then hides the native visuals. LateUpdate first plays
 * an authored deployment track, loaded once into static state and shared by every instance, for
 * its length in seconds; after that it pins the shell bones to the start point and spreads the
 * rope bones along the tether. It also mirrors the native colour index as a tint.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal sealed class TiedBalloonPresentation : MonoBehaviour
{
    [Serializable]
    private sealed class DeployTrack
    {
        public int Version;
        public int Frames;
        public float Seconds;
        public string[] Bones;
        /// <summary>
        /// Flat arrays indexed by frame * bone count + bone, holding one float per entry for Along
        /// and Scales, three for Sides and four for Rotations.
        /// </summary>
        public float[] Along, Sides, Rotations, Scales;
    }

    /// <summary>
    /// Two thirds of a second; a loaded track must match it to within 0.0001.
    /// </summary>
    internal const float DeploymentSeconds = 2f / 3f;
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    // Source balloon bones point along +Y; native visuals are cylinders on local Z.
    private static readonly Quaternion SourceUpToNativeForward = Quaternion.Euler(90f, 0f, 0f);
    /// <summary>
    /// Indexed by the native colour index, clamped to these six entries.
    /// </summary>
    private static readonly Vector4[] SourceTints =
    [
        new(0.921582f, 0.930111f, 0.376262f, 1f), new(0.346704f, 0.745404f, 0.938686f, 1f),
        new(0.165956f, 0.033542f, 0.65625f, 1f), new(0.020077f, 0.026695f, 0.390625f, 1f),
        new(0f, 0.263839f, 1f, 1f), new(0.515128f, 0.010362f, 1f, 1f),
    ];
    private readonly struct Joint
    {
        internal readonly Transform Bone;
        /// <summary>
        /// Offset from the straight end-to-neck line at this bone's fraction, in the root's local
        /// frame.
        /// </summary>
        internal readonly Vector3 Side;
        /// <summary>
        /// Bone rotation relative to the root's rotation at fit time.
        /// </summary>
        internal readonly Quaternion Basis;
        /// <summary>
        /// Fraction of the neck's local height at which the bone sits.
        /// </summary>
        internal readonly float Along;
        /// <summary>
        /// True only for the balloon_rbd and balloon_aim bones, which ride with the balloon head
        /// instead of the rope.
        /// </summary>
        internal readonly bool Shell;

        internal Joint(Transform bone, Vector3 side, Quaternion basis, float along, bool shell)
        { Bone = bone; Side = side; Basis = basis; Along = along; Shell = shell; }
    }

    private static DeployTrack _deploySource;
    /// <summary>
    /// Set before loading, so a failed load is never retried and _deploySource stays null.
    /// </summary>
    private static bool _deployRead;
    private TiedBalloon _native;
    private Joint[] _joints;
    private Transform _neck;
    private DeployTrack _deploy;
    private double _deployedAt;
    /// <summary>
    /// Records that deployment changed bone scales, so the resting pose resets them once.
    /// </summary>
    private bool _scaled;
    /// <summary>
    /// Starts at -1 so the first LateUpdate always applies a tint.
    /// </summary>
    private int _colorIndex = -1;
    private MaterialPropertyBlock _tint;

    internal SkinnedMeshRenderer Surface { get; private set; }
    internal Vector3 TetherRoot => Surface.transform.position;
    internal Vector3 TetherNeck => _neck.position;
    internal int RopeJoints { get; private set; }
    internal Vector4 Tint => SourceTints[_colorIndex];
    internal bool HasSourceDeploy => _deploy != null;
    internal float DeployAge { get; private set; }
    /// <summary>
    /// The neck bone's x scale, animated by deployment and reset to 1 once it ends.
    /// </summary>
    internal float Inflation => _neck.localScale.x;

    internal static void PrepareDeployment()
    {
        if (_deployRead) return;
        _deployRead = true;
        try
        {
            DeployTrack track = BuildSerializer.Deserialize<DeployTrack>(File.ReadAllText(
                Path.Combine(FortniteModelLoader.ModelRoot, "SK_Weapon_Flotation_Balloon.poses.json")));
            int bones = track?.Bones?.Length ?? 0;
            // Requires version 1 with 18 bones and 21 frames: Along and Scales have 378 values,
            // Sides 1134 and Rotations 1512, and none may be NaN or infinite.
            if (track is not { Version: 1 } || bones != 18 || track.Frames != 21 ||
                Mathf.Abs(track.Seconds - DeploymentSeconds) > 0.0001f || track.Along?.Length != bones * track.Frames ||
                track.Sides?.Length != track.Along.Length * 3 || track.Rotations?.Length != track.Along.Length * 4 ||
                track.Scales?.Length != track.Along.Length || new[] { track.Along, track.Sides, track.Rotations, track.Scales }.Any(values =>
                    values.Any(value => float.IsNaN(value) || float.IsInfinity(value))))
                throw new InvalidDataException("Unexpected authored balloon deployment tracks.");
            _deploySource = track;
        }
        catch (Exception error)
        { Debug.LogWarning($"Original Fortnite balloon deployment unavailable: {error.Message}"); }
    }

    private void Fit(TiedBalloon native, SkinnedMeshRenderer surface)
    {
        _native = native;
        Surface = surface;
        Transform[] bones = surface.bones;
        // Single throws unless exactly one neck bone exists; Install catches that.
        _neck = bones.Single(bone => bone.name == "balloon_rbd");
        Transform root = surface.transform;
        Quaternion rootInverse = Quaternion.Inverse(root.rotation);
        Vector3 neckPosition = root.InverseTransformPoint(_neck.position);
        // The neck's height is the divisor for every bone's fraction, so it must be clearly
        // positive.
        if (neckPosition.y <= .1f) throw new InvalidOperationException("Source balloon tether span is missing.");
        RopeJoints = bones.Count(bone => bone.name.StartsWith("balloon_string_", StringComparison.Ordinal));
        if (RopeJoints != 14 || surface.sharedMaterials.Length != 2)
            throw new InvalidOperationException("Source balloon rope bones or shell/rope material slots are incomplete.");
        // Makes sure the load has been attempted; after the first call it returns at once.
        PrepareDeployment();
        _deploy = _deploySource;
        // Track entries are matched to bones by position, so the names must match in order.
        if (_deploy != null && !bones.Select(bone => bone.name).SequenceEqual(_deploy.Bones))
            throw new InvalidOperationException("Source deployment track and model bone order disagree.");
        _joints = bones.Select(bone =>
        {
            Vector3 local = root.InverseTransformPoint(bone.position);
            // Example: with the neck at y 2.0, a bone at y 0.5 gets along 0.25, and its side
            // offset is its position minus 0.25 of the neck position.
            float along = local.y / neckPosition.y;
            bool shell = bone.name is "balloon_rbd" or "balloon_aim";
            return new Joint(bone, local - neckPosition * along, rootInverse * bone.rotation, along, shell);
        }).ToArray();
        // Keeping world poses while flattening the hierarchy lets each bone be placed in world
        // space without a parent bone moving it again.
        foreach (Transform bone in bones) bone.SetParent(root, true);
        _deployedAt = Time.timeAsDouble;
        _tint = new MaterialPropertyBlock();
        // Poses the model once before the native visuals are hidden, so no frame shows neither.
        LateUpdate();
        native.balloonRenderer.forceRenderingOff = true;
        native.lr.forceRenderingOff = true;
    }

    private void LateUpdate()
    {
        Vector3 end = _native.end.position;
        Vector3 start = _native.start.position;
        Vector3 delta = start - end;
        // Turns up toward the end-to-start direction, using identity when the points are within
        // 0.01 of each other.
        Quaternion tether = delta.sqrMagnitude > .0001f ? Quaternion.FromToRotation(Vector3.up, delta.normalized) : Quaternion.identity;
        Surface.transform.SetPositionAndRotation(end, tether);
        Quaternion shell = _native.balloonRenderer.transform.rotation * SourceUpToNativeForward;
        // Clamped to between zero and the track length, or to DeploymentSeconds when there is no
        // track.
        DeployAge = Mathf.Clamp((float)(Time.timeAsDouble - _deployedAt), 0f, _deploy?.Seconds ?? DeploymentSeconds);
        if (_deploy != null && DeployAge < _deploy.Seconds)
        {
            ApplyDeployment(end, start, delta, tether, shell);
            _scaled = true;
        }
        else
        {
            foreach (Joint joint in _joints)
            {
                // Along scales with the tether length, while the side offset does not.
                Vector3 position = joint.Shell ? start : end + delta * joint.Along + tether * joint.Side;
                joint.Bone.SetPositionAndRotation(position, (joint.Shell ? shell : tether) * joint.Basis);
                // Runs only on the first resting frame after deployment.
                if (_scaled) joint.Bone.localScale = Vector3.one;
            }
            _scaled = false;
        }
        int color = Mathf.Clamp(_native.colorIndex, 0, SourceTints.Length - 1);
        // The property block is rebuilt only when the colour changes; slot 0 gets the tint.
        if (color == _colorIndex) return;
        _colorIndex = color;
        _tint.SetVector(BaseColor, SourceTints[color]);
        Surface.SetPropertyBlock(_tint, 0);
    }

    // Interpolates the authored deployment frames for the current age.
    private void ApplyDeployment(Vector3 end, Vector3 start, Vector3 delta, Quaternion tether, Quaternion shell)
    {
        DeployTrack track = _deploy;
        // Example: an age of 0.35 s gives 0.525 * 20 = 10.5, so frames 10 and 11 are blended at
        // 0.5.
        float frame = DeployAge / track.Seconds * (track.Frames - 1);
        int a = Mathf.FloorToInt(frame), b = Mathf.Min(a + 1, track.Frames - 1);
        float mix = frame - a;
        int bones = _joints.Length;
        for (int joint = 0; joint < bones; joint++)
        {
            Transform bone = _joints[joint].Bone;
            int i = a * bones + joint, next = b * bones + joint;
            Vector3 position = start;
            if (!_joints[joint].Shell)
            {
                // The authored along delta is added to the bone's fitted fraction and kept within
                // 0 to 1.
                float along = Mathf.Clamp01(_joints[joint].Along + Mathf.Lerp(track.Along[i], track.Along[next], mix));
                Vector3 side = _joints[joint].Side + Vector3.Lerp(ReadSide(track.Sides, i), ReadSide(track.Sides, next), mix);
                position = end + delta * along + tether * side;
            }
            Quaternion pose = Quaternion.Slerp(ReadTurn(track.Rotations, i), ReadTurn(track.Rotations, next), mix);
            bone.SetPositionAndRotation(position, (_joints[joint].Shell ? shell : tether) * pose * _joints[joint].Basis);
            // The scale has a floor of 0.0001 so a bone never reaches zero scale.
            bone.localScale = Vector3.one * Mathf.Max(.0001f, Mathf.Lerp(track.Scales[i], track.Scales[next], mix));
        }
    }

    private static Vector3 ReadSide(float[] values, int index)
    { int i = index * 3; return new(values[i], values[i + 1], values[i + 2]); }

    private static Quaternion ReadTurn(float[] values, int index)
    { int i = index * 4; return new(values[i], values[i + 1], values[i + 2], values[i + 3]); }

    [HarmonyPatch(typeof(TiedBalloon), nameof(TiedBalloon.RPC_Init))]
    private static class Install
    {
        private static void Postfix(TiedBalloon __instance)
        {
            // Skips balloons with missing native parts, or balloons that already have this
            // component.
            if (__instance.balloonRenderer == null || __instance.lr == null || __instance.start == null || __instance.end == null ||
                __instance.GetComponent<TiedBalloonPresentation>() != null) return;
            GameObject model = null;
            TiedBalloonPresentation presentation = null;
            try
            {
                if (!ChestModelPool.TryInstantiateTool("SK_Weapon_Flotation_Balloon", __instance.transform, out model)) return;
                presentation = __instance.gameObject.AddComponent<TiedBalloonPresentation>();
                presentation.Fit(__instance, model.GetComponent<SkinnedMeshRenderer>());
            }
            catch (Exception error)
            {
                // On failure the partial component and model are removed; because Fit hides the
                // native visuals only at its end, they stay visible.
                if (presentation != null) { presentation.enabled = false; Destroy(presentation); }
                if (model != null) Destroy(model);
                Debug.LogWarning($"Original Fortnite deployed balloon unavailable: {error.Message}");
            }
        }
    }
}
