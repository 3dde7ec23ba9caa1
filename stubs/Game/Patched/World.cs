// Stand-in for the game's world objects (Spawner, Luggage, RespawnChest, Campfire, WindChillZone) and run services (MountainProgressHandler, AchievementManager, Quicksave, cameras, one-shot sounds): plain state; see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

[Flags] public enum SpawnPool { None = 0 }

/// <summary>A weighted pool of prefabs that a spawner draws from.</summary>
public partial class SpawnList
{
    public partial class SpawnEntry
    {
        public GameObject prefab;
        public float weight = 1f;
    }

    public List<SpawnEntry> items = new List<SpawnEntry>();
}

public partial interface ISpawner
{
    bool HasSpawnTracking(out Peak.SpawnedItemTracker tracker);
}

public partial class Spawner : MonoBehaviourPun, ISpawner
{
    public enum SpawnMode { Single, SpawnList }
    public enum SpawnPointMode { UseSpawnPoints, UseWeightedSpawnPoints }

    public partial class WeightedSpawnSpots
    {
        public List<Transform> spawnSpots = new List<Transform>();
    }

    public SpawnPool spawnPool;
    public SpawnMode spawnMode;
    public SpawnPointMode spawnPointMode;
    public bool spawnOnStart;
    public GameObject spawnedObjectPrefab;
    public SpawnList spawns;
    public WeightedSpawnSpots[] weightedSpawnSpots = new WeightedSpawnSpots[0];
    public List<Transform> spawnSpots = new List<Transform>();

    protected virtual void Start()
    {
        if (spawnOnStart && PhotonNetwork.IsMasterClient) SpawnItems(SpawnSpotList());
    }

    /// <summary>The spots to fill: the plain list, or every list of the weighted spots.</summary>
    protected List<Transform> SpawnSpotList()
    {
        if (spawnPointMode == SpawnPointMode.UseSpawnPoints) return spawnSpots;
        var spots = new List<Transform>();
        foreach (WeightedSpawnSpots weighted in weightedSpawnSpots) if (weighted?.spawnSpots != null) spots.AddRange(weighted.spawnSpots);
        return spots;
    }

    public bool HasSpawnTracking(out Peak.SpawnedItemTracker tracker) => TryGetComponent(out tracker);

    /// <summary>The prefab for one spot: the single prefab, or a weighted pick from the spawn list.</summary>
    protected GameObject PickPrefab()
    {
        if (spawnMode == SpawnMode.Single || spawns == null || spawns.items.Count == 0) return spawnedObjectPrefab;
        float total = 0f;
        foreach (SpawnList.SpawnEntry entry in spawns.items) total += Mathf.Max(0f, entry.weight);
        float pick = UnityEngine.Random.Range(0f, total);
        foreach (SpawnList.SpawnEntry entry in spawns.items)
        {
            pick -= Mathf.Max(0f, entry.weight);
            if (pick <= 0f) return entry.prefab;
        }
        return spawns.items[spawns.items.Count - 1].prefab;
    }

    /// <summary>Spawns one item at each spot.</summary>
    public virtual List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        var spawned = new List<PhotonView>();
        if (spawnSpots == null) return spawned;
        foreach (Transform spot in spawnSpots)
        {
            GameObject prefab = PickPrefab();
            if (prefab == null || spot == null) continue;
            GameObject made = Item.NetworkClone(prefab, spot.position, spot.rotation);
            if (made.TryGetComponent(out Item item))
            {
                InitializePhysics(item);
                if (HasSpawnTracking(out Peak.SpawnedItemTracker tracker)) tracker.Track(item);
            }
            if (made.TryGetComponent(out PhotonView view)) spawned.Add(view);
        }
        return spawned;
    }

    /// <summary>A new item lies on the ground and falls freely.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializePhysics(Item newItem)
    {
        newItem.SetState(ItemState.Ground, null);
        if (newItem.rig != null) { newItem.rig.isKinematic = false; newItem.rig.useGravity = true; }
    }
}

public partial class Luggage : Spawner, IInteractible
{
    public enum LuggageState { Closed, Opening, Open, Default = Closed }

    public string displayName = "Luggage";
    public float interactTime = 1f;
    public GameObject activateOnOpen;
    public Collider Collider;
    private LuggageState state;
    private Renderer[] _mr;

    public bool IsOpen => state == LuggageState.Open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        if (Collider == null) Collider = GetComponentInChildren<Collider>();
    }

    /// <summary>Middle of the luggage's renderers, or its position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 Center()
    {
        if (_mr == null) _mr = GetComponentsInChildren<Renderer>();
        if (_mr.Length == 0) return transform.position;
        Bounds bounds = _mr[0].bounds;
        for (int i = 1; i < _mr.Length; i++) if (_mr[i] != null) bounds.Encapsulate(_mr[i].bounds);
        return bounds.center;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetInteractTime(Character interactor) => interactTime;

    public virtual bool IsInteractible(Character interactor) => state == LuggageState.Default;

    public virtual void Interact(Character interactor) { }
    public void HoverEnter() { }
    public void HoverExit() { }
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "Open";
    public string GetName() => displayName;

    public virtual void Interact_CastFinished(Character interactor)
    {
        if (photonView != null) photonView.RPC(nameof(OpenLuggageRPC), RpcTarget.All, true);
        else OpenLuggageRPC(true);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OpenLuggageRPC(bool spawnItems)
    {
        state = LuggageState.Open;
        if (activateOnOpen != null) activateOnOpen.SetActive(true);
        if (spawnItems && PhotonNetwork.IsMasterClient) SpawnItems(SpawnSpotList());
    }

    /// <summary>A character joining the scene gets the luggage's state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCharacterRegistered(Character newCharacter) { }
}

public partial class LuggageCursed : Luggage
{
    public float injuryAmt = 0.25f, minCurse = 0.05f, maxCurse = 0.2f;

    /// <summary>Opening cursed luggage hurts and curses the opener.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact_CastFinished(Character interactor)
    {
        if (interactor != null)
        {
            interactor.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, injuryAmt * (interactor.data.isSkeleton ? .125f : 1f));
            interactor.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Curse, UnityEngine.Random.Range(minCurse, maxCurse));
        }
        base.Interact_CastFinished(interactor);
    }
}

public partial class RespawnChest : Luggage
{
    public Segment SegmentNumber;
    public float timeToOpen = 4f;
    public bool IsSpent;

    /// <summary>A revive point 5 m above the statue, scattered by a metre.</summary>
    public Vector3 RandomRevivePoint
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            Vector2 scatter = UnityEngine.Random.insideUnitCircle;
            return transform.position + transform.up * 5f + new Vector3(scatter.x, 0f, scatter.y);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots) => base.SpawnItems(spawnSpots);

    /// <summary>Every dead or passed-out character is revived here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RespawnAllPlayersHere()
    {
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || (!character.data.dead && !character.data.fullyPassedOut)) continue;
            character.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, new object[] { RandomRevivePoint, true, (int)SegmentNumber });
        }
        IsSpent = true;
    }
}

public partial class Campfire : MonoBehaviourPun, IInteractible
{
    public enum FireState { Off, Lit, Spent }

    public FireState state;
    private Renderer mainRenderer;
    public ParticleSystem fireParticles, smokeParticlesLit;
    public float cookTime = 5f, burnsFor = 180f, moraleBoostRadius = 10f;

    public bool Lit => state == FireState.Lit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { if (mainRenderer == null) mainRenderer = GetComponentInChildren<Renderer>(); }

    public bool IsInteractible(Character interactor) => state != FireState.Spent;

    public void Interact(Character interactor) { }
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => mainRenderer != null ? mainRenderer.bounds.center : transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => state == FireState.Off ? "Light" : "Cook";
    public string GetName() => "Campfire";

    public void CancelCast(Character interactor) { }

    [PunRPC]
    public void Light_Rpc(bool updateSegment, float fuel)
    {
        state = FireState.Lit;
        if (fireParticles != null) fireParticles.Play();
        if (smokeParticlesLit != null) smokeParticlesLit.Play();
    }

    [PunRPC]
    public void Extinguish_Rpc()
    {
        state = FireState.Spent;
        if (fireParticles != null) fireParticles.Stop();
        if (smokeParticlesLit != null) smokeParticlesLit.Stop();
    }

    public void Interact_CastFinished(Character interactor)
    {
        if (state == FireState.Off) Light_Rpc(false, burnsFor);
        else if (state == FireState.Lit && interactor?.data.currentItem != null && interactor.data.currentItem.TryGetComponent(out ItemCooking cooking)) cooking.FinishCooking();
    }
}

public partial class WindChillZone : MonoBehaviour
{
    public bool windActive;
    public float windPlayerFactor = 1f, statusApplicationPerSecond = 0.01f, grabStaminaMultiplierDuringWind = 1f;
    public float lightVolumeSampleThreshold_lower, lightVolumeSampleThreshold_margin;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Cold;
    public Bounds windZoneBounds;
    public bool localCharacterInsideBounds;
    private Vector3 currentWindDirection = Vector3.forward;

    private void Update()
    {
        Character local = Character.localCharacter;
        localCharacterInsideBounds = local != null && windZoneBounds.Contains(local.Center);
        if (windActive && localCharacterInsideBounds) ApplyStatus(local);
    }

    /// <summary>Wind strength at a point: full inside the zone while the wind blows, none elsewhere.</summary>
    private float GetWindIntensityAtPoint(Vector3 point, float lightVolumeSampleThreshold_lower, float lightVolumeSampleThreshold_margin)
        => windActive && windZoneBounds.Contains(point) ? 1f : 0f;

    /// <summary>Chills a character exposed to the wind and makes climbing in it tiring.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyStatus(Character character)
    {
        float intensity = GetWindIntensityAtPoint(character.Center, lightVolumeSampleThreshold_lower, lightVolumeSampleThreshold_margin);
        windPlayerFactor = intensity;
        character.refs.climbing.climbingStamMinimumMultiplier = intensity > 0f ? grabStaminaMultiplierDuringWind : 1f;
        if (intensity > 0f) character.refs.afflictions.AdjustStatus(statusType, intensity * statusApplicationPerSecond * Time.deltaTime);
    }
}

public partial class MountainProgressHandler : MonoBehaviour
{
    public static MountainProgressHandler Instance;
    public List<Segment> skippedBiomes = new List<Segment>();
    public Transform peakPoint;
    public float peakRadius = 20f;

    /// <summary>True within peakRadius of the summit point.</summary>
    public bool IsAtPeak(Vector3 position) => peakPoint != null && Vector3.Distance(position, peakPoint.position) <= peakRadius;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MarkBiomeSkipped(Segment segment) { if (!skippedBiomes.Contains(segment)) skippedBiomes.Add(segment); }
}

public enum RUNBASEDVALUETYPE { Revives, LuggageOpened, ItemsEaten, Deaths }

public partial class AchievementManager : MonoBehaviour
{
    public static AchievementManager Instance;
    private readonly Dictionary<RUNBASEDVALUETYPE, int> runBasedInts = new Dictionary<RUNBASEDVALUETYPE, int>();
    private readonly HashSet<string> thrown = new HashSet<string>();
    private readonly Dictionary<string, int> stats = new Dictionary<string, int>();

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToRunBasedInt(RUNBASEDVALUETYPE type, int amount)
    {
        runBasedInts.TryGetValue(type, out int value);
        runBasedInts[type] = value + amount;
    }

    public int GetRunBasedInt(RUNBASEDVALUETYPE type) => runBasedInts.TryGetValue(type, out int value) ? value : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TestLuggageOpened() => AddToRunBasedInt(RUNBASEDVALUETYPE.LuggageOpened, 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LocalCharacterHitByTrap() => SetSteamStatInternal("TrapHits", 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ThrowAchievement(string achievement) => thrown.Add(achievement);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSteamStatInternal(string stat, int value) => stats[stat] = value;
}

namespace Peak
{
    public static partial class Quicksave
    {
        /// <summary>The quicksave file under the persistent data folder.</summary>
        public static string SavePath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Path.Combine(Application.persistentDataPath, "quicksave.peak");
        }
    }
}

public partial class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera cam;
    private Component camOverride;

    private void Awake()
    {
        instance = this;
        if (cam == null) cam = GetComponent<Camera>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public partial class MainCameraMovement : MonoBehaviour
{
    public static bool IsSpectating;
    private bool isGodCam, isRocketing;

    /// <summary>The camera observes the local character: it sits at its head and looks along its look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Character character = Character.localCharacter;
        Character.observedCharacter = character;
        if (character == null || isGodCam) return;
        transform.SetPositionAndRotation(character.Head, Quaternion.LookRotation(character.data.lookDirection, character.data.lookDirection_Up));
    }
}

public partial class SFX_PlayOneShot : MonoBehaviour
{
    public SFX_Instance[] sfxs = new SFX_Instance[0];
    public UnityEvent beforePlayAction, afterPlayAction;
    public bool playOnStart = true;

    private void Start() { if (playOnStart) PlayOneShot(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayOneShot()
    {
        beforePlayAction?.Invoke();
        foreach (SFX_Instance sound in sfxs) if (sound != null) sound.Play(transform.position);
        afterPlayAction?.Invoke();
    }
}
