// Stand-in for the game's map and networked-effect classes (MapHandler, Biome, Segment, TrackNetworkedObject, TrackableNetworkObject): plain state; see README.
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

public enum Segment { Beach, Tropics, Alpine }

public partial class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Alpine }
    public BiomeType biomeType;
}

public partial class MapHandler : Singleton<MapHandler>
{
    public partial class MapSegment
    {
        public Biome.BiomeType biome;
        public GameObject segmentParent;
    }

    public MapSegment[] segments = new MapSegment[0];
    private int currentSegment;

    public static bool ExistsAndInitialized => Instance != null && Instance.segments.Length > 0;
    public static MapSegment CurrentMapSegment => Instance.segments[Instance.currentSegment];

    public Segment GetCurrentSegment() => (Segment)currentSegment;
    public Biome.BiomeType GetCurrentBiome() => segments[currentSegment].biome;

    public bool BiomeIsPresent(Biome.BiomeType biome)
    {
        foreach (MapSegment segment in segments) if (segment.biome == biome) return true;
        return false;
    }

    /// <summary>Makes the segment current: its parent is shown and the others hidden.</summary>
    public static void JumpToSegment(Segment segment)
    {
        MapHandler map = Instance;
        map.currentSegment = (int)segment;
        for (int i = 0; i < map.segments.Length; i++)
            if (map.segments[i].segmentParent != null) map.segments[i].segmentParent.SetActive(i == map.currentSegment);
    }
}

/// <summary>A networked object that a tracker may follow.</summary>
public partial class TrackableNetworkObject : MonoBehaviour
{
    public TrackNetworkedObject currentTracker;
}

/// <summary>Follows its tracked object each frame and removes itself once that object is gone.</summary>
public partial class TrackNetworkedObject : MonoBehaviour
{
    public TrackableNetworkObject trackedObject;
    private bool tracking;

    public void SetObject(TrackableNetworkObject target)
    {
        trackedObject = target;
        tracking = target != null;
        if (target != null) target.currentTracker = this;
    }

    private void LateUpdate()
    {
        if (!tracking) return;
        if (trackedObject == null) { Destroy(gameObject); return; }
        transform.SetPositionAndRotation(trackedObject.transform.position, trackedObject.transform.rotation);
    }
}
