// Stand-in for the game's equipment, effect and affliction classes (Parasol, Rocketpack, Jetpack, BackpackOnBackVisuals, AOE, ConstructablePreview, SpawnedItemTracker, Peak.Afflictions): plain state; see README.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Parasol : ItemComponent
{
    public bool isOpen;
    public float extraYDrag, extraXZDrag;

    private void ToggleOpen() => isOpen = !isOpen;
}

/// <summary>
/// Light() starts the fuse (RocketLight once); after fuseTime it fires (RocketFire), after flightTime it goes out
/// (RocketExtinguish), leaves its explosion and is removed. Disabling cancels a running sequence.
/// </summary>
public partial class Rocketpack : ItemComponent
{
    public Peak.RocketFX rocketFX;
    public GameObject explosionPrefab;
    public Backpack backpack;
    public float fuseTime = 3f, flightTime = 3f;
    public bool lit, flying;
    private float phaseStart;

    protected override void Awake()
    {
        base.Awake();
        backpack = GetComponent<Backpack>();
    }

    public void Light()
    {
        if (lit || flying) return;
        lit = true;
        phaseStart = Time.time;
        if (rocketFX != null) rocketFX.RocketLight(0f);
    }

    private void Update()
    {
        if (lit && Time.time - phaseStart >= fuseTime)
        {
            lit = false;
            flying = true;
            phaseStart = Time.time;
            if (rocketFX != null) rocketFX.RocketFire();
        }
        else if (flying && Time.time - phaseStart >= flightTime)
        {
            flying = false;
            if (rocketFX != null) rocketFX.RocketExtinguish();
            if (explosionPrefab != null) Instantiate(explosionPrefab, transform.position, transform.rotation);
            Destroy(gameObject);
        }
    }

    private void OnDisable()
    {
        if (!lit && !flying) return;
        lit = flying = false;
        if (rocketFX != null) rocketFX.RocketExtinguish();
    }
}

public partial class JetpackItem : ItemComponent
{
    public float startingFuel = 100f;
}

/// <summary>The visuals of a worn back item: its view toggles, and the rocket's effects and collider.</summary>
public partial class BackpackOnBackVisuals : MonoBehaviour
{
    public Peak.RocketFX rocketFX;
    public Collider rocketColl;
    public GameObject view;

    public void SetViewActive(bool active) { if (view != null) view.SetActive(active); }
}

/// <summary>An area effect: keeps its range, applies nothing.</summary>
public partial class AOE : MonoBehaviour
{
    public float range = 1f;
}

/// <summary>A placement preview: shows its valid or its invalid feedback object.</summary>
public partial class ConstructablePreview : MonoBehaviour
{
    public GameObject enableIfValid, enableIfInvalid;

    public void SetValid(bool valid)
    {
        if (enableIfValid != null) enableIfValid.SetActive(valid);
        if (enableIfInvalid != null) enableIfInvalid.SetActive(!valid);
    }
}

namespace Peak
{
    /// <summary>The worn jetpack on a character: thrust on starts its loop and particles, off stops them.</summary>
    public partial class Jetpack : MonoBehaviour
    {
        public AudioSource jetpackLoop;
        public ParticleSystem jetpackParticles, jetpackParticles2;
        private bool _active;

        public void SetThrust(bool active)
        {
            if (_active == active) return;
            _active = active;
            if (active)
            {
                if (jetpackLoop != null) jetpackLoop.Play();
                if (jetpackParticles != null) jetpackParticles.Play();
                if (jetpackParticles2 != null) jetpackParticles2.Play();
            }
            else
            {
                if (jetpackLoop != null) jetpackLoop.Stop();
                if (jetpackParticles != null) jetpackParticles.Stop();
                if (jetpackParticles2 != null) jetpackParticles2.Stop();
            }
        }
    }

    /// <summary>The items a spawner has spawned: Init starts a fresh record, Track adds one.</summary>
    public partial class SpawnedItemTracker : MonoBehaviour
    {
        public readonly List<Item> spawnedItems = new List<Item>();
        public bool HasSpawnHistory => spawnedItems.Count > 0;
        public void Init() => spawnedItems.Clear();
        public void Track(Item item) { if (item != null) spawnedItems.Add(item); }
    }
}

namespace Peak.Afflictions
{
    public abstract partial class Affliction
    {
        public enum AfflictionType { InfiniteStamina, AdjustDrowsyOverTime }
        public float totalTime;
        public abstract AfflictionType GetAfflictionType();
    }

    public partial class Affliction_InfiniteStamina : Affliction
    {
        public Affliction drowsyAffliction;
        public override AfflictionType GetAfflictionType() => AfflictionType.InfiniteStamina;
    }

    public partial class Affliction_AdjustDrowsyOverTime : Affliction
    {
        public float statusPerSecond;
        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustDrowsyOverTime;
    }
}

namespace Zorro.Core.CLI
{
    /// <summary>Marks a method as a console command.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class ConsoleCommandAttribute : Attribute { }
}
