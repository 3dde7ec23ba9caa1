/*
 * Turns a held stock flare into a skinned gun model and makes using it launch a networked flare
 * projectile instead of lighting the flare in the hand. The AddPhysics postfix builds the gun from
 * geometry that Prepare caches once in static fields, hides the stock renderers and swaps the
 * collider. The LightFlare prefix redirects to Fire, which instantiates the same item prefab over
 * Photon with a marker in its instantiation data; the Awake postfix recognises that marker to
 * colour and light the projectile. Spent state lives in the item's ItemUses and FlareActive
 * entries. The ReduceUsesRPC patch refreshes the mesh and plays the shot cue only when the round
 * changes from loaded to spent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime;

/// <summary>
/// Original Firework Flare Gun. Item identity and flare effects are Peak's; its whole hull,
/// including the bore and round, is the original source model in a one-round pistol grip.
/// </summary>
internal sealed class FireworkFlarePresentation : MonoBehaviour
{
    internal const string Model = "FireworkFlareGun";
    internal const string Collision = "FireworkFlareGun_Collision";
    /// <summary>
    /// This is the first of two instantiation-data entries. TryProjectileColor uses it to tell
    /// fired rounds apart from held guns.
    /// </summary>
    const string ProjectileMarker = "PeakFortnite.FiredFlare.1";
    /// <summary>
    /// Applies both to the model's scale and to the grip offset in Install, so the grip still lands
    /// in the hand.
    /// </summary>
    const float GunScale = 1.25f;
    /// <summary>
    /// Launch speed and spin use half of the holder's maximum throw force.
    /// </summary>
    const float ThrowForceScale = 0.5f;

    /// <summary>
    /// These are shared by every gun instance. Prepare sets _hull last, so a non-null _hull means
    /// all the cached geometry is ready.
    /// </summary>
    static Mesh _hull, _emptyMesh;
    /// <summary>
    /// Both points are in the gun root's local space. The muzzle's z comes from the collision hull,
    /// not from the bone.
    /// </summary>
    static Vector3 _grip, _muzzle;
    Item _item;
    /// <summary>
    /// This is captured from the instantiated gun before any swap, so RefreshAmmo can put the
    /// loaded mesh back.
    /// </summary>
    Mesh _loadedMesh;

    internal SkinnedMeshRenderer Surface { get; private set; }
    internal Vector3 MuzzlePosition => Surface.transform.TransformPoint(_muzzle);
    internal FortniteCuePlayer.CuePlayback FirePlayback { get; private set; }
    internal bool Spent => IsSpent(_item.data);

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, either an ItemUses entry holding exactly zero or a
    /// true FlareActive entry marks the gun spent. Null data counts as loaded.
    /// </summary>
    static bool IsSpent(ItemInstanceData data) => data != null && (
        data.TryGetDataEntry<OptionableIntItemData>(DataEntryKey.ItemUses, out var uses) && uses.HasData && uses.Value == 0 ||
        data.TryGetDataEntry<BoolItemData>(DataEntryKey.FlareActive, out var spent) && spent.Value);

    static bool TryProjectileColor(Item item, out Vector3 rgb)
    {
        // Held items are created without instantiation data and fail the two-entry pattern. Only
        // data shaped like Fire's array yields a colour.
        var data = item.photonView.InstantiationData;
        if (data is { Length: 2 } &&
            data[0] is string marker && marker == ProjectileMarker &&
            data[1] is Vector3 color)
        {
            rgb = color;
            return true;
        }

        rgb = default;
        return false;
    }

    void Start()
    {
        FortniteCuePlayer.ValidateAction("FireworkFlareFire");
        FortniteCuePlayer.ValidateAction("FireworkFlareFireFirstPerson");
        // The stock feedback's used sound is cleared, so the shot's sound comes from the cue
        // played in OnRoundSpent.
        if (TryGetComponent(out ItemUseFeedback feedback)) feedback.sfxUsed = null;
        // Start syncs the uses count and the visible mesh with whatever instance data the item
        // already had.
        RefreshAmmo();
    }

    /// <summary>
    /// Normalises ItemUses to exactly 1 when loaded or 0 when spent, and writes only on a mismatch.
    /// For example, FlareActive true with uses 1 becomes uses 0. It then shows the matching mesh.
    /// </summary>
    void RefreshAmmo()
    {
        var spent = Spent;
        var uses = _item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData || uses.Value != (spent ? 0 : 1))
        {
            uses.HasData = true;
            uses.Value = spent ? 0 : 1;
            _item.SetUseRemainingPercentage(uses.Value);
        }

        Surface.sharedMesh = spent ? _emptyMesh : _loadedMesh;
        // A spent gun loses its main interaction and can no longer go into a pocket or a backpack.
        _item.UIData.hasMainInteract = !spent;
        _item.UIData.canPocket = !spent;
        _item.UIData.canBackpack = !spent;
    }

    /// <summary>Launches a networked flare from the muzzle.</summary>
    void Fire()
    {
        var holder = _item.holderCharacter;
        // Only the local holder's loaded, currently equipped gun, owned through Photon in a room,
        // can fire. The item's own prefab must also resolve, because the projectile is another
        // instance of it.
        if (Spent || holder == null || !holder.IsLocal || !_item.photonView.IsMine ||
            holder.data.currentItem != _item || !PhotonNetwork.InRoom ||
            !ItemDatabase.TryGetItem(_item.itemID, out var weapon)) return;

        var direction = holder.data.lookDirection.normalized;
        // Launch from the muzzle unless a solid lies between the head and it.
        var position = ClearLaunchPosition(holder, MuzzlePosition);
        // Points the projectile's up axis along the look direction.
        var rotation = Quaternion.FromToRotation(Vector3.up, direction);
        var color = holder.refs.customization.PlayerColor;
        // The colour is sent as a Vector3 because InitializeInstance reads it back as that type.
        var data = new object[] { ProjectileMarker, new Vector3(color.r, color.g, color.b) };
        var photon = "0_Items/" + weapon.name;
        GameObject shot;
        // Only the master client may create room objects; any other client instantiates an object
        // owned by its player.
        if (PhotonNetwork.IsMasterClient)
            shot = PhotonNetwork.InstantiateRoomObject(photon, position, rotation, 0, data);
        else
            shot = PhotonNetwork.Instantiate(photon, position, rotation, 0, data);
        if (shot == null) return;

        var item = shot.GetComponent<Item>();
        // Keeps the projectile from hitting the shooter or the gun it leaves.
        GameUtils.instance.IgnoreCollisions(holder, item);
        GameUtils.instance.IgnoreCollisions(_item.colliders, item.colliders);
        item.SetKinematicNetworked(false);
        item.photonView.RPC("RPC_SetThrownData", RpcTarget.All, holder.photonView.ViewID, 1f);
        // The projectile inherits the gun's velocity plus a push along the look direction. For
        // example, with maxThrowForce 20 and a multiplier of 1, 20 × 0.5 × 1 = 10 is added along
        // that direction.
        item.rig.linearVelocity = _item.rig.linearVelocity + direction *
            (holder.refs.items.maxThrowForce * ThrowForceScale * item.throwForceMultiplier);
        // Items tagged Torch get no spin. Others spin about the axis perpendicular to both the
        // launch direction and up.
        if (!item.itemTags.HasFlag(Item.ItemTags.Torch))
            item.rig.angularVelocity = Vector3.Cross(direction, Vector3.up) *
                (holder.refs.items.maxThrowForce * ThrowForceScale);
        item.GetComponent<ItemPhysicsSyncer>()?.ForceSyncForFrames(10);
        // Spending runs on every client through the RPC. The RoundSpent patch then refreshes the
        // mesh and plays the cue everywhere.
        _item.photonView.RPC("ReduceUsesRPC", RpcTarget.All);

        // Firing at the peak summons the helicopter, as a thrown flare would.
        var mountain = Singleton<MountainProgressHandler>.Instance;
        var peak = Singleton<PeakHandler>.Instance;
        // Buffered, so players who join later also receive the helicopter trigger. It fires only
        // once per peak, only when Nadir isn't required, and only when the holder is at the peak.
        if (mountain && peak && !peak.summonedHelicopter && !Ascents.shouldRequireNadir && mountain.IsAtPeak(holder.Center))
            item.photonView.RPC("TriggerHelicopter", RpcTarget.AllBuffered);
    }

    /// <summary>
    /// Casts from the head to the muzzle and keeps the nearest hit that SceneObstruction counts as
    /// solid. RaycastAll returns hits in no set order, so the loop tracks the minimum distance. For
    /// example, with the muzzle 0.8 away and a wall at 0.5, the result is the wall hit moved 0.06
    /// along its normal; with no solid hit, the muzzle itself is returned.
    /// </summary>
    internal static Vector3 ClearLaunchPosition(Character holder, Vector3 muzzle)
    {
        var solids = Physics.RaycastAll(holder.Head, (muzzle - holder.Head).normalized, (muzzle - holder.Head).magnitude,
            -1, QueryTriggerInteraction.Ignore);
        var point = muzzle;
        var distance = (muzzle - holder.Head).magnitude;
        foreach (var hit in solids)
        {
            if (hit.distance > distance || !SceneObstruction.IsSolid(hit.collider, holder)) continue;
            distance = hit.distance;
            point = hit.point + hit.normal * 0.06f;
        }
        return point;
    }

    /// <summary>
    /// When the holder's selected slot holds this item type with a separate data object, that
    /// slot's uses and fuel are zeroed too. This keeps the stored slot in step with the spent gun.
    /// The cue is then chosen and its playback stored.
    /// </summary>
    void OnRoundSpent()
    {
        var holder = _item.holderCharacter;
        var selected = holder != null ? holder.refs.items.currentSelectedSlot : default;
        var slot = selected.IsSome && holder.data.currentItem == _item
            ? holder.player.GetItemSlot(selected.Value) : null;
        // Skipped when the slot already shares this item's data, since RefreshAmmo has updated
        // that data.
        if (slot?.prefab?.itemID == _item.itemID && slot.data != null && slot.data != _item.data)
        {
            if (!slot.data.TryGetDataEntry<OptionableIntItemData>(DataEntryKey.ItemUses, out var uses))
                uses = slot.data.RegisterNewEntry<OptionableIntItemData>(DataEntryKey.ItemUses);
            uses.HasData = true;
            uses.Value = 0;
            if (!slot.data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out var fuel))
                fuel = slot.data.RegisterNewEntry<FloatItemData>(DataEntryKey.Fuel);
            fuel.Value = 0f;
        }

        // First-person only for the local character while the tool camera is off. Every other view
        // hears the cue at the muzzle.
        var local = holder == Character.localCharacter && !ToolCameraRig.IsActive;
        // The local first-person shot plays its own cue without a world position.
        FortniteCuePlayer.PlayTracked(
            local ? "FireworkFlareFireFirstPerson" : "FireworkFlareFire",
            local ? default(Vector3?) : MuzzlePosition,
            FortniteAudio.MixVolume, out var playback, 0f, false);
        FirePlayback = playback;
    }

    /// <summary>
    /// Returns at once after one success. It throws when the model, the collision data or either
    /// bone is missing; Install catches that. Because _hull is assigned last, a failed run is tried
    /// again on the next call.
    /// </summary>
    internal static void Prepare()
    {
        if (_hull != null) return;
        var gun = ChestModelPool.Prepare(Model);
        if (gun == null || !FortniteModelLoader.TryData(Collision, out var data))
            throw new InvalidOperationException("Original Firework Flare Gun is unavailable");
        var renderer = gun.GetComponent<SkinnedMeshRenderer>();
        var grip = Array.Find(renderer.bones, bone => bone.name == "Handle");
        var flare = Array.Find(renderer.bones, bone => bone.name == "Flare");
        if (grip == null || flare == null)
            throw new InvalidOperationException("Original Firework Flare Gun grip or bore marker is unavailable");
        // Bone positions are converted into the gun root's local space, the same space Install
        // uses to place the grip.
        _grip = gun.transform.InverseTransformPoint(grip.position);
        // The bore is a physical muzzle, not a camera-forward ray with a fixed spawn.
        _muzzle = gun.transform.InverseTransformPoint(flare.position);
        var hull = FortniteModelLoader.MakeMesh(data, Vector3.zero);
        // Keep x/y at the flare bone and take z from the front of the collision hull.
        _muzzle.z = hull.bounds.min.z;
        // Both generated meshes are added to the pooled model's lifetime component alongside its
        // imported assets.
        var lifetime = gun.GetComponent<ImportedModelLifetime>();
        lifetime.Owned.Add(hull);
        // The spent model drops the faces skinned to the flare bone.
        _emptyMesh = MakeEmptyMesh(renderer, Array.IndexOf(renderer.bones, flare));
        lifetime.Owned.Add(_emptyMesh);
        // Bakes convex collision data for the hull ahead of its use as a mesh collider.
        Physics.BakeMesh(hull.GetEntityId(), true);
        _hull = hull;
    }

    /// <summary>
    /// Removes only source faces whose dominant skin weight is the flare bone; no shortened
    /// geometry is generated.
    /// </summary>
    static Mesh MakeEmptyMesh(SkinnedMeshRenderer renderer, int flareBone)
    {
        var source = renderer.sharedMesh;
        var weights = source.boneWeights;
        // A vertex belongs to the round only when its first bone slot is the flare with a weight
        // above 0.99.
        bool IsRound(int vertex) => weights[vertex].boneIndex0 == flareBone && weights[vertex].weight0 > 0.99f;
        // The copy keeps every vertex, and only the triangle lists change. A triangle is dropped
        // only when all three of its vertices belong to the round, so faces straddling the
        // boundary stay.
        var mesh = Object.Instantiate(source);
        mesh.name = "FireworkFlareGun empty";
        for (var submesh = 0; submesh < source.subMeshCount; submesh++)
        {
            var triangles = source.GetTriangles(submesh);
            var kept = new List<int>(triangles.Length);
            for (var i = 0; i < triangles.Length; i += 3)
                if (!IsRound(triangles[i]) || !IsRound(triangles[i + 1]) || !IsRound(triangles[i + 2]))
                {
                    kept.Add(triangles[i]);
                    kept.Add(triangles[i + 1]);
                    kept.Add(triangles[i + 2]);
                }
            // Bounds are not recalculated, so the empty mesh keeps the loaded mesh's bounds.
            mesh.SetTriangles(kept, submesh, false);
        }
        return mesh;
    }

    [HarmonyPatch(typeof(Item), nameof(Item.AddPhysics))]
    static class Install
    {
        /// <summary>
        /// Runs after stock physics setup. Items without a Flare component, or that don't match the
        /// shape check below, are left unchanged.
        /// </summary>
        static void Postfix(Item __instance)
        {
            if (!__instance.TryGetComponent(out Flare flare)) return;
            // Only a held flare with a single mesh collider becomes the gun; fired projectiles
            // keep the stock flare.
            if (__instance.colliders is not { Length: 1 } || __instance.colliders[0] is not MeshCollider collider ||
                TryProjectileColor(__instance, out _)) return;
            // Hand_R is the anchor the grip is placed against. Without it, the item stays a stock
            // flare.
            var hand = __instance.transform.Find("Hand_R");
            if (hand == null) return;
            // Collected before the gun is parented, so only the stock children are gathered.
            var stockRenderers = __instance.GetComponentsInChildren<MeshRenderer>(true);
            GameObject gun = null;
            try
            {
                Prepare();
                if (!ChestModelPool.TryInstantiateTool(Model, __instance.transform, out gun)) return;
                // Turn the source model to face forward and place its grip in the hand.
                gun.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                gun.transform.localScale *= GunScale;
                // The target is a point 0.075 above the hand in the hand's frame. The rotated,
                // scaled grip offset, nudged 0.02 left, is subtracted from it so the grip lands
                // there. For example, a grip at (0.1, 0, 0.2) becomes (0.1, 0, 0.25) after the
                // nudge and scaling, and the 180° turn makes that (-0.1, 0, -0.25).
                gun.transform.localPosition = hand.localPosition + hand.localRotation * (Vector3.up * 0.075f) -
                    gun.transform.localRotation * ((_grip + Vector3.left * 0.02f) * GunScale);
                var hull = SourceItemCollider.Create(gun, _hull, collider);
                var view = __instance.gameObject.AddComponent<FireworkFlarePresentation>();
                view._item = __instance;
                view.Surface = gun.GetComponent<SkinnedMeshRenderer>();
                view._loadedMesh = view.Surface.sharedMesh;
                // Hides the stock renderers but keeps hand visuals and any renderer named Hand.
                foreach (var renderer in stockRenderers)
                    if (renderer.GetComponentInParent<HandVisual>() == null && renderer.name != "Hand")
                        renderer.forceRenderingOff = true;
                SourceItemCollider.Replace(__instance, collider, hull);
                // Shift the held pose to the side of the view and turn it slightly inward.
                __instance.defaultPos += new Vector3(0.2f, -0.085f, 0f);
                __instance.defaultForward = Quaternion.Euler(0f, -12f, 0f) * __instance.defaultForward;
                __instance.usingTimePrimary = 0f;
                __instance.UIData.isShootable = true;
            }
            catch (Exception e)
            {
                // Exceptions, including those from Prepare, end here, so AddPhysics still
                // completes. Any gun already created is destroyed.
                if (gun != null) Object.Destroy(gun);
                Debug.LogWarning("Original Firework Flare Gun unavailable: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Flare), "Update")]
    static class GunDoesNotBurn
    {
        /// <summary>
        /// A false return skips Flare.Update, so a gun never burns in the hand.
        /// </summary>
        static bool Prefix(Flare __instance) => !__instance.TryGetComponent(out FireworkFlarePresentation _);
    }

    [HarmonyPatch(typeof(Item), "Awake")]
    static class InitializeInstance
    {
        static void Postfix(Item __instance)
        {
            if (__instance.TryGetComponent(out FireworkFlarePresentation flare))
            {
                // The gun's skinned surface becomes the item's main renderer.
                __instance.mainRenderer = flare.Surface;
            }
            else if (TryProjectileColor(__instance, out var rgb) && __instance.TryGetComponent(out Flare stockFlare))
            {
                // Projectiles take their colour from Fire's instantiation data and become
                // non-interactable.
                var color = new Color(rgb.x, rgb.y, rgb.z);
                __instance.GetData<ColorItemData>(DataEntryKey.Color).Value = color;
                // The projectile still uses the source Flare's burn path; marking it active
                // lights it at once in the shooter's colour.
                __instance.GetData<BoolItemData>(DataEntryKey.FlareActive).Value = true;
                __instance.blockInteraction = true;
                stockFlare.flareColor = color;
            }
        }
    }

    /// <summary>Fires the gun instead of lighting it in the hand.</summary>
    [HarmonyPatch(typeof(Flare), nameof(Flare.LightFlare))]
    static class FireInsteadOfLight
    {
        static bool Prefix(Flare __instance)
        {
            // Stock flares light as usual; for a gun, a false return skips LightFlare and fires
            // instead.
            if (!__instance.TryGetComponent(out FireworkFlarePresentation gun)) return true;
            gun.Fire();
            return false;
        }
    }

    [HarmonyPatch(typeof(Action_ReduceUses), "RunAction")]
    static class SpendOnlyAfterLaunch
    {
        /// <summary>
        /// The stock use action is skipped for guns, so only the ReduceUsesRPC sent by Fire spends
        /// a round.
        /// </summary>
        static bool Prefix(Action_ReduceUses __instance) => !__instance.TryGetComponent(out FireworkFlarePresentation _);
    }

    [HarmonyPatch(typeof(Action_ReduceUses), nameof(Action_ReduceUses.ReduceUsesRPC))]
    static class RoundSpent
    {
        /// <summary>
        /// Records whether the gun was loaded before the RPC ran.
        /// </summary>
        static void Prefix(Action_ReduceUses __instance, out bool __state) =>
            __state = __instance.TryGetComponent(out FireworkFlarePresentation gun) && !gun.Spent;

        static void Postfix(Action_ReduceUses __instance, bool __state)
        {
            // Acts only on the change from loaded to spent, so a repeated RPC on a spent gun plays
            // no second cue.
            if (!__state || !__instance.TryGetComponent(out FireworkFlarePresentation gun) || !gun.Spent) return;
            gun.RefreshAmmo();
            gun.OnRoundSpent();
        }
    }

    [HarmonyPatch(typeof(Item), "SetItemInstanceDataRPC")]
    static class RestoreGunState
    {
        static void Postfix(Item __instance)
        {
            // Instance data may arrive after the gun was built; refresh its loaded state.
            if (__instance.TryGetComponent(out FireworkFlarePresentation gun)) gun.RefreshAmmo();
        }
    }
}
