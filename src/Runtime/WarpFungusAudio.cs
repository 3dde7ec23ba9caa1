/*
 * Replaces the Warp Fungus throw and departure sounds with tracked cues and adds an arrival cue,
 * but only for the local character who threw it. Harmony patches feed a per-character component:
 * the redirected warp RPC in OnCollisionEnter queues the destination, the WarpPlayer prefix claims
 * it, the PlayPoofVFX prefix starts departure and may mute the stock poof sound, and WarpCompleted
 * or LateUpdate confirms arrival. Phase moves Idle, AwaitingWarp, AwaitingPoof, InTransit and back
 * to Idle; any mismatch, timeout or loss of local ownership calls Clear, which stops both cues.
 * Each call site is rewritten only when exactly one matching call exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using Peak;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal sealed class WarpFungusAudio : MonoBehaviour
{
    internal const string ThrowCue = "WarpFungusThrow";
    internal const string DepartCue = "WarpFungusDepart";
    internal const string ArriveCue = "WarpFungusArrive";
    /// <summary>
    /// Thrower compares a grounded item's itemID against this; any other id yields no thrower.
    /// </summary>
    private const ushort FungusItemId = 181;
    /// <summary>
    /// Squared in ReachedDestination: a center 0.4 away gives 0.16 &lt;= 0.25 and counts as
    /// arrived, while 0.6 gives 0.36 and does not.
    /// </summary>
    private const float ArrivalDistance = 0.5f;
    /// <summary>
    /// Seconds of unscaled time a queued warp stays live; queued at 10.0 it expires at 15.0, and
    /// every later step fails from then on.
    /// </summary>
    private const float WarpTimeout = 5f;
    /// <summary>
    /// Queue sets AwaitingWarp, Claim advances to AwaitingPoof, BeginDeparture to InTransit and
    /// TryArrive back to Idle; Clear resets from any phase.
    /// </summary>
    private enum Phase { Idle, AwaitingWarp, AwaitingPoof, InTransit }
    /// <summary>
    /// Reads Item's non-public lastThrownCharacter field, which Thrower uses to find who threw the
    /// fungus.
    /// </summary>
    private static readonly AccessTools.FieldRef<Item, Character> LastThrower = AccessTools.FieldRefAccess<Item, Character>("lastThrownCharacter");
    private Character _owner;
    private Phase _phase;
    private Vector3 _destination;
    private float _expires;
    /// <summary>
    /// The owner's timeLastWarped captured at Queue; TryArrive requires it to have changed, so a
    /// warp from before this throw cannot count as arrival.
    /// </summary>
    private float _previousWarpTime;
    /// <summary>
    /// Playback handles kept so Clear can stop cues still sounding; LateUpdate keeps running while
    /// either is Active.
    /// </summary>
    private FortniteCuePlayer.CuePlayback _departure;
    private FortniteCuePlayer.CuePlayback _arrival;

    /// <summary>
    /// True only for the local character that is active and enabled, has data, and is neither dead
    /// nor fully passed out; checked at every step, so the sequence and its cues end when any of
    /// these changes.
    /// </summary>
    private static bool LocalOwner(Character owner)
    {
        return owner != null && owner == Character.localCharacter && owner.IsLocal
            && owner.isActiveAndEnabled && owner.data != null && !owner.data.dead && !owner.data.fullyPassedOut;
    }

    /// <summary>
    /// Returns the local thrower of a grounded fungus item this client owns through its PhotonView,
    /// or null for any other item, state, owner or thrower.
    /// </summary>
    private static Character Thrower(WarpOnThrow fungus)
    {
        Item item;
        if (fungus == null || !fungus.TryGetComponent(out item) || item.itemID != FungusItemId
            || item.itemState != ItemState.Ground || item.photonView == null || !item.photonView.IsMine)
        {
            return null;
        }
        Character owner = LastThrower(item);
        return LocalOwner(owner) ? owner : null;
    }

    /// <summary>
    /// Plays a tracked cue through FortniteCuePlayer at the mix volume; returns false with no
    /// playback when the SFX player or its mixer group is missing or the call throws, so callers
    /// fall back or skip.
    /// </summary>
    private static bool Play(string action, Vector3? position, out FortniteCuePlayer.CuePlayback playback)
    {
        playback = null;
        if (SFX_Player.instance == null || SFX_Player.instance.defaultMixerGroup == null) return false;
        try
        {
            return FortniteCuePlayer.PlayTracked(
                action, position, FortniteAudio.MixVolume, out playback, 0f, false);
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"Original Warp Fungus audio unavailable for {action}: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Redirects the warp RPC sent from OnCollisionEnter through SendWarp, so an accepted local
    /// poof warp is queued before it goes out.
    /// </summary>
    [HarmonyPatch(typeof(WarpOnThrow), nameof(WarpOnThrow.OnCollisionEnter))]
    private static class AcceptedImpact
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var sendWarp = AccessTools.Method(typeof(PhotonView), nameof(PhotonView.RPC),
                new[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
            // Passing true inserts ldarg_0 before the call, so the WarpOnThrow instance arrives as
            // SendWarp's last parameter after the RPC's receiver and arguments.
            return ReplaceSingleCall(instructions, sendWarp, typeof(AcceptedImpact),
                nameof(SendWarp), true, out _);
        }

        private static void SendWarp(PhotonView view, string name, RpcTarget targets,
            object[] arguments, WarpOnThrow fungus)
        {
            WarpFungusAudio acceptedOwner = null;
            // Only an RPC named WarpPlayerRPC to all targets, with exactly a Vector3 destination
            // and a true poof flag, qualifies; anything else is forwarded untouched.
            if (name == "WarpPlayerRPC" && targets == RpcTarget.All && arguments != null && arguments.Length == 2
                && arguments[0] is Vector3 destination && arguments[1] is bool poof && poof)
            {
                Character owner = Thrower(fungus);
                // The RPC must go through the thrower's own view, so a warp aimed at another
                // character queues nothing.
                if (owner != null && owner.photonView == view)
                {
                    try
                    {
                        // Reuses the component if the character already has one; Queue then drops
                        // any earlier pending warp.
                        acceptedOwner = owner.GetComponent<WarpFungusAudio>();
                        if (acceptedOwner == null)
                            acceptedOwner = owner.gameObject.AddComponent<WarpFungusAudio>();
                        acceptedOwner.Queue(destination);
                    }
                    catch (Exception exception)
                    {
                        // A setup failure only disables the audio; the RPC below is still sent.
                        acceptedOwner?.Clear();
                        Debug.LogWarning($"Could not observe native Warp Fungus movement: {exception.Message}");
                    }
                }
            }
            // The RPC is always forwarded; if it throws, the queued state is cleared and the
            // exception still propagates to OnCollisionEnter.
            try { view.RPC(name, targets, arguments); }
            catch { acceptedOwner?.Clear(); throw; }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.WarpPlayer))]
    private static class NativeWarp
    {
        private static void Prefix(Character __instance, Vector3 position, bool poof)
        {
            // Any WarpPlayer call on a character carrying the component either advances the queued
            // warp or clears it.
            if (__instance.TryGetComponent(out WarpFungusAudio audio))
                audio.Claim(position, poof);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.PlayPoofVFX))]
    private static class NativePoof
    {
        /// <summary>
        /// Per-thread flag that PlaySound reads inside the transpiled PlayPoofVFX body; Prefix sets
        /// it and Finalizer restores it.
        /// </summary>
        [ThreadStatic] private static bool _replaceSound;
        /// <summary>
        /// Set by Transpiler; when the stock Play call could not be redirected, BeginDeparture
        /// still moves to InTransit but plays no departure cue, so the poof is not heard twice.
        /// </summary>
        private static bool _soundCallPatched;

        private static void Prefix(Character __instance, Vector3 pos, out bool __state)
        {
            // The previous value goes to __state, so Finalizer restores it even when PlayPoofVFX
            // throws or runs inside another PlayPoofVFX call.
            __state = _replaceSound;
            _replaceSound = __instance.TryGetComponent(out WarpFungusAudio audio)
                && audio.BeginDeparture(pos, _soundCallPatched);
        }

        private static void Finalizer(bool __state) => _replaceSound = __state;

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var sourcePlay = AccessTools.Method(typeof(SFX_Instance), nameof(SFX_Instance.Play),
                new[] { typeof(Vector3) });
            return ReplaceSingleCall(instructions, sourcePlay, typeof(NativePoof),
                nameof(PlaySound), false, out _soundCallPatched);
        }

        private static void PlaySound(SFX_Instance stock, Vector3 position)
        {
            // Skips the stock poof sound only when this call's departure cue actually started.
            if (!_replaceSound) stock.Play(position);
        }
    }

    [HarmonyPatch]
    private static class NativeThrow
    {
        /// <summary>
        /// Skips the patch entirely when no matching nested type is found.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        private static MethodBase TargetMethod()
        {
            // Looks for the one non-public nested type of WarpOnThrow whose name starts with this
            // prefix and patches its MoveNext; SingleOrDefault throws if more than one matches.
            var type = typeof(WarpOnThrow).GetNestedTypes(BindingFlags.NonPublic)
                .SingleOrDefault(item => item.Name.StartsWith("<<OnItemThrown>g__CheckVelocityForTrailRoutiine|", StringComparison.Ordinal));
            return type == null ? null : AccessTools.DeclaredMethod(type, nameof(System.Collections.IEnumerator.MoveNext));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var sourcePlay = AccessTools.Method(typeof(SFX_Instance), nameof(SFX_Instance.Play),
                new[] { typeof(Vector3), typeof(Transform) });
            return ReplaceSingleCall(instructions, sourcePlay, typeof(NativeThrow),
                nameof(PlaySound), false, out _);
        }

        private static void PlaySound(SFX_Instance stock, Vector3 position, Transform follow)
        {
            // The custom throw cue is used only for the fungus's own throwSFX, with a local
            // thrower and a cue that actually started, and it is attached to follow; otherwise the
            // stock sound plays unchanged.
            if (follow != null && follow.TryGetComponent(out WarpOnThrow fungus)
                && stock == fungus.throwSFX && Thrower(fungus) != null
                && Play(ThrowCue, position, out var playback))
            {
                playback.Attach(follow);
            }
            else stock.Play(position, follow);
        }
    }

    /// <summary>
    /// Awake runs during AddComponent on an active object, so _owner is set before SendWarp calls
    /// Queue.
    /// </summary>
    private void Awake() => _owner = GetComponent<Character>();

    private void OnEnable()
    {
        if (_owner != null) _owner.WarpCompleted += OnWarpCompleted;
    }

    /// <summary>
    /// Unsubscribes and stops any cue, so a disabled character keeps no pending warp.
    /// </summary>
    private void OnDisable()
    {
        if (_owner != null) _owner.WarpCompleted -= OnWarpCompleted;
        Clear();
    }

    private void Queue(Vector3 destination)
    {
        // Clear first stops cues from an earlier throw and discards its pending state.
        Clear();
        _destination = destination;
        _expires = Time.unscaledTime + WarpTimeout;
        _previousWarpTime = _owner.timeLastWarped;
        _phase = Phase.AwaitingWarp;
    }

    private void Claim(Vector3 position, bool poof)
    {
        // Advances only for a live, unexpired queue with the exact destination (Vector3.Equals,
        // not Unity's approximate ==) and a poof warp; every other WarpPlayer call cancels.
        if (_phase == Phase.AwaitingWarp && Time.unscaledTime < _expires && LocalOwner(_owner) && poof
            && position.Equals(_destination)) _phase = Phase.AwaitingPoof;
        else Clear();
    }

    private bool BeginDeparture(Vector3 position, bool canReplace)
    {
        // Also requires the character to be mid-warp; on failure the phase is left unchanged and
        // the stock poof plays.
        if (_phase != Phase.AwaitingPoof || !_owner.warping || !position.Equals(_destination)
            || Time.unscaledTime >= _expires || !LocalOwner(_owner)) return false;
        _phase = Phase.InTransit;
        return canReplace && Play(DepartCue, _owner.Center, out _departure);
    }

    private bool TryArrive()
    {
        // Arrival needs InTransit, a local owner, an unexpired deadline, a timeLastWarped that
        // moved since Queue, and the center within ArrivalDistance of the destination.
        if (_phase != Phase.InTransit || !LocalOwner(_owner) || Time.unscaledTime >= _expires
            || _previousWarpTime == _owner.timeLastWarped || !ReachedDestination()) return false;
        // Idle is set before the arrival cue plays, so a cue that fails to start still ends the
        // sequence.
        _phase = Phase.Idle;
        Play(ArriveCue, _owner.Center, out _arrival);
        return true;
    }

    private bool ReachedDestination() => (_owner.Center - _destination).sqrMagnitude <= ArrivalDistance * ArrivalDistance;

    private void OnWarpCompleted(Character owner)
    {
        // A completed warp that fails TryArrive ends the sequence; events from other characters
        // are ignored.
        if (owner == _owner && _phase == Phase.InTransit && !TryArrive()) Clear();
    }

    private void LateUpdate()
    {
        // Nothing to do while idle with no cue sounding, which is the usual frame.
        if (_phase == Phase.Idle && _departure?.Active != true && _arrival?.Active != true) return;
        // Losing local ownership stops even a finished arrival cue, and an expired pending warp
        // clears too; otherwise TryArrive polls, returning false at once while idle.
        if (!LocalOwner(_owner) || (_phase != Phase.Idle && Time.unscaledTime >= _expires)) Clear();
        else TryArrive();
    }

    private void Clear()
    {
        _phase = Phase.Idle;
        _departure?.Stop();
        _arrival?.Stop();
        _departure = _arrival = null;
    }

    /// <summary>
    /// Rewrites the single call to original into a static call to adapterType's name method; with a
    /// warning, leaves the list unchanged when either method is missing or the call occurs zero or
    /// several times.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceSingleCall(IEnumerable<CodeInstruction> instructions,
        MethodInfo original, Type adapterType, string name, bool loadInstance, out bool replaced)
    {
        var result = instructions.ToList();
        var replacement = AccessTools.DeclaredMethod(adapterType, name);
        replaced = original != null && replacement != null && result.Count(instruction => instruction.Calls(original)) == 1;
        if (!replaced)
        {
            Debug.LogWarning($"Original Warp Fungus audio kept the native call for {adapterType.Name}.");
            return result;
        }
        int index = result.FindIndex(instruction => instruction.Calls(original));
        var call = result[index];
        if (loadInstance)
        {
            // ldarg_0 goes just before the call, after its arguments, and takes over the call's
            // labels and exception blocks, so branches into the call still push the instance
            // first.
            result.Insert(index, new CodeInstruction(OpCodes.Ldarg_0)
                .MoveLabelsFrom(call).MoveBlocksFrom(call));
        }
        // Call replaces a possible callvirt, because the adapter is static and takes the former
        // receiver as its first parameter.
        call.opcode = OpCodes.Call;
        call.operand = replacement;
        return result;
    }
}
