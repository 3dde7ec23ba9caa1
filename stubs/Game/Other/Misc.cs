// Stand-in for the game's smaller scene components and services (helpers, managers, loot, progress, props): plain state set by the host or the game's other stand-ins; see README.
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

/// <summary>Layer masks come from the engine's one layer table.</summary>
public static partial class HelperFunctions
{
    public enum LayerType { AllPhysical, TerrainMap }

    public static LayerMask terrainMapMask => LayerMask.GetMask("Terrain", "Map");
    public static LayerMask AllPhysical => LayerMask.GetMask("Default", "Terrain", "Map", "Character");

    public static LayerMask GetMask(LayerType layerType) =>
        layerType == LayerType.AllPhysical ? AllPhysical : terrainMapMask;

    /// <summary>The union of the renderers' world bounds.</summary>
    public static Bounds GetTotalBounds(IEnumerable<Renderer> renderers)
    {
        bool any = false;
        Bounds total = default;
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null) continue;
            if (!any) { total = renderer.bounds; any = true; }
            else total.Encapsulate(renderer.bounds);
        }
        return total;
    }
}

/// <summary>Run-wide game events that the game's stand-ins or the host raise.</summary>
public static partial class GlobalEvents
{
    public static event Action OnRunEnded;
    public static event Action<Luggage, Character> OnLuggageOpened;

    public static void TriggerRunEnded() => OnRunEnded?.Invoke();
    public static void TriggerLuggageOpened(Luggage luggage, Character character) => OnLuggageOpened?.Invoke(luggage, character);
}

public partial class FeedData
{
    public int giverID, receiverID;
    public ushort itemID;
    public float totalItemTime;
}

/// <summary>Found through the static instance set in Awake.</summary>
public partial class GameUtils : MonoBehaviour
{
    public static GameUtils instance;
    public List<FeedData> feedData = new List<FeedData>();

    private void Awake() => instance = this;

    public void IgnoreCollisions(Character character, Item item)
    {
        if (character == null || item == null) return;
        IgnoreCollisions(character.GetComponentsInChildren<Collider>(true), item.colliders);
    }

    public void IgnoreCollisions(Collider[] first, Collider[] second)
    {
        if (first == null || second == null) return;
        foreach (Collider a in first)
            foreach (Collider b in second)
                if (a != null && b != null) Physics.IgnoreCollision(a, b);
    }
}

public partial class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;
    public float timeOfDay = 12f, dayStart = 6f, dayEnd = 18f;
    private void Awake() => instance = this;
}

public partial class PeakHandler : Singleton<PeakHandler>
{
    public bool summonedHelicopter;
}

public static partial class Ascents
{
    public static bool shouldRequireNadir;
}

public partial class GameOverHandler : MonoBehaviour
{
    public void LoadAirport() { }
}

public partial class AirportCheckInKiosk : MonoBehaviour
{
    public void StartGame(int ascent) { }
}

/// <summary>The level table: scene paths with their names and biome letters.</summary>
public partial class MapBaker : ScriptableObject
{
    public string[] ScenePaths = new string[0];
    public string[] BiomeIDs = new string[0];

    public string GetLevel(int levelIndex) => System.IO.Path.GetFileNameWithoutExtension(ScenePaths[levelIndex]);
    public string GetBiomeID(int levelIndex) => levelIndex < BiomeIDs.Length ? BiomeIDs[levelIndex] : "";
}

public partial class NextLevelService : GameService
{
    public static int debugLevelIndexOffset;
    public int NextLevelIndex = -1;
    public int NextLevelIndexOrFallback => (NextLevelIndex >= 0 ? NextLevelIndex : 0) + debugLevelIndexOffset;
}

[Serializable]
public partial class CharacterCustomizationData
{
    public int currentOutfit;
}

[Serializable]
public partial class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new CharacterCustomizationData();
}

/// <summary>Player data kept per network player, made on first request.</summary>
public partial class PersistentPlayerDataService : GameService
{
    private readonly Dictionary<int, PersistentPlayerData> data = new Dictionary<int, PersistentPlayerData>();

    public PersistentPlayerData GetPlayerData(Photon.Realtime.Player player)
    {
        int key = player?.ActorNumber ?? 0;
        if (!data.TryGetValue(key, out PersistentPlayerData found)) data[key] = found = new PersistentPlayerData();
        return found;
    }
}

public partial class CustomizationOption : ScriptableObject
{
    public Mesh fitMesh;
}

public partial class Customization : Singleton<Customization>
{
    public CustomizationOption[] fits = new CustomizationOption[0];
}

/// <summary>Found through the static instance set in Awake; the passport menu is an open flag.</summary>
public partial class PassportManager : MonoBehaviour
{
    public static PassportManager instance;
    public bool isOpen;
    private void Awake() => instance = this;
    public void ToggleOpen() => isOpen = !isOpen;
}

[Flags] public enum ItemSpawnLocations { None = 0, Beach = 1 }

public partial class LootData : MonoBehaviour
{
    public ItemSpawnLocations spawnLocations;
}

public partial class BerryBush : Spawner { }
public partial class MirageLuggage : MonoBehaviour { }
public partial class HandVisual : MonoBehaviour { }
public partial class FogSphere : MonoBehaviour
{
    public float currentSize;
    public Vector3 fogPoint;
}

public partial class StatusEmitter : MonoBehaviour { }
public partial class StickyCactus : MonoBehaviour { }
/// <summary>Builds nothing: revives every dead character at the construction point, crediting each revive to the run.</summary>
public partial class ScoutEffigy : Constructable
{
    protected override GameObject Construct(RaycastHit hit)
    {
        foreach (Character character in Character.AllCharacters.ToArray())
        {
            if (character == null || character.data == null || !character.data.dead) continue;
            character.RPCA_ReviveAtPosition(hit.point + Vector3.up, true, -1);
            if (AchievementManager.Instance != null) AchievementManager.Instance.AddToRunBasedInt(RUNBASEDVALUETYPE.Revives, 1);
        }
        return null;
    }
}

/// <summary>Break-on-impact settings; the engine stand-in simulates no impacts, so nothing breaks here.</summary>
public partial class Breakable : ItemComponent
{
    public bool breakOnCollision;
    public float minBreakVelocity;
}

public partial class CloudFungus : Breakable { public GameObject instantiateOnBreak; }
public partial class ShelfShroom : Breakable { public GameObject instantiateOnBreak; }

/// <summary>Removes its object once the seconds have passed.</summary>
public partial class RemoveAfterSeconds : MonoBehaviour
{
    public float seconds = 1f;
    private float started;
    private void Start() => started = Time.time;
    private void Update() { if (Time.time - started >= seconds) Destroy(gameObject); }
}

/// <summary>Keeps the number of frames its item's physics is still to be sent for.</summary>
public partial class ItemPhysicsSyncer : MonoBehaviourPun
{
    public int forcedSyncFrames;
    public void ForceSyncForFrames(int frames) => forcedSyncFrames = Mathf.Max(forcedSyncFrames, frames);
    private void LateUpdate() { if (forcedSyncFrames > 0) forcedSyncFrames--; }
}

// UI drivers: their work (icons, scheme switching, scaling) is the game's; they keep only their enabled state.
/// <summary>Drives a looping audio source's volume; keeps only its enabled state here.</summary>
public partial class AudioLoop : MonoBehaviour { }

public partial class InputIcon : MonoBehaviour { public GameObject hold; }
public partial class InLineInputPrompts : MonoBehaviour { }
public partial class ShowOnlyForScheme : MonoBehaviour { }
public partial class ScaleOnEnable : MonoBehaviour { }
public partial class DIsableOnEnable : MonoBehaviour { }
