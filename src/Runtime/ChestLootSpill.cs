/*
 * Moves a freshly spawned chest or van item along a kinematic ballistic arc to a landing point,
 * then holds it there while it lies on the ground. The master client, or a session outside a
 * networked room, calls TryStart from the spawn hook. TryStart picks a landing with raycasts and
 * overlap tests, attaches the component and raises a reliable event. On other clients, Receive
 * validates the packet and replays it through Apply, parking it in Pending until the item's
 * PhotonView can be found. Receive only gets events after Initialize subscribes it, and parked
 * packets are retried only when Tick is called. The Harmony hooks below keep the item kinematic
 * during the arc, detach it when it leaves the ground and resend the arc to late joiners.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    using Player = Photon.Realtime.Player;
    /// <summary>
    /// A single <c>Item</c> spilled out of an opened chest or reboot van along a short kinematic arc
    /// to a clear landing spot. The master client starts the arc and relays it to the other players,
    /// including late joiners; remote clients replay it from the packet.
    /// </summary>
    internal sealed class ChestLootSpill : MonoBehaviour
    {
        /// <summary>
        /// Receive drops any event whose code or first packet field does not match these two
        /// values.
        /// </summary>
        const byte EventCode = 174;
        const string Envelope = "PeakFortnite.LootSpill.1";
        /// <summary>
        /// Gravity is also the vertical term in PositionAt, so FlightTime and the drawn arc use the
        /// same physics.
        /// </summary>
        const float LaunchSpeed = 6f, Gravity = 9.81f;

        /// <summary>
        /// For each angle the distances run farthest first, so the first clear spot found is the
        /// farthest one in the most forward workable direction.
        /// </summary>
        static readonly float[] LandingDistances = { 1.15f, .8f, .45f, .2f };
        /// <summary>
        /// Angles around the vertical axis, relative to the forward direction, ordered from
        /// straight ahead outward to straight behind.
        /// </summary>
        static readonly float[] LandingAngles = { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };

        static bool _listening;
        /// <summary>
        /// Room and master id last seen by RefreshRoom; a change in either clears Pending.
        /// </summary>
        static Room _room;
        static int _master;
        /// <summary>
        /// Validated packets whose item view is not found yet. They are keyed by view id, so a
        /// newer packet for the same view replaces the older one, and each expires four seconds
        /// after arrival.
        /// </summary>
        static readonly Dictionary<int, (object[] Packet, double Expires)> Pending = new();
        Item _item;
        Vector3 _start;
        Vector3 _end;
        Quaternion _rotation;
        float _duration;
        double _started;
        RigidbodyInterpolation _previousInterpolation;
        /// <summary>
        /// Kept so SendTo can give late joiners the original start timestamp.
        /// </summary>
        object[] _packet;
        /// <summary>
        /// True only while the item is on the ground and the component is enabled; Step,
        /// FixedUpdate, SendTo and the SetKinematic hook all depend on it.
        /// </summary>
        internal bool OwnsGroundPose => _item != null && _item.itemState == ItemState.Ground && enabled;
        internal Vector3 Landing => _end;
        internal float Duration => _duration;

        internal static void Initialize()
        {
            // Keeps repeated calls from subscribing Receive twice.
            if (_listening) return;
            PhotonNetwork.NetworkingClient.EventReceived += Receive;
            _listening = true;
        }

        internal static void Release()
        {
            if (_listening) { PhotonNetwork.NetworkingClient.EventReceived -= Receive; _listening = false; }
            Pending.Clear();
        }

        static bool Networked => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

        internal static bool TryStart(Luggage chest, Item item)
        {
            // Any refusal returns false, which lets the spawn hook run the game's own physics
            // setup. Refusals cover non-master clients in a networked room, items off the ground
            // or already spilling, and items without a rigidbody.
            if (chest == null || item == null || item.rig == null
                || item.itemState != ItemState.Ground || item.CarryWeight < 0
                || (Networked && !PhotonNetwork.IsMasterClient)
                || item.GetComponent<ChestLootSpill>() != null) return false;
            Vector3 slot = item.transform.position; Quaternion rotation = item.transform.rotation;
            // With spawn history the slot counts as exact: start and landing are both the slot,
            // and PositionAt returns the end when the two are equal, so the item is pinned with no
            // arc.
            bool exact = ((ISpawner)chest).HasSpawnTracking(out var tracker) && tracker.HasSpawnHistory;
            var van = chest.GetComponent<RebootVanPresentation>();
            var open = chest.GetComponent<ChestPresentation>();
            // Without exact tracking, the start point comes from a van rear outlet or from a chest
            // presentation.
            if (!exact && van?.RearOutlet == null && open == null) return false;
            Vector3 start = exact ? slot : van?.RearOutlet != null ? van.RearOutlet.position
                : chest.transform.position + Vector3.up * open.LootOffsetMetres;
            if (!Finite(start) || !Finite(slot)) return false;
            Vector3 landing = exact ? slot : FindLanding(chest, item, start, slot);
            float duration = exact ? .25f : FlightTime(start, landing);
            var spill = item.gameObject.AddComponent<ChestLootSpill>();
            var view = item.GetComponent<PhotonView>();
            // Receive expects this field order: envelope, view id, start, landing, rotation,
            // duration, then server time in milliseconds. The rotation is the item's spawn
            // rotation, held for the whole arc.
            spill._packet = new object[] {
                Envelope, view != null ? view.ViewID : 0, start, landing, rotation, duration, PhotonNetwork.ServerTimestamp };
            spill.Begin(item, start, landing, rotation, duration, 0f);
            // Only a positive view id is sent, since receivers look the item up by it.
            if (Networked && view != null && view.ViewID > 0) Send(spill._packet, null);
            return true;
        }

        /// <summary>
        /// State shared with the local TryLanding function: the van, the item's solid colliders,
        /// its spawn slot and the height from the slot down to its lowest collider.
        /// </summary>
        sealed class LanderSupport
        {
            public RebootVanPresentation Van;
            public Collider[] Shapes;
            public Vector3 Slot;
            public float Clearance;
        }

        static Vector3 FindLanding(Luggage chest, Item item, Vector3 start, Vector3 slot)
        {
            var context = new LanderSupport { Slot = slot,
                Van = chest.GetComponent<RebootVanPresentation>() };
            // Forward comes from the van's rear direction, or else from start toward slot,
            // flattened. A horizontal length under 5 cm (squared .0025) falls back to the chest's
            // forward, then to world forward.
            Vector3 forward = Vector3.ProjectOnPlane(context.Van?.RearOutlet != null
                ? context.Van.RearDirection : context.Slot - start, Vector3.up);
            if (forward.sqrMagnitude < .0025f) forward = Vector3.ProjectOnPlane(chest.transform.forward, Vector3.up);
            if (forward.sqrMagnitude < .0025f) forward = Vector3.forward;
            forward.Normalize();
            context.Shapes = Array.FindAll(item.GetComponentsInChildren<Collider>(false),
                c => c.enabled && !c.isTrigger);
            // Example: slot at y 10 with the lowest collider bound at 9.7 gives clearance .3 +
            // .025 = .325, so the landed item's bottom sits 2.5 cm above the ground hit.
            float bottom = context.Slot.y;
            foreach (var shape in context.Shapes) bottom = Mathf.Min(bottom, shape.bounds.min.y);
            context.Clearance = context.Slot.y - bottom + .025f;
            // Tries 8 × 4 = 32 probes before falling back.
            foreach (float angle in LandingAngles)
            {
                Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * forward;
                foreach (float distance in LandingDistances)
                    if (TryLanding(start + direction * distance, out var support)) return support;
            }
            // Falls back to the ground directly below the start. Failing that, it uses the slot if
            // it is within 2 m of the start (squared 4), or else the start itself.
            if (TryLanding(start, out var local)) return local;
            return (context.Slot - start).sqrMagnitude <= 4f ? context.Slot : start;

            // Nearest walkable ground below the probe point that is not part of a chest, item or
            // character and leaves room for the item's colliders.
            bool TryLanding(Vector3 location, out Vector3 target)
            {
                // Rays begin .25 m above the probe and reach 1.55 m, or the van surface's height
                // if taller. This finds ground up to about 1.3 m below the probe.
                Vector3 origin = location + Vector3.up * .25f;
                float best = float.PositiveInfinity;
                target = default;
                float reach = context.Van?.Surface != null ? Mathf.Max(1.55f, context.Van.Surface.bounds.size.y) : 1.55f;
                foreach (var hit in Physics.RaycastAll(origin, Vector3.down, reach,
                    BuildSession.TerrainMask, QueryTriggerInteraction.Ignore))
                {
                    // Skips slopes whose normal has y under .45, hits no nearer than the best so
                    // far, and anything belonging to a chest, item or character.
                    if (hit.normal.y < .45f || hit.distance >= best
                        || hit.collider.GetComponentInParent<Luggage>() != null
                        || hit.collider.GetComponentInParent<Item>() != null
                        || hit.collider.GetComponentInParent<Character>() != null) continue;
                    Vector3 candidate = hit.point + Vector3.up * context.Clearance;
                    // The offset candidate − slot moves the colliders from their spawn pose to
                    // where they would rest after landing.
                    if (LandingClear(context.Shapes, candidate - context.Slot)) { best = hit.distance; target = candidate; }
                }
                return best < float.PositiveInfinity;
            }
        }

        static bool LandingClear(Collider[] shapes, Vector3 offset)
        {
            foreach (var shape in shapes)
            {
                var b = shape.bounds;
                // Each collider's world bounds, shifted by the offset, is tested against
                // terrain-mask colliders overlapping that box.
                foreach (var other in Physics.OverlapBox(b.center + offset, b.extents,
                    Quaternion.identity, BuildSession.TerrainMask, QueryTriggerInteraction.Ignore))
                {
                    // The item's own colliders never block it.
                    if (Array.IndexOf(shapes, other) >= 0) continue;
                    // For collider types other than box, sphere, capsule or convex mesh, any
                    // overlap at all counts as blocked.
                    if (!(shape is BoxCollider or SphereCollider or CapsuleCollider)
                        && !(shape is MeshCollider mesh && mesh.convex)) return false;
                    // Penetration deeper than 4 mm blocks the spot; shallower contact is allowed.
                    if (Physics.ComputePenetration(shape, shape.transform.position + offset,
                        shape.transform.rotation, other, other.transform.position,
                        other.transform.rotation, out _, out float depth) && depth > .004f) return false;
                }
            }
            return true;
        }

        /// <summary>Flight time of a launch at a fixed six metres per second that reaches the landing
        /// point, clamped to between a quarter and one and a half seconds.</summary>
        internal static float FlightTime(Vector3 start, Vector3 end)
        {
            Vector3 d = end - start;
            // Solves ¼g²T⁴ + (g·dy − v²)T² + |d|² = 0 for T² and takes the larger root, the higher
            // lob. Example, 1 m level: b = −36, disc ≈ 1296 − 96.24 = 1199.76, T² ≈ (36 + 34.64) /
            // 48.12 ≈ 1.47, T ≈ 1.21 s. When there is no real root, .55 s is used.
            float b = Gravity * d.y - LaunchSpeed * LaunchSpeed;
            float disc = b * b - (Gravity * Gravity * d.sqrMagnitude);
            return Mathf.Clamp(disc >= 0 ? Mathf.Sqrt(Mathf.Max(0, (-b + Mathf.Sqrt(disc)) / (.5f * Gravity * Gravity))) : .55f, .25f, 1.5f);
        }

        internal static Vector3 PositionAt(Vector3 start, Vector3 end, float duration, float elapsed)
        {
            // Equal points return at once, so exact spawns stay put.
            if (start == end) return end;
            float t = Mathf.Clamp01(elapsed / duration);
            // The vertical term equals ½g·e·(D − e), where e is elapsed time: zero at both ends,
            // with a peak of gD²/8 at mid-flight (about 1.8 m for D = 1.21 s). After the duration,
            // t clamps to 1 and the item stays on the landing point.
            return Vector3.Lerp(start, end, t) + Vector3.up * (.5f * Gravity * duration * duration * t * (1 - t));
        }

        void Begin(Item item, Vector3 start, Vector3 end, Quaternion rotation, float duration, float age)
        {
            _item = item; _start = start; _end = end; _rotation = rotation; _duration = duration;
            // Backdating by age lets a remote client join the arc at the point the master has
            // reached.
            _started = Time.unscaledTimeAsDouble - age;
            _previousInterpolation = _item.rig.interpolation;
            _item.rig.interpolation = RigidbodyInterpolation.None; // no smoothing behind the trajectory
            Step(age);
        }

        void FixedUpdate()
        {
            // Once the item leaves the ground or the component is disabled, the spill removes
            // itself.
            if (!OwnsGroundPose) { Detach(); return; }
            Step((float)(Time.unscaledTimeAsDouble - _started));
        }

        internal void Step(float elapsed)
        {
            if (!OwnsGroundPose || _item.rig == null) return;
            var rig = _item.rig;
            // Velocities are cleared before switching to kinematic, in case the game's physics has
            // already moved the item.
            if (!rig.isKinematic) { rig.linearVelocity = Vector3.zero; rig.angularVelocity = Vector3.zero; _item.SetKinematic(true); }
            Vector3 target = PositionAt(_start, _end, _duration, elapsed);
            // Position is written only when off by more than 0.1 mm, and rotation only when it has
            // drifted.
            if ((rig.position - target).sqrMagnitude > 1e-8f) rig.position = target;
            if (Mathf.Abs(Quaternion.Dot(rig.rotation, _rotation)) < .999999f) rig.rotation = _rotation;
        }

        internal void Detach()
        {
            enabled = false;
            // Interpolation is restored only if it is still None, so a setting made by other code
            // is left in place.
            if (_item != null && _item.rig != null && _item.rig.interpolation == RigidbodyInterpolation.None)
                _item.rig.interpolation = _previousInterpolation;
            _item = null;
            Destroy(this);
        }

        /// <summary>
        /// A late joiner whose computed age is past the duration places the item directly on the
        /// landing point.
        /// </summary>
        internal void SendTo(Player player)
        { if (_packet != null && OwnsGroundPose && Networked && PhotonNetwork.IsMasterClient) Send(_packet, player); }

        static void Send(object[] packet, Player player)
        {
            // Others excludes the sender; TargetActors narrows delivery to one late joiner.
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            if (player != null) options.TargetActors = new[] { player.ActorNumber };
            PhotonNetwork.RaiseEvent(EventCode, packet, options, SendOptions.SendReliable);
        }

        static void Receive(EventData message)
        {
            // Accepts only events from the current master client carrying seven fields of the
            // expected types.
            if (message.Code != EventCode || !Networked || PhotonNetwork.MasterClient == null
                || message.Sender != PhotonNetwork.MasterClient.ActorNumber
                || message.CustomData is not object[] p || p.Length != 7
                || !Equals(p[0], Envelope) || p[1] is not int view || view <= 0
                || p[2] is not Vector3 start || p[3] is not Vector3 end
                || p[4] is not Quaternion rotation || p[5] is not float duration || p[6] is not int) return;
            // Rejects non-finite values, arcs longer than 4 m (squared 16), non-unit rotations and
            // durations outside the .25–1.5 s range that FlightTime produces.
            if (!Finite(start) || !Finite(end) || (start - end).sqrMagnitude > 16f
                || !Finite(rotation.x) || !Finite(rotation.y) || !Finite(rotation.z) || !Finite(rotation.w)
                || Mathf.Abs(Quaternion.Dot(rotation, rotation) - 1f) > .01f || !Finite(duration) || duration < .25f
                || duration > 1.5f) return;
            RefreshRoom();
            // Pending is capped at 128 entries; unresolved packets beyond that are dropped.
            if (!Apply(p) && Pending.Count < 128) Pending[view] = (p, Time.unscaledTimeAsDouble + 4);
        }

        /// <summary>
        /// Clears Pending when the room or the master changes, so packets queued from an earlier
        /// master are never applied.
        /// </summary>
        static void RefreshRoom()
        { var room = Networked ? PhotonNetwork.CurrentRoom : null; int master = room?.MasterClientId ?? 0;
          if (ReferenceEquals(room, _room) && master == _master) return; _room = room; _master = master; Pending.Clear(); }

        /// <summary>Retries packets whose item has not been spawned locally yet, dropping each
        /// after four seconds.</summary>
        internal static void Tick()
        {
            RefreshRoom();
            if (Pending.Count == 0) return;
            // Keys are collected first because the dictionary cannot be changed while it is
            // enumerated.
            var completed = new List<int>();
            foreach (var pending in Pending)
                if (pending.Value.Expires < Time.unscaledTimeAsDouble || Apply(pending.Value.Packet))
                    completed.Add(pending.Key);
            foreach (int view in completed) Pending.Remove(view);
        }

        static bool Apply(object[] p)
        {
            // False means retry later, because the view or rigidbody is not there yet. True means
            // done, whether or not a spill was started.
            var view = PhotonView.Find((int)p[1]); if (view == null) return false;
            var item = view.GetComponent<Item>(); if (item == null) return true; if (item.rig == null) return false;
            if (item.itemState != ItemState.Ground || item.GetComponent<ChestLootSpill>() != null) return true;
            // Server milliseconds become seconds, never negative; a packet 300 ms old gives .3 s.
            float age = Mathf.Max(0, (PhotonNetwork.ServerTimestamp - (int)p[6]) * .001f);
            var spill = item.gameObject.AddComponent<ChestLootSpill>(); spill._packet = p;
            spill.Begin(item, (Vector3)p[2], (Vector3)p[3], (Quaternion)p[4], (float)p[5], age);
            return true;
        }

        static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);
        static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);
    }

    /// <summary>Items spawned by an open chest with an active presentation, or by a van with a rear
    /// outlet, are handed to the spill arc; all other spawns keep the game's own physics setup.</summary>
    [HarmonyPatch(typeof(Spawner), nameof(Spawner.InitializePhysics))]
    static class ChestSpillSpawnHook
    {
        /// <summary>
        /// Returning false skips Spawner.InitializePhysics. That happens only for an open chest,
        /// with an active presentation or a van rear outlet, whose TryStart accepts the item.
        /// </summary>
        static bool Prefix(Spawner __instance, Item newItem)
            => __instance is not Luggage chest || !chest.IsOpen
                || (chest.GetComponent<ChestPresentation>() is not { isActiveAndEnabled: true }
                    && chest.GetComponent<RebootVanPresentation>()?.RearOutlet == null)
                || !ChestLootSpill.TryStart(chest, newItem);
    }

    /// <summary>Keeps an item kinematic while its spill arc owns its pose.</summary>
    [HarmonyPatch(typeof(Item), nameof(Item.SetKinematic))]
    static class ChestSpillAnchorHook
    {
        /// <summary>
        /// Setting kinematic always proceeds, but turning it off is blocked while a spill owns the
        /// pose.
        /// </summary>
        static bool Prefix(Item __instance, bool value)
            => value || __instance.GetComponent<ChestLootSpill>()?.OwnsGroundPose != true;
    }

    /// <summary>
    /// Any state other than Ground, such as being picked up, ends the spill and restores
    /// interpolation.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.SetState))]
    static class ChestSpillPickupHook
    {
        static void Postfix(Item __instance, ItemState setState)
        { if (setState != ItemState.Ground) __instance.GetComponent<ChestLootSpill>()?.Detach(); }
    }

    /// <summary>
    /// When a player joins, an item still pinned by a spill sends that player the stored packet.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.OnPlayerEnteredRoom))]
    static class ChestSpillLateJoinHook
    {
        static void Postfix(Item __instance, Player newPlayer)
            => __instance.GetComponent<ChestLootSpill>()?.SendTo(newPlayer);
    }
}
