// Stand-in for the game's Item and its data types (ItemState, ItemInstanceData, data entries, ItemDatabase, ItemUseFeedback, ItemComponent): plain state; see README.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

public enum ItemState { Ground, Held, InBackpack, Backpack, Stowed, Dropped, Inactive }

public partial class Item : MonoBehaviourPunCallbacks
{
    [Flags] public enum ItemTags { None = 0, Torch = 1 }

    public static readonly List<Item> ALL_ITEMS = new List<Item>();
    private static readonly Dictionary<Collider, Item> ColliderLookup = new Dictionary<Collider, Item>();

    public ushort itemID;
    public ItemState itemState;
    public ItemTags itemTags;
    public ItemInstanceData data;
    public ItemUIData UIData = new ItemUIData();
    public Rigidbody rig;
    public Renderer mainRenderer;
    public Renderer[] addtlRenderers = new Renderer[0];
    public Collider[] colliders = new Collider[0];
    public Character holderCharacter, overrideHolderCharacter;
    public Item isSecretlyOtherItemPrefab;
    public Vector3 defaultPos;
    public Vector3 defaultForward = Vector3.forward;
    public bool rightHandOnly;
    public float throwForceMultiplier = 1f;
    public int CarryWeight = 1;
    public float usingTimePrimary;
    public float totalSecondaryUsingTime;
    public float castProgress;
    public bool isUsingPrimary, isUsingSecondary, finishedCast;
    public bool blockInteraction, canUseOnFriend, mustUseOnFriend;
    public float progress => castProgress;
    public Action OnPrimaryStarted, OnPrimaryFinishedCast, OnPrimaryCancelled, OnSecondaryStarted, OnSecondaryFinishedCast, OnSecondaryCancelled, OnConsumed;
    public Action<ItemState> OnStateChange;
    private Optionable<bool> overrideUsability = Optionable<bool>.None;
    internal Character lastThrownCharacter;
    internal float lastThrownTime;
    private MaterialPropertyBlock mpb;

    public Character trueHolderCharacter => holderCharacter;

    /// <summary>Finds the renderers, colliders and rigidbody of the item and registers its colliders.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        if (!ALL_ITEMS.Contains(this)) ALL_ITEMS.Add(this);
        mpb = new MaterialPropertyBlock();
        if (rig == null) rig = GetComponent<Rigidbody>();
        if (mainRenderer == null) mainRenderer = GetComponentInChildren<Renderer>(true);
        if (colliders == null || colliders.Length == 0) colliders = GetComponentsInChildren<Collider>(true);
        foreach (Collider collider in colliders) if (collider != null) ColliderLookup[collider] = this;
        data ??= new ItemInstanceData(Guid.NewGuid());
    }

    protected virtual void Start() => AddPhysics();

    protected virtual void OnDestroy()
    {
        ALL_ITEMS.Remove(this);
        foreach (Collider collider in colliders) if (collider != null && ColliderLookup.TryGetValue(collider, out Item owner) && owner == this) ColliderLookup.Remove(collider);
    }

    /// <summary>A copy of a networked prefab, as a network instantiation makes it: it gets a view id of its own.</summary>
    internal static GameObject NetworkClone(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        // Unlike PhotonNetwork.Instantiate, this creates the copy on this client only, and no
        // other client in the room is told to create it. Only the view id is newly allocated, as a
        // network instantiation would give.
        GameObject made = Instantiate(prefab, position, rotation);
        made.SetActive(true);
        if (made.TryGetComponent(out PhotonView view) && PhotonNetwork.InRoom) { view.ViewID = 0; PhotonNetwork.AllocateViewID(view); }
        return made;
    }

    public static bool TryGetItemFromCollider(Collider collider, out Item item)
    {
        item = null;
        return collider != null && ColliderLookup.TryGetValue(collider, out item) && item != null;
    }

    /// <summary>Gives the item its rigidbody when it has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPhysics()
    {
        if (rig == null) rig = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        SetKinematic(itemState != ItemState.Ground);
    }

    public string GetName() => UIData != null && !string.IsNullOrEmpty(UIData.itemName) ? UIData.itemName : name;

    /// <summary>Shows the remaining uses (0-1) on the item's use bar.</summary>
    public void SetUseRemainingPercentage(float percentage) => useRemainingPercentage = Mathf.Clamp01(percentage);
    public float useRemainingPercentage = 1f;

    public Vector3 Center() => mainRenderer != null ? mainRenderer.bounds.center : transform.position;

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        data ??= new ItemInstanceData(Guid.NewGuid());
        return data.TryGetDataEntry(key, out T value) ? value : data.RegisterNewEntry<T>(key);
    }

    public bool CanUsePrimary() => overrideUsability.IsSome ? overrideUsability.Value : itemState == ItemState.Held;

    public bool IsInteractible(Character interactor) => itemState == ItemState.Ground;

    /// <summary>Puts the item in the given state; held items follow their holder and are kinematic.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(ItemState setState, Character character)
    {
        itemState = setState;
        holderCharacter = setState == ItemState.Held ? character : null;
        if (rig == null) rig = GetComponent<Rigidbody>();
        SetKinematic(setState != ItemState.Ground);
        foreach (Collider collider in colliders) if (collider != null) collider.enabled = setState == ItemState.Ground;
        OnStateChange?.Invoke(setState);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetKinematic(bool value)
    {
        if (rig != null) rig.isKinematic = value;
    }

    public void SetKinematicNetworked(bool value) => SetKinematic(value);

    /// <summary>Marks the item as thrown just now by the character of the view.</summary>
    [PunRPC]
    public void RPC_SetThrownData(int characterViewID, float throwCharge)
    {
        PhotonView view = PhotonView.Find(characterViewID);
        lastThrownCharacter = view != null ? view.GetComponent<Character>() : null;
        lastThrownTime = Time.time;
    }

    public void WasActive() { }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
        if (instanceData != null) ItemInstanceDataHandler.AddInstanceData(instanceData);
    }

    /// <summary>Late joiners receive the item's instance data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        if (PhotonNetwork.IsMasterClient && photonView != null) photonView.RPC(nameof(SetItemInstanceDataRPC), newPlayer, data);
    }

    /// <summary>The character of the view takes the item into its inventory; the world copy leaves the scene.</summary>
    public void RequestPickup(PhotonView characterView)
    {
        if (characterView == null || !characterView.TryGetComponent(out Character character) || character.player == null) return;
        if (!character.player.AddItem(itemID, data, out ItemSlot slot)) return;
        Destroy(gameObject);
        character.refs.items.OnPickupAccepted(slot.itemSlotID);
    }

    public void StartUsePrimary()
    {
        if (!CanUsePrimary()) return;
        isUsingPrimary = true; finishedCast = false; castProgress = 0f;
        OnPrimaryStarted?.Invoke();
    }

    public void ContinueUsePrimary()
    {
        if (!isUsingPrimary || finishedCast) return;
        castProgress = usingTimePrimary <= 0f ? 1f : Mathf.Clamp01(castProgress + Time.deltaTime / usingTimePrimary);
        if (castProgress >= 1f) FinishCastPrimary();
    }

    public void CancelUsePrimary()
    {
        if (!isUsingPrimary) return;
        isUsingPrimary = false; castProgress = 0f;
        OnPrimaryCancelled?.Invoke();
    }

    public void StartUseSecondary() { isUsingSecondary = true; OnSecondaryStarted?.Invoke(); }

    public void CancelUseSecondary()
    {
        if (!isUsingSecondary) return;
        isUsingSecondary = false;
        OnSecondaryCancelled?.Invoke();
    }

    /// <summary>A held item sits in front of its holder's eyes at its hold offset and continues a running cast.</summary>
    protected virtual void Update()
    {
        if (itemState == ItemState.Held && holderCharacter != null && holderCharacter.data != null)
        {
            Quaternion look = Quaternion.LookRotation(holderCharacter.data.lookDirection, holderCharacter.data.lookDirection_Up);
            transform.SetPositionAndRotation(holderCharacter.Head + look * defaultPos, look);
        }
        if (isUsingPrimary) ContinueUsePrimary();
    }

    /// <summary>Ends the primary cast: the use sound plays at the item, following the holder's carry point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastPrimary()
    {
        finishedCast = true; isUsingPrimary = false; castProgress = 1f;
        ItemUseFeedback feedback = GetComponent<ItemUseFeedback>();
        Transform follow = holderCharacter != null && holderCharacter.refs.carryPosRef != null ? holderCharacter.refs.carryPosRef : transform;
        if (feedback != null && feedback.sfxUsed != null) feedback.sfxUsed.Play(transform.position, follow);
        OnPrimaryFinishedCast?.Invoke();
    }
}

public partial class ItemUIData
{
    public string itemName;
    public bool hasMainInteract = true, canPocket = true, canBackpack = true, canDrop = true, canThrow = true, isShootable;
}

public partial class ItemComponent : MonoBehaviourPun
{
    public Item item;
    protected virtual void Awake() => item = GetComponent<Item>();
    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new() => item.GetData<T>(key);
}

public partial class ItemUseFeedback : ItemComponent
{
    public SFX_Instance sfxUsed;
}

public partial class ItemAction : ItemComponent
{
    public bool OnCastFinished, OnConsumed;

    /// <summary>The action runs when the item's primary cast finishes or the item is consumed, as flagged.</summary>
    protected virtual void Start()
    {
        if (item == null) return;
        if (OnCastFinished) item.OnPrimaryFinishedCast += RunAction;
        if (OnConsumed) item.OnConsumed += RunAction;
    }

    public virtual void RunAction() { }
}

public static partial class ItemDatabase
{
    public static readonly Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
    public static bool TryGetItem(ushort itemID, out Item item) => itemLookup.TryGetValue(itemID, out item) && item != null;
}

public enum DataEntryKey
{
    ItemUses = 1, CookedAmount = 2, Cooking = 3, TimeCooked = 4, FlareActive = 5, Lit = 6, Color = 7, Ammo = 8,
    Backpack = 9, Fuel = 10, FuelInventory = 11,
}

public abstract partial class DataEntryValue { }
public partial class IntItemData : DataEntryValue { public int Value; }
public partial class FloatItemData : DataEntryValue { public float Value; }
public partial class BoolItemData : DataEntryValue { public bool Value; }
public partial class ColorItemData : DataEntryValue { public Color Value; }
public partial class OptionableIntItemData : DataEntryValue { public bool HasData; public int Value; }

public partial class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData(Guid guid) { this.guid = guid; }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out DataEntryValue entry) ? entry as T : null;
        return value != null;
    }

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        T entry = new T();
        data[key] = entry;
        return entry;
    }
}

public static partial class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> Instances = new Dictionary<Guid, ItemInstanceData>();
    public static void AddInstanceData(ItemInstanceData instanceData) => Instances[instanceData.guid] = instanceData;
    public static bool TryGetInstanceData(Guid guid, out ItemInstanceData instanceData) => Instances.TryGetValue(guid, out instanceData);
}
