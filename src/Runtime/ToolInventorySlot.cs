/*
 * Empties the local character's hands while a tool is held. TryEnter records the character and its
 * selected slot, cancels any in-progress item use, and then unequips. Restore re-equips the saved
 * slot or an explicit one, and Forget drops the lease without touching the inventory. A lease
 * belongs to one character instance, so a different local character starts a new one.
 */
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakFortnite.Runtime {
    // Leases the empty hand while a tool is held: the selected slot is saved,
    // unequipped, and restored when the lease ends.
    public sealed class ToolInventorySlot {
        Character _character;
        /// <summary>
        /// Selected slot at lease time; None means nothing was selected.
        /// </summary>
        Optionable<byte> _saved;
        bool _leased;
        public bool Leased => _leased;
        public bool TryEnter(out string reason) {
            reason = null;
            var character = Character.localCharacter;
            if (
                character == null ||
                character.refs == null ||
                character.refs.items == null ||
                character.data == null
            ) {
                reason = "Player inventory is not ready";
                return false;
            }
            // Re-entering for the same character keeps the original saved slot instead of saving
            // the empty hand.
            if (_leased && ReferenceEquals(_character, character)) {
                return true;
            }
            _leased = false;
            var current = character.data.currentItem;
            // Refuses when the held item cannot be pocketed or a sticky item is present. Nothing
            // has been changed at this point.
            if (
                current != null &&
                (
                    !current.UIData.canPocket ||
                    character.data.currentStickyItem != null
                )
            ) {
                reason = "Put down the carried item before equipping a tool";
                return false;
            }
            _character = character;
            _saved = character.refs.items.currentSelectedSlot;
            if (current != null) {
                current.CancelUsePrimary();
                current.CancelUseSecondary();
            }
            // When slot 250 was selected, the selection is cleared directly and EquipSlotRpc is
            // sent to all clients with -1 arguments, instead of calling EquipSlot(None).
            if (_saved.IsSome && _saved.Value == 250) {
                character.refs.items.lastEquippedSlotTime = Time.time;
                character.refs.items.currentSelectedSlot = Optionable<byte>.None;
                character.refs.items.photonView.RPC(
                    "EquipSlotRpc",
                    RpcTarget.All,
                    -1,
                    -1
                );
            } else {
                character.refs.items.EquipSlot(Optionable<byte>.None);
            }
            _leased = true;
            return true;
        }
        /// <summary>
        /// An explicitSlot of -1 restores the saved slot. The lease is cleared before the checks,
        /// so for a different or not fully conscious character the lease is simply dropped and
        /// nothing is re-equipped.
        /// </summary>
        public void Restore(int explicitSlot = -1) {
            if (!_leased) {
                return;
            }
            var character = _character;
            _leased = false;
            _character = null;
            if (
                character == null ||
                character != Character.localCharacter ||
                character.data == null ||
                !character.data.fullyConscious ||
                character.refs?.items == null
            ) {
                return;
            }
            // This applies only when moving to another explicit slot after slot 250 was saved, and
            // slot 250 still holds an item.
            if (
                explicitSlot >= 0 &&
                explicitSlot != 250 &&
                _saved.IsSome &&
                _saved.Value == 250 &&
                !character.player.GetItemSlot((byte)250).IsEmpty()
            ) {
                // Re-select the saved backpack slot before switching to the
                // explicitly requested slot.
                character.refs.items.EquipSlot(_saved);
            }
            character.refs.items.EquipSlot(
                explicitSlot >= 0 ? Optionable<byte>.Some((byte)explicitSlot) : _saved
            );
        }
        /// <summary>
        /// Ends the lease without equipping anything; the saved slot is kept but unused until the
        /// next TryEnter.
        /// </summary>
        public void Forget() {
            _leased = false;
            _character = null;
        }
    }
}
