/*
 * Replaces the visuals of two healing items, picked by prefab name, with imported held and dropped
 * models, and animates them during use. A Harmony postfix on Item.Awake warms the model pools,
 * reads a pose catalog once per item kind, binds its bones to the held skinned mesh and fits hand
 * grips to the mesh's side rims. It also sizes the dropped model and hides the item's own
 * renderers. While in use, the item's primary-cast events start and stop the presentation, and
 * LateUpdate samples the Use track by cast progress. The jug then tilts toward the mouth, and the
 * kit's nested MedKitUsePose steers its case, bottle, cork, patch and wrap toward the hands,
 * shifting arm bones only inside the game camera's render pass. Further patches reroute the
 * completion sound, tilt the hold directions, swap models on state changes and play a pickup cue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Unity.Mathematics;
using Zorro.Core;
using Zorro.ControllerSupport;

namespace PeakFortnite.Runtime;

/// <summary>
/// Added at runtime by Install to a matching Item. It keeps the held and dropped renderers, the
/// bound pose bones, the fitted grips and the per-use state for that one item.
/// </summary>
internal sealed class FortniteHealingPresentation : MonoBehaviour
{
    /// <summary>
    /// Prefab names that select the item kind. IsPrefab also accepts the "(Clone)" suffix. CureAll
    /// selects the jug path and FirstAidKit the kit path.
    /// </summary>
    internal const string CureAll = "Cure-All";
    internal const string FirstAidKit = "FirstAidKit";
    /// <summary>
    /// Model names handed to ChestModelPool. The held names also name the pose catalog files. Held
    /// models are skinned and posed; dropped models are only scaled and placed.
    /// </summary>
    internal const string HeldJug = "Chug_Jug_Gadget";
    internal const string DroppedJug = "SM_ChugJug";
    internal const string HeldKit = "FNBR_First_Aid_Kit_Gadget_LOD0";
    internal const string DroppedKit = "MedKit";

    /// <summary>
    /// Uniform scales for the held model in FitHeldGrip. KitHeldScale also scales the wrap rest
    /// span in MedKitUsePose.Fit.
    /// </summary>
    private const float JugHeldScale = 1.25f;
    private const float KitHeldScale = 1.2f;
    /// <summary>
    /// Cue names passed to the cue player: the use cues play in BeginUse, JugEquip plays when the
    /// jug enters Held, the finish cues play on completion, and the pickup cue plays on an accepted
    /// pickup.
    /// </summary>
    private const string JugUse = "ChugJugDrink";
    private const string JugEquip = "ChugJugEquip";
    private const string KitUse = "MedKitApply";
    internal const string JugFinishCue = "ChugJugComplete";
    internal const string KitFinishCue = "MedKitFinish";
    internal const string KitPickupCue = "MedKitPickup";

    /// <summary>
    /// Neck rim in the held model's local space. It is the point measured by RimToMouth, the offset
    /// FitDrink brings to the mouth, and the drip source. The stream basis turns drip emission 80
    /// degrees about X relative to the held model.
    /// </summary>
    private static readonly Vector3 DrinkRim = new(0, 0.407f, -0.105f);
    private static readonly Quaternion DrinkStreamBasis = Quaternion.Euler(-80, 0, 0);

    /// <summary>
    /// Baked per-frame bone transforms, flattened frame-major: frame f, bone b starts at float
    /// (f*bones+b)*3 for positions and scales and at (f*bones+b)*4 for rotations.
    /// </summary>
    [Serializable]
    private sealed class PoseTrack
    {
        public int Frames;
        public float[] Positions = [];
        public float[] Rotations = [];
        public float[] Scales = [];

        /// <summary>
        /// Array lengths must match Frames times bone count, computed in long so large counts
        /// cannot overflow int. A null array makes the lifted comparison false. E.g. 10 frames and
        /// 20 bones need 600 position floats, 800 rotation floats and 600 scale floats.
        /// </summary>
        public bool Valid(int bones) => Frames > 0
            && Positions?.LongLength == (long)Frames * bones * 3
            && Rotations?.LongLength == (long)Frames * bones * 4
            && Scales?.LongLength == Positions.Length;
    }

    /// <summary>
    /// Deserialized catalog. Bones gives the name of each track column, and each name is matched to
    /// a skinned-mesh bone by name. Idle is required and Use is optional.
    /// </summary>
    [Serializable]
    private sealed class PropPoses
    {
        public int Version;
        public string[] Bones = [];
        public PoseTrack Idle;
        public PoseTrack Use;
    }

    /// <summary>
    /// Both playbacks are cleared at BeginUse. The use playback is set only if its cue starts, and
    /// the finish playback only through TryPlayFinishSound.
    /// </summary>
    internal FortniteCuePlayer.CuePlayback UsePlayback { get; private set; }
    internal FortniteCuePlayer.CuePlayback FinishPlayback { get; private set; }
    internal ChugJugDrips JugDrips => _jugDrips;
    internal bool HasUsePose => _poses?.Use is not null;
    /// <summary>
    /// Phase and handoff flags come only from the kit treatment, so they are null or false for the
    /// jug and whenever no use is active.
    /// </summary>
    internal string TreatmentPhase => _using ? _treatment?.Phase : null;
    internal bool MedKitCaseHandoff => _using && (_treatment?.CaseHandoff ?? false);
    internal bool MedKitBottleHandoff => _using && (_treatment?.BottleHandoff ?? false);
    internal MedKitPatchPoof PatchPoof => _treatment?.Poof;
    internal MedKitBottleStream BottleStream => _treatment?.BottleStream;
    internal Transform JugCap => _jugCap;
    internal ChugJugCapRibbon JugTrail => _jugTrail;
    /// <summary>
    /// Distance between the cap and its rest point, with the rest point mapped through the cap's
    /// parent. It is 0 when no cap bone was bound.
    /// </summary>
    internal float JugCapTravel => _jugCap == null ? 0 : Vector3.Distance(_jugCap.position,
        _jugCap.parent.TransformPoint(_restCapPosition));
    /// <summary>
    /// Picks the renderer that matches the item's current state, the same one RefreshSurface makes
    /// visible.
    /// </summary>
    internal Renderer Surface => _item.itemState == ItemState.Held ? _held : _dropped;
    internal (Renderer Held, Renderer Dropped) CookingSurfaces => (_held, _dropped);
    /// <summary>
    /// Returns -1 for the kit or when nobody holds the item.
    /// </summary>
    internal float RimToMouth
    {
        get
        {
            var owner = _item.holderCharacter;
            // The animated mouth is moved into the rig by its offset from the animation hip to the
            // rig hip, then measured against the world rim point.
            return !_jug || owner == null ? -1
                : Vector3.Distance(
                    (owner.refs.hip.Rig.position + (Mouth(owner) - owner.refs.animationHipTransform.position)), _held.transform.TransformPoint(DrinkRim));
        }
    }

    /// <summary>
    /// Index of the cap column in the catalog. -1 means no cap bone was found. Offer code checks
    /// _jugCap before using this index, so -1 never reaches ApplyPose as a single bone.
    /// </summary>
    private int _jugCapBone = -1;
    /// <summary>
    /// Current drinking tilt. FitDrink writes it, HeldDirection reads it through the hold patches,
    /// and StopUse resets it to identity.
    /// </summary>
    private Quaternion _drinkTilt = Quaternion.identity;

    /// <summary>
    /// Estimates the mouth as 0.17 ahead of and 0.09 below the animation head, measured along the
    /// look transform.
    /// </summary>
    private static Vector3 Mouth(Character holder)
    {
        var look = holder.refs.animationLookTransform;
        return holder.refs.animationHeadTransform.position + look.forward * 0.17f - look.up * 0.09f;
    }

    /// <summary>
    /// Gives a hand's world grip once grips are fitted. The left hand has none on right-hand-only
    /// items.
    /// </summary>
    internal bool TryGetGripPoint(bool right, out Vector3 worldPoint)
    {
        var grip = _gripsFitted && (right || !_item.rightHandOnly);
        worldPoint = grip ? _held.transform.TransformPoint(right ? _rightGrip : _leftGrip)
            : default;
        // During a kit use the treatment may move the point onto a prop part, or return false to
        // free the hand during a handoff. For the jug a fitted grip is always returned.
        return grip && (!_using || _treatment is null || _treatment.TryContact(right, _cameraPatchContact, ref worldPoint));
    }

    /// <summary>
    /// Warms the pooled models and the cap ribbon on every call. The pose catalog is read only on
    /// the first call.
    /// </summary>
    internal static void PrepareJug()
    {
        var held = ChestModelPool.Prepare(HeldJug);
        ChestModelPool.Prepare(DroppedJug);
        ChugJugCapRibbon.Prepare();
        if (!_jugRead)
        {
            _jugPoses = ReadPose(HeldJug);
            // The flag is set even when ReadPose returned null, so a missing or bad catalog is not
            // read again.
            _jugRead = true;
        }
        // Drips need the held model's lifetime component, so they are skipped when the held model
        // could not be prepared.
        if (held != null) ChugJugDrips.Prepare(held.GetComponent<ImportedModelLifetime>());
    }

    /// <summary>
    /// Same read-once pattern as PrepareJug, plus validation of the finish cue.
    /// </summary>
    internal static void PrepareKit()
    {
        ChestModelPool.Prepare(HeldKit);
        ChestModelPool.Prepare(DroppedKit);
        MedKitPatchPoof.Prepare();
        MedKitBottleStream.Prepare();
        if (_kitRead) return;
        _kitPoses = ReadPose(HeldKit);
        _kitRead = true;
        try
        {
            // Only a result of exactly 1 enables the kit finish sound. A throw leaves it disabled,
            // and because _kitRead is already set it is not retried.
            _kitFinishReady = FortniteCuePlayer.ValidateAction(KitFinishCue) == 1;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Original Med Kit finish audio unavailable: {e.Message}");
        }
    }

    private static PropPoses ReadPose(string name)
    {
        // The catalog is looked for as <name>.poses.json under the model root. A missing file
        // returns null without a warning.
        var path = Path.Combine(FortniteModelLoader.ModelRoot, $"{name}.poses.json");
        if (!File.Exists(path)) return null;
        try
        {
            var poses = BuildSerializer.Deserialize<PropPoses>(File.ReadAllText(path));
            int bones = poses?.Bones?.Length ?? 0;
            // The catalog needs version 1, at least one bone and a valid Idle track. && binds
            // tighter than ||, so the last clause rejects only a Use track that is present but
            // invalid.
            if (poses is not { Version: 1 } || bones == 0 || poses.Idle?.Valid(bones) != true
                || poses.Use is not null && !poses.Use.Valid(bones))
                throw new InvalidDataException("Invalid held-prop pose catalog");
            return poses;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Original {name} poses unavailable: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Each catalog name is resolved to the first same-named bone of the held skinned mesh. If any
    /// name is missing, nothing is bound and _poses stays null, which Install treats as a failure.
    /// </summary>
    private void BindPose(PropPoses poses)
    {
        if (poses is null || _held is not SkinnedMeshRenderer mesh) return;
        var bones = poses.Bones.Select(name => Array.Find(mesh.bones, bone => bone.name == name)).ToArray();
        if (bones.Any(bone => bone == null)) return;

        _poses = poses;
        _bones = bones;
        // Idle frame 0 gives the rest pose that FitHeldGrip measures and that MedKitUsePose
        // records as its rest locals.
        ApplyPose(poses.Idle, 0);
        if (_jug)
        {
            int cap = Array.IndexOf(poses.Bones, "cap");
            if (cap >= 0)
            {
                // The native prop has one reversible toss: free until its animated min/max
                // travel interval ends, then back to the upright cap until the next completion.
                _jugCapBone = cap;
                _jugCap = bones[cap];
                _restCapPosition = _jugCap.localPosition;
            }
        }
    }

    /// <summary>
    /// Samples a track at normalized progress by blending the two neighbouring frames. onlyBone
    /// limits the loop to a single column.
    /// </summary>
    private void ApplyPose(PoseTrack track, float progress, int onlyBone = -1)
    {
        if (track is null || _bones is null) return;
        // E.g. 11 frames at progress 0.35 give sample 3.5, so frames 3 and 4 are blended with t
        // 0.5. At progress 1 both frames are the last one, and a one-frame track always samples
        // frame 0.
        float sample = Mathf.Clamp01(progress) * (track.Frames - 1);
        int a = Mathf.FloorToInt(sample);
        int b = Mathf.Min(a + 1, track.Frames - 1);
        float t = sample - a;
        int first = onlyBone < 0 ? 0 : onlyBone;
        int last = onlyBone < 0 ? _bones.Length : onlyBone + 1;
        for (int bone = first; bone < last; bone++)
        {
            // Flattened slot for this bone in each frame. ReadVector and ReadRotation multiply it
            // by the float count per element.
            int offset = a * _bones.Length + bone;
            int next = b * _bones.Length + bone;
            _bones[bone].localPosition = Vector3.Lerp(ReadVector(track.Positions, offset),
                ReadVector(track.Positions, next), t);
            // Rotations are slerped so the interpolated quaternion stays on the arc between the
            // two keys.
            _bones[bone].localRotation = Quaternion.Slerp(ReadRotation(track.Rotations, offset),
                ReadRotation(track.Rotations, next), t);
            _bones[bone].localScale = Vector3.Lerp(ReadVector(track.Scales, offset),
                ReadVector(track.Scales, next), t);
        }
    }

    private static Vector3 ReadVector(float[] values, int index)
    {
        int i = index * 3;
        return new Vector3(values[i], values[i + 1], values[i + 2]);
    }

    private static Quaternion ReadRotation(float[] values, int index)
    {
        int i = index * 4;
        return new Quaternion(values[i], values[i + 1], values[i + 2], values[i + 3]);
    }

    /// <summary>
    /// Subscribes to the item's primary cast events. The jug also uses the secondary cancel to end
    /// the cap offer. OnDestroy removes the same handlers.
    /// </summary>
    private void Start()
    {
        _item.OnPrimaryStarted += BeginUse;
        _item.OnPrimaryCancelled += CancelUse;
        _item.OnPrimaryFinishedCast += FinishUse;
        if (_jug) _item.OnSecondaryCancelled += StopJugOffer;
    }

    private void BeginUse()
    {
        // StopUse first clears any earlier use, including camera hooks that are still registered.
        StopUse();
        UsePlayback = FinishPlayback = null;
        // A feed can transfer the item before its native cast reaches the terminal event.
        // Retain the holder at the cast-start boundary.
        _castOwner = _item.holderCharacter;
        _using = true;
        if (_treatment is not null)
        {
            // The kit hooks the render pipeline only while in use. StopUse unhooks under the same
            // _using and treatment test.
            RenderPipelineManager.beginCameraRendering += FitTreatmentCamera;
            RenderPipelineManager.endCameraRendering += EndTreatmentCamera;
        }
        // Poses the prop at once for the current cast progress instead of waiting for the next
        // LateUpdate.
        LateUpdate();
        // UsePlayback stays null when the cue player reports failure.
        if (FortniteCuePlayer.PlayTracked(_jug ? JugUse : KitUse, transform.position,
            FortniteAudio.MixVolume, out var playback)) UsePlayback = playback;
    }

    private void FinishUse()
    {
        // Credit goes to the override holder if there is one, otherwise to the holder captured at
        // BeginUse.
        var observer = _item.overrideHolderCharacter;
        var owner = observer != null ? observer : _castOwner;
        _castOwner = null;
        // StopUse runs before the finish sound, so the use cue stops and the idle pose returns
        // first.
        StopUse();
        // Stock Bandage receives the same delayed completion event while its Chest assets are under
        // load. When its dedicated board presentation owns the cue, keep the generic healing cue out
        // of the completion moment. Once the board has reported its fallback, the generic cue may play.
        if (observer != null || !TryGetComponent(out ItemUseFeedback bandageFeedback) || bandageFeedback.sfxUsed == null)
            TryPlayFinishSound(owner, observer != null ? observer.transform.position : transform.position);
        // The second argument is true for the kit and false for the jug.
        HealingFinishEffect.Play(owner, !_jug);
    }

    /// <summary>
    /// Returns false when no sound was started, which lets the transpiled completion call fall back
    /// to the stock sound.
    /// </summary>
    private bool TryPlayFinishSound(Character owner, Vector3 jugPosition)
    {
        FinishPlayback = null;
        var sfx = SFX_Player.instance;
        // An SFX player with a default mixer group is required. The kit also needs an owner and a
        // validated finish cue.
        if (sfx == null || sfx.defaultMixerGroup == null || (!_jug && (owner == null || !_kitFinishReady)))
            return false;
        // Med Kit audio follows the healed character; both cues play once only.
        if (!FortniteCuePlayer.PlayTracked(_jug ? JugFinishCue : KitFinishCue,
            _jug ? jugPosition : owner.transform.position, FortniteAudio.MixVolume, out var playback)) return false;
        // Attaching keeps the kit cue at the healed character as it moves. The jug cue stays at
        // its start position.
        if (!_jug) playback.Attach(owner.transform);
        FinishPlayback = playback;
        return true;
    }

    /// <summary>
    /// Transpiler on Item.FinishCastPrimary that sends its one stock completion-sound call through
    /// Play below.
    /// </summary>
    [HarmonyPatch(typeof(Item), "FinishCastPrimary")]
    private static class PrimaryCompletionSound
    {
        // Preserve stock completion ordering while letting the healing item play its own cue.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var stock = AccessTools.Method(typeof(SFX_Instance), nameof(SFX_Instance.Play), [typeof(Vector3), typeof(Transform)]);
            // The method is left unchanged unless SFX_Instance.Play(Vector3, Transform) is called
            // exactly once.
            if (stock is null || code.Count(instruction => instruction.Calls(stock)) != 1) return code;

            int call = code.FindIndex(instruction => instruction.Calls(stock));
            var original = code[call];
            // this (the Item) is pushed right before the call, so it becomes the last argument.
            // Labels and exception blocks move to this new first instruction, so jumps that
            // targeted the call now land before the extra argument.
            var item = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(original).MoveBlocksFrom(original);
            // The instance call becomes a static call whose first parameter receives the
            // SFX_Instance that was on the stack.
            original.opcode = OpCodes.Call;
            original.operand = AccessTools.Method(typeof(PrimaryCompletionSound), nameof(Play));
            code.Insert(call, item);
            return code;
        }

        /// <summary>
        /// Healing items try their own finish cue with the cast owner or current holder, and play
        /// the stock sound if that fails. Bandage presentations that replace completion suppress it
        /// entirely. All other items play the stock sound unchanged.
        /// </summary>
        private static void Play(SFX_Instance stock, Vector3 position, Transform follow, Item item)
        {
            if (item.TryGetComponent(out FortniteHealingPresentation healing))
            {
                if (healing.TryPlayFinishSound(healing._castOwner ?? item.holderCharacter, position)) return;
            }
            else if (item.TryGetComponent(out BandagePresentation bandage) && bandage.ReplacesNativeCompletion)
                return;
            stock.Play(position, follow);
        }
    }

    /// <summary>
    /// Cancelling drops the captured owner so a later finish cannot credit a stale holder.
    /// </summary>
    private void CancelUse()
    {
        _castOwner = null;
        StopUse();
    }

    /// <summary>
    /// Teardown that can run repeatedly. Cancel, finish, OnDisable and leaving the Held state all
    /// call it.
    /// </summary>
    private void StopUse()
    {
        // Hooks exist only when a use started with a treatment, so the same test guards removal.
        // Any arm bones still displaced are restored.
        if (_using && _treatment is not null)
        {
            RenderPipelineManager.beginCameraRendering -= FitTreatmentCamera;
            RenderPipelineManager.endCameraRendering -= EndTreatmentCamera;
            RestoreTreatmentCamera();
        }
        _using = false;
        _showingJugOffer = false;
        // Restores the idle hold captured by FitHeldGrip, undoing what FitDrink wrote.
        if (_jug && _gripsFitted)
        {
            _drinkTilt = Quaternion.identity;
            _item.defaultPos = _idleHoldPosition;
            _item.defaultForward = _idleHoldForward;
        }
        UsePlayback?.Stop();
        _treatment?.StopEffects();
        _jugTrail?.Stop();
        _jugDrips?.Stop();
        // Idle frame 0 for every bone also returns the cap and any kit parts that Fit moved.
        ApplyPose(_poses?.Idle, 0);
    }

    private void LateUpdate()
    {
        // When not in use, the jug only keeps its cap-offer presentation current and the kit does
        // nothing.
        if (!_using)
        {
            if (_jug) UpdateJugOffer();
            return;
        }
        float progress = _item.castProgress;
        // The Use track is sampled at cast progress, clamped to 0..1 inside ApplyPose. Fit and
        // FitDrink then adjust bones from these freshly sampled values.
        ApplyPose(_poses?.Use, progress);
        if (_jug)
        {
            FitJugCap();
            FitDrink(progress);
            UpdateJugCapRibbon(progress);
        }
        else _treatment?.Fit(progress, _held.transform.TransformPoint(_leftGrip),
            _held.transform.TransformPoint(_rightGrip));
    }

    // Med Kit's native cast keeps both hands in the character-body IK state. The reach is
    // injected only into the pre-render camera pass, and the arm follows each travelling endpoint.
    private void FitTreatmentCamera(ScriptableRenderContext context, Camera camera)
    {
        // Converts Unity vectors into the System.Numerics type that ToolVisualArmMath.Solve takes.
        static System.Numerics.Vector3 Point(Vector3 v) => new(v.x, v.y, v.z);
        // Only the first game camera of a pass gets the shift. _treatmentCamera stays set until
        // that camera's end pass restores the arm.
        if (_treatmentCamera != null || camera.cameraType != CameraType.Game || _item.itemState != ItemState.Held) return;

        // A non-zero PatchReach selects the left arm; otherwise the right arm follows WrapPull. If
        // both are zero the arm is left alone.
        bool usesLeft = _treatment.PatchReach.sqrMagnitude >= 1e-6f;
        Vector3 travel = usesLeft ? _treatment.PatchReach : _treatment.WrapPull;
        if (travel.sqrMagnitude < 1e-6f) return;
        var owner = _item.holderCharacter;
        if (owner == null || owner.data.currentItem != _item) return;

        var constraint = usesLeft ? owner.refs.ikLeft : owner.refs.ikRight;
        if (constraint == null) return;
        var data = constraint.data;
        var shoulder = data.root;
        var elbow = data.mid;
        var wrist = data.tip;
        if (shoulder == null || elbow == null || wrist == null) return;

        // The target is the wrist moved by the travel, clamped to 1 mm short of the arm's full
        // length from the shoulder. E.g. an upper arm of 0.3 and a forearm of 0.25 give reach
        // 0.55, so the target stays within 0.549 of the shoulder.
        var target = wrist.position + travel;
        float reach = Vector3.Distance(shoulder.position, elbow.position)
            + Vector3.Distance(elbow.position, wrist.position);
        if (reach <= 0.002f) return;
        target = shoulder.position + Vector3.ClampMagnitude(target - shoulder.position, reach - 0.001f);
        // If the solver fails, nothing has been moved or recorded, so there is nothing to restore.
        if (!ToolVisualArmMath.Solve(Point(shoulder.position), Point(elbow.position), Point(wrist.position),
            Point(target), Point(elbow.position), out var elbowPosition, out var shoulderTurn, out var elbowTurn)) return;

        // The rest locals are stored before any bone moves, so RestoreTreatmentCamera undoes
        // exactly this pass.
        _treatmentCamera = camera;
        _treatmentShoulder = shoulder;
        _treatmentElbow = elbow;
        _treatmentWrist = wrist;
        _treatmentShoulderRest = shoulder.localRotation;
        _treatmentElbowRest = new Pose(elbow.localPosition, elbow.localRotation);
        _treatmentWristRest = new Pose(wrist.localPosition, wrist.localRotation);
        _treatmentUsesLeft = usesLeft;
        _cameraPatchContact = usesLeft && _treatment.PatchPickupContact;

        // The wrist keeps its world rotation so the hand does not turn with the arm.
        var heldRotation = wrist.rotation;
        // Read before the shoulder rotates, so this is the clamped travel from the wrist's
        // starting point.
        Vector3 wristTravel = target - wrist.position;
        shoulder.rotation = new Quaternion(shoulderTurn.X, shoulderTurn.Y, shoulderTurn.Z, shoulderTurn.W) * shoulder.rotation;
        elbow.SetPositionAndRotation(new Vector3(elbowPosition.X, elbowPosition.Y, elbowPosition.Z),
            new Quaternion(elbowTurn.X, elbowTurn.Y, elbowTurn.Z, elbowTurn.W) * elbow.rotation);
        wrist.SetPositionAndRotation(target, heldRotation);
        // The native glove-to-prop fit is camera-independent and is already present. A grasp's
        // camera-position contact solves that fit, then shifts the prop by only the aim's delta.
        _treatmentPropTravel = usesLeft
            ? (_cameraPatchContact ? wristTravel - travel : Vector3.zero)
            : wristTravel;
        if (usesLeft) _treatment.ShiftPatch(_treatmentPropTravel);
        else _treatment.ShiftWrapRoll(_treatmentPropTravel);
    }

    /// <summary>
    /// The arm is restored only at the end of the same camera that received the shift.
    /// </summary>
    private void EndTreatmentCamera(ScriptableRenderContext context, Camera camera)
    {
        if (_treatmentCamera == camera) RestoreTreatmentCamera();
    }

    /// <summary>
    /// Undoes the camera pass: the bones return to their stored local rests and the prop moves back
    /// by the negated travel.
    /// </summary>
    private void RestoreTreatmentCamera()
    {
        if (_treatmentCamera is null) return;
        // Clearing the camera first turns a second call into a no-op, so StopUse and the
        // end-of-camera hook cannot undo the shift twice.
        _treatmentCamera = null;
        _cameraPatchContact = false;
        if (_treatmentShoulder != null) _treatmentShoulder.localRotation = _treatmentShoulderRest;
        if (_treatmentElbow != null)
            _treatmentElbow.SetLocalPositionAndRotation(_treatmentElbowRest.position, _treatmentElbowRest.rotation);
        if (_treatmentWrist != null)
            _treatmentWrist.SetLocalPositionAndRotation(_treatmentWristRest.position, _treatmentWristRest.rotation);
        if (_treatmentUsesLeft) _treatment.ShiftPatch(-_treatmentPropTravel);
        else _treatment.ShiftWrapRoll(-_treatmentPropTravel);
    }

    // Both native feed paths leave the cap idle until a current target has accepted the item.
    private void UpdateJugOffer()
    {
        // Any failed condition ends an offer that is currently showing.
        if (_jugCap == null || !HasNativeJugOffer())
        {
            StopJugOffer();
            return;
        }
        _showingJugOffer = true;
        float progress = _item.castProgress;
        // During an offer only the cap column follows the Use track; the rest of the jug stays
        // idle.
        ApplyPose(_poses.Use, progress, _jugCapBone);
        FitJugCap();
        UpdateJugCapRibbon(progress);
    }

    /// <summary>
    /// Decides whether the local owner's held jug is being fed to someone right now.
    /// </summary>
    private bool HasNativeJugOffer()
    {
        // Requires an unfinished secondary use on a held item.
        if (!_item.isUsingSecondary || _item.finishedCast || _item.itemState != ItemState.Held) return false;
        var owner = _item.trueHolderCharacter;
        var gameUtils = GameUtils.instance;
        // Requires the owner to be the local character holding this item, with an owned photon
        // view and feed data available.
        if (owner == null || owner != Character.localCharacter || owner.data.currentItem != _item
            || !_item.photonView.IsMine || gameUtils == null || gameUtils.feedData is null) return false;
        int giver = owner.photonView.ViewID;
        float total = _item.totalSecondaryUsingTime;
        // Non-positive or non-finite times are rejected before they are compared with feed
        // entries.
        if (giver <= 0 || total <= 0 || !ChestReplacement.Finite(total) || !ChestReplacement.Finite(_item.castProgress))
            return false;
        foreach (var data in gameUtils.feedData)
        {
            // A matching entry has this character as giver, a different positive receiver whose
            // view still exists, the same item id and about the same total time.
            if (data is not null && data.giverID == giver && data.receiverID > 0 && data.receiverID != giver
                && data.itemID == _item.itemID && Mathf.Approximately(data.totalItemTime, total)
                && PhotonView.Find(data.receiverID) != null) return true;
        }
        return false;
    }

    /// <summary>
    /// Also bound to the item's secondary cancel. It does nothing unless an offer is showing, so it
    /// never touches _poses when no cap was bound.
    /// </summary>
    private void StopJugOffer()
    {
        if (!_showingJugOffer) return;
        _showingJugOffer = false;
        _jugTrail?.Stop();
        ApplyPose(_poses.Idle, 0, _jugCapBone);
    }

    private void FitJugCap()
    {
        if (_jugCap == null) return;

        // The cap rests at its upright position while hidden, and keeps only part of its
        // animated travel while visible.
        _jugCap.localPosition = _jugCap.localScale.sqrMagnitude > 0
            ? Vector3.Lerp(_restCapPosition, _jugCap.localPosition, 0.14f) : _restCapPosition;
    }

    /// <summary>
    /// The ribbon runs only while the cap is active, visibly scaled, inside the ribbon's progress
    /// window and photosensitive mode is off. In every other case it is stopped.
    /// </summary>
    private void UpdateJugCapRibbon(float progress)
    {
        if (_jugCap == null) return;
        if (_jugCap.gameObject.activeInHierarchy && _jugCap.localScale.sqrMagnitude > 0.0001f
            && ChugJugCapRibbon.InWindow(progress) && !HealingFinishEffect.Photosensitive())
        {
            // Created lazily under this item. Create may return null, so the next call uses ?.
            if (_jugTrail == null) _jugTrail = ChugJugCapRibbon.Create(transform);
            _jugTrail?.Advance(progress, _jugCap.position);
            return;
        }
        _jugTrail?.Stop();
    }

    /// <summary>
    /// Tilts the jug and carries its rim toward the holder's mouth as the drink progresses.
    /// </summary>
    private void FitDrink(float progress)
    {
        var holder = _item.holderCharacter;
        // Without a holder, fitted grips or the Held state, the drips stop and the hold is left as
        // it is.
        if (holder == null || !_gripsFitted || _item.itemState != ItemState.Held)
        {
            _jugDrips?.Stop();
            return;
        }

        // The tilt weight rises between progress 0.09 and 0.38 and falls between 0.83 and 0.99.
        // E.g. 0.6 gives weight 1, a full 59 degrees, and 0.235 gives about 0.5.
        float tilt = Ease(0.09f, 0.38f, progress) * (1 - Ease(0.83f, 0.99f, progress));
        _drinkTilt = Quaternion.Euler(-59 * tilt, 0, 0);

        // The hold forward is rotated by the tilt. HeldDirection applies the same tilt to the hold
        // queries.
        _item.defaultForward = _drinkTilt * _idleHoldForward;

        var look = holder.refs.animationLookTransform;
        var lookRotation = Quaternion.LookRotation(holder.data.lookDirection, holder.data.lookDirection_Up);
        // The grip solve also imports the glove-to-model placement. Apply only the bind-pose
        // rim/mouth delta on top of the unchanged native grip; reusing that whole matrix doubles it.
        var rimOffset = _held.transform.localPosition
            + _held.transform.localRotation * Vector3.Scale(DrinkRim, _held.transform.localScale);
        // The hold point is placed 0.13 ahead of the mouth, minus the tilted rim offset turned
        // into the look frame, so the rim rather than the model origin arrives there.
        var mouthTarget = Mouth(holder) + look.forward * 0.13f - lookRotation * (_drinkTilt * rimOffset);

        // The target is made look-local and blended from the idle hold by the same weight, so the
        // jug's position and angle move together.
        _item.defaultPos = Vector3.Lerp(_idleHoldPosition, look.InverseTransformPoint(mouthTarget), tilt);
        if (ChugJugDrips.InWindow(progress))
        {
            var pivot = _held.transform;
            // Drips are created lazily on the held model and fed the world rim and stream
            // direction each frame inside their window.
            if (_jugDrips == null) _jugDrips = ChugJugDrips.Create(pivot);
            // Continuously source from the neck rim itself.
            _jugDrips.Advance(progress, pivot.TransformPoint(DrinkRim), pivot.rotation * DrinkStreamBasis);
        }
        else _jugDrips?.Stop();
    }

    /// <summary>
    /// Maps progress across [start, end] to 0..1 with smoothstep. InverseLerp clamps, so progress
    /// before start gives 0 and after end gives 1.
    /// </summary>
    private static float Ease(float start, float end, float progress)
        => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(start, end, progress));

    /// <summary>
    /// Postfixes on both hold-direction queries so the drinking tilt reaches whatever reads them.
    /// Items without a holder are left unchanged.
    /// </summary>
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.GetItemHoldForward))]
    private static class DrinkHoldForward
    {
        private static void Postfix(Item item, ref Vector3 __result)
        {
            var holder = item.holderCharacter;
            if (holder != null) __result = HeldDirection(item, __result, holder.data.lookDirection_Up,
                holder.data.lookDirection);
        }
    }

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.GetItemHoldUp))]
    private static class DrinkHoldUp
    {
        private static void Postfix(Item item, ref Vector3 __result)
        {
            var holder = item.holderCharacter;
            if (holder != null) __result = HeldDirection(item, __result, holder.data.lookDirection_Up,
                holder.data.lookDirection);
        }
    }

    /// <summary>
    /// Non-jug items and jugs not in use return the direction unchanged.
    /// </summary>
    private static Vector3 HeldDirection(Item item, Vector3 direction, Vector3 up, Vector3 forward)
    {
        if (!item.TryGetComponent(out FortniteHealingPresentation healing) || !healing._using || !healing._jug) return direction;
        var rotation = Quaternion.LookRotation(forward, up);
        // Expresses the tilt in the holder's look frame: rotate into look space, apply the local
        // tilt, then rotate back.
        return rotation * healing._drinkTilt * Quaternion.Inverse(rotation) * direction;
    }

    /// <summary>
    /// Disabling tears the use down so no camera hooks or effects outlive it.
    /// </summary>
    private void OnDisable() => StopUse();
    private void OnDestroy()
    {
        // _item is null if the component never had its fields set, and then nothing was
        // subscribed.
        if (_item == null) return;
        _item.OnPrimaryStarted -= BeginUse;
        _item.OnPrimaryCancelled -= CancelUse;
        _item.OnPrimaryFinishedCast -= FinishUse;
        if (_jug) _item.OnSecondaryCancelled -= StopJugOffer;
    }

    /// <summary>
    /// Leaving Held ends any use. Exactly one model is then active, and the item's main renderer
    /// points at it.
    /// </summary>
    private void RefreshSurface()
    {
        var held = _item.itemState == ItemState.Held;
        if (!held) StopUse();
        _held.gameObject.SetActive(held);
        _dropped.gameObject.SetActive(!held);
        _item.mainRenderer = Surface;
    }

    /// <summary>
    /// Matches both the prefab itself and an instantiated copy that carries the "(Clone)" suffix.
    /// </summary>
    internal static bool IsPrefab(Item item, string name)
        => item.name == name || item.name == name + "(Clone)";

    /// <summary>
    /// Maps a renderer's local bounds into the item's local space.
    /// </summary>
    private static Bounds RenderBounds(Transform item, Renderer renderer)
    {
        var bounds = renderer.localBounds;
        var matrix = item.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
        var e = bounds.extents;
        // The center maps directly. The size sums the absolute mapped half-axes, which gives an
        // axis-aligned box around the rotated one. E.g. a unit cube turned 45 degrees about Y
        // grows to about 1.414 in x and z.
        return new Bounds(matrix.MultiplyPoint3x4(bounds.center),
            2 * (Abs(matrix.MultiplyVector(Vector3.right * e.x))
                + Abs(matrix.MultiplyVector(Vector3.up * e.y))
                + Abs(matrix.MultiplyVector(Vector3.forward * e.z))));
    }

    private static Vector3 Abs(Vector3 p) => new(Mathf.Abs(p.x), Mathf.Abs(p.y), Mathf.Abs(p.z));

    /// <summary>
    /// Places and scales the held skinned model so its side rims sit between the item's hand
    /// markers. It then moves the hand roots onto those rims and offsets the hold to compensate. It
    /// returns the longest posed side times the held scale, which sizes the dropped model.
    /// </summary>
    private float FitHeldGrip(SkinnedMeshRenderer held)
    {
        var item = _item.transform;
        var markers = item.Find("Hand_R");
        var offhand = item.Find("Hand_L");
        var right = markers != null ? markers.GetComponentInChildren<MeshRenderer>(true) : null;
        var left = offhand != null ? offhand.GetComponentInChildren<MeshRenderer>(true) : null;
        bool dual = !_item.rightHandOnly;
        // Missing markers throw, and Install treats that as a failed install. Right-hand-only
        // items reuse the right palm and grip for both sides.
        if (right == null || dual && left == null)
            throw new InvalidOperationException("Native healing palm markers are unavailable");

        // Native tools measure their flat palm markers above the item-local wrist pivot.
        Vector3 Palm(MeshRenderer marker) => item.InverseTransformPoint(marker.transform.TransformPoint(
            marker.localBounds.center));
        var rightPalm = Palm(right);
        var leftPalm = dual ? Palm(left) : rightPalm;

        // Measure the assembled, ordinary item-local bounds. Grip contacts are on its side rims
        // rather than centered on the palm volume; holding that palm volume makes the shell sink.
        var mesh = held.sharedMesh;
        // Skins the current pose on the CPU. Each matrix combines a bind pose, the bone's world
        // transform and the renderer's world-to-local, so the vertices land in the held model's
        // local space.
        var vertices = mesh.vertices;
        var weights = mesh.boneWeights;
        var bones = held.bones;
        var bindPoses = mesh.bindposes;
        var toItem = held.transform.worldToLocalMatrix;
        var skinning = new Matrix4x4[bones.Length];
        for (int index = 0; index < bones.Length; index++)
            skinning[index] = toItem * bones[index].localToWorldMatrix * bindPoses[index];
        // The four-influence loop stays exact for whatever ordinary skinning a model carries.
        for (int i = 0; i < vertices.Length; i++)
        {
            // Each vertex is blended by its four weights.
            var source = vertices[i];
            var w = weights[i];
            vertices[i] = skinning[w.boneIndex0].MultiplyPoint3x4(source) * w.weight0
                + skinning[w.boneIndex1].MultiplyPoint3x4(source) * w.weight1
                + skinning[w.boneIndex2].MultiplyPoint3x4(source) * w.weight2
                + skinning[w.boneIndex3].MultiplyPoint3x4(source) * w.weight3;
        }
        // The bounds start at the first vertex rather than the origin, so a mesh lying away from
        // the origin is not stretched toward it.
        var bounds = new Bounds(vertices[0], Vector3.zero);
        foreach (var p in vertices) bounds.Encapsulate(p);
        if (bounds.size.y <= 1e-3f) throw new InvalidOperationException("Assembled healing mesh has no height");

        // The kit is reoriented by three fixed Euler turns; the jug keeps its orientation.
        var rotation = _jug
            ? Quaternion.identity
            : Quaternion.Euler(65f, 0f, 0f) * Quaternion.Euler(0f, 0f, 90f) * Quaternion.Euler(0f, -90f, 0f);
        float scale = _jug ? JugHeldScale : KitHeldScale;
        // Vertices are rotated in place and are in the oriented frame from here on. The grips are
        // turned back with the inverse rotation.
        var oriented = new Bounds(rotation * vertices[0], Vector3.zero);
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = rotation * vertices[i];
            oriented.Encapsulate(vertices[i]);
        }

        // Rays start below the oriented center by 20% (jug) or 17% (kit) of the height, and toward
        // -Z by 35% of the depth extent.
        float upward = _jug ? 0.2f : 0.17f;
        var origin = oriented.center - Vector3.up * (oriented.size.y * upward)
            + Vector3.back * (0.35f * oriented.extents.z);
        var triangles = mesh.triangles;
        var inverseRotation = Quaternion.Inverse(rotation);
        // The radius is the half-diagonal of the box, so an origin at radius plus 0.01 along an
        // axis lies outside the mesh.
        float radius = oriented.extents.magnitude;

        _rightGrip = inverseRotation * FindSideContact(vertices, triangles, origin, Vector3.right,
            radius);
        _leftGrip = dual ? inverseRotation * FindSideContact(vertices, triangles, origin, Vector3.left, radius) : _rightGrip;
        // Placement puts the midpoint of the two scaled, rotated grips onto the midpoint of the
        // two palms.
        var marker = (rightPalm + leftPalm) * 0.5f;
        var contact = (_rightGrip + _leftGrip) * 0.5f;
        var placement = marker - rotation * (contact * scale);
        held.transform.SetLocalPositionAndRotation(placement, rotation);
        held.transform.localScale = Vector3.one * scale;

        // Keep each stock skeleton. Moving a palm marker inside its glove rotates the glove with
        // it; translating the parent FromTo differences by the same per-axis amount preserves the
        // native articulation and splay while making the skeletal contact coincide with the prop.
        Vector3 FitWrist(Transform wrist, Vector3 nativePalm, Vector3 contact, float side)
        {
            // The target keeps the palm offset's y and z, forces x to the hand's side, and raises
            // y by half the offset's length. FromTo is the turn between the two.
            var source = nativePalm - wrist.localPosition;
            var target = new Vector3(-side * Mathf.Abs(source.x),
                source.y + source.magnitude * 0.5f, source.z);
            var difference = Quaternion.FromToRotation(source, target);
            // The extra 0.018 pushes the hand outward, and partly downward for the kit, so it
            // rests against the shell.
            var grip = new Vector3(side, _jug ? 0f : -0.45f, 0f).normalized;
            // The shift moves the wrist so that its rotated palm offset lands on the placed,
            // scaled grip.
            var shift = placement + rotation * (contact * scale) + grip * 0.018f
                - difference * source - wrist.localPosition;
            wrist.localPosition += shift;
            wrist.localRotation = difference * wrist.localRotation;
            return shift;
        }
        var rightShift = FitWrist(markers, rightPalm, _rightGrip, 1);
        var leftShift = dual ? FitWrist(offhand, leftPalm, _leftGrip, -1) : rightShift;
        // The item's hold position moves by the negated mean wrist shift.
        _item.defaultPos -= (rightShift + leftShift) * 0.5f;
        // These idle values are what StopUse restores after drinking.
        _idleHoldPosition = _item.defaultPos;
        _idleHoldForward = _item.defaultForward;

        float scaledSize = LongestSide(bounds.size) * scale;
        // Bounds.Expand adds 0.6 to each size, so culling keeps drawing a reposed mesh that
        // reaches past its skinned box.
        bounds.Expand(0.6f);
        held.localBounds = bounds;
        _gripsFitted = true;
        return scaledSize;
    }

    /// <summary>
    /// Casts a ray from outside the mesh along -side and returns the nearest triangle hit, using a
    /// ray-triangle test for each triangle. Front and back faces both count because the
    /// determinant's sign is not checked.
    /// </summary>
    private static Vector3 FindSideContact(Vector3[] vertices, int[] triangles, Vector3 center,
        Vector3 side, float radius)
    {
        var origin = center + side * (radius + 0.01f);
        var ray = -side;
        float nearest = float.PositiveInfinity;
        // Native marker bounds are detection volumes, not the item shell. Intersect the actual item
        // rims so each grip starts on the drawn jug/kit.
        for (int index = 0; index + 2 < triangles.Length; index += 3)
        {
            var a = vertices[triangles[index]];
            var edge1 = vertices[triangles[index + 1]] - a;
            var edge2 = vertices[triangles[index + 2]] - a;
            var normal = Vector3.Cross(ray, edge2);
            float determinant = Vector3.Dot(edge1, normal);
            // Triangles nearly parallel to the ray are skipped.
            if (Mathf.Abs(determinant) < 1e-7f) continue;
            var delta = origin - a;
            float u = Vector3.Dot(delta, normal) / determinant;
            // u and v are the barycentric coordinates of the hit. Values outside the triangle
            // reject it.
            if (u < 0 || u > 1) continue;
            var cross = Vector3.Cross(delta, edge1);
            float v = Vector3.Dot(ray, cross) / determinant;
            if (v < 0 || u + v > 1) continue;
            float distance = Vector3.Dot(edge2, cross) / determinant;
            // Hits behind the origin are ignored. The smallest distance is the outermost shell on
            // that side.
            if (distance >= 0 && distance < nearest) nearest = distance;
        }
        // No hit throws, and Install turns that into a failed install.
        if (float.IsPositiveInfinity(nearest))
            throw new InvalidOperationException("Unable to find the healing item shell at the native grip");
        return origin + ray * nearest;
    }

    private static float LongestSide(Vector3 size) => Mathf.Max(size.x, Mathf.Max(size.y, size.z));

    /// <summary>
    /// Scales the dropped model so its longest side equals the held size. E.g. a held size of 0.6
    /// and a dropped longest side of 2 give scale 0.3.
    /// </summary>
    private static void FitDropped(Renderer renderer, Bounds native, float heldSize)
    {
        var local = renderer.localBounds;
        float scale = heldSize / LongestSide(local.size);
        renderer.transform.localScale = Vector3.one * scale;

        // Fill the same X/Z footprint and rest on the acquired collider rather than floating over it.
        var center = native.center - local.center * scale;
        // y is then replaced so the scaled bottom meets the bottom of the item's own bounds.
        center.y = native.min.y - local.min.y * scale;
        renderer.transform.localPosition = center;
    }

    [HarmonyPatch(typeof(Item), nameof(Item.SetState))]
    private static class PresentationState
    {
        /// <summary>
        /// Records the state from before SetState, so the postfix can detect a transition.
        /// </summary>
        private static void Prefix(Item __instance, out ItemState __state) => __state = __instance.itemState;

        /// <summary>
        /// Surfaces are refreshed on every SetState call. The equip cue plays only when the jug
        /// moves into Held from another state.
        /// </summary>
        private static void Postfix(Item __instance, ItemState __state)
        {
            if (!__instance.TryGetComponent(out FortniteHealingPresentation healing)) return;
            healing.RefreshSurface();
            if (healing._jug && __state != ItemState.Held && __instance.itemState == ItemState.Held)
                FortniteCuePlayer.Play(JugEquip, __instance.transform.position, FortniteAudio.MixVolume);
        }
    }

    private Item _item;
    private Renderer _held, _dropped;
    private PropPoses _poses;
    private Transform[] _bones;
    private Transform _jugCap;
    private ChugJugCapRibbon _jugTrail;
    private Vector3 _restCapPosition;
    private ChugJugDrips _jugDrips;
    /// <summary>
    /// _using marks an active primary use, _showingJugOffer an active cap offer, and _gripsFitted a
    /// successful FitHeldGrip.
    /// </summary>
    private bool _jug, _using, _showingJugOffer, _gripsFitted;
    /// <summary>
    /// The holder captured when the cast starts. Cancel and finish clear it.
    /// </summary>
    private Character _castOwner;
    /// <summary>
    /// Grips are in the held model's local space. The idle hold values are captured at fit time and
    /// restored by StopUse.
    /// </summary>
    private Vector3 _rightGrip, _leftGrip, _idleHoldPosition, _idleHoldForward;
    /// <summary>
    /// State for the camera pass: which camera received the arm shift, the three bones and their
    /// local rests, and the prop travel to undo.
    /// </summary>
    private Camera _treatmentCamera;
    private Transform _treatmentShoulder, _treatmentElbow, _treatmentWrist;
    private Quaternion _treatmentShoulderRest;
    private Pose _treatmentElbowRest, _treatmentWristRest;
    private Vector3 _treatmentPropTravel;
    private bool _treatmentUsesLeft, _cameraPatchContact;
    /// <summary>
    /// Created only for the kit.
    /// </summary>
    private MedKitUsePose _treatment;

    /// <summary>
    /// Drives the kit's parts after ApplyPose has written the Use track for the frame. Fit damps or
    /// redirects chosen bones toward the hands and reports what each hand touches.
    /// </summary>
    private sealed class MedKitUsePose
    {
        private static readonly Vector3 BottleContact = new(0, -0.027f, 0);
        private static readonly Vector3 RollContact = new(0, 0, -0.02f);
        private static readonly Vector3 WrappedContact = new(0, 0, -0.024f);
        /// <summary>
        /// Thresholds are fractions of use progress. Travel scales keep that fraction of the
        /// animated motion, and the maxima cap its length.
        /// </summary>
        private const float PatchReachStart = 0.3773585f, PatchPickup = 21f / 53, PatchInHand = 0.51743984f, PatchOnWrap = 0.6540881f, PatchPickupTravelScale = 0.13f, MaxPatchPickupTravel = 0.075f;
        private const float CaseRelease = 0.591195f, CaseHidden = 0.6383648f, CaseReleaseTravelScale = 0.18f;
        private const float CorkThrow = 0.15408805f, CorkHidden = 0.21698113f, CorkTravelScale = 0.085f;
        private const float BottleRelease = 0.28301886f, BottleHidden = 0.35220125f, BottleHandReturn = 0.36f, BottleTravelScale = 0.1f;
        private const float WrapRestSpan = 0.0616f, WrapTravelScale = 0.28f, MaximumWrapTravel = 0.075f;

        private readonly Transform _item;
        private readonly Transform _case, _bottleRoot, _bottle, _cork, _patch, _wrapRoot, _roll, _rollSurface, _wrappedSurface;
        private readonly Transform[] _wrapLine;
        private bool _patchSpawned;
        private readonly Vector3 _casePosition, _caseScale, _corkPosition, _caseReleaseOrigin, _bottlePosition, _bottleLaunchGripOffset;
        /// <summary>
        /// These stay null when the Use track has a single frame, which turns off the cork throw,
        /// bottle launch and patch pickup paths.
        /// </summary>
        private readonly Vector3? _corkThrowOrigin, _bottleLaunchOrigin, _patchPickupOrigin;
        private readonly Quaternion _caseRotation, _caseReleaseRotation;
        private readonly bool _hasCaseRelease;
        private bool _rightOnBottle, _rightOnRoll, _leftOnWrap, _finishing, _caseReleased;

        internal MedKitPatchPoof Poof { get; private set; }
        internal MedKitBottleStream BottleStream { get; private set; }
        internal bool CaseHandoff => _caseReleased && !_leftOnWrap && !_finishing;
        internal bool BottleHandoff { get; private set; }
        internal bool PatchPickupContact { get; private set; }
        internal Vector3 PatchReach { get; private set; }
        internal Vector3 WrapPull { get; private set; }
        /// <summary>
        /// Names are checked in priority order, so once wrapping starts the phase reads "wrap" even
        /// while the case is still released.
        /// </summary>
        internal string Phase => _finishing ? "release" : _leftOnWrap ? "wrap" : CaseHandoff ? "case release"
            : BottleHandoff ? "bottle release" : _rightOnBottle ? "bottle"
            : PatchPickupContact ? "patch pickup" : "case";
        internal MedKitUsePose(PropPoses poses, Transform[] bones, Transform item)
        {
            // A catalog without one of these names gives index -1 and the lookup throws. The
            // construction runs inside Install's try, so the install fails.
            Transform Bone(string name) => bones[Array.IndexOf(poses.Bones, name)];

            _item = item;
            _case = Bone("kitRoot"); _bottleRoot = Bone("bottleRoot"); _bottle = Bone("bottle"); _cork = Bone("cork");
            _patch = Bone("patchRoot"); _wrapRoot = Bone("bandageRoot"); _roll = Bone("bandageWrapROLL");
            _rollSurface = Bone("bandageWrapROLLScale"); _wrappedSurface = Bone("bandageBaseScale");
            _wrapLine = [Bone("bandageWrapSTART"), Bone("bandageWrapMID1"), Bone("bandageWrapMID2"),
                Bone("bandageWrapMID3"), Bone("bandageWrapMID4"), Bone("bandageWrapMID5")];
            // Rest locals are captured while idle frame 0 from BindPose is still applied.
            _casePosition = _case.localPosition;
            _caseRotation = _case.localRotation;
            _caseScale = _case.localScale;
            _corkPosition = _cork.localPosition;
            _bottlePosition = _bottleRoot.localPosition;
            var use = poses.Use;
            // With at least two frames, the Use key nearest each event is read at
            // round(event*(Frames-1))*bones plus the bone column. E.g. 101 frames and CaseRelease
            // 0.591195 give frame 59.
            if (use is { Frames: > 1 })
            {
                int caseKey = Mathf.RoundToInt(CaseRelease * (use.Frames - 1)) * bones.Length
                    + Array.IndexOf(poses.Bones, "kitRoot");
                _caseReleaseOrigin = ReadVector(use.Positions, caseKey);
                _caseReleaseRotation = ReadRotation(use.Rotations, caseKey);
                _hasCaseRelease = true;
                int corkKey = Mathf.RoundToInt(CorkThrow * (use.Frames - 1)) * bones.Length
                    + Array.IndexOf(poses.Bones, "cork");
                _corkThrowOrigin = ReadVector(use.Positions, corkKey);
                int patchKey = Mathf.RoundToInt(PatchPickup * (use.Frames - 1)) * bones.Length
                    + Array.IndexOf(poses.Bones, "patchRoot");
                _patchPickupOrigin = ReadVector(use.Positions, patchKey);
                int bottleKey = Mathf.RoundToInt(BottleRelease * (use.Frames - 1)) * bones.Length;
                int rootKey = bottleKey + Array.IndexOf(poses.Bones, "bottleRoot");
                int rimKey = bottleKey + Array.IndexOf(poses.Bones, "bottle");
                _bottleLaunchOrigin = ReadVector(use.Positions, rootKey);
                // The bottle's contact point is built from the release key and expressed as an
                // offset from the root in its parent's space, so Fit can put that point in the
                // right hand.
                var rim = ReadVector(use.Positions, rimKey) + ReadRotation(use.Rotations, rimKey)
                    * Vector3.Scale(BottleContact, ReadVector(use.Scales, rimKey));
                _bottleLaunchGripOffset = ReadRotation(use.Rotations, rootKey)
                    * Vector3.Scale(rim, ReadVector(use.Scales, rootKey));
            }
        }

        /// <summary>
        /// Called from LateUpdate after ApplyPose, so each localPosition read here is this frame's
        /// animated value.
        /// </summary>
        internal void Fit(float progress, Vector3 left, Vector3 right)
        {
            // E.g. at progress 0.3 with a launch key, the bottle is released (0.283 or later), the
            // right hand is off it, and BottleHandoff lasts until 0.36.
            _finishing = progress >= 0.94f;
            bool bottleReleased = _bottleLaunchOrigin.HasValue && progress >= BottleRelease;
            _rightOnBottle = progress >= 0.15f && !bottleReleased && progress < BottleHandReturn;
            BottleHandoff = bottleReleased && progress < BottleHandReturn;
            _rightOnRoll = progress >= 0.64f && progress < 0.92f;
            _leftOnWrap = progress >= 0.64f && progress < 0.94f;
            _caseReleased = _hasCaseRelease && progress >= CaseRelease;

            var nativeCase = _case.parent.TransformPoint(_casePosition);
            // Between release and hidden, the case keeps 18% of its animated travel and its turn
            // relative to the release key, applied over its rest pose. Its scale multiplies rest
            // by animated.
            if (_caseReleased && progress < CaseHidden)
            {
                var offset = _casePosition + (_case.localPosition - _caseReleaseOrigin)
                    * CaseReleaseTravelScale;
                var turn = Quaternion.Inverse(_caseReleaseRotation) * _case.localRotation;
                _case.SetLocalPositionAndRotation(offset, _caseRotation * turn);
                _case.localScale = Vector3.Scale(_caseScale, _case.localScale);
            }
            else
            {
                // Otherwise the case is pinned at rest and shrinks to 0.001 once released. Without
                // a release key it eases to 0.001 between 0.64 and 0.657.
                _case.SetLocalPositionAndRotation(_casePosition, _caseRotation);
                float caseScale = _caseReleased ? 0.001f : 1;
                if (!_hasCaseRelease) caseScale = Mathf.Lerp(1, 0.001f, Ease(0.64f, 0.657f, progress));
                _case.localScale = _caseScale * caseScale;
            }
            // After release the bottle root follows the right hand, minus the launch grip offset,
            // plus 10% of its animated travel. Past BottleHidden it returns to rest at near-zero
            // scale.
            if (_bottleLaunchOrigin is Vector3 bottleAnchor && bottleReleased)
            {
                if (progress < BottleHidden)
                {
                    var grip = _bottleRoot.parent.InverseTransformPoint(right) - _bottleLaunchGripOffset;
                    _bottleRoot.localPosition = grip + (_bottleRoot.localPosition - bottleAnchor) * BottleTravelScale;
                }
                else
                {
                    _bottleRoot.localPosition = _bottlePosition;
                    _bottleRoot.localScale = Vector3.one * 0.001f;
                }
            }
            else if (progress >= 0.09f && progress < 0.375f)
            {
                // Before release, the bottle contact is pulled toward the right hand, fully by
                // 0.15.
                float take = Ease(0.09f, 0.15f, progress);
                var gripped = _bottle.TransformPoint(BottleContact);
                _bottleRoot.position += (right - gripped) * take;
            }
            // The stream is created lazily once its window opens, then follows every frame until
            // StopEffects.
            if (BottleStream == null && MedKitBottleStream.InWindow(progress)) BottleStream = MedKitBottleStream.Create(_bottle);
            if (BottleStream != null) BottleStream.Follow(progress);
            // Between CorkThrow and CorkHidden the cork keeps 8.5% of its travel from the throw
            // key; before CorkThrow it is left animated.
            if (_corkThrowOrigin is Vector3 corkThrow && progress < CorkHidden)
            {
                if (progress >= CorkThrow)
                    _cork.localPosition = Vector3.Lerp(corkThrow, _cork.localPosition, CorkTravelScale);
            }
            else if (_corkThrowOrigin.HasValue || _cork.localPosition.sqrMagnitude > 0.04f)
            {
                _cork.localPosition = _corkPosition;
                _cork.localScale = Vector3.one * 0.001f;
            }
            // Without a launch key, the bottle is hidden at the case's rest position from 0.375
            // on.
            if (_bottleLaunchOrigin is null && progress >= 0.375f)
            {
                _bottleRoot.localPosition = _casePosition;
                _bottleRoot.localScale = Vector3.one * 0.001f;
            }

            WrapPull = Vector3.zero;
            // The right hand is pulled away from the left by how far the roll contact is stretched
            // past its rest span, about 0.074. E.g. a separation of 0.2 gives (0.2-0.074)*0.28,
            // about 0.035, under the 0.075 cap.
            if (_hasCaseRelease && _rightOnRoll)
            {
                var separation = _item.InverseTransformVector(_rollSurface.TransformPoint(RollContact)
                    - _wrappedSurface.TransformPoint(WrappedContact));
                float pull = Mathf.Clamp((separation.magnitude - WrapRestSpan * KitHeldScale) * WrapTravelScale, 0, MaximumWrapTravel);
                // The pull fades in between 0.64 and 0.68 and out between 0.89 and 0.92.
                float pinch = Ease(0.64f, 0.68f, progress) * (1 - Ease(0.89f, 0.92f, progress));
                WrapPull = (right - left).normalized * (pull * pinch);
            }
            // The wrap grows from 0.595 to 0.64 and shrinks from 0.92 to 0.94. Its ends slide by
            // the same weight from the case rest point to the left (wrapped end) and right (roll)
            // hands.
            float wrapScale = Ease(0.595f, 0.64f, progress) * (1 - Ease(0.92f, 0.94f, progress));
            _wrapRoot.localScale = Vector3.one * Mathf.Lerp(0.001f, 1, wrapScale);
            var nativeRoll = Vector3.Lerp(nativeCase, left, wrapScale);
            var releasedRoll = Vector3.Lerp(nativeCase, right, wrapScale);
            var wrapShift = nativeRoll - _wrappedSurface.TransformPoint(WrappedContact);
            _wrappedSurface.position += wrapShift;
            _roll.position += releasedRoll - _rollSurface.TransformPoint(RollContact);
            // Line points are spaced at index/6 from the wrapped end toward the roll, so the last
            // point stops at 5/6.
            for (int index = 0; index < _wrapLine.Length; index++)
                _wrapLine[index].position = Vector3.Lerp(nativeRoll, releasedRoll, index / (float)_wrapLine.Length);

            var nativePatch = _patch.position;
            // The patch eases from its animated position toward the left hand between PatchPickup
            // and PatchInHand.
            float patchPickup = Ease(PatchPickup, PatchInHand, progress);
            var patchNativeHeld = Vector3.Lerp(nativePatch, left, patchPickup);
            PatchReach = Vector3.zero;
            PatchPickupContact = false;
            // During the reach window, PatchReach tells the camera pass how far the left hand
            // travels. Before pickup it eases toward the patch's start key. After pickup it
            // follows the held patch, at its start plus 13% of its animated travel, capped at
            // 0.075.
            if (_patchPickupOrigin is Vector3 patchStart && progress >= PatchReachStart && progress < PatchInHand)
            {
                var nativeStart = _patch.parent.TransformPoint(patchStart);
                PatchPickupContact = progress >= PatchPickup;
                if (PatchPickupContact)
                {
                    var grip = Vector3.ClampMagnitude((nativePatch - nativeStart) * PatchPickupTravelScale,
                        MaxPatchPickupTravel);
                    patchNativeHeld = Vector3.Lerp(nativeStart + grip, left, patchPickup);
                }
                var gripped = PatchPickupContact ? patchNativeHeld
                    : Vector3.Lerp(left, nativeStart, Ease(PatchReachStart, PatchPickup, progress));
                PatchReach = gripped - left;
            }
            // The patch then eases onto the wrap between 0.64 and PatchOnWrap, and the wrap's own
            // shift is included.
            _patch.position = Vector3.Lerp(patchNativeHeld, nativePatch + wrapShift,
                Ease(0.64f, PatchOnWrap, progress));

            bool notify = MedKitPatchPoof.InNotify(progress);
            // The poof is spawned once per use. StopEffects clears the flag for the next use.
            if (notify && !_patchSpawned)
            {
                _patchSpawned = true;
                Poof = MedKitPatchPoof.Play(_patch, _item);
            }
            if (Poof != null) Poof.FollowNotify(notify);
        }

        /// <summary>
        /// Moves the roll by the travel and each line point by its index/6 share. Point 0, at the
        /// wrapped end, stays.
        /// </summary>
        internal void ShiftWrapRoll(Vector3 travel)
        {
            _roll.position += travel;
            for (int index = 1; index < _wrapLine.Length; index++)
                _wrapLine[index].position += travel * (index / (float)_wrapLine.Length);
        }

        internal void ShiftPatch(Vector3 travel)
        {
            _patch.position += travel;
        }

        /// <summary>
        /// Resets per-use outputs so the next use starts clean. The remaining flags are recomputed
        /// by the next Fit.
        /// </summary>
        internal void StopEffects()
        {
            if (BottleStream != null) BottleStream.Stop();
            if (Poof != null) Poof.Stop();
            Poof = null;
            _patchSpawned = false;
            BottleHandoff = false;
            PatchPickupContact = false;
            PatchReach = Vector3.zero;
            WrapPull = Vector3.zero;
        }

        internal bool TryContact(bool right, bool patchInCamera, ref Vector3 worldPoint)
        {
            // Returns false, freeing the hand, while finishing and during the case handoff. The
            // right hand is also freed during the bottle handoff and between 0.92 and 0.94, when
            // the wrap is on but the roll is not held.
            if (_finishing || CaseHandoff || (right && (BottleHandoff || _leftOnWrap && !_rightOnRoll))) return false;
            // Otherwise the point moves to the active contact, or the fitted grip is kept
            // unchanged.
            if (right && _rightOnRoll) worldPoint = _rollSurface.TransformPoint(RollContact);
            else if (right && _rightOnBottle) worldPoint = _bottle.TransformPoint(BottleContact);
            else if (!right && _leftOnWrap) worldPoint = _wrappedSurface.TransformPoint(WrappedContact);
            else if (!right && patchInCamera) worldPoint = _patch.position;
            return true;
        }
    }

    /// <summary>
    /// Catalogs shared by every item of each kind and read at most once by PrepareJug and
    /// PrepareKit.
    /// </summary>
    private static PropPoses _jugPoses, _kitPoses;
    private static bool _jugRead, _kitRead, _kitFinishReady;

    [HarmonyPatch(typeof(Item), "Awake")]
    private static class Install
    {
        /// <summary>
        /// Runs after every Item.Awake but acts only on the two healing prefab names.
        /// </summary>
        private static void Postfix(Item __instance)
        {
            bool jug = IsPrefab(__instance, CureAll);
            if (!jug && !IsPrefab(__instance, FirstAidKit)) return;

            // The source renderers are the item's own meshes, excluding hand visuals and anything
            // named Hand. They give the footprint for the dropped model and are hidden at the end.
            var sources = __instance.GetComponentsInChildren<Renderer>(true).Where(renderer
                => (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) && renderer.name != "Hand"
                    && renderer.GetComponentInParent<HandVisual>() == null).ToArray();
            if (sources.Length == 0) return;

            GameObject held = null, dropped = null;
            try
            {
                if (jug) PrepareJug(); else PrepareKit();
                // Either model failing to instantiate throws, and the catch below cleans up.
                if (!ChestModelPool.TryInstantiateTool(jug ? HeldJug : HeldKit, __instance.transform, out held)
                    || !ChestModelPool.TryInstantiateTool(jug ? DroppedJug : DroppedKit, __instance.transform, out dropped))
                    throw new InvalidOperationException("Original held or ground model is missing");

                var healing = __instance.gameObject.AddComponent<FortniteHealingPresentation>();
                healing._item = __instance;
                healing._held = held.GetComponent<Renderer>();
                healing._dropped = dropped.GetComponent<Renderer>();
                healing._jug = jug;

                // Union of all source bounds in item-local space.
                var bounds = RenderBounds(__instance.transform, sources[0]);
                foreach (var r in sources.Skip(1)) bounds.Encapsulate(RenderBounds(__instance.transform, r));
                // BindPose runs once the held renderer is assigned and before grips or treatment
                // rests are measured on idle frame 0.
                healing.BindPose(jug ? _jugPoses : _kitPoses);
                if (healing._poses is null || healing._held is not SkinnedMeshRenderer skinned)
                    throw new InvalidOperationException("Original healing item idle pose is unavailable");

                // Fit the same original skinned render proxy native item animation drives. The native
                // skeleton owns the articulated hands; only their root transforms move to this grip.
                float heldSize = healing.FitHeldGrip(skinned);
                // The kit's treatment is built only after binding, because it looks its parts up
                // among the bound bones.
                if (!jug) healing._treatment = new MedKitUsePose(healing._poses, healing._bones, __instance.transform);
                FitDropped(healing._dropped, bounds, heldSize);
                // Shows the model that matches the item's current state.
                healing.RefreshSurface();
                // The item's own renderers are hidden only after every step has succeeded.
                foreach (var renderer in sources) renderer.forceRenderingOff = true;
            }
            catch (Exception e)
            {
                // Any failure destroys both instantiated models and the partly set up component,
                // leaving the item's own renderers visible.
                if (held != null) Destroy(held);
                if (dropped != null) Destroy(dropped);
                if (__instance.TryGetComponent(out FortniteHealingPresentation partial)) Destroy(partial);
                Debug.LogWarning($"Original healing item presentation unavailable: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "OnPickupAccepted")]
    private static class AcceptedMedKitPickup
    {
        private static void Postfix(byte slotID, Character ___character)
        {
            // Only the local character hears the cue, and only with a non-zero mix volume and a
            // mixer group available.
            if (___character == null || !___character.IsLocal || FortniteAudio.MixVolume <= 0 || SFX_Player.instance == null
                || SFX_Player.instance.defaultMixerGroup == null) return;
            var source = ___character.player?.GetItemSlot(slotID)?.prefab;
            // The pickup cue plays only when native pickup accepts the Med Kit.
            if (source == null || !IsPrefab(source, FirstAidKit)) return;
            try
            {
                // Cue failures are logged rather than thrown out of the patched pickup handler.
                FortniteCuePlayer.Play(KitPickupCue, ___character.Center, FortniteAudio.MixVolume);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Original Med Kit pickup audio unavailable: {e.Message}");
            }
        }
    }
}
