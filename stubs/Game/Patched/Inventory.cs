// Stand-in for the game's inventory types (Player, ItemSlot, BackpackSlot, Backpack, BackpackData, ReconnectData, InventorySyncData): plain state; see README.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public partial class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID) { itemSlotID = slotID; }

    public bool IsEmpty() => prefab == null;
    public void EmptyOut() { prefab = null; data = null; }
    public string GetPrefabName() => prefab != null ? prefab.name : "";
}

public partial class BackpackSlot : ItemSlot
{
    public enum BackpackType { Backpack, Rocketpack, Jetpack }

    public BackpackType backpackType;

    public BackpackSlot(byte slotID) : base(slotID) { }
}

/// <summary>The game's per-player inventory: three hotbar slots (0-2), the backpack slot (3) and a temporary slot (250).</summary>
public partial class Player : MonoBehaviourPun
{
    public static Player localPlayer;

    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public BackpackSlot backpackSlot = new BackpackSlot(3);
    public ItemSlot tempFullSlot = new ItemSlot(250);
    public Character character;

    private void Awake()
    {
        if (character == null) character = GetComponent<Character>();
        if (character != null) character.player = this;
        if (photonView == null || photonView.IsMine) localPlayer = this;
    }

    private void OnDestroy() { if (localPlayer == this) localPlayer = null; }

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID < itemSlots.Length) return itemSlots[slotID];
        if (slotID == backpackSlot.itemSlotID) return backpackSlot;
        return slotID == tempFullSlot.itemSlotID ? tempFullSlot : null;
    }

    /// <summary>Puts the item of the database with that id into the first empty hotbar slot (a backpack into the backpack slot).</summary>
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out Item prefab)) return false;
        if (prefab is Backpack backpack)
        {
            if (!backpackSlot.IsEmpty()) return false;
            backpackSlot.backpackType = backpack.backpackType;
            slot = backpackSlot;
        }
        else slot = Array.Find(itemSlots, candidate => candidate.IsEmpty());
        if (slot == null) return false;
        slot.prefab = prefab;
        slot.data = instanceData ?? new ItemInstanceData(Guid.NewGuid());
        return true;
    }

    public void EmptySlot(Optionable<byte> slot, bool isLocal)
    {
        if (slot.IsSome) GetItemSlot(slot.Value)?.EmptyOut();
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCRemoveItemFromSlot(byte slotID) => GetItemSlot(slotID)?.EmptyOut();
}

public partial class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType;

    /// <summary>Fuel left in the backpack's data.</summary>
    public float GetFuel() => GetData<FloatItemData>(DataEntryKey.Fuel).Value;

    /// <summary>Puts the backpack on the character: it fills the backpack slot and leaves the world.</summary>
    public void Wear(Character character)
    {
        if (character?.player == null || !character.player.backpackSlot.IsEmpty()) return;
        character.player.backpackSlot.backpackType = backpackType;
        character.player.backpackSlot.prefab = ItemDatabase.TryGetItem(itemID, out Item prefab) ? prefab : this;
        character.player.backpackSlot.data = data;
        if (character.player.backpackSlot.prefab == this) gameObject.SetActive(false);
        else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start() => base.Start();
}

/// <summary>The contents of a backpack, kept in its instance data.</summary>
public partial class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2), new ItemSlot(3) };
    public float litRocketData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(Item prefab, ItemInstanceData data, byte backpackSlotID)
    {
        if (backpackSlotID >= itemSlots.Length || !itemSlots[backpackSlotID].IsEmpty()) return false;
        itemSlots[backpackSlotID].prefab = prefab;
        itemSlots[backpackSlotID].data = data;
        return true;
    }
}

public partial class InventorySyncData
{
    public struct SlotData
    {
        public ushort ItemID;
        public ItemInstanceData Data;
    }

    public SlotData[] slots;

    public InventorySyncData(ItemSlot[] itemSlots)
    {
        slots = new SlotData[itemSlots.Length];
        for (int i = 0; i < itemSlots.Length; i++)
            slots[i] = new SlotData { ItemID = itemSlots[i].IsEmpty() ? (ushort)0xFFFF : itemSlots[i].prefab.itemID, Data = itemSlots[i].data };
    }
}

/// <summary>What a reconnecting player gets back: position, state and inventory.</summary>
public partial class ReconnectData
{
    public bool isValid;
    public Vector3 position;
    public bool dead;
    public InventorySyncData inventorySyncData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ReconnectData CreateFromCharacter(Character character)
    {
        var slots = new List<ItemSlot>(character.player.itemSlots) { character.player.backpackSlot };
        return new ReconnectData
        {
            isValid = true,
            position = character.Center,
            dead = character.data.dead,
            inventorySyncData = new InventorySyncData(slots.ToArray()),
        };
    }
}
