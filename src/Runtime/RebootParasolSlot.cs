/*
 * Reserves an inventory slot for a parasol item marked by a fixed 64-bit value in the first eight
 * bytes of its instance GUID. On the master client, TryOccupy gives a non-bot character's player
 * one marked parasol, and Release empties it again. While a marked item is held, Harmony prefixes
 * stop other slots from being equipped and stop the marked item from being dropped, removed or
 * packed into a backpack. A postfix clears it from reconnect data.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Zorro.Core;

namespace PeakFortnite.Runtime;

internal static class RebootParasolSlot
{
    /// <summary>
    /// Written over the first eight bytes of a new random GUID. The other eight bytes stay random,
    /// so each marked instance still gets its own GUID.
    /// </summary>
    const ulong InstancePrefix = 5715984173602194002UL;

    internal static bool IsOccupied(ItemSlot? slot) =>
        slot != null && !slot.IsEmpty() && HasMarker(slot.data);

    static bool HasMarker(ItemInstanceData? data)
    {
        if (data == null) return false;
        Span<byte> bytes = stackalloc byte[16];
        // Uses the same byte layout as ToByteArray in TryOccupy, so the little-endian read sees
        // exactly the eight bytes written there.
        data.guid.TryWriteBytes(bytes);
        return BinaryPrimitives.ReadUInt64LittleEndian(bytes) == InstancePrefix;
    }

    internal static bool TryOccupy(Character scout, Item parasol)
    {
        if (!PhotonNetwork.IsMasterClient || scout.isBot || parasol == null) return false;
        Player player = scout.player; if (player == null || player.character != scout) return false;
        // Already holding a marked item counts as success, so repeated calls never add a second
        // one.
        if (player.itemSlots.Any(IsOccupied)) return true;
        // Goes on only when a first slot exists and is empty. An empty slot list or an occupied
        // first slot returns false.
        if (player.itemSlots.FirstOrDefault()?.IsEmpty() != true) return false;

        var bytes = Guid.NewGuid().ToByteArray();
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, InstancePrefix);
        var data = new ItemInstanceData(new Guid(bytes));
        if (!player.AddItem(parasol.itemID, data, out _)) return false;
        ItemInstanceDataHandler.AddInstanceData(data);
        scout.refs.items.RefreshAllCharacterCarryWeightRPC();
        return true;
    }

    internal static void Release(Character scout)
    {
        if (!PhotonNetwork.IsMasterClient || scout == null || scout.isBot) return;
        Player player = scout.player; if (player == null || player.character != scout) return;
        ItemSlot? slot = player.itemSlots.FirstOrDefault(IsOccupied); if (slot == null) return;
        player.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
        scout.refs.items.RefreshAllCharacterCarryWeightRPC();
    }

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.EquipSlot))]
    static class KeepDeployed
    {
        /// <summary>
        /// Returning false skips EquipSlot. Equipping is allowed for None, for the marked slot
        /// itself, or when nothing is marked.
        /// </summary>
        static bool Prefix(Character ___character, Optionable<byte> slotID) =>
            slotID.IsNone || IsOccupied(___character?.player?.GetItemSlot(slotID.Value))
            || ___character?.player?.itemSlots.Any(IsOccupied) != true;
    }

    [HarmonyPatch]
    static class PreventDropping
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CharacterItems), "DropItemFromSlotRPC");
            yield return AccessTools.Method(typeof(CharacterItems), "DropItemRpc");
        }

        /// <summary>
        /// A false result skips the drop RPC for the marked slot.
        /// </summary>
        static bool Prefix(Character ___character, byte slotID) =>
            !IsOccupied(___character?.player?.GetItemSlot(slotID));
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RPCRemoveItemFromSlot))]
    static class PreserveUntilLanding
    {
        static bool Prefix(Player __instance, byte slotID) =>
            !IsOccupied(__instance.GetItemSlot(slotID));
    }

    [HarmonyPatch(typeof(BackpackData), nameof(BackpackData.AddItem))]
    static class PreventPacking
    {
        static bool Prefix(ItemInstanceData data) =>
            !HasMarker(data);
    }

    [HarmonyPatch(typeof(ReconnectData), nameof(ReconnectData.CreateFromCharacter))]
    static class ExcludeFromSavedInventory
    {
        static void Postfix(ref ReconnectData __result)
        {
            var slots = __result.inventorySyncData.slots;
            if (slots == null) return;
            for (int i = 0; i < slots.Length; i++)
                if (HasMarker(slots[i].Data))
                    slots[i] = new InventorySyncData.SlotData { ItemID = 0xFFFF };
        }
    }
}
