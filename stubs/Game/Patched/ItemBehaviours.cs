// Stand-in for the game's item behaviours (cooking, impact sound, dynamite, flare, lantern, balloons, rescue hook, constructables, warp fungus, rocket effects, item actions): plain state; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ItemCooking : ItemComponent
{
    public bool canBeCooked = true;
    public int timesCookedLocal;
    public GameObject explosionPrefab;
    public bool explodeOnCook;
    private bool setup;
    private Renderer[] renderers;
    private Color[] defaultTints;

    /// <summary>The tint for an item cooked count times: each cook darkens it by a fifth, down to black.</summary>
    public static Color GetCookColor(int count)
    {
        float shade = Mathf.Clamp01(1f - 0.2f * Mathf.Max(0, count));
        return new Color(shade, shade, shade, 1f);
    }

    protected virtual void Start() => UpdateCookedBehavior();

    /// <summary>Shows the cook count of the item data; the first time it is needed, records the active renderers and their tints.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCookedBehavior()
    {
        if (item == null) return;
        timesCookedLocal = GetData<IntItemData>(DataEntryKey.CookedAmount).Value;
        if (timesCookedLocal <= 0) return;
        if (!setup)
        {
            setup = true;
            renderers = GetComponentsInChildren<Renderer>();
            defaultTints = new Color[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                Material material = renderers[i].material;
                defaultTints[i] = material != null && material.HasProperty("_Tint") ? material.GetColor("_Tint") : Color.white;
            }
        }
        CookVisually(timesCookedLocal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CookVisually(int cookedAmount)
    {
        if (renderers == null) return;
        Color tint = GetCookColor(cookedAmount);
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null) continue;
            foreach (Material material in renderers[i].materials)
                if (material != null && material.HasProperty("_Tint")) material.SetColor("_Tint", defaultTints[i] * tint);
        }
    }

    /// <summary>One more cook: the count rises, is stored in the item data and shown; explosive items explode.</summary>
    public void FinishCooking()
    {
        GetData<IntItemData>(DataEntryKey.CookedAmount).Value = timesCookedLocal + 1;
        UpdateCookedBehavior();
        if (explodeOnCook) CookingExplodeImpl();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CookingExplodeImpl()
    {
        if (explosionPrefab != null) Instantiate(explosionPrefab, transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

public partial class ItemImpactSFX : MonoBehaviour
{
    public SFX_Instance[] impact = new SFX_Instance[0];
    public float velocityThreshold = 2f;
    public bool disallowInHands;
    public float vel;

    /// <summary>A hard enough impact plays the impact sounds at the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        vel = collision.relativeVelocity.magnitude;
        if (vel < velocityThreshold || (disallowInHands && TryGetComponent(out Item item) && item.itemState == ItemState.Held)) return;
        foreach (SFX_Instance sound in impact) if (sound != null) sound.Play(transform.position);
    }
}

public partial class Dynamite : ItemComponent
{
    public float startingFuseTime = 5f;
    public TrackNetworkedObject sparks, sparksPhotosensitive;
    public GameObject explosionPrefab;
    private bool _visuals;

    protected virtual void Update()
    {
        if (!GetData<BoolItemData>(DataEntryKey.Lit).Value) return;
        if (!_visuals) EnableFlareVisuals();
        FloatItemData fuse = GetData<FloatItemData>(DataEntryKey.Fuel);
        fuse.Value -= Time.deltaTime;
        if (fuse.Value <= 0f && photonView != null && photonView.IsMine) photonView.RPC(nameof(RPC_Explode), RpcTarget.All);
    }

    public void LightFlare()
    {
        GetData<FloatItemData>(DataEntryKey.Fuel).Value = startingFuseTime;
        GetData<BoolItemData>(DataEntryKey.Lit).Value = true;
    }

    /// <summary>The burning fuse effect tracks the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EnableFlareVisuals()
    {
        _visuals = true;
        if (sparks == null) return;
        TrackNetworkedObject spawned = Instantiate(sparks, transform.position, transform.rotation);
        spawned.SetObject(GetComponent<TrackableNetworkObject>());
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Explode()
    {
        if (explosionPrefab != null) Instantiate(explosionPrefab, transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

public partial class Flare : ItemComponent
{
    public Light flareLight;
    public Color flareColor = Color.red;
    public float burnRate = 1f;

    /// <summary>A lit flare burns its fuel down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Update()
    {
        if (!GetData<BoolItemData>(DataEntryKey.FlareActive).Value) return;
        FloatItemData fuel = GetData<FloatItemData>(DataEntryKey.Fuel);
        fuel.Value = Mathf.Max(0f, fuel.Value - burnRate * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightFlare()
    {
        GetData<BoolItemData>(DataEntryKey.FlareActive).Value = true;
        if (flareLight != null) flareLight.enabled = true;
    }
}

public partial class Lantern : ItemComponent, IPunObservable
{
    public Light lanternLight;
    public ParticleSystem fireParticle, lightParticle;
    public SFX_Instance lightSFX, snuffSFX;
    public float startingFuel = 40f;

    private bool lit => GetData<BoolItemData>(DataEntryKey.Lit).Value;

    public bool HasData(DataEntryKey key) => item.data != null && item.data.data.ContainsKey(key);

    /// <summary>Toggles the flame: light, particles and the light or extinguish sound.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightLantern()
    {
        bool now = !lit;
        GetData<BoolItemData>(DataEntryKey.Lit).Value = now;
        if (lanternLight != null) lanternLight.gameObject.SetActive(now);
        if (now)
        {
            if (fireParticle != null) fireParticle.Play();
            if (lightSFX != null) lightSFX.Play(transform.position);
        }
        else
        {
            if (fireParticle != null) fireParticle.Stop();
            if (snuffSFX != null) snuffSFX.Play(transform.position);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) { }
}

public partial class TiedBalloon : MonoBehaviourPun
{
    public CharacterBalloons characterBalloons;
    public float lifetime = 60f;
    public int colorIndex;
    public Rigidbody rb;
    public Renderer balloonRenderer;
    public LineRenderer lr;
    public Transform start, end;
    private float initialTime;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Init(int characterViewID)
    {
        initialTime = Time.time;
        PhotonView view = PhotonView.Find(characterViewID);
        characterBalloons = view != null ? view.GetComponent<CharacterBalloons>() : null;
        if (characterBalloons != null) characterBalloons.TieBalloon(this);
    }

    /// <summary>The balloon pops once its lifetime has passed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (photonView != null && photonView.IsMine && Time.time - initialTime > lifetime) Pop();
    }

    public void Pop()
    {
        if (characterBalloons != null) characterBalloons.RemoveBalloon(this);
        else Destroy(gameObject);
    }
}

public partial class TiedBalloonCollision : MonoBehaviour
{
    public TiedBalloon balloon;

    /// <summary>Anything that hits the balloon pops it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        if (balloon == null) balloon = GetComponentInParent<TiedBalloon>();
        if (balloon != null) balloon.Pop();
    }
}

public partial class RescueHook : ItemComponent
{
    public Transform firePoint, clawButt, dragPoint;
    public GameObject claw;
    public LineRenderer line;
    public SFX_Instance[] rescueShot = new SFX_Instance[0];
    public SFX_Instance[] rescueHit = new SFX_Instance[0];
    public float maxLength = 40f;
    public Character playerHoldingItem => item != null ? item.holderCharacter : null;
    private bool isPulling;
    private Vector3 targetPos;

    /// <summary>The rope is drawn only from a shot until the hook lets go.</summary>
    protected override void Awake()
    {
        base.Awake();
        if (line != null) line.enabled = false;
    }

    /// <summary>Fires along the holder's look: a character hit is rescued, a wall hit pulls the holder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Fire()
    {
        Vector3 origin = firePoint != null ? firePoint.position : transform.position;
        foreach (SFX_Instance sound in rescueShot) if (sound != null) sound.Play(origin);
        Vector3 direction = playerHoldingItem != null ? playerHoldingItem.data.lookDirection : transform.forward;
        if (!Physics.Raycast(origin, direction, out RaycastHit hit, maxLength, ~0, QueryTriggerInteraction.Ignore)) return;
        Character target = hit.collider.GetComponentInParent<Character>();
        if (target != null && target != playerHoldingItem) photonView.RPC(nameof(RPCA_RescueCharacter), RpcTarget.All, target.photonView);
        else photonView.RPC(nameof(RPCA_RescueWall), RpcTarget.All, hit.point);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCA_RescueCharacter(PhotonView characterView)
    {
        Vector3 point = characterView != null ? characterView.transform.position : transform.position;
        foreach (SFX_Instance sound in rescueHit) if (sound != null) sound.Play(point);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCA_RescueWall(Vector3 targetPos)
    {
        isPulling = true;
        this.targetPos = targetPos;
        if (line != null) line.enabled = true;
        if (claw != null) claw.transform.position = targetPos;
        foreach (SFX_Instance sound in rescueHit) if (sound != null) sound.Play(targetPos);
    }

    [PunRPC]
    private void RPCA_LetGo()
    {
        isPulling = false;
        if (line != null) line.enabled = false;
    }
}

public partial class Constructable : ItemComponent
{
    public GameObject constructedPrefab, previewPrefab;
    public ConstructablePreview currentPreview;
    public Renderer mainRenderer;
    public float maxPreviewDistance = 6f;
    private bool constructing;
    private RaycastHit currentConstructHit;

    protected virtual void Update() { if (item != null && item.itemState == ItemState.Held) TryUpdatePreview(); }

    /// <summary>What the holder aims at within preview reach, and whether it can be built on: within construct reach, on a surface no steeper than allowed.</summary>
    private bool Aim(out RaycastHit hit, out bool valid)
    {
        valid = false;
        hit = default;
        Character holder = item != null ? item.holderCharacter : null;
        if (holder == null || !Physics.Raycast(holder.Head, holder.data.lookDirection, out hit, maxPreviewDistance, ~(1 << LayerNames.Character), QueryTriggerInteraction.Ignore)) return false;
        valid = hit.distance <= maxConstructDistance && Vector3.Angle(Vector3.up, hit.normal) <= maxConstructVerticalAngle;
        return true;
    }

    /// <summary>Places the preview where the holder aims and shows whether it is valid there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryUpdatePreview()
    {
        bool aimed = Aim(out RaycastHit hit, out bool valid);
        if (!aimed) { if (currentPreview != null) currentPreview.gameObject.SetActive(false); return; }
        if (currentPreview == null && previewPrefab != null) currentPreview = Instantiate(previewPrefab).GetComponent<ConstructablePreview>();
        if (currentPreview == null) return;
        currentPreview.gameObject.SetActive(true);
        currentPreview.transform.SetPositionAndRotation(hit.point, Quaternion.FromToRotation(Vector3.up, hit.normal));
        currentPreview.SetValid(valid);
    }
}

namespace Peak
{
    public partial class WarpOnThrow : ItemComponent
    {
        public SFX_Instance throwSFX;
        public ParticleSystem trailFX;
        public float minTime = 0.2f, maxTime = 2f, minVelocity = 5f, moveAwayFromWallDistance = 0.5f;

        public void OnItemThrown()
        {
            StartCoroutine(CheckVelocityForTrailRoutiine());

            // Once the thrown item moves fast enough the throw sound starts, following it.
            IEnumerator CheckVelocityForTrailRoutiine()
            {
                while (item != null && item.itemState == ItemState.Ground)
                {
                    if (item.rig != null && item.rig.linearVelocity.magnitude >= minVelocity)
                    {
                        if (trailFX != null) trailFX.Play();
                        if (throwSFX != null) throwSFX.Play(transform.position, transform);
                        yield break;
                    }
                    yield return null;
                }
            }
        }

        /// <summary>A thrown fungus that lands warps its thrower to the landing point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
            if (item == null || item.itemState != ItemState.Ground || photonView == null || !photonView.IsMine) return;
            Character thrower = item.lastThrownCharacter;
            float flight = Time.time - item.lastThrownTime;
            if (thrower == null || thrower.photonView == null || flight < minTime || flight > maxTime || collision.relativeVelocity.magnitude < minVelocity) return;
            Vector3 target = transform.position;
            if (collision.contactCount > 0) { ContactPoint contact = collision.GetContact(0); target = contact.point + contact.normal * moveAwayFromWallDistance; }
            thrower.photonView.RPC("WarpPlayerRPC", RpcTarget.All, new object[] { target, true });
            Destroy(gameObject);
        }
    }

    public partial class RocketFX : MonoBehaviour
    {
        public GameObject fireSFX, litSFX;
        public ParticleSystem fireVFX, litVFX;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RocketLight(float normalizedTime)
        {
            litSFX.SetActive(true);
            if (litVFX != null) litVFX.Play();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RocketFire()
        {
            fireSFX.SetActive(true);
            if (litVFX != null) litVFX.Stop();
            if (fireVFX != null) fireVFX.Play();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RocketExtinguish()
        {
            fireSFX.SetActive(false);
            litSFX.SetActive(false);
            if (litVFX != null) litVFX.Stop();
            if (fireVFX != null) fireVFX.Stop();
        }
    }
}

public partial class Balloon : ItemComponent
{
    public bool isBunch;
    public int colorIndex;
}

public partial class Action_Balloon : ItemAction
{
    public TiedBalloon balloonPrefab;
    public Balloon balloon;

    /// <summary>Ties a new networked balloon to the holder, who hears the tie sounds; every client initialises it for the holder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        CharacterBalloons refs = item?.holderCharacter?.refs?.balloons;
        if (refs == null) return;
        foreach (SFX_Instance sound in refs.balloonTie) if (sound != null) sound.Play(refs.transform.position);
        if (balloonPrefab == null) return;
        TiedBalloon tied = Item.NetworkClone(balloonPrefab.gameObject, refs.transform.position + Vector3.up, Quaternion.identity).GetComponent<TiedBalloon>();
        tied.photonView.RPC(nameof(TiedBalloon.RPC_Init), RpcTarget.All, item.holderCharacter.photonView.ViewID);
    }
}

public partial class Action_RestoreHunger : ItemAction
{
    public float restorationAmount;

    public override void RunAction() => item?.holderCharacter?.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Hunger, -restorationAmount);
}

public partial class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;

    public override void RunAction() => item?.holderCharacter?.refs.afflictions.AdjustStatus(statusType, changeAmount);
}

/// <summary>Spawns an object at the item.</summary>
public partial class Action_Spawn : ItemAction
{
    public GameObject objectToSpawn;

    public override void RunAction()
    {
        if (objectToSpawn != null) Instantiate(objectToSpawn, transform.position, transform.rotation);
    }
}

/// <summary>The consumed item leaves another in the holder's hands (a peel, a shell).</summary>
public partial class Action_ConsumeAndSpawn : ItemAction
{
    public Item itemToSpawn;

    public override void RunAction()
    {
        Character holder = item?.holderCharacter;
        if (holder?.player == null || itemToSpawn == null) return;
        Zorro.Core.Optionable<byte> slot = holder.refs.items.currentSelectedSlot;
        if (slot.IsNone) return;
        holder.player.EmptySlot(slot, true);
        if (holder.player.AddItem(itemToSpawn.itemID, new ItemInstanceData(Guid.NewGuid()), out ItemSlot added)) holder.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(added.itemSlotID));
    }
}

public partial class Action_Passport : ItemAction { }

/// <summary>Gives the holder an affliction.</summary>
public partial class Action_ApplyAffliction : ItemAction
{
    public Peak.Afflictions.Affliction affliction;

    public override void RunAction() => item?.holderCharacter?.refs.afflictions.AddAffliction(affliction);
}

public partial class Action_ReduceUses : ItemAction
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        if (photonView != null) photonView.RPC(nameof(ReduceUsesRPC), RpcTarget.All);
        else ReduceUsesRPC();
    }

    /// <summary>One use less; an item with no uses left is consumed.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReduceUsesRPC()
    {
        OptionableIntItemData uses = GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData) return;
        uses.Value = Mathf.Max(0, uses.Value - 1);
        if (uses.Value == 0) item.OnConsumed?.Invoke();
    }
}
