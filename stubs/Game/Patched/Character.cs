// Stand-in for the game's Character and its data types (CharacterData, CharacterRefs, CharacterAfflictions, Bodypart): plain state; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using Peak.Afflictions;

public partial class Character : MonoBehaviourPunCallbacks
{
    public static Character localCharacter;
    public static Character observedCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data;
    public CharacterRefs refs;
    public CharacterInput input;
    public Player player;
    public bool isBot;
    public bool warping;
    public bool infiniteStam;
    public float timeLastWarped;
    public SFX_Instance[] poofSFX = new SFX_Instance[0];
    private Vector3 _lastWarpTarget;

    public event Action<Character> WarpCompleted;

    public bool IsLocal => photonView != null && photonView.IsMine;

    /// <summary>Middle of the body: the mean of the torso and hip parts, else 1 m above the feet.</summary>
    public Vector3 Center => Part(BodypartType.Torso, out var torso) && Part(BodypartType.Hip, out var hip)
        ? (torso.transform.position + hip.transform.position) * 0.5f
        : transform.position + transform.up * CharacterBody.CenterHeight;

    /// <summary>Head part position, else head height above the feet.</summary>
    public Vector3 Head => Part(BodypartType.Head, out var head)
        ? head.transform.position : transform.position + transform.up * CharacterBody.HeadHeight;

    private bool Part(BodypartType type, out Bodypart part)
    {
        part = null;
        return refs?.ragdoll?.partDict != null && refs.ragdoll.partDict.TryGetValue(type, out part) && part != null;
    }

    protected virtual void Awake()
    {
        data = GetOrAdd<CharacterData>();
        input = GetOrAdd<CharacterInput>();
        if (player == null) player = GetComponent<Player>() ?? gameObject.AddComponent<Player>();
        refs = refs ?? new CharacterRefs();
        refs.view = photonView != null ? photonView : GetOrAdd<PhotonView>();
        refs.items = GetOrAdd<CharacterItems>();
        refs.movement = GetOrAdd<CharacterMovement>();
        refs.afflictions = GetOrAdd<CharacterAfflictions>();
        refs.animations = GetOrAdd<CharacterAnimations>();
        refs.balloons = GetOrAdd<CharacterBalloons>();
        refs.climbing = GetOrAdd<CharacterClimbing>();
        refs.customization = GetOrAdd<CharacterCustomization>();
        refs.hideTheBody = GetComponentInChildren<HideTheBody>(true);
        refs.ragdoll = GetOrAdd<CharacterRagdoll>();
        refs.ragdoll.Collect();
        if (refs.ragdoll.partList.Count == 0) CharacterBody.Build(this);
        refs.hip = refs.ragdoll.partDict.TryGetValue(BodypartType.Hip, out var hip) ? hip : null;
        refs.head = refs.ragdoll.partDict.TryGetValue(BodypartType.Head, out var head) ? head : null;
        // The animated skeleton's hip and head follow the body; its look transform turns with the look (Update).
        if (refs.animationHipTransform == null) refs.animationHipTransform = refs.hip != null ? refs.hip.transform : transform;
        if (refs.animationHeadTransform == null) refs.animationHeadTransform = refs.head != null ? refs.head.transform : transform;
        if (refs.animationLookTransform == null)
        {
            refs.animationLookTransform = new GameObject("Look").transform;
            refs.animationLookTransform.SetParent(refs.animationHeadTransform, false);
        }
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);
        if (IsLocal && !isBot) localCharacter = this;
    }

    protected virtual void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
        if (observedCharacter == this) observedCharacter = null;
    }

    /// <summary>The look direction follows the look angles (x yaw, y pitch, in degrees).</summary>
    protected virtual void Update()
    {
        if (data == null) return;
        if (input != null && IsLocal) data.lookValues += new Vector2(input.lookInput.x, input.lookInput.y) * 0.1f;
        data.lookValues.y = Mathf.Clamp(data.lookValues.y, -85f, 85f);
        Quaternion look = Quaternion.Euler(-data.lookValues.y, data.lookValues.x, 0f);
        data.lookDirection = look * Vector3.forward;
        data.lookDirection_Up = look * Vector3.up;
        data.lookDirection_Right = look * Vector3.right;
        if (refs?.animationLookTransform != null) refs.animationLookTransform.rotation = look;
    }

    private T GetOrAdd<T>() where T : Component
    {
        T found = GetComponent<T>();
        return found != null ? found : gameObject.AddComponent<T>();
    }

    /// <summary>Kills the local character.</summary>
    public static void Die()
    {
        if (localCharacter != null) localCharacter.data.dead = true;
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof) => WarpPlayer(position, poof);

    /// <summary>Moves the character so that its Center lands on position: the poof shows at the target as the warp starts, and the warp completes on the next frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WarpPlayer(Vector3 position, bool poof)
    {
        _lastWarpTarget = position;
        warping = true;
        if (poof) PlayPoofVFX(position);
        StartCoroutine(Warp(position));
    }

    private IEnumerator Warp(Vector3 position)
    {
        transform.position += position - Center;
        refs.ragdoll.HaltBodyVelocity(true);
        Physics.SyncTransforms();
        yield return null;
        warping = false;
        timeLastWarped = Time.time;
        WarpCompleted?.Invoke(this);
    }

    /// <summary>Plays the poof particles and the poof sounds at pos.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayPoofVFX(Vector3 pos)
    {
        if (refs.poof != null) { refs.poof.transform.position = pos; refs.poof.Play(); }
        for (int i = 0; i < poofSFX.Length; i++) if (poofSFX[i] != null) poofSFX[i].Play(pos);
    }

    /// <summary>Brings a dead or passed-out character back at position.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int statueSegment)
    {
        data.dead = false;
        data.passedOut = data.fullyPassedOut = false;
        data.fullyConscious = true;
        if (applyStatus) refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0f, true);
        WarpPlayer(position, true);
    }
}

/// <summary>The stand-in's default body: a Bodypart per type at plain heights, each with a rigidbody and a capsule.</summary>
internal static class CharacterBody
{
    public const float CenterHeight = 1.0f, HeadHeight = 1.6f;
    private static readonly (BodypartType Type, Vector3 Local, float Radius, float Height)[] Layout =
    {
        (BodypartType.Hip, new Vector3(0f, 0.9f, 0f), 0.17f, 0.35f),
        (BodypartType.Mid, new Vector3(0f, 1.05f, 0f), 0.16f, 0.3f),
        (BodypartType.Torso, new Vector3(0f, 1.2f, 0f), 0.2f, 0.45f),
        (BodypartType.Neck, new Vector3(0f, 1.45f, 0f), 0.06f, 0.12f),
        (BodypartType.Head, new Vector3(0f, 1.6f, 0f), 0.13f, 0.26f),
        (BodypartType.Arm_L, new Vector3(-0.25f, 1.3f, 0f), 0.06f, 0.3f),
        (BodypartType.Arm_L_Lower, new Vector3(-0.3f, 1.05f, 0f), 0.05f, 0.28f),
        (BodypartType.Hand_L, new Vector3(-0.32f, 0.85f, 0f), 0.05f, 0.1f),
        (BodypartType.Arm_R, new Vector3(0.25f, 1.3f, 0f), 0.06f, 0.3f),
        (BodypartType.Arm_R_Lower, new Vector3(0.3f, 1.05f, 0f), 0.05f, 0.28f),
        (BodypartType.Hand_R, new Vector3(0.32f, 0.85f, 0f), 0.05f, 0.1f),
        (BodypartType.Leg_L, new Vector3(-0.1f, 0.65f, 0f), 0.08f, 0.4f),
        (BodypartType.Knee_L, new Vector3(-0.1f, 0.3f, 0f), 0.07f, 0.38f),
        (BodypartType.Foot_L, new Vector3(-0.1f, 0.05f, 0.05f), 0.05f, 0.2f),
        (BodypartType.Leg_R, new Vector3(0.1f, 0.65f, 0f), 0.08f, 0.4f),
        (BodypartType.Knee_R, new Vector3(0.1f, 0.3f, 0f), 0.07f, 0.38f),
        (BodypartType.Foot_R, new Vector3(0.1f, 0.05f, 0.05f), 0.05f, 0.2f),
    };

    public static void Build(Character character)
    {
        foreach (var (type, local, radius, height) in Layout)
        {
            var go = new GameObject(type.ToString());
            go.layer = LayerNames.Character;
            go.transform.SetParent(character.transform, false);
            go.transform.localPosition = local;
            var rig = go.AddComponent<Rigidbody>();
            rig.isKinematic = true;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = Mathf.Max(height, radius * 2f);
            var part = go.AddComponent<Bodypart>();
            part.partType = type;
            part.Rig = rig;
        }
        character.refs.ragdoll.Collect();
    }
}

public partial class CharacterData : MonoBehaviour
{
    public Item currentItem;
    public Item currentStickyItem;
    public bool isGrounded, isJumping, chargingJump, isCrouching, isClimbingAnything, isReaching, isKinecmatic, isSkeleton;
    public bool dead, passedOut, fullyPassedOut, fullyConscious = true;
    public float sinceJump, sinceGrounded, fallSeconds, slippy, currentRagdollControll = 1f;
    public int jumpsRemaining = 1;
    public int lowGravAmount;
    public Vector2 lookValues;
    public Vector3 lookDirection = Vector3.forward, lookDirection_Up = Vector3.up, lookDirection_Right = Vector3.right, avarageVelocity;
    public Character carriedPlayer;
    public bool IsCarryingCharacter => carriedPlayer != null;
}

public partial class CharacterRefs
{
    public PhotonView view;
    public CharacterItems items;
    public CharacterMovement movement;
    public CharacterRagdoll ragdoll;
    public CharacterAfflictions afflictions;
    public CharacterAnimations animations;
    public CharacterBalloons balloons;
    public CharacterClimbing climbing;
    public CharacterCustomization customization;
    public HideTheBody hideTheBody;
    public Bodypart hip, head;
    public ParticleSystem poof;
    public Transform carryPosRef;
    public SkinnedMeshRenderer mainRenderer;
    public Rig ikRig;
    public TwoBoneIKConstraint ikLeft, ikRight;
    public Transform rigCreator;
    public Transform animationLookTransform, animationHeadTransform, animationHipTransform;
    public CharacterBackpackHandler backpackHandler;
}

/// <summary>What the character wears on its back and its visuals.</summary>
public partial class CharacterBackpackHandler : MonoBehaviour
{
    public Peak.Jetpack jetpack;
    public BackpackOnBackVisuals jetpackVisuals, rocketpackVisuals;

    /// <summary>Lights the worn rocket; it fires once fuseTime has passed.</summary>
    public void LightRocket(float fuseTime)
    {
        Character character = GetComponent<Character>();
        if (character != null) { character.refs.movement.rocketLit = true; character.refs.movement.rocketTime = fuseTime; }
    }
}

/// <summary>The renderers of the character's customization (body, hats, accessories).</summary>
public partial class CustomizationRefs
{
    public SkinnedMeshRenderer mainRenderer;
    public Renderer[] playerHats = new Renderer[0];
    public Renderer headShadow, accessoryRenderer, blindRenderer;
    public GameObject thirdEye;
    public MeshFilter hatShadowMeshFilter;
}

public enum BodypartType
{
    Hip, Mid, Torso, Old_Torso, Neck, Head, Arm_L, Arm_L_Lower, Hand_L, Arm_R, Arm_R_Lower, Hand_R, Hand,
    Leg_L, Leg_L_Lower, Knee_L, Foot_L, Leg_R, Leg_R_Lower, Knee_R, Foot_R,
}

public partial class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig;
}

public partial class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web }

    public List<Affliction> afflictionList = new List<Affliction>();
    private readonly float[] _current = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    private readonly float[] _incremental = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public bool isStruggling;

    public float GetCurrentStatus(STATUSTYPE type) => _current[(int)type];
    public float GetIncrementalStatus(STATUSTYPE type) => _incremental[(int)type];
    public void SetStatus(STATUSTYPE type, float amount, bool pushStatus = true) => _current[(int)type] = Mathf.Clamp01(amount);
    public void AddAffliction(Affliction affliction) { if (affliction != null) afflictionList.Add(affliction); }

    public bool HasAfflictionType(Affliction.AfflictionType type, out Affliction affliction)
    {
        affliction = afflictionList.Find(candidate => candidate != null && candidate.GetAfflictionType() == type);
        return affliction != null;
    }

    public void RemoveAffliction(Affliction.AfflictionType type) => afflictionList.RemoveAll(candidate => candidate == null || candidate.GetAfflictionType() == type);

    private readonly Dictionary<Affliction, float> _elapsed = new Dictionary<Affliction, float>();

    /// <summary>Afflictions run for their total time; infinite stamina gives its character infinite stamina while it lasts and leaves its drowsiness after.</summary>
    private void Update()
    {
        foreach (Affliction affliction in afflictionList.ToArray())
        {
            if (affliction == null) continue;
            _elapsed.TryGetValue(affliction, out float elapsed);
            _elapsed[affliction] = elapsed += Time.deltaTime;
            if (affliction.totalTime <= 0f || elapsed < affliction.totalTime) continue;
            afflictionList.Remove(affliction);
            _elapsed.Remove(affliction);
            if (affliction is Affliction_InfiniteStamina stamina && stamina.drowsyAffliction != null) AddAffliction(stamina.drowsyAffliction);
        }
        Character character = GetComponent<Character>();
        if (character != null) character.infiniteStam = HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _);
    }

    public bool AdjustStatus(STATUSTYPE type, float amount, bool fromRPC = false)
    {
        float before = _current[(int)type];
        SetStatus(type, before + amount);
        return _current[(int)type] != before;
    }
}

public partial class CharacterClimbing : MonoBehaviour
{
    public float climbingStamMinimumMultiplier = 1f;
}

public partial class CharacterCustomization : MonoBehaviour
{
    public Color PlayerColor = Color.white;
    public CustomizationRefs refs = new CustomizationRefs();
}
