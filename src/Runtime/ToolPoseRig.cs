/*
 * Plays recorded arm clips from a JSON catalog through a character's two-bone IK constraints, for
 * a blueprint mode and a pickaxe mode. Tick picks the mode from the caller's flags and restarts
 * its timers whenever the mode changes. Apply, run for the local character, leases both arm
 * constraints and picks a clip frame from the mode, clock and combo state. It turns the sampled
 * hand data into world wrist targets sized to this character's arm lengths and writes them at full
 * weight. For the pickaxe, both hands are first solved onto one shared handle. AfterNativeWeights
 * reasserts those weights, and ReleaseLease puts back every snapshotted constraint value and
 * clears the shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace PeakFortnite.Runtime;

/// <summary>
/// Plays recorded tool arm data through the game's own two-bone IK.
///
/// Source frames are converted to shoulder space and resolved against this
/// character's actual arm lengths. Only the IK targets and hints move; native IK
/// keeps the shoulder joints and the rest of the character's animation.
/// </summary>
public static partial class ToolPoseRig
{
    /// <summary>
    /// Master switch. While it is false, Tick, Apply and AfterNativeWeights all release the lease,
    /// and every pose query returns false.
    /// </summary>
    public static bool Enabled = false;
    /// <summary>
    /// Filled once by Read. Any validation failure clears it completely, so it holds either all
    /// expected clips or none. Lookups that use the indexer can therefore rely on the idle and
    /// ready clips being present whenever SelectClip has returned a clip.
    /// </summary>
    private static readonly Dictionary<string, SourceArmClip> Clips = new Dictionary<string, SourceArmClip>(StringComparer.Ordinal);
    /// <summary>
    /// Current requested mode; _modeStarted is the unscaled time at which it last changed.
    /// </summary>
    private static Mode _mode;
    private static float _modeStarted;
    /// <summary>
    /// Stays at negative infinity until an edit is confirmed in blueprint mode, which makes the
    /// edit-confirm clip's elapsed time infinite so that it never plays.
    /// </summary>
    private static float _editStarted;
    /// <summary>
    /// Largest wrist-to-handle distance from the last pickaxe grip. It is only reported by
    /// Describe.
    /// </summary>
    private static float _gripError;
    private static MeleeComboClock _combo;
    /// <summary>
    /// Set before the load is attempted, so a missing or rejected catalog is never read again.
    /// </summary>
    private static bool _loaded;
    /// <summary>
    /// A non-null lease means this class owns the IK chain; IsDriving reports exactly this.
    /// </summary>
    private static Lease _lease;
    /// <summary>
    /// Lazily created render-side grip rig. _visualBlocked stops further creation attempts after a
    /// hard failure, until ReleaseLease clears it.
    /// </summary>
    private static ToolVisualGripRig _visualRig;
    private static string _visualStatus = "inactive";
    /// <summary>
    /// Last third-person pickaxe scale. TryPickaxePose returns it as the scale whenever it cannot
    /// solve a new one.
    /// </summary>
    private static float _sharedScale = 1f;
    /// <summary>
    /// Time.frameCount of the last successful two-hand grip, or -1. Grip measurement and
    /// first-person skin display are only valid in that same frame.
    /// </summary>
    private static int _gripFrame = -1;
    private static bool _visualBlocked;
    private static string _status = "disabled";
    private static string _clipName = "none";
    public static bool IsDriving => _lease != null;
    internal static string ActiveClip => IsDriving ? _clipName : null;
    /// <summary>
    /// Multiplies the tool scale in first person, for example 1.0 becomes 0.76.
    /// </summary>
    const float FirstPersonScale = 0.76f;
    /// <summary>
    /// Fraction of hand travel and of weapon rotation angle kept in first person. SwingTorsoBlend
    /// also uses it as the end time of a swing window.
    /// </summary>
    const float FirstPersonMotion = 0.55f;
    /// <summary>
    /// View-smoothing history for one camera: the previous and current camera-space weapon pose and
    /// scale, and the frame they were recorded in.
    /// </summary>
    private static Camera _viewCamera;
    private static int _viewPoseFrame = -1;
    private static Pose _previousViewPose, _viewPose;
    private static float _previousViewScale, _viewScale;
    private static bool _hasPreviousViewPose;
    /// <summary>
    /// Torso and hip blend state for PickaxeBodyMotion, keyed to the combo sequence and phase last
    /// seen.
    /// </summary>
    private static int _torsoSequence = -1;
    private static MeleePhase _torsoPhase;
    private static Quaternion _torsoTarget = Quaternion.identity, _torsoBlendFrom = Quaternion.identity;
    private static Pose _hipTarget = new Pose(Vector3.zero, Quaternion.identity), _hipBlendFrom;
    private static bool _blendTorsoEntry;
    private const string PickaxeIdle = "M_Melee_TwoHanded";
    /// <summary>
    /// Weapon rotation of the idle two-handed clip at frame 0, computed by
    /// PrepareFirstPersonTracks. First-person weapon tracks are stored relative to it.
    /// </summary>
    private static Quaternion _sourceIdleWeapon;
    private const string BlueprintEquip = "Blueprint_Equip";
    private const string EditConfirm = "BluePrint_Edit_ConfirmCheck";

    /// <summary>
    /// Exact clip names and frame counts that the catalog must contain. The 18 entries total 509
    /// frames, which gives the 1018 samples checked in ValidateCatalog.
    /// </summary>
    private static readonly Dictionary<string, int> ExpectedClipFrames = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        { "BluePrint_Edit_ConfirmCheck", 16 },
        { "Blueprint_Equip", 17 },
        { "Crouch_TwoHanded_Melee_CMF", 2 },
        { "Crouch_TwoHanded_Melee_CMM", 2 },
        { "M_Melee_TwoHanded", 2 },
        { "Melee_WideGrip_Equip_CMM", 21 },
        { "Pickaxe_Jump_Relaxed", 2 },
        { "Pose_Melee_TwoHanded_CMF", 2 },
        { "TwoHanded_Loop_Swing1_2Idle_InMotion_120fps", 65 },
        { "TwoHanded_Loop_Swing1_2Idle_InMotionCrouch", 17 },
        { "TwoHanded_Loop_Swing1_Bounce", 12 },
        { "TwoHanded_Loop_Swing1_InMotion_120fps", 65 },
        { "TwoHanded_Loop_Swing1_InMotionCrouch_120fps", 65 },
        { "TwoHanded_Loop_Swing2_2Idle_InMotion_120fps", 41 },
        { "TwoHanded_Loop_Swing2_2Idle_InMotionCrouch", 11 },
        { "TwoHanded_Loop_Swing2_Bounce", 15 },
        { "TwoHanded_Loop_Swing2_InMotion_120fps", 77 },
        { "TwoHanded_Loop_Swing2_InMotionCrouch_120fps", 77 }
    };

    /// <summary>
    /// Snapshot of the rig weight plus both arms, taken when ownership starts, so that Restore can
    /// return the chain to its prior state.
    /// </summary>
    private sealed class Lease
    {
        public Character Character;
        public Rig Rig;
        public float Weight;
        public Arm Left, Right;

        /// <summary>
        /// Succeeds only when the rig and both constraints exist and both arms pass Arm.TryCreate.
        /// Otherwise nothing is leased and the lease stays null.
        /// </summary>
        public static bool TryCreate(Character character, out Lease lease)
        {
            lease = null;
            var refs = character.refs;
            if (refs.ikRig == null || refs.ikLeft == null || refs.ikRight == null) return false;
            // Computed once so both arms measure their rest hand rotation against the same body
            // rotation.
            Quaternion body = BodyRotation(character);
            if (!Arm.TryCreate(character, refs.ikLeft, body, out var left) ||
                !Arm.TryCreate(character, refs.ikRight, body, out var right)) return false;
            // The current rig weight is kept so Restore can put it back after Apply forces it to
            // 1.
            lease = new Lease { Character = character, Rig = refs.ikRig, Weight = refs.ikRig.weight, Left = left, Right = right };
            return true;
        }

        /// <summary>
        /// Null-conditional and null checks let a lease be restored after its objects have been
        /// destroyed.
        /// </summary>
        public void Restore()
        {
            Left?.Restore();
            Right?.Restore();
            if (Rig != null) Rig.weight = Weight;
        }
    }

    private sealed partial class Arm
    {
        /// <summary>
        /// Leased chain: transforms, the local target and hint pose and weights snapshotted at
        /// lease time, and the arm lengths used for scaling and reach.
        /// </summary>
        public TwoBoneIKConstraint Constraint;
        private Transform _root, _mid, _tip, _target, _hint;
        private Vector3 _targetPosition, _hintPosition;
        private Quaternion _targetRotation, _hintRotation;
        /// <summary>
        /// Hand rotation at rest, expressed in body or socket space. It maps between clip hand
        /// rotations and this rig's tip rotations.
        /// </summary>
        private Quaternion _restHandBody;
        private float _upper, _total, _weight, _positionWeight, _rotationWeight, _hintWeight;
        private bool _bindLengths;

        /// <summary>
        /// Rejects disabled or inactive constraints, incomplete chains, and chains that keep target
        /// offsets. ApplyWorld writes absolute world poses, which would be shifted by a maintained
        /// offset.
        /// </summary>
        public static bool TryCreate(Character character, TwoBoneIKConstraint constraint, Quaternion body, out Arm arm)
        {
            arm = null;
            var data = constraint.data;
            if (!constraint.enabled || !constraint.gameObject.activeInHierarchy || data.root == null ||
                data.mid == null || data.tip == null || data.target == null || data.maintainTargetPositionOffset ||
                data.maintainTargetRotationOffset) return false;
            // Reference segment lengths are preferred. Otherwise the lengths come from the chain's
            // current pose, and _bindLengths records which source was used.
            bool bindLengths = ToolVisualGripRig.TryReferenceLengths(character, data.root, data.mid, data.tip, out float upper, out float lower);
            if (!bindLengths)
            {
                upper = Vector3.Distance(data.root.position, data.mid.position);
                lower = Vector3.Distance(data.mid.position, data.tip.position);
            }
            // Each segment must be at least 0.02 and the whole arm at most 3, or the chain is
            // refused.
            if (upper < .02f || lower < .02f || upper + lower > 3f) return false;
            // Target and hint are snapshotted in local space, so Restore is unaffected by the
            // parent having moved since.
            arm = new Arm
            {
                Constraint = constraint, _root = data.root, _mid = data.mid, _tip = data.tip,
                _target = data.target, _hint = data.hint,
                _targetPosition = data.target.localPosition, _targetRotation = data.target.localRotation,
                _hintPosition = data.hint != null ? data.hint.localPosition : Vector3.zero,
                _hintRotation = data.hint != null ? data.hint.localRotation : Quaternion.identity,
                _restHandBody = NativeReferenceRotation(character, data.tip, body), _upper = upper, _total = upper + lower,
                _bindLengths = bindLengths, _weight = constraint.weight,
                _positionWeight = data.targetPositionWeight, _rotationWeight = data.targetRotationWeight,
                _hintWeight = data.hintWeight
            };
            return true;
        }

        /// <summary>
        /// Finds the tip among the skinned renderer's bones and rebuilds its bind-pose transform
        /// from the inverse bindpose. It expresses that transform in the rig creator's space when
        /// the renderer sits under it, otherwise in the character's space. Without a matching bone,
        /// the tip's current rotation relative to body is used.
        /// </summary>
        private static Quaternion NativeReferenceRotation(Character character, Transform tip, Quaternion body)
        {
            var renderer = character.refs.mainRenderer;
            if (renderer != null && renderer.sharedMesh != null)
            {
                var bones = renderer.bones;
                var bindposes = renderer.sharedMesh.bindposes;
                for (int i = 0; i < bones.Length && i < bindposes.Length; i++)
                {
                    if (bones[i] != tip) continue;
                    Transform socketSpace = character.refs.rigCreator.transform;
                    Transform measureAt = renderer.transform.IsChildOf(socketSpace) ? socketSpace : character.transform;
                    // renderer localToWorld times the inverse bindpose places the bone's bind
                    // transform in world space at the renderer's current placement; worldToLocal
                    // then moves it into measureAt's space.
                    var bindWorld = measureAt.worldToLocalMatrix * renderer.transform.localToWorldMatrix * bindposes[i].inverse;
                    return bindWorld.rotation;
                }
            }
            return Quaternion.Inverse(body) * tip.rotation;
        }

        /// <summary>
        /// Places a weapon socket relative to the live wrist. The clip's offset is scaled by this
        /// arm's length over the clip arm's length unless a positive scale is given. For example,
        /// _total 0.6 and sourceLength 0.5 give 1.2, so a 0.1 offset becomes 0.12.
        /// </summary>
        public bool TrySocketPose(Vector3 sourceOffset, Quaternion sourceRotation, Quaternion sourceReference, float sourceLength, out Pose pose, float scale = -1f)
        {
            pose = default;
            // Rejects a missing tip or a clip arm length too short to divide by.
            if (_tip == null || sourceLength <= 0.01f) return false;
            Quaternion worldPose = SourceHandRotation(_tip.rotation, sourceReference);
            float effectiveScale = scale > 0f ? scale : _total / sourceLength;
            pose = new Pose(_tip.position + worldPose * (sourceOffset * effectiveScale), worldPose * sourceRotation);
            return true;
        }

        public Quaternion WristRotation => _tip.rotation;
        public Vector3 PalmPosition(Vector3 local) => _tip.TransformPoint(local);
        public Vector3 PalmOffset(Vector3 local) => Vector3.Scale(local, _tip.lossyScale);
        public Vector3 Shoulder => _root.position;
        public Vector3 ElbowHint(Quaternion body, Vector3 elbow) => _root.position + body * (elbow * _upper);
        public float UpperLength => _upper;
        public float LowerLength => _total - _upper;
        public string DescribeGeometry() =>
            $"bind={_bindLengths} anatomical={_upper:F4}/{LowerLength:F4} " +
            $"physical={Vector3.Distance(_root.position, _mid.position):F4}/{Vector3.Distance(_mid.position, _tip.position):F4}";
        /// <summary>
        /// Reach stops at 98.5 % of full extension. InnerReach is the closest the wrist can come to
        /// the shoulder. For upper 0.3 and lower 0.28, reach is 0.5713 and inner reach is 0.0205.
        /// </summary>
        public float Reach => _total * 0.985f;
        public float InnerReach => Mathf.Abs(_upper - (_total - _upper)) + 0.0005f;
        /// <summary>
        /// The two conversions are inverses. NativeHandRotation(SourceHandRotation(n, r), r) gives
        /// back n, because each swaps the rest hand for the clip's reference rotation.
        /// </summary>
        public Quaternion SourceHandRotation(Quaternion native, Quaternion sourceReference) => native * Quaternion.Inverse(_restHandBody) * sourceReference;
        public Quaternion NativeHandRotation(Quaternion source, Quaternion sourceReference) => source * Quaternion.Inverse(sourceReference) * _restHandBody;
        /// <summary>
        /// The clip hand position is in shoulder space, in units of total arm length. It is clamped
        /// to 0.985 and then multiplied by _total. For example, a hand of (0,0,1.2) with _total 0.6
        /// ends 0.591 from the shoulder along body forward.
        /// </summary>
        public Pose DesiredPose(Quaternion body, Vector3 hand, Quaternion rotation)
        {
            return new Pose(_root.position + body * (Vector3.ClampMagnitude(hand, .985f) * _total), body * rotation * _restHandBody);
        }

        /// <summary>
        /// Writes an absolute wrist pose and the clip's elbow hint into the leased chain at full
        /// weight; Restore puts back the values snapshotted by TryCreate.
        /// </summary>
        public void ApplyWorld(Quaternion body, Pose target, Vector3 elbow)
        {
            // Only the hint's position is driven; its rotation keeps whatever it had.
            _target.SetPositionAndRotation(target.position, target.rotation);
            if (_hint != null) _hint.position = ElbowHint(body, elbow);
            // Position, rotation and hint weights go to 1 so the clip fully overrides the native
            // targets while leased.
            Constraint.weight = 1f;
            Constraint.data.targetPositionWeight = 1f;
            Constraint.data.targetRotationWeight = 1f;
            if (_hint != null) Constraint.data.hintWeight = 1f;
        }

        public void Restore()
        {
            // A destroyed chain (scene change) has nothing left to restore.
            if (Constraint == null) return;
            // Restores local values, then all four weights, in the form they were captured.
            if (_target != null) { _target.localPosition = _targetPosition; _target.localRotation = _targetRotation; }
            if (_hint != null) { _hint.localPosition = _hintPosition; _hint.localRotation = _hintRotation; }
            Constraint.weight = _weight;
            Constraint.data.targetPositionWeight = _positionWeight;
            Constraint.data.targetRotationWeight = _rotationWeight;
            Constraint.data.hintWeight = _hintWeight;
        }
    }

    /// <summary>
    /// Blueprint takes priority over pickaxe when both flags are set. Tick only changes the mode
    /// and releases ownership; a lease is created later by Apply.
    /// </summary>
    public static void Tick(bool blueprint, bool pickaxe, MeleeComboClock combo)
    {
        var requested = blueprint ? Mode.Blueprint : pickaxe ? Mode.Pickaxe : Mode.None;
        // A mode change drops the current lease and restarts the clip clock. Resetting
        // _editStarted keeps a stale edit confirmation from playing in the new mode.
        if (requested != _mode)
        {
            ReleaseLease();
            _mode = requested;
            _modeStarted = Time.unscaledTime;
            _editStarted = float.NegativeInfinity;
        }
        _combo = combo;
        // Ownership is also dropped every tick while disabled, idle, or while the local character
        // is not eligible.
        if (!Enabled || requested == Mode.None || !Eligible(Character.localCharacter))
        {
            ReleaseLease();
            _status = Enabled ? "native pose" : "disabled";
        }
    }

    /// <summary>
    /// Ignored outside blueprint mode. It restarts the edit-confirm clip from its first frame.
    /// </summary>
    public static void NotifyEditConfirmed()
    {
        if (_mode == Mode.Blueprint) _editStarted = Time.unscaledTime;
    }

    /// <summary>
    /// Variant 2 selects the second swing clip and any other value the first. It returns 0 when the
    /// catalog is not loaded.
    /// </summary>
    public static float SourceSwingDuration(int variant)
    {
        Read();
        return Clips.TryGetValue("TwoHanded_Loop_Swing" + (variant == 2 ? 2 : 1) + "_InMotion_120fps", out var clip)
            ? clip.Duration : 0f;
    }

    /// <summary>
    /// Diagnostic one-line state dump. Arm geometry appears only while a lease exists.
    /// </summary>
    public static string Describe() => "SourcePose enabled=" + Enabled + " requested=" + _mode + " driving=" + IsDriving +
        " clip=" + _clipName + " status=" + _status +
        " renderGrip=" + (_visualRig != null) + " renderStatus=" + _visualStatus +
        " fingers=" + (_visualRig != null ? _visualRig.FingerStatus : SourceFingerPoses.Describe) +
        " sourceClips=" + Clips.Count + " wristErrorMetres=" + _gripError.ToString("F4") +
        " gripFrame=" + _gripFrame + " bounds=" + (_lease != null ? (_lease.Left.DescribeGeometry() + ";" + _lease.Right.DescribeGeometry()) : "none") +
        " renderGeometry=" + (_visualRig != null ? _visualRig.GeometryDescription : "none");

    /// <summary>
    /// The pencil uses the right-hand weapon track and the paper the left. The finger pose is
    /// applied first so that the socket and fingers come from the same sample.
    /// </summary>
    public static bool TryBlueprintSocketPose(bool pencil, out Pose pose, float visualScale = -1f)
    {
        pose = default; if (_mode != Mode.Blueprint) return false;
        ApplyFingerVisual();
        return TrySourceWeaponPose(!pencil, out pose, visualScale);
    }

    // Samples the paper and pencil sockets from the same frame.
    internal static (Pose? paper, Pose? pencil) SampleBlueprintSockets(bool samplePaper, float paperScale, bool samplePencil, float pencilScale)
    {
        // Returns no poses outside blueprint mode or when neither socket is requested; each socket
        // that fails to resolve also comes back null.
        if (_mode != Mode.Blueprint || (!samplePaper && !samplePencil)) return (null, null);
        ApplyFingerVisual();
        Pose pose;
        return (samplePaper && TrySourceWeaponPose(true, out pose, paperScale) ? (Pose?)pose : null,
                samplePencil && TrySourceWeaponPose(false, out pose, pencilScale) ? (Pose?)pose : null);
    }

    /// <summary>
    /// Third-person form: no first-person idle pose, camera or bounds.
    /// </summary>
    public static bool TryPickaxePose(out Pose pose, out float scale) =>
        TryPickaxePose(null, null, default, out pose, out scale);

    /// <summary>
    /// Computes the pickaxe's world pose and scale for this frame. It solves a shared two-hand grip
    /// and, when the render rig accepts it, hands it the wrist targets. Otherwise it falls back to
    /// a pose derived from the live right wrist.
    /// </summary>
    internal static bool TryPickaxePose(Pose? firstPersonIdle, Camera camera, Bounds bounds,
        out Pose pose, out float scale)
    {
        // On any early return the caller still receives the last third-person scale.
        scale = _sharedScale; pose = default;
        if (_mode != Mode.Pickaxe || !Enabled || _lease == null || !Eligible(_lease.Character)) return false;
        // The clip can be missing if the selected name is absent from the catalog.
        var clip = SelectClip(out float frame); if (clip == null) return false;
        var sample = SamplePose(clip, frame);
        var body = BodyRotation(_lease.Character);
        if (!TryPickaxeTargets(sample, body, out var nativePose, out var nativeLeft, out var nativeRight, out var effectiveScale, firstPersonIdle, camera, bounds))
        {
            // The shared grip could not be reached this frame; the native arm solver keeps the placement.
            _visualRig?.SuspendFrame();
            _visualStatus = "temporary shared weapon reach";
        }
        else if (!_visualBlocked)
        {
            // Created in full-body mode (last argument true). If creation fails, later frames stop
            // trying until the lease is released.
            if (_visualRig == null && !ToolVisualGripRig.TryCreate(_lease.Character,
                    _lease.Left.Constraint, _lease.Right.Constraint,
                    _lease.Left.UpperLength, _lease.Left.LowerLength,
                    _lease.Right.UpperLength, _lease.Right.LowerLength, out _visualRig, out _visualStatus, true))
                _visualBlocked = true;
            if (_visualRig != null)
            {
                var rightHint = _lease.Right.ElbowHint(body, sample.Vector(clip.RightElbow, sample.Ready?.RightElbow));
                // Torso and hip motion from the clip is passed on only in third person; first
                // person keeps an identity motion and centre.
                bool normalHeadTracking = firstPersonIdle == null;
                Quaternion bodyMotion = Quaternion.identity;
                Pose bodyCentre = new Pose(Vector3.zero, Quaternion.identity);
                if (normalHeadTracking) (bodyMotion, bodyCentre) = PickaxeBodyMotion(sample, body);
                if (_visualRig.Apply(nativeLeft, nativeRight, _lease.Left.ElbowHint(body, sample.Vector(clip.LeftElbow, sample.Ready?.LeftElbow)),
                    rightHint, bodyMotion, bodyCentre, normalHeadTracking, out _visualStatus))
                {
                    pose = nativePose; scale = effectiveScale;
                    // Only the third-person solve updates the shared scale, because the
                    // first-person scale has been reduced by FirstPersonScale.
                    if (firstPersonIdle == null) _sharedScale = scale;
                    else _visualStatus = "first-person two-hand grip";
                    _gripError = Mathf.Max(_visualRig.LeftError, _visualRig.RightError);
                    _gripFrame = Time.frameCount;
                    return true;
                }
                // A non-transient apply failure tears the render rig down and blocks it, so the
                // fallback below takes over from then on.
                if (!_visualRig.TransientFailure) { _visualRig.Dispose(); _visualRig = null; _visualBlocked = true; }
            }
        }
        // Fallback: in first person there is no pose at all. In third person the weapon follows
        // the live right wrist.
        _gripFrame = -1;
        if (firstPersonIdle != null) return false;
        // q is the weapon rotation that makes the right hand's shaft-aligned rotation match the
        // wrist. The position then puts the scaled right handle on the right palm point, and the
        // grip error is the left palm's distance from the left handle.
        var q = _lease.Right.WristRotation * Quaternion.Inverse(PickaxeHandRotation(_lease.Right, false));
        pose = new Pose(_lease.Right.PalmPosition(RightPickaxePalm) - q * (RightHandle * scale), q);
        _gripError = Vector3.Distance(_lease.Left.PalmPosition(LeftPickaxePalm), pose.position + q * (LeftHandle * scale));
        return true;
    }

    // Torso and hip motion taken from the source clip's body tracks, relative to the body rotation.
    private static (Quaternion rotation, Pose displacement) PickaxeBodyMotion(PoseSample sample, Quaternion body)
    {
        var none = (Quaternion.identity, new Pose(Vector3.zero, Quaternion.identity));
        if (_combo == null) return none;
        // On each new sequence or phase, remember the current targets so entry into a swing can blend from them.
        if (_torsoSequence != _combo.Sequence || _torsoPhase != _combo.Phase)
        {
            // The entry blend starts only when a swing begins from a phase other than Swing. The
            // current targets become the blend start.
            _blendTorsoEntry = _combo.Swinging && _torsoPhase != MeleePhase.Swing;
            _torsoBlendFrom = _torsoTarget;
            _hipBlendFrom = _hipTarget;
            _torsoSequence = _combo.Sequence;
            _torsoPhase = _combo.Phase;
        }
        Quaternion relativeTorso = sample.Clip.BodyRotation == null
            ? Quaternion.identity
            : SampleRotation(sample.Clip.BodyRotation, sample.Frame);
        // As the ready pose takes over during recovery, the torso fades toward no rotation.
        if (sample.Blend > 0f) relativeTorso = Quaternion.Slerp(relativeTorso, Quaternion.identity, sample.Blend);
        // 43 % of the clip's torso rotation is used, scaled further by SwingTorsoBlend (between
        // 0.36 and 1).
        _torsoTarget = Quaternion.Slerp(Quaternion.identity, relativeTorso, .43f * SwingTorsoBlend());
        var character = _lease.Character;
        _hipTarget = new Pose(Vector3.zero, Quaternion.identity);
        // Hip tracks apply only on the ground, and less of them the faster the character moves.
        if (character.data.isGrounded && sample.Clip.HipRotation != null)
        {
            float movement = character.input != null ? Mathf.Clamp01(character.input.movementInput.magnitude) : 0f;
            // Strength runs from 0.82 when standing still to 0.38 at full input; movement 0.5
            // gives 0.6. It is then reduced by the ready blend.
            float strength = Mathf.Lerp(.82f, .38f, movement) * (1f - sample.Blend);
            _hipTarget = new Pose(SampleVector(sample.Clip.HipTranslation, sample.Frame) * strength,
                Quaternion.Slerp(Quaternion.identity, SampleRotation(sample.Clip.HipRotation, sample.Frame), strength));
        }
        if (_blendTorsoEntry)
        {
            // Over the first 0.12 s of the new phase, targets ease from the values saved at the
            // phase change.
            float t = Mathf.SmoothStep(0f, 1f, _combo.Age(Time.unscaledTime) / .12f);
            _torsoTarget = Quaternion.Slerp(_torsoBlendFrom, _torsoTarget, t);
            _hipTarget = new Pose(Vector3.Lerp(_hipBlendFrom.position, _hipTarget.position, t),
                Quaternion.Slerp(_hipBlendFrom.rotation, _hipTarget.rotation, t));
        }
        var inverseBody = Quaternion.Inverse(body);
        return (body * _torsoTarget * inverseBody,
            new Pose(body * _hipTarget.position, body * _hipTarget.rotation * inverseBody));
    }

    /// <summary>
    /// Torso response multiplier. Variant 1 swing ramps in from 0.36 over 0.07 s unless an entry
    /// blend is running, and dips to 0.46 between 0.25 s and 0.32 s. It returns to 1 by 0.42 s.
    /// Other swings hold 1 until 0.43 s, then ease to 0.36 by 0.55 s. Variant 2 recovery rises from
    /// 0.36 at 0.035 s to 1 at 0.12 s. Everything else gets 1.
    /// </summary>
    private static float SwingTorsoBlend()
    {
        float age = _combo.Age(Time.unscaledTime);
        if (_combo.Swinging && _combo.Variant == 1)
        {
            float strike = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.16f, .25f, age));
            float followThrough = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.32f, .42f, age));
            // Reduce the core response by as much as 54 % during the strike.
            return Mathf.Min(_blendTorsoEntry ? 1f : Mathf.SmoothStep(.36f, 1f, age / .07f), 1f - .54f * strike * (1f - followThrough));
        }
        if (_combo.Swinging)
            return Mathf.SmoothStep(1f, .36f, Mathf.InverseLerp(.43f, FirstPersonMotion, age));
        if (_combo.Recovering && _combo.Variant == 2)
            return Mathf.SmoothStep(.36f, 1f, Mathf.InverseLerp(.035f, .12f, age));
        return 1f;
    }

    // Distance of the rendered wrists from the pickaxe handle points this frame.
    internal static bool MeasurePickaxeGrip(Transform model, out Vector3 left, out Vector3 right, out float error)
    {
        left = right = Vector3.zero; error = float.PositiveInfinity;
        if (_mode != Mode.Pickaxe || _gripFrame != Time.frameCount || _visualRig == null ||
            !_visualRig.TryGetRenderedGrip(out left, out right, out var actualLeft, out var actualRight)) return false;
        error = Mathf.Max(Vector3.Distance(actualLeft, model.TransformPoint(LeftHandle)),
            Vector3.Distance(actualRight, model.TransformPoint(RightHandle)));
        return true;
    }

    /// <summary>
    /// Palm contact points in wrist-local space. They are turned into world offsets through
    /// PalmOffset (lossy scale) or PalmPosition (full transform).
    /// </summary>
    internal static readonly Vector3 LeftPickaxePalm = new Vector3(-.060f, .275f, .050f),
        RightPickaxePalm = new Vector3(.045f, .275f, .050f);
    /// <summary>
    /// Handle points on the shaft in weapon-local units: the left sits 0.34 below the shaft axis
    /// point and the right 0.045 above, 0.385 apart before scaling.
    /// </summary>
    private static readonly Vector3 LeftHandle = PickaxeTool.ShaftAxis - Vector3.up * .34f,
        RightHandle = PickaxeTool.ShaftAxis + Vector3.up * .045f;

    /// <summary>
    /// Builds a hand rotation in weapon space from the idle clip's frame-0 grip. The clip hand's up
    /// direction, flattened onto the horizontal plane, becomes the hand's up, and the hand's
    /// forward runs along the shaft (weapon up).
    /// </summary>
    private static Quaternion PickaxeHandRotation(Arm arm, bool left)
    {
        var idle = Clips[PickaxeIdle];
        Vector3 sourceShaft = Vector3.ProjectOnPlane(arm.NativeHandRotation(
                SampleRotation(left ? idle.LeftGripRotation : idle.RightGripRotation, 0),
                ReadRotation(left ? idle.LeftReferenceRotation : idle.RightReferenceRotation)) * Vector3.up, Vector3.up);
        return Quaternion.LookRotation(Vector3.up, sourceShaft);
    }

    /// <summary>
    /// The skin is shown only in a frame where a grip was applied.
    /// </summary>
    internal static bool ShowFirstPersonPickaxeSkin() => _gripFrame == Time.frameCount && (_visualRig?.ShowFirstPersonSkin() ?? false);
    internal static void HideFirstPersonPickaxeSkin() => _visualRig?.HideFirstPersonSkin();
    internal static float RightGripAlignment => _visualRig.RightGripAlignment();
    internal static float RightWristRoll => _visualRig.RightWristRoll();
    /// <summary>
    /// Render-rig diagnostics. Each reads 0 when there is no render rig.
    /// </summary>
    internal static float RenderedTorsoAngle => _visualRig?.TorsoAngle ?? 0f;
    internal static float RenderedHipDrop => _visualRig?.HipDrop ?? 0f;
    internal static float RenderedFootError => _visualRig?.FootError ?? 0f;
    internal static float HeadTravel => _visualRig?.HeadTravel ?? 0f;
    internal static float HeadTurn => _visualRig?.HeadTurn ?? 0f;
    internal static int VisibleHeadMeshes => _visualRig?.VisibleHeadMeshes ?? 0;
    internal static float CollarAnchorError => _visualRig?.CollarAnchorError ?? 0f;

    /// <summary>
    /// Measures against the midpoint of both shoulders. The render rig's body is included only when
    /// it belongs to this character and gripped this frame.
    /// </summary>
    internal static float PickaxeClearance(Character scout, Transform axe)
    {
        var centre = (scout.refs.ikLeft.data.root.position + scout.refs.ikRight.data.root.position) * .5f;
        var sourceBody = _lease?.Character == scout && _gripFrame == Time.frameCount ? _visualRig : null;
        var measurer = new PickaxeBodyClearance(scout, centre, sourceBody);
        return measurer.Measure(PickaxeTool.SourceMesh(axe) ?? axe);
    }

    /// <summary>
    /// Poses only the fingers, using a rig created in finger-only mode (last argument false). It
    /// does nothing when the selected clip has no finger data, and an apply failure disposes and
    /// blocks the rig.
    /// </summary>
    private static void ApplyFingerVisual()
    {
        if (!Enabled || _lease == null || !Eligible(_lease.Character)) return;
        var clip = SelectClip(out float frame); var fingerClip = SourceFingerPoses.Find(clip?.Name);
        if (fingerClip == null) return;
        if (_visualRig == null && !_visualBlocked && !ToolVisualGripRig.TryCreate(_lease.Character,
                _lease.Left.Constraint, _lease.Right.Constraint, _lease.Left.UpperLength, _lease.Left.LowerLength,
                _lease.Right.UpperLength, _lease.Right.LowerLength, out _visualRig, out _visualStatus, false)) _visualBlocked = true;
        if (_visualRig != null && !_visualRig.ApplyFingersOnly(fingerClip, frame, out _visualStatus))
        { _visualRig.Dispose(); _visualRig = null; _visualBlocked = true; }
    }

    /// <summary>
    /// Solves one weapon origin and scale so both wrists hold the handle within reach. It returns
    /// the weapon pose and the wrist targets, or false when no origin can be solved. First person
    /// adds view smoothing and fits the tool inside the camera view.
    /// </summary>
    private static bool TryPickaxeTargets(PoseSample sample, Quaternion body, out Pose weapon, out Pose left, out Pose right,
        out float scale, Pose? firstPersonIdle = null, Camera camera = null, Bounds bounds = default)
    {
        // Starts from the tool's own scale. Solving may lower it.
        weapon = default; scale = PickaxeTool.SourceScale;
        var sourceClip = sample.Clip;
        var sourceReady = sample.Ready;
        // Clip hand poses. Their positions and rotations are overwritten further down, but the
        // right rotation first anchors the weapon rotation.
        right = _lease.Right.DesiredPose(body, sample.Vector(sourceClip.RightHand, sourceReady?.RightHand),
            sample.Rotation(sourceClip.RightRotation, sourceReady?.RightRotation));
        left = _lease.Left.DesiredPose(body, sample.Vector(sourceClip.LeftHand, sourceReady?.LeftHand),
            sample.Rotation(sourceClip.LeftRotation, sourceReady?.LeftRotation));
        // The clip's weapon rotation relative to the right hand, carried onto this rig's right
        // target rotation.
        var sourceWeapon = _lease.Right.SourceHandRotation(right.rotation, ReadRotation(sourceClip.RightReferenceRotation)) *
            sample.Rotation(sourceClip.RightWeaponRotation, sourceReady?.RightWeaponRotation);
        // In third person, the weapon's grip point is anchored at the right hand target.
        var eye = right.position;
        if (firstPersonIdle != null)
        {
            // In first person, the idle view pose replaces the body as the anchor. The hand's
            // drift from its idle position is carried over at 55 %, and the weapon rotation
            // becomes the idle view rotation times the reduced per-frame delta.
            var idleSample = firstPersonIdle.Value;
            scale *= FirstPersonScale;
            var idleClip = Clips[PickaxeIdle];
            var idleWeapon = body * _sourceIdleWeapon;
            var idleDelta = Quaternion.Inverse(idleWeapon);
            var sourceDelta = idleSample.rotation * idleDelta;
            var sourceHand = _lease.Right.DesiredPose(body, SampleVector(idleClip.RightHand, 0f), SampleRotation(idleClip.RightRotation, 0f));
            var handGap = right.position - sourceHand.position;
            // Keep part of the hand's travel away from the idle pose, expressed relative to the view.
            eye = idleSample.position + idleSample.rotation * (SampleVector(idleClip.RightGripPosition, 0f) * scale)
                + sourceDelta * (handGap * FirstPersonMotion);
            sourceWeapon = idleSample.rotation * sample.FirstPersonRotation();
        }
        bool boundedHeadLook = firstPersonIdle != null && camera != null;
        float viewBlend = 1f;
        if (boundedHeadLook)
        {
            int frameId = Time.frameCount;
            // History resets when the camera changes or a frame was skipped, so smoothing never
            // reaches across a gap.
            if (_viewCamera != camera || frameId > _viewPoseFrame + 1) { _hasPreviousViewPose = false; _viewCamera = camera; _viewPoseFrame = -1; }
            // The first call in a frame shifts the current view pose into history; later calls in
            // the same frame reuse it.
            if (frameId != _viewPoseFrame)
            {
                _hasPreviousViewPose = _viewPoseFrame >= 0;
                _previousViewPose = _viewPose;
                _previousViewScale = _viewScale;
                _viewPoseFrame = frameId;
            }
            if (_hasPreviousViewPose)
            {
                // Delta is capped at 35 ms. At 60 fps, dt 0.0167 gives viewBlend 1 - e^-0.4 ≈
                // 0.33. The rotation is smoothed in camera space, so turning the camera does not
                // lag the tool.
                float delta = Mathf.Min(Time.unscaledDeltaTime, .035f);
                viewBlend = 1f - Mathf.Exp(-24f * delta);
                sourceWeapon = camera.transform.rotation * Quaternion.Slerp(_previousViewPose.rotation,
                    Quaternion.Inverse(camera.transform.rotation) * sourceWeapon, viewBlend);
            }
        }
        var gripOffset = sample.Vector(sourceClip.RightGripPosition, sourceReady?.RightGripPosition) * scale;
        // Weapon origin that would put the clip's scaled grip point exactly on the anchor.
        var eyeOrigin = eye - sourceWeapon * gripOffset;
        // Solving works relative to the right shoulder. Each shoulder is shifted by its palm
        // offset, so reach limits apply to the handle point instead of the wrist.
        var basis = _lease.Right.Shoulder;
        var leftSourceRotation = PickaxeHandRotation(_lease.Left, true);
        var rightSourceRotation = PickaxeHandRotation(_lease.Right, false);
        var leftPalmOffset = sourceWeapon * (leftSourceRotation * _lease.Left.PalmOffset(LeftPickaxePalm));
        var rightPalmOffset = sourceWeapon * (rightSourceRotation * _lease.Right.PalmOffset(RightPickaxePalm));
        var leftHandleOffset = sourceWeapon * LeftHandle;
        var rightHandleOffset = sourceWeapon * RightHandle;
        var leftShoulder = _lease.Left.Shoulder + leftPalmOffset - basis;
        var rightShoulder = _lease.Right.Shoulder + rightPalmOffset - basis;
        Vector3 commonOrigin;
        // Without a reachable origin the caller keeps its own fallback.
        if (!SolvePickaxeOrigin(eyeOrigin, scale, out commonOrigin, out scale)) return false;
        // In third person with a camera, the recovery offset is used only when it solves at an
        // unchanged scale.
        if (firstPersonIdle == null && camera != null)
        {
            // Apply the recovery offset only when it can be reached at the same scale.
            var recoveryTravel = LabPickaxeRecovery.OutwardExampleOffset(_combo, body);
            if (recoveryTravel.sqrMagnitude > 0f && SolvePickaxeOrigin(commonOrigin + recoveryTravel, scale, out var recovered, out var recoveredScale) &&
                Mathf.Abs(recoveredScale - scale) < .0001f) commonOrigin = recovered;
        }
        var rightHint = _lease.Right.ElbowHint(body, sample.Vector(sourceClip.RightElbow, sourceReady?.RightElbow));
        // View fitting applies only to perspective cameras and non-empty bounds.
        if (firstPersonIdle != null && camera != null && !camera.orthographic)
        {
            if (bounds.size.sqrMagnitude > 0f)
            {
                // The wrist points, in unscaled weapon-local space, are added to the tool bounds
                // so the hands are framed too.
                bounds.Encapsulate(LeftHandle - Quaternion.Inverse(sourceWeapon) * leftPalmOffset / scale);
                bounds.Encapsulate(RightHandle - Quaternion.Inverse(sourceWeapon) * rightPalmOffset / scale);
                var frameFit = new PickaxeViewFit(camera, bounds, sourceWeapon);
                if (frameFit.Correction(commonOrigin, scale).sqrMagnitude > .000001f)
                {
                    bool fittedView = false;
                    float workingScale = scale;
                    // Up to 15 scales are tried, each 10 % below the previous; the last is 0.9^14
                    // ≈ 0.23 of the start. Every scale first tries moving the origin, then fixed
                    // view rays.
                    for (int attempt = 0; attempt < 15 && !fittedView; attempt++)
                    {
                        float candidateScale = workingScale * Mathf.Pow(.9f, attempt);
                        var movedOrigin = commonOrigin;
                        // Shrink the tool only when moving it cannot keep it inside the view.
                        for (int resolve = 0; resolve < 8; resolve++)
                        {
                            // Each step moves by the view correction and re-solves, stopping on an
                            // unreachable origin, a fit, or no further movement.
                            if (!SolvePickaxeOrigin(movedOrigin + frameFit.Correction(movedOrigin, candidateScale), candidateScale, out var fit, out var solvedScale)) break;
                            if (TryFittedView(fit, solvedScale)) { scale = solvedScale; break; }
                            if ((fit - movedOrigin).sqrMagnitude < 1e-8f) break;
                            movedOrigin = fit; candidateScale = solvedScale;
                        }
                        if (fittedView) break;
                        // These points are passed to the ray test together with both reaches.
                        var fittedLeft = leftShoulder + basis - leftHandleOffset * candidateScale;
                        var fittedRight = rightShoulder + basis - rightHandleOffset * candidateScale;
                        // Viewport rays are tried in table order, and the first one that solves
                        // and fits is kept.
                        foreach (var viewportNormal in FirstPersonFitRays)
                        {
                            if (frameFit.TryViewRay(viewportNormal, candidateScale, fittedLeft, fittedRight,
                                    _lease.Left.Reach, _lease.Right.Reach, commonOrigin, out var rayOrigin) &&
                                SolvePickaxeOrigin(rayOrigin, candidateScale, out var rayFit, out var rayScale) && TryFittedView(rayFit, rayScale))
                            { scale = rayScale; break; }
                        }
                    }

                    // Accepts an origin only when it needs no view correction, and records it in
                    // commonOrigin and fittedView.
                    bool TryFittedView(Vector3 fitted, float fittedScale)
                    {
                        if (frameFit.Correction(fitted, fittedScale).sqrMagnitude > .000001f) return false;
                        commonOrigin = fitted; fittedView = true; return true;
                    }
                }
                // Eases origin and scale from last frame's camera-space pose, keeping the result
                // only if it still solves and stays in view.
                if (boundedHeadLook && _hasPreviousViewPose)
                {
                    var previousOrigin = Vector3.Lerp(camera.transform.TransformPoint(_previousViewPose.position), commonOrigin, viewBlend);
                    float previousScale = Mathf.Lerp(_previousViewScale, scale, viewBlend);
                    if (SolvePickaxeOrigin(previousOrigin, previousScale, out var fit, out var solvedScale) && frameFit.Correction(fit, solvedScale).sqrMagnitude <= .000001f)
                    { commonOrigin = fit; scale = solvedScale; }
                }
            }
        }
        if (boundedHeadLook) // View pose relative to the camera, used for smoothing on the next frame.
        {
            _viewPose = new Pose(camera.transform.InverseTransformPoint(commonOrigin),
                Quaternion.Inverse(camera.transform.rotation) * sourceWeapon);
            _viewScale = scale;
        }
        // Wrist targets are placed so that each palm point lands on its scaled handle point.
        weapon = new Pose(commonOrigin, sourceWeapon);
        left.rotation = sourceWeapon * leftSourceRotation;
        right.rotation = sourceWeapon * rightSourceRotation;
        left.position = commonOrigin + leftHandleOffset * scale - leftPalmOffset;
        var rightGrip = commonOrigin + rightHandleOffset * scale;
        right.position = rightGrip - rightPalmOffset;
        // Hold the weapon's shaft on its authored local axis through the wrist's roll.
        AdjustRightGrip(sourceWeapon * Vector3.up, rightGrip, rightHint, ref right);
        return true;

        // Solves in System.Numerics around the right shoulder, then pulls the origin inside both
        // arms' inner and outer reach. If that fails, it retries at 94 % of the solved scale, up
        // to three times. On failure the origin stays at the target.
        bool SolvePickaxeOrigin(Vector3 target, float requestedScale, out Vector3 origin, out float solved)
        {
            origin = target;
            solved = requestedScale;
            for (int i = 0; i < 3; i++)
            {
                if (!TwoHandGrip.Solve(N(target - basis), N(leftShoulder), N(rightShoulder),
                        N(leftHandleOffset), N(rightHandleOffset), _lease.Left.Reach, _lease.Right.Reach,
                        requestedScale, out var solution, out solved)) return false;
                if (ToolVisualArmMath.ConstrainOrigin(solution,
                        N(leftShoulder - leftHandleOffset * solved), N(rightShoulder - rightHandleOffset * solved),
                        _lease.Left.InnerReach, _lease.Right.InnerReach, _lease.Left.Reach, _lease.Right.Reach,
                        out solution)) { origin = U(solution) + basis; return true; }
                requestedScale = solved * .94f;
            }
            return false;
        }
    }

    // Solve only the wrist rotation so the shaft stays on the palm; target, elbow
    // and source tracks remain untouched.
    private static void AdjustRightGrip(Vector3 shaft, Vector3 palm, Vector3 elbowHint, ref Pose right)
    {
        var arm = _lease.Right;
        var shoulder = arm.Shoulder;
        var palmLocal = arm.PalmOffset(RightPickaxePalm);
        // Three passes, because the forearm direction depends on the wrist position that each pass
        // may move.
        for (int iteration = 0; iteration < 3; iteration++)
        {
            // The hand's forward runs along the shaft and its up follows the forearm's component
            // across the shaft. Flex is the forearm's angle to the shaft, limited to ±48°.
            var forearm = ForearmDirection(arm, right.position, elbowHint);
            // Roll about the shaft follows the forearm, then the wrist flexes toward it.
            var normalForward = Vector3.ProjectOnPlane(forearm, shaft);
            // A forearm almost parallel to the shaft (or zero) leaves the pose unchanged.
            if (normalForward.sqrMagnitude < .0001f) return;
            var rotation = Quaternion.LookRotation(shaft, normalForward);
            float wristFlex = Mathf.Clamp(Mathf.Asin(Vector3.Dot(forearm, shaft)) * Mathf.Rad2Deg, -48f, 48f);
            // Axis order is wrist orientation, then flexion about its +X axis.
            rotation *= Quaternion.AngleAxis(wristFlex, Vector3.right);
            // A rotation is accepted only if its wrist stays between inner reach and reach.
            // Otherwise it is halved toward the current rotation, up to four times; if none fits,
            // the pass keeps the previous pose.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                var moved = palm - rotation * palmLocal;
                float distance = Vector3.Distance(moved, shoulder);
                if (distance >= arm.InnerReach && distance <= arm.Reach) { right = new Pose(moved, rotation); break; }
                rotation = Quaternion.Slerp(right.rotation, rotation, .5f);
            }
        }
    }

    // Nearest solution to the target on the arm's natural flexed/straight circle.
    private static Vector3 ForearmDirection(Arm arm, Vector3 wrist, Vector3 elbowHint)
    {
        Vector3 toWrist = wrist - arm.Shoulder;
        float distance = toWrist.magnitude;
        if (distance < .001f) return Vector3.zero;
        Vector3 axis = toWrist / distance;
        Vector3 centreAxis = Vector3.ProjectOnPlane(elbowHint - arm.Shoulder, axis).normalized;
        float projection = (arm.UpperLength * arm.UpperLength - arm.LowerLength * arm.LowerLength + distance * distance) / (2f * distance);
        Vector3 elbow = arm.Shoulder + axis * projection + centreAxis *
            Mathf.Sqrt(Mathf.Max(0f, arm.UpperLength * arm.UpperLength - projection * projection));
        return (wrist - elbow).normalized;
    }

    /// <summary>Per-hand world pose for Source clips. Used for exact held alignment.</summary>
    public static bool TrySourceWeaponPose(bool left, out Pose pose, float scale = -1f)
    {
        pose = default;
        // Fails when disabled, without a lease, or for an ineligible character.
        if (!Enabled || _lease == null || !Eligible(_lease.Character)) return false;
        var clip = SelectClip(out float frame);
        if (clip == null) return false;
        var arm = left ? _lease.Left : _lease.Right;
        // The left flag selects the left weapon tracks, reference and clip arm length, and the
        // matching leased arm.
        return arm.TrySocketPose(SampleVector(left ? clip.LeftWeaponPosition : clip.RightWeaponPosition, frame),
            SampleRotation(left ? clip.LeftWeaponRotation : clip.RightWeaponRotation, frame),
            ReadRotation(left ? clip.LeftReferenceRotation : clip.RightReferenceRotation),
            left ? clip.LeftSourceArmLength : clip.RightSourceArmLength, out pose, scale);
    }

    /// <summary>
    /// Converts between engine and System.Numerics vectors for the grip solver.
    /// </summary>
    private static System.Numerics.Vector3 N(Vector3 v) => new System.Numerics.Vector3(v.x, v.y, v.z);
    private static Vector3 U(System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

    /// <summary>
    /// Reads the first four floats as x, y, z, w.
    /// </summary>
    private static Quaternion ReadRotation(float[] values) => new Quaternion(values[0], values[1], values[2], values[3]);

    /// <summary>
    /// Throws InvalidDataException if the loaded catalog differs from the expected set. An unloaded
    /// catalog fails on the count check.
    /// </summary>
    public static string ValidateSourceData()
    {
        Read(); int samples = ValidateCatalog();
        return "PASS source arm data: " + Clips.Count + " original absolute clips, " + samples + " arm/weapon samples; native retarget calibration requires gameplay verification";
    }

    private static int ValidateCatalog()
    {
        // Count first, then each name and frame count. The sample total is one position and one
        // rotation sample per frame: 2 × 509 = 1018.
        if (Clips.Count != ExpectedClipFrames.Count) throw new InvalidDataException("Expected eighteen original absolute source arm clips");
        int samples = 0;
        foreach (var expected in ExpectedClipFrames)
        {
            if (!Clips.TryGetValue(expected.Key, out var clip) || clip.Frames != expected.Value) throw new InvalidDataException("Missing or changed source arm clip: " + expected.Key);
            samples += clip.Frames * 2;
        }
        if (samples != 1018) throw new InvalidDataException("Expected 1018 original arm/weapon samples");
        return samples;
    }

    /// <summary>
    /// Only the local character qualifies, and only while conscious, alive, not climbing, reaching
    /// or carrying, holding no item, not falling, outside a loading screen, with the application
    /// focused.
    /// </summary>
    private static bool Eligible(Character character) => character != null && character == Character.localCharacter &&
        character.refs != null && character.data != null && character.data.fullyConscious && !character.data.dead &&
        !character.data.isClimbingAnything && !character.data.isReaching && !character.data.IsCarryingCharacter &&
        character.data.currentItem == null && character.data.fallSeconds <= 0f && !LoadingScreenHandler.loading &&
        Application.isFocused;

    /// <summary>
    /// Yaw follows look x and pitch is half of look y, negated. For example, look (90, 40) gives
    /// Euler(-20, 90, 0).
    /// </summary>
    private static Quaternion BodyRotation(Character character) => Quaternion.Euler(-character.data.lookValues.y * .5f, character.data.lookValues.x, 0f);

    /// <summary>
    /// Chooses the clip and a fractional frame from the mode, the clocks and the combo. Time
    /// becomes a frame clamped to [0, Frames-1], so a clip holds its last frame. For example, 0.2 s
    /// at 30 fps is frame 6; 1 s into a 17-frame clip holds frame 16.
    /// </summary>
    private static SourceArmClip SelectClip(out float frame)
    {
        Read();
        string name;
        float elapsed;
        if (_mode == Mode.Blueprint)
        {
            elapsed = Time.unscaledTime - _editStarted;
            // Play the edit confirmation once, then fall back to the equip clip.
            if (Clips.TryGetValue(EditConfirm, out var editClip) && elapsed >= 0f && elapsed < editClip.Duration) name = EditConfirm;
            else { name = BlueprintEquip; elapsed = Time.unscaledTime - _modeStarted; }
        }
        else
        {
            var data = Character.localCharacter != null ? Character.localCharacter.data : null;
            float equipDuration = Clips.TryGetValue("Melee_WideGrip_Equip_CMM", out var equipClip) ? equipClip.Duration : 0f;
            // Without a combo clock, selection assumes recovery, variant 1 and zero combo age.
            name = ToolPoseSelection.Pickaxe(_combo?.Phase ?? MeleePhase.Recovery, _combo?.Variant ?? 1,
                data != null && data.isCrouching, data != null && data.isGrounded,
                Time.unscaledTime - _modeStarted, _combo?.Age(Time.unscaledTime) ?? 0f, equipDuration, out elapsed);
        }
        // The name is recorded even when the catalog lacks it, so Describe shows what was
        // requested.
        _clipName = name;
        if (!Clips.TryGetValue(name, out var clip))
        {
            frame = 0;
            return null;
        }
        frame = Mathf.Clamp(elapsed * clip.FrameRate, 0, clip.Frames - 1);
        return clip;
    }

    /// <summary>
    /// Pairs the clip frame with a ready clip and blend weight. A zero blend means the ready tracks
    /// are never read.
    /// </summary>
    private static PoseSample SamplePose(SourceArmClip clip, float frame)
    {
        // Only the pickaxe recovery phase blends back toward a ready pose.
        bool retargetedRecovery = _mode == Mode.Pickaxe && _combo?.Phase == MeleePhase.Recovery;
        if (!retargetedRecovery) return new PoseSample(clip, frame, null, 0f);
        var data = _lease.Character.data;
        // Airborne uses the jump pose, crouching the crouch pose, and otherwise the idle pose.
        string readyName = !data.isGrounded ? "Pickaxe_Jump_Relaxed" :
            data.isCrouching ? "Crouch_TwoHanded_Melee_CMM" : PickaxeIdle;
        var ready = Clips[readyName];
        // Blend into the ready pose over the last part of recovery, at most 0.33 s.
        float recoveryDuration = SourceMeleeTiming.RecoveryDuration(_combo.Variant);
        float readyDuration = Mathf.Min(recoveryDuration, .33f);
        // Blends over the last min(recovery, 0.33) s. For a 0.5 s recovery, the blend is 0 until
        // 0.17 s and 1 at 0.5 s; for 0.2 s, it spans the whole recovery.
        float blend = Mathf.InverseLerp(recoveryDuration - readyDuration,
            recoveryDuration, _combo.Age(Time.unscaledTime));
        return new PoseSample(clip, frame, ready, blend);
    }

    internal static bool Apply(Character character)
    {
        // Returns true only when targets were written this call.
        if (character != Character.localCharacter) return false;
        if (!Enabled || _mode == Mode.None || !Eligible(character)) { ReleaseLease(); return false; }
        var clip = SelectClip(out float frame);
        if (clip == null) { _status = "source clip unavailable"; ReleaseLease(); return false; }
        // A lease held for another character is released before a new one is taken.
        if (_lease != null && _lease.Character != character) ReleaseLease();
        // The lease is created once and reused every frame until released.
        if (_lease == null && !Lease.TryCreate(character, out _lease))
        { _status = "native IK chain or offset contract unsupported"; return false; }
        try
        {
            var body = BodyRotation(character);
            var sample = SamplePose(clip, frame);
            var sourceClip = sample.Clip;
            var sourceReady = sample.Ready;
            var right = _lease.Right.DesiredPose(body, sample.Vector(sourceClip.RightHand, sourceReady?.RightHand),
                sample.Rotation(sourceClip.RightRotation, sourceReady?.RightRotation));
            var left = _lease.Left.DesiredPose(body, sample.Vector(sourceClip.LeftHand, sourceReady?.LeftHand),
                sample.Rotation(sourceClip.LeftRotation, sourceReady?.LeftRotation));
            // With the pickaxe, both hands are placed on one shared grip.
            if (_mode == Mode.Pickaxe)
            {
                // _sharedScale is the out argument, so it is overwritten on success and on failure
                // alike.
                if (!TryPickaxeTargets(sample, body, out _, out var scaledLeft, out var scaledRight, out _sharedScale))
                {
                    // Keep the clip targets active for this frame instead of releasing IK ownership.
                    _status = "temporary shared grip reach; native source targets retained";
                }
                else { left = scaledLeft; right = scaledRight; }
            }
            // Elbow hints come from the clip, blended with the ready pose.
            _lease.Left.ApplyWorld(body, left, sample.Vector(sourceClip.LeftElbow, sourceReady?.LeftElbow));
            _lease.Right.ApplyWorld(body, right, sample.Vector(sourceClip.RightElbow, sourceReady?.RightElbow));
            _lease.Rig.weight = 1f;
            _status = "source two-hand grip; gameplay calibration pending";
            return true;
        }
        catch (Exception exception)
        {
            // Any exception gives up ownership and restores the snapshotted constraint values.
            _status = "released: " + exception.Message;
            ReleaseLease();
            return false;
        }
    }

    /// <summary>
    /// Reasserts full weights on the leased rig and both constraints, or releases ownership once
    /// this character no longer qualifies.
    /// </summary>
    internal static void AfterNativeWeights(Character character)
    {
        if (character != Character.localCharacter) return;
        // Other controllers can turn either weight off after this character's update.
        if (_lease != null && _lease.Character == character && Enabled && _mode != Mode.None && Eligible(character))
        { _lease.Rig.weight = 1f; _lease.Left.Constraint.weight = 1; _lease.Right.Constraint.weight = 1; }
        else if (_lease != null) ReleaseLease();
    }

    /// <summary>
    /// Immutable sample point: clip, fractional frame, optional ready clip, and blend toward the
    /// ready clip's frame 0.
    /// </summary>
    private readonly struct PoseSample
    {
        internal readonly SourceArmClip Clip, Ready;
        internal readonly float Frame, Blend;
        internal PoseSample(SourceArmClip clip, float frame, SourceArmClip ready, float blend)
        {
            Clip = clip;
            Frame = frame;
            Ready = ready;
            Blend = blend;
        }
        internal Vector3 Vector(float[] track, float[] readyTrack) =>
            Blend > 0f ? Vector3.Lerp(SampleVector(track, Frame), SampleVector(readyTrack, 0f), Blend) : SampleVector(track, Frame);
        internal Quaternion Rotation(float[] track, float[] readyTrack) =>
            Blend > 0f ? Quaternion.Slerp(SampleRotation(track, Frame), SampleRotation(readyTrack, 0), Blend) : SampleRotation(track, Frame);

        /// <summary>
        /// Interpolates the precomputed reduced weapon rotations, then blends toward the ready
        /// clip's first frame.
        /// </summary>
        internal Quaternion FirstPersonRotation()
        {
            int a = Mathf.FloorToInt(Frame), b = Math.Min(a + 1, Clip.Frames - 1);
            var pose = Quaternion.SlerpUnclamped(Clip.FirstPersonWeapon[a], Clip.FirstPersonWeapon[b], Frame - a);
            return Blend > 0f ? Quaternion.Slerp(pose, Ready.FirstPersonWeapon[0], Blend) : pose;
        }
    }

    /// <summary>
    /// Tracks store three floats per frame. Frame 2.25 reads frames 2 and 3 with t = 0.25; at the
    /// last frame both indices are equal.
    /// </summary>
    private static Vector3 SampleVector(float[] values, float frame)
    {
        int a = Mathf.FloorToInt(frame), b = Math.Min(a + 1, values.Length / 3 - 1);
        float t = frame - a;
        return Vector3.LerpUnclamped(new Vector3(values[a * 3], values[a * 3 + 1], values[a * 3 + 2]), new Vector3(values[b * 3], values[b * 3 + 1], values[b * 3 + 2]), t);
    }

    /// <summary>
    /// Same scheme with four floats (x, y, z, w) per frame, using spherical interpolation.
    /// </summary>
    private static Quaternion SampleRotation(float[] values, float frame)
    {
        int a = Mathf.FloorToInt(frame), b = Math.Min(a + 1, values.Length / 4 - 1);
        float t = frame - a;
        return Quaternion.SlerpUnclamped(new Quaternion(values[a * 4], values[a * 4 + 1], values[a * 4 + 2], values[a * 4 + 3]), new Quaternion(values[b * 4], values[b * 4 + 1], values[b * 4 + 2], values[b * 4 + 3]), t);
    }

    /// <summary>
    /// Weapon rotation in body space at a whole frame: hand rotation, then the clip's reference
    /// rotation, then the weapon's rotation relative to the hand.
    /// </summary>
    private static Quaternion SourceWeaponRotation(SourceArmClip clip, int frame) =>
        SampleRotation(clip.RightRotation, frame) * ReadRotation(clip.RightReferenceRotation) *
        SampleRotation(clip.RightWeaponRotation, frame);

    // Convert each clip's weapon rotation to a reduced difference from the idle
    // two-handed pose. Weapon-local zero is thus idle Two-Handed.
    private static void PrepareFirstPersonTracks()
    {
        // Frame 0 of the idle clip is the zero point for every first-person track.
        _sourceIdleWeapon = SourceWeaponRotation(Clips[PickaxeIdle], 0);
        var inverseIdle = Quaternion.Inverse(_sourceIdleWeapon);
        foreach (var clip in Clips.Values)
        {
            clip.FirstPersonWeapon = new Quaternion[clip.Frames];
            Quaternion previous = Quaternion.identity;
            for (int frame = 0; frame < clip.Frames; frame++)
            {
                Quaternion q = (inverseIdle * SourceWeaponRotation(clip, frame)).normalized;
                // Each quaternion is flipped into the same hemisphere as the previous frame, so
                // interpolating between neighbours takes the short path.
                if (Quaternion.Dot(previous, q) < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
                previous = q;
                var axis = new Vector3(q.x, q.y, q.z);
                // The rotation angle is 2·atan2(|xyz|, w), scaled by 0.55 about the same axis; 40°
                // becomes 22°. Near-identity deltas are stored as identity.
                float angle = 2f * Mathf.Atan2(axis.magnitude, q.w) * Mathf.Rad2Deg;
                clip.FirstPersonWeapon[frame] = axis.sqrMagnitude > 1e-10f ? Quaternion.AngleAxis(angle * FirstPersonMotion, axis) : Quaternion.identity;
            }
        }
    }

    /// <summary>
    /// Loads the catalog beside the assembly once. Every clip is validated before the first-person
    /// tracks and finger poses are built from the set.
    /// </summary>
    internal static void Read()
    {
        if (_loaded) return;
        _loaded = true;
        string path = Path.Combine(Path.GetDirectoryName(typeof(ToolPoseRig).Assembly.Location), "assets", "animations", "arm-poses.json");
        // A missing file leaves the catalog empty without any warning.
        if (!File.Exists(path)) return;
        try
        {
            // Refuse corrupt or accidentally huge catalogs.
            if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new InvalidDataException("Arm pose catalog too large");
            var catalog = BuildSerializer.Deserialize<SourceArmCatalog>(File.ReadAllText(path));
            // Requires version 2 and exactly as many clips as expected.
            if (catalog?.Version != 2 || catalog.Clips == null || catalog.Clips.Length != ExpectedClipFrames.Count)
                throw new InvalidDataException("Unsupported arm pose catalog");
            foreach (var clip in catalog.Clips)
            {
                // Each clip must be expected by name, match its frame count, and have a finite
                // frame rate in (0, 240].
                if (clip == null || string.IsNullOrEmpty(clip.Name) || !ExpectedClipFrames.TryGetValue(clip.Name, out int expectedFrames) ||
                    clip.Frames != expectedFrames || float.IsNaN(clip.FrameRate) || float.IsInfinity(clip.FrameRate) || clip.FrameRate <= 0f ||
                    clip.FrameRate > 240f) throw new InvalidDataException("Invalid source clip name or timing");
                if (Clips.ContainsKey(clip.Name)) throw new InvalidDataException("Duplicate source arm clip: " + clip.Name);
                if (!ValidArmLength(clip.LeftSourceArmLength) || !ValidArmLength(clip.RightSourceArmLength)) throw new InvalidDataException("Invalid source arm length");
                // Position tracks need 3 floats per frame and rotation tracks 4; each reference
                // rotation is one quaternion.
                Validate(clip.LeftHand, clip.Frames * 3); Validate(clip.RightHand, clip.Frames * 3);
                Validate(clip.LeftElbow, clip.Frames * 3); Validate(clip.RightElbow, clip.Frames * 3);
                Validate(clip.LeftRotation, clip.Frames * 4); Validate(clip.RightRotation, clip.Frames * 4);
                Validate(clip.LeftGripPosition, clip.Frames * 3); Validate(clip.RightGripPosition, clip.Frames * 3);
                Validate(clip.LeftGripRotation, clip.Frames * 4); Validate(clip.RightGripRotation, clip.Frames * 4);
                Validate(clip.LeftReferenceRotation, 4); Validate(clip.RightReferenceRotation, 4);
                Validate(clip.LeftWeaponPosition, clip.Frames * 3);
                Validate(clip.RightWeaponPosition, clip.Frames * 3);
                Validate(clip.LeftWeaponRotation, clip.Frames * 4);
                Validate(clip.RightWeaponRotation, clip.Frames * 4);
                // Body rotation is optional. Hip rotation and translation must come as a pair: if
                // either is present, both are validated.
                if (clip.BodyRotation != null) Validate(clip.BodyRotation, clip.Frames * 4);
                if (clip.HipRotation != null || clip.HipTranslation != null)
                {
                    Validate(clip.HipRotation, clip.Frames * 4);
                    Validate(clip.HipTranslation, clip.Frames * 3);
                }
                Clips.Add(clip.Name, clip);
            }
            // The whole-catalog check runs before the first-person tracks, which read the idle
            // clip.
            ValidateCatalog();
            PrepareFirstPersonTracks();
            SourceFingerPoses.Load(Clips);
        }
        catch (Exception e)
        {
            // Any failure clears every clip, so a partly read catalog is never used.
            Clips.Clear();
            Debug.LogWarning("Source arm poses unavailable: " + e.Message);
        }
    }

    /// <summary>
    /// Accepts finite lengths strictly between 0.01 and 3.
    /// </summary>
    private static bool ValidArmLength(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value) && value > .01f && value < 3f;

    /// <summary>
    /// The length must match exactly, and every value must be finite with magnitude at most 2.
    /// </summary>
    private static void Validate(float[] values, int count)
    {
        if (values == null || values.Length != count) throw new InvalidDataException("Source arm track length");
        foreach (var value in values) if (float.IsNaN(value) || float.IsInfinity(value) || Mathf.Abs(value) > 2f) throw new InvalidDataException("Source arm track value");
    }

    /// <summary>
    /// Viewport points (0 to 1 on each axis) tried in this order when moving alone cannot keep the
    /// tool in view.
    /// </summary>
    private static readonly Vector2[] FirstPersonFitRays =
    {
        new Vector2(.5f, .45f), new Vector2(.5f, .30f), new Vector2(.35f, .30f),
        new Vector2(.65f, .30f), new Vector2(.5f, .20f), new Vector2(.5f, .60f),
        new Vector2(.42f, .58f), new Vector2(.58f, .58f), new Vector2(.5f, .72f)
    };

    /// <summary>
    /// Clears ownership and all smoothing and blend state first. Disposal of the render rig then
    /// runs, and the finally block restores the lease even if disposal throws.
    /// </summary>
    private static void ReleaseLease()
    {
        var visual = _visualRig;
        var lease = _lease;
        _visualRig = null;
        _lease = null;
        _visualBlocked = false;
        _visualStatus = "inactive";
        _viewCamera = null;
        _viewPoseFrame = -1;
        _hasPreviousViewPose = false;
        _torsoSequence = -1;
        _torsoPhase = MeleePhase.Unequipped;
        _torsoTarget = _torsoBlendFrom = Quaternion.identity;
        _hipTarget = _hipBlendFrom = new Pose(Vector3.zero, Quaternion.identity);
        _blendTorsoEntry = false;
        try
        {
            if (visual != null) visual.Dispose();
        }
        finally
        {
            lease?.Restore();
        }
    }

    /// <summary>
    /// Full reset, including the mode. The next Tick with a requested mode counts as a change and
    /// restarts the clip clock.
    /// </summary>
    public static void Release()
    {
        _mode = Mode.None;
        _combo = null;
        _clipName = "none";
        _gripFrame = -1;
        ReleaseLease();
    }

    private enum Mode { None, Blueprint, Pickaxe }
}
