/*
 * Runs an in-game audio check of the Warp Fungus item from a coroutine, and records what happens
 * through Harmony hooks on cue playback, poof VFX, stock SFX playback and the fungus collision
 * handler. The hooks write into one shared Fixture and only while _fixture is set. Start checks
 * the preconditions and launches Run inside Observe, which turns any thrown exception into a FAIL
 * string that Probe returns. Run checks the clip variants, then runs three throw trials against a
 * box wall, polling the fixture while it waits. It compares the recorded cues, poofs and stock SFX
 * calls with the expected gains, pitches and positions. Its finally block restores the mix volume,
 * patches, inventory, look values and ragdoll pose.
 */
namespace PeakFortnite.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

internal static partial class LabWarpFungusCheck {
  /// <summary>
  /// Database id used both to fetch the prefab and to recognise the equipped and thrown item.
  /// </summary>
  const ushort ItemId = 181;
  /// <summary>
  /// OnCue keeps only playbacks of these three action names.
  /// </summary>
  const string ThrowCue = "WarpFungusThrow", DepartCue = "WarpFungusDepart", ArriveCue = "WarpFungusArrive";
  const string ObserverId = "PeakFortnite.Lab.WarpFungus";
  /// <summary>
  /// Reads private fields by name: the SFX last-played time drives the cooldown checks, and the
  /// item's thrower and throw time identify the thrown projectile and time its flight.
  /// </summary>
  static readonly AccessTools.FieldRef<SFX_Instance, float> LastPlayed = AccessTools.FieldRefAccess<SFX_Instance, float>("lastTimePlayed");
  static readonly AccessTools.FieldRef<Item, Character> Thrower = AccessTools.FieldRefAccess<Item, Character>("lastThrownCharacter");
  static readonly AccessTools.FieldRef<Item, float> ThrowTime = AccessTools.FieldRefAccess<Item, float>("lastThrownTime");
  /// <summary>
  /// Null until Start runs, "PENDING" while Run is active, then a PASS or FAIL text.
  /// </summary>
  static string? _result;
  /// <summary>
  /// Set only inside Run's try block; every hook returns early while it is null.
  /// </summary>
  static Fixture? _fixture;

  internal static string Start(MonoBehaviour owner) {
    // The guard below throws instead of returning a failure string, so a caller sees a refused
    // start as an exception.
    LabAudioSilence.Validate();
    if (_result == "PENDING" || !Photon.Pun.PhotonNetwork.OfflineMode || !BuilderController.PlayerReady() ||
      UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Airport") {
      throw new InvalidOperationException("Use the private muted offline Airport for the Warp Fungus test.");
    }

    // Setting PENDING before the coroutine starts makes a second Start call throw while the first
    // run is active.
    _result = "PENDING";
    // Wrapping Run in Observe lets an exception from any Check become the FAIL text of _result
    // instead of only stopping the coroutine.
    owner.StartCoroutine(Observe(Run()));
    return "STARTED native Warp Fungus throw, collision, warp and stock fallback";
  }

  internal static string Probe() => _result ?? "FAIL Warp Fungus check was not started";

  /// <summary>
  /// Steps the inner enumerator by hand because a yield return cannot sit inside a try that has a
  /// catch. The using disposes Run when the loop exits, which runs Run's finally block if it is
  /// still pending.
  /// </summary>
  static System.Collections.IEnumerator Observe(System.Collections.IEnumerator run) {
    using ((IDisposable)run) {
      while (true) {
        try {
          if (!run.MoveNext()) break;
        } catch (Exception error) {
          _result = "FAIL native Warp Fungus audio: " + error;
          break;
        }

        // Passes each inner yield through, so Run's per-frame waits keep their timing.
        yield return run.Current;
      }
    }
  }

  /// <summary>
  /// A false condition throws with the message, which Observe stores as the FAIL result.
  /// </summary>
  static void Check(bool condition, string message) {
    if (!condition) throw new InvalidOperationException(message);
  }

  /// <summary>
  /// Passes only when ValidateAction reports count, the wave names give count distinct entries, and
  /// each name resolves to a clip with the given channel count, 48 kHz and a nonzero sample count.
  /// ToHashSet drops duplicate names, so a repeated wave makes the distinct count too small and
  /// fails. The returned set lets Cue.Verify confirm that the played wave belongs to the action.
  /// </summary>
  static HashSet<string> CheckVariants(string action, int count, int channels) {
    var waves = FortniteCuePlayer.WaveNamesForAction(action).ToHashSet();
    Check(FortniteCuePlayer.ValidateAction(action) == count && waves.Count == count && waves.All(name => FortniteAudio.Find(name) is { } clip &&
        clip.channels == channels && clip.frequency == 48000 && clip.samples > 0),
      $"{action} must contain {count} distinct {channels}-channel 48 kHz source variants.");
    return waves;
  }

  /// <summary>
  /// Postfix on PlayTracked, where __result is the original return value. It records only
  /// successful plays of the three actions that have a playback, together with the Scout's center
  /// at that moment, which Run later uses to tell departure from arrival.
  /// </summary>
  static void OnCue(string action, Vector3? position, FortniteCuePlayer.CuePlayback? playback, bool __result) {
    var fixture = _fixture;
    if (fixture != null && __result && playback != null && action is ThrowCue or DepartCue or ArriveCue) fixture.Cues.Add(new(action, position, playback, fixture.Scout.Center));
  }

  /// <summary>
  /// Prefix on PlayPoofVFX. Stock SFX calls made while this flag is set are attributed to the
  /// Scout's poof.
  /// </summary>
  static void OnPoofStart(Character __instance) {
    if (_fixture != null && _fixture.Scout == __instance) _fixture.RecordingPoof = true;
  }

  /// <summary>
  /// Postfix that ends the poof window and records the poof position, which Run compares with the
  /// hit point and with warp destinations.
  /// </summary>
  static void OnPoof(Character __instance, Vector3 pos) {
    var fixture = _fixture;
    if (fixture == null || fixture.Scout != __instance) return;
    fixture.RecordingPoof = false;
    fixture.Poofs.Add(pos);
  }

  /// <summary>
  /// Prefix on SFX_Player.PlaySFX that creates a record only inside the Scout's poof window, so
  /// other sound calls are ignored. StockArguments is true only for the default call shape: no
  /// follow transform, no override settings, unit volume and no loop.
  /// </summary>
  static void OnStockPoofStart(SFX_Instance? SFX, Vector3 position, Transform? followTransform, SFX_Settings? overrideSettings,
    float volumeMultiplier, bool loop, out StockPoof? __state) {
    __state = _fixture?.RecordingPoof == true && SFX != null && SFX.settings != null
      ? new StockPoof(SFX, position, followTransform == null && overrideSettings == null && volumeMultiplier == 1f && !loop)
      : null;
  }

  /// <summary>
  /// __state is non-null only when the prefix saw a fixture, so the null-forgiving access holds.
  /// Admitted means PlaySFX returned a handle.
  /// </summary>
  static void OnStockPoof(StockPoof? __state, SFX_Player.SoundEffectHandle? __result) {
    if (__state == null) return;
    __state.Admitted = __result != null;
    _fixture!.StockPoofs.Add(__state);
  }

  /// <summary>
  /// Postfix on the fungus collision handler. It keeps only the first contact of the tracked
  /// projectile with the current wall, because later contacts find Hit already set.
  /// </summary>
  static void OnCollision(Peak.WarpOnThrow __instance, Collision collision) {
    var fixture = _fixture;
    if (fixture == null || fixture.Flight == null || fixture.Flight.gameObject != __instance.gameObject ||
      collision.gameObject != fixture.Wall || fixture.Hit != null || collision.contactCount == 0) return;

    var point = collision.GetContact(0);
    // The contact point pushed out along the normal by moveAwayFromWallDistance is the expected
    // warp target. Elapsed is measured from the item's own throw timestamp.
    fixture.Hit = (point.point + point.normal * __instance.moveAwayFromWallDistance,
      Time.time - ThrowTime(fixture.Flight), collision.relativeVelocity.magnitude, collision.gameObject.layer);
  }

  /// <summary>
  /// A collider-only object with no renderer or rigidbody, used as footing or as an impact wall.
  /// </summary>
  static GameObject Box(string name, int layer, Vector3 center, Vector3 size) {
    var box = new GameObject(name) { layer = layer, transform = { position = center } };
    box.AddComponent<BoxCollider>().size = size;
    return box;
  }

  /// <summary>
  /// Yields one frame at a time until ready() holds or the real-time deadline passes, so time scale
  /// does not stretch it. It never fails on timeout; every caller checks the condition afterwards.
  /// Polling each frame, plus once more after the loop, samples cue flags while the voices play.
  /// </summary>
  static System.Collections.IEnumerable Wait(Fixture fixture, Func<bool> ready, float seconds) {
    var deadline = Time.realtimeSinceStartup + seconds;
    while (!ready() && Time.realtimeSinceStartup < deadline) {
      fixture.Poll();
      yield return null;
    }
    fixture.Poll();
  }

  /// <summary>
  /// Ready once last + cooldown is earlier than now. For example, with cooldown 0.5 and last 10,
  /// now 10.3 is not ready and now 10.6 is. A last time more than one cooldown ahead of the clock
  /// also counts as ready.
  /// </summary>
  static bool CooldownReady(SFX_Instance sound) {
    var now = Time.unscaledTime;
    var last = LastPlayed(sound);
    var cooldown = sound.settings.cooldown;
    return last > now + cooldown || last + cooldown < now;
  }

  /// <summary>
  /// Spatial sounds (spatialBlend above 0) also need the camera within the sound's range of the
  /// position; 2D sounds skip the distance test.
  /// </summary>
  static bool CanAdmitAt(SFX_Instance sound, Vector3 position) =>
    CooldownReady(sound) && (sound.settings.spatialBlend <= 0f || Vector3.Distance(MainCamera.instance.transform.position, position) <= sound.settings.range);

  /// <summary>
  /// Failure-message text: how many stock poof calls followed start, out of the Scout's poof sound
  /// count, with each record listed.
  /// </summary>
  static string DescribeStockPoof(Fixture fixture, int start) =>
    $"stock {fixture.StockPoofs.Count - start}/{fixture.Scout.poofSFX.Length} (" +
    string.Join(" | ", fixture.StockPoofs.Skip(start).Select(poof => poof.ToString())) + ")";

  // A stock poof plays each of the Scout's poof sounds once, in order, at the warp target with the
  // default arguments; with requireAdmission at least one of them must have been admitted.
  static bool MatchesStockPoof(Fixture fixture, int start, Vector3 position, bool requireAdmission) {
    // Skipping to start limits the comparison to calls made since the caller's snapshot.
    var poofs = fixture.StockPoofs.Skip(start).ToList();
    return poofs.Select(poof => poof.Sound).SequenceEqual(fixture.Scout.poofSFX) &&
      poofs.All(poof => poof.StockArguments && Vector3.Distance(poof.Position, position) < 0.001f) &&
      (!requireAdmission || poofs.Any(poof => poof.Admitted));
  }

  /// <summary>
  /// Warps the Scout by RPC, with no fungus involved. It expects exactly one completion, one poof
  /// exactly at the destination, no new source cue, and stock poof sounds that match
  /// MatchesStockPoof. With requireAdmission it first waits up to 7 s until at least one poof sound
  /// could be admitted there, so a cooldown cannot make admission fail.
  /// </summary>
  static System.Collections.IEnumerable CheckUnrelatedWarp(Fixture fixture, Vector3 destination, string label, bool requireAdmission) {
    var scout = fixture.Scout;
    var cueCount = fixture.Cues.Count;
    var poofCount = fixture.Poofs.Count;
    var completions = fixture.Completions;
    var stockCount = fixture.StockPoofs.Count;
    if (requireAdmission) {
      foreach (var _ in Wait(fixture, () => scout.poofSFX.Any(sound => CanAdmitAt(sound, destination)), 7f)) yield return _;
    }

    scout.photonView.RPC("WarpPlayerRPC", Photon.Pun.RpcTarget.All, destination, true);
    foreach (var _ in Wait(fixture, () => fixture.Completions > completions, 3f)) yield return _;
    // Vector3.Equals compares exactly, so this holds only if the poof receives the destination
    // unchanged.
    if (fixture.Completions == completions + 1 && fixture.Poofs.Count == poofCount + 1 &&
      fixture.Poofs[poofCount].Equals(destination) && fixture.Cues.Count == cueCount &&
      MatchesStockPoof(fixture, stockCount, destination, requireAdmission)) yield break;
    throw new InvalidOperationException($"{label}: completion delta {fixture.Completions - completions}, " +
      $"poof delta {fixture.Poofs.Count - poofCount}, source delta {fixture.Cues.Count - cueCount}, " +
      $"target {destination:F2}, admitted stock needed {requireAdmission}, {DescribeStockPoof(fixture, stockCount)}.");
  }

  /// <summary>
  /// Main check. It validates 5 stereo throw variants and 4 six-channel variants for each of
  /// departure and arrival, then runs trial 0 (accepted warp with source audio), trial 1 (wall on a
  /// non-terrain layer that must not warp, followed by an unrelated RPC warp) and trial 2 (mix
  /// volume 0, expecting the stock throw and poof sounds).
  /// </summary>
  static System.Collections.IEnumerator Run() {
    var throwing = CheckVariants(ThrowCue, 5, 2);
    var departure = CheckVariants(DepartCue, 4, 6);
    var arrival = CheckVariants(ArriveCue, 4, 6);
    var scout = Character.localCharacter;
    var items = scout.refs.items;
    var original = items.currentSelectedSlot;
    // The first empty slot with an id below 3 receives the spawned fungus on each trial.
    var slot = scout.player.itemSlots.FirstOrDefault(candidate => candidate.itemSlotID < 3 && candidate.IsEmpty());
    Check(slot != null && (scout.data.currentItem == null || scout.data.currentItem.UIData.canPocket),
      "Warp Fungus needs a free native item slot and a pocketable equipped item.");
    Check(ItemDatabase.TryGetItem(ItemId, out var prefab) && prefab.TryGetComponent<Peak.WarpOnThrow>(out _),
      "The native Warp Fungus prefab (181) is missing.");
    var native = prefab.GetComponent<Peak.WarpOnThrow>();
    var mapLayer = LayerMask.NameToLayer("Map");
    // The Map layer must be in the terrain mask because the accepted trials use a Map-layer wall.
    // Requiring maxTime above minTime + 0.06 keeps the midpoint more than 0.03 s past minTime, so
    // the chosen flight time lands inside the native window.
    Check(mapLayer >= 0 && (HelperFunctions.terrainMapMask.value & 1 << mapLayer) != 0 && scout.poofSFX.Length != 0 &&
      scout.poofSFX.All(sound => sound != null && sound.settings != null) && native.throwSFX != null && native.throwSFX.settings != null &&
      native.trailFX != null && native.maxTime > native.minTime + 0.06f,
      "Native throw, teleport, or Map collision defaults differ.");
    var fixture = new Fixture(scout);
    // Every patch below is removed one by one in the finally block.
    var tracked = new Harmony(ObserverId);
    var cue = AccessTools.Method(typeof(FortniteCuePlayer), "PlayTracked");
    var poof = AccessTools.Method(typeof(Character), "PlayPoofVFX");
    var stockPoof = AccessTools.Method(typeof(SFX_Player), "PlaySFX");
    var collision = AccessTools.Method(typeof(Peak.WarpOnThrow), "OnCollisionEnter");
    var cueObserver = AccessTools.Method(typeof(LabWarpFungusCheck), nameof(OnCue));
    var warpStart = AccessTools.Method(typeof(LabWarpFungusCheck), nameof(OnPoofStart));
    var warpEnd = AccessTools.Method(typeof(LabWarpFungusCheck), nameof(OnPoof));
    var stockStart = AccessTools.Method(typeof(LabWarpFungusCheck), nameof(OnStockPoofStart));
    var stockEnd = AccessTools.Method(typeof(LabWarpFungusCheck), nameof(OnStockPoof));
    var collisionObserver = AccessTools.Method(typeof(LabWarpFungusCheck), nameof(OnCollision));
    // Look values, mix volume and every ragdoll body's pose and velocities are saved so the
    // finally block can put them back.
    var originalLook = scout.data.lookValues;
    var originalMix = FortniteAudio.MixVolume;
    var bodies = scout.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
    var poses = bodies.Select(body => (body.position, body.rotation, body.linearVelocity, body.angularVelocity)).ToArray();
    var stageOrigin = scout.Center + new Vector3(55f, 18f, 40f);
    // Shifts all rigs by the offset to the target, halts their velocity, and syncs transforms so
    // physics sees the new pose at once.
    void MovePose(Vector3 position) {
      scout.refs.ragdoll.MoveAllRigsInDirection(position - scout.Center);
      scout.refs.ragdoll.HaltBodyVelocity(false);
      Physics.SyncTransforms();
    }
    // Reapplies each saved body state and skips bodies that have been destroyed since.
    void RestorePose() {
      for (var index = 0; index < bodies.Length; index++) {
        var body = bodies[index];
        if (body == null) continue;
        var (position, rotation, velocity, angular) = poses[index];
        body.position = position;
        body.rotation = rotation;
        body.transform.SetPositionAndRotation(position, rotation);
        body.linearVelocity = velocity;
        body.angularVelocity = angular;
      }

      Physics.SyncTransforms();
    }

    // Cleanup destroys only fungus objects that are not in this set.
    var preexisting = UnityEngine.Object.FindObjectsByType<Peak.WarpOnThrow>(FindObjectsSortMode.None).ToHashSet();
    GameObject? footing = null;
    List<ParticleSystem> detachedTrails = new();
    // Guid.Empty means no fungus has been stored yet, so cleanup leaves the slot alone.
    var fixtureId = Guid.Empty;
    var sourceSummary = "";
    var fallbackSummary = "";
    try {
      tracked.Patch(cue, postfix: new(cueObserver));
      tracked.Patch(poof, new(warpStart), new(warpEnd));
      tracked.Patch(stockPoof, new(stockStart), new(stockEnd));
      tracked.Patch(collision, new(collisionObserver));
      // The hooks are live from the patches above, but they record only from this point.
      _fixture = fixture;
      fixture.Scout.WarpCompleted += fixture.Completed;
      // Empties the hand, which the per-trial settle condition requires.
      items.EquipSlot(Optionable<byte>.None);
      // Map-layer floor below the stage origin for the Scout to stand on during the trials.
      footing = Box("Lab Warp Fungus footing", mapLayer, stageOrigin + new Vector3(0f, -1.4f, 10f), new(12f, 0.5f, 35f));

      for (var trial = 0; trial < 3; trial++) {
        var invalidContact = trial == 1;
        var fallback = trial == 2;
        FortniteAudio.MixVolume = fallback ? 0f : 1f;
        MovePose(stageOrigin);
        scout.data.lookValues = Vector2.zero;
        // Settling means grounded, not warping, empty-handed, and an average speed under 0.5 m/s
        // (squared magnitude below 0.25).
        foreach (var _ in Wait(fixture, () => scout.data.isGrounded && !scout.warping && scout.data.currentItem == null &&
          scout.data.avarageVelocity.sqrMagnitude < 0.25f, 4f)) yield return _;
        Check(scout.data.isGrounded && !scout.warping && scout.data.currentItem == null,
          "The Scout did not settle in the isolated Warp Fungus lane.");

        // Spawns a networked fungus beside the Scout and asks the native pickup to store it.
        Photon.Pun.PhotonNetwork.Instantiate("0_Items/" + prefab.name, scout.Center + Vector3.right * 0.6f, Quaternion.identity)
          .GetComponent<Item>().RequestPickup(scout.refs.view);
        foreach (var _ in Wait(fixture, () => slot!.prefab == prefab, 2f)) yield return _;
        Check(slot!.prefab == prefab && slot.data != null, "Native pickup did not store the Warp Fungus.");
        // The stored guid identifies the thrown projectile and tells cleanup whether the slot
        // still holds this run's item.
        fixtureId = slot.data.guid;
        items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
        foreach (var _ in Wait(fixture, () => scout.data.currentItem?.itemID == ItemId, 2f)) yield return _;
        var item = scout.data.currentItem;
        Check(item != null && item.UIData.canThrow, "The Warp Fungus did not equip with its stock throw action.");
        if (fallback) {
          // With the mix at zero, the stock throw sound and at least one poof sound must be off
          // cooldown, so their playing can be observed.
          foreach (var _ in Wait(fixture, () => CooldownReady(native.throwSFX) && scout.poofSFX.Any(CooldownReady), 7f)) yield return _;
        }

        var cueCount = fixture.Cues.Count;
        var poofCount = fixture.Poofs.Count;
        var completions = fixture.Completions;
        var stockCount = fixture.StockPoofs.Count;
        // The stock throw's last-played time before the throw shows later whether it played.
        var throwPlayed = LastPlayed(native.throwSFX);
        var start = scout.Center;
        // For example, minTime 0.2 and maxTime 1 give min(0.38, 0.6) = 0.38 s.
        var flightTime = Mathf.Min(native.minTime + 0.18f, (native.minTime + native.maxTime) * 0.5f);
        // Estimated throw speed, used only to aim; it must exceed the native minimum velocity.
        var speed = items.maxThrowForce * 0.5f * prefab.throwForceMultiplier;
        Check(speed > native.minVelocity, $"The full native throw only supplies {speed:F2} m/s.");
        // g·t/2 is the upward speed that brings a projectile back to launch height after t. For
        // example, 9.81 × 0.38 / 2 ≈ 1.86, and at speed 10 the look value is asin(0.186) ≈ 10.7°.
        // The ratio is clamped to 0..0.65.
        var rise = -Physics.gravity.y * flightTime * 0.5f;
        scout.data.lookValues = new Vector2(0f, Mathf.Asin(Mathf.Clamp(rise / speed, 0f, 0.65f)) * Mathf.Rad2Deg);
        var release = start + Vector3.forward * 0.65f + Vector3.up * 0.35f;
        items.photonView.RPC("DropItemRpc", Photon.Pun.RpcTarget.All, 1f, slot.itemSlotID, release, Vector3.zero,
          item!.transform.rotation, slot.data, false);
        // Finds the thrown fungus by id, the stored guid, ground state and thrower.
        // SingleOrDefault throws if more than one item matches, which ends the run as a FAIL.
        fixture.Flight = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).SingleOrDefault(candidate =>
          candidate.itemID == ItemId && candidate.data?.guid == fixtureId && candidate.itemState == ItemState.Ground &&
          Thrower(candidate) == scout);
        Check(slot.IsEmpty() && fixture.Flight != null && fixture.Flight.rig.useGravity,
          "The full native throw did not clear inventory and create a local ground projectile.");
        var projectile = fixture.Flight;
        var warp = projectile!.GetComponent<Peak.WarpOnThrow>();
        detachedTrails.Add(warp.trailFX);
        var rig = projectile.rig;
        var velocity = rig.linearVelocity;
        // Ballistic position after flightTime, from the projectile's actual velocity under gravity
        // alone.
        var impact = rig.position + velocity * flightTime + Physics.gravity * (0.5f * flightTime * flightTime);
        // Trial 1 uses a layer outside the terrain mask that still collides with the fungus.
        var wallLayer = invalidContact ? NonTerrainLayer(projectile) : mapLayer;
        fixture.Hit = null;
        // The wall's center sits 0.19 m past the predicted impact, and with half its 0.24 m depth
        // its near face sits 0.07 m past it.
        fixture.Wall = Box("Lab Warp Fungus impact", wallLayer, impact + Vector3.forward * 0.19f, new(3f, 2.4f, 0.24f));
        // Syncs transforms so the new collider takes part in the next physics step.
        Physics.SyncTransforms();
        foreach (var _ in Wait(fixture, () => fixture.Hit.HasValue, flightTime + 1.5f)) yield return _;
        Check(fixture.Hit.HasValue, $"Trial {trial} did not physically hit the fixture wall (v={velocity:F2}).");
        var hit = fixture.Hit.GetValueOrDefault();
        // The contact must pass every native gate (elapsed time, speed), so in trial 1 only the
        // wall's layer can explain the missing warp.
        Check(hit.Layer == wallLayer && hit.Elapsed > warp.minTime && hit.Elapsed < warp.maxTime && hit.Speed > warp.minVelocity,
          $"Trial {trial} contact was outside native flight gates: {hit.Elapsed:F3}s, {hit.Speed:F2}m/s, layer {hit.Layer}.");

        if (invalidContact) {
          // The rejected contact must leave only the throw cue, no warp and a live projectile.
          Check(!scout.warping && fixture.Completions == completions && fixture.Poofs.Count == poofCount && projectile != null &&
            fixture.Cues.Count == cueCount + 1 && fixture.Cues[cueCount].Action == ThrowCue,
            "The invalid solid contact started or consumed a Warp Fungus warp.");
          Photon.Pun.PhotonNetwork.Destroy(projectile.gameObject);
          fixture.Flight = null;
          foreach (var _ in Wait(fixture, () => projectile == null, 1f)) yield return _;
          Check(projectile == null && !scout.warping && fixture.Cues.Count == cueCount + 1,
            "The rejected projectile was still active when the independent warp control was ready.");
          // A plain RPC warp 3 m to the side afterwards must still behave normally; no admission
          // is required.
          foreach (var _ in CheckUnrelatedWarp(fixture, start + Vector3.right * 3f, "Unrelated native warp", false)) yield return _;
        } else {
          // Source trials also wait until the third cue's voice has advanced, so its flags have
          // been polled.
          foreach (var _ in Wait(fixture, () => fixture.Completions > completions &&
            (fallback || fixture.Cues.Count >= cueCount + 3 && fixture.Cues[cueCount + 2].Advanced), 3f)) yield return _;
          // projectile == null uses Unity's destroyed-object comparison, showing the fungus was
          // consumed. The poof must land within 3 cm of the hit-derived point, and the Scout must
          // have moved more than 1 m.
          Check(projectile == null && fixture.Completions == completions + 1 && fixture.Poofs.Count == poofCount + 1 &&
            Vector3.Distance(fixture.Poofs[poofCount], hit.Point) < 0.03f && Vector3.Distance(start, scout.Center) > 1f,
            $"Trial {trial} did not consume the thrown fungus and complete one physical warp to {hit.Point:F2}.");
          if (fallback) {
            // At zero mix no source cue may play, the stock throw timestamp must advance, and the
            // stock poof must match with at least one sound admitted.
            if (fixture.Cues.Count != cueCount || LastPlayed(native.throwSFX) <= throwPlayed ||
              !MatchesStockPoof(fixture, stockCount, fixture.Poofs[poofCount], true)) {
              throw new InvalidOperationException("Zero source mix on an accepted warp: " +
                $"source delta {fixture.Cues.Count - cueCount}, stock throw timestamps " +
                $"{throwPlayed:F3}/{LastPlayed(native.throwSFX):F3}, throw cooldown " +
                $"{native.throwSFX.settings.cooldown:F2}s, {DescribeStockPoof(fixture, stockCount)}.");
            }

            fallbackSummary = $"stock throw and poof at {hit.Elapsed:F3}s";
          } else {
            // With source audio there must be exactly three cues, an unchanged stock throw
            // timestamp and no stock poof call.
            if (fixture.Cues.Count != cueCount + 3 || LastPlayed(native.throwSFX) != throwPlayed || fixture.StockPoofs.Count != stockCount) {
              throw new InvalidOperationException("Accepted source warp: expected three source cues, " +
                $"actual {fixture.Cues.Count - cueCount}, stock throw timestamps " +
                $"{throwPlayed:F3}/{LastPlayed(native.throwSFX):F3}, {DescribeStockPoof(fixture, stockCount)}.");
            }

            var thrown = fixture.Cues[cueCount];
            var departed = fixture.Cues[cueCount + 1];
            var arrived = fixture.Cues[cueCount + 2];
            // The throw is checked as a 3D voice that follows the projectile; departure and
            // arrival as 2D voices at the Scout's position.
            thrown.Verify(ThrowCue, throwing, 2, 0.4f, 1.1f, true);
            departed.Verify(DepartCue, departure, 6, 0.5f, 1f, false);
            arrived.Verify(ArriveCue, arrival, 6, 0.45f, 1.1f, false);
            // The departure cue must fire near the start and away from the target, and the arrival
            // cue within 0.5 m of the target.
            Check(Vector3.Distance(departed.ScoutCenter, start) < 1f && Vector3.Distance(departed.ScoutCenter, hit.Point) > 1f &&
              Vector3.Distance(arrived.ScoutCenter, hit.Point) <= 0.5f,
              $"Cue positions missed departure/actual arrival: {departed.ScoutCenter:F2}/{arrived.ScoutCenter:F2}, target {hit.Point:F2}.");
            sourceSummary = $"{thrown.Wave}/{departed.Wave}/{arrived.Wave} at flight {hit.Elapsed:F3}s, " +
              $"arrival error {Vector3.Distance(arrived.ScoutCenter, hit.Point):F3}m, " +
              $"effective gain {thrown.Volume:F3}/{departed.Volume:F3}/{arrived.Volume:F3} " +
              $"(departure/arrival focus angles {departed.FocusAngle:F1}°/{arrived.FocusAngle:F1}°)";
            // A repeated warp to the same point must fall back to the stock poof with admission.
            foreach (var _ in CheckUnrelatedWarp(fixture, hit.Point, "Repeated same-destination native warp", true)) yield return _;
          }
        }

        // DestroyImmediate removes the wall before the next trial, and clearing Wall and Flight
        // makes the collision hook and Poll ignore this trial's objects.
        UnityEngine.Object.DestroyImmediate(fixture.Wall);
        fixture.Wall = null;
        fixture.Flight = null;
      }

      LabAudioSilence.Validate();
      _result = "PASS native Warp Fungus audio: 5 stereo and 4+4 six-channel source variants, one moving throw then one departure " +
        "and actual arrival with .4/.5/.45 raw gain and 1.1/1/1.1 pitch; " + sourceSummary +
        "; native collision, consumption and poof VFX, preserved unrelated and repeated poof calls with stock admission on the repeat; " +
        fallbackSummary + ".";
    } finally {
      // _fixture is cleared before unpatching, so any hook call during the unpatching returns
      // early.
      FortniteAudio.MixVolume = originalMix;
      fixture.Scout.WarpCompleted -= fixture.Completed;
      // Stops every recorded cue playback.
      foreach (var played in fixture.Cues) played.Playback.Stop();
      _fixture = null;
      tracked.Unpatch(collision, collisionObserver);
      tracked.Unpatch(stockPoof, stockEnd);
      tracked.Unpatch(stockPoof, stockStart);
      tracked.Unpatch(poof, warpEnd);
      tracked.Unpatch(poof, warpStart);
      tracked.Unpatch(cue, cueObserver);
      // Empties the slot only if it still holds the fungus this run stored.
      if (fixtureId != Guid.Empty && slot!.data?.guid == fixtureId) scout.player.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
      foreach (var spawned in UnityEngine.Object.FindObjectsByType<Peak.WarpOnThrow>(FindObjectsSortMode.None)) {
        if (!preexisting.Contains(spawned)) Photon.Pun.PhotonNetwork.Destroy(spawned.gameObject);
      }
      // Trails that no longer have a parent are destroyed; trails still attached are left as they
      // are.
      foreach (var trail in detachedTrails) {
        if (trail != null && trail.transform.parent == null) UnityEngine.Object.Destroy(trail.gameObject);
      }
      items.EquipSlot(original);
      scout.data.lookValues = originalLook;
      RestorePose();
      if (fixture.Wall != null) UnityEngine.Object.Destroy(fixture.Wall);
      if (footing != null) UnityEngine.Object.Destroy(footing);
    }
  }

  /// <summary>
  /// Returns the lowest layer outside the terrain mask against which at least one enabled,
  /// non-trigger fungus collider collides, or throws if there is none.
  /// </summary>
  static int NonTerrainLayer(Item item) {
    var terrain = HelperFunctions.terrainMapMask.value;
    for (var layer = 0; layer < 32; layer++) {
      if ((terrain & 1 << layer) == 0 && item.colliders.Any(collider => collider.enabled && !collider.isTrigger &&
        !Physics.GetIgnoreLayerCollision(collider.gameObject.layer, layer))) return layer;
    }
    throw new InvalidOperationException("No non-terrain layer collides with the native Warp Fungus.");
  }

  /// <summary>
  /// Snapshot of one tracked playback taken when the cue was recorded, plus flags that Poll sets.
  /// </summary>
  sealed class Cue {
    internal readonly string Action;
    internal readonly string? Wave;
    internal readonly Vector3? Position;
    internal readonly Vector3 ScoutCenter;
    internal readonly float Volume;
    internal readonly float Pitch;
    internal readonly float Spatial;
    internal readonly float FocusAngle;
    internal readonly int Channels;
    internal readonly FortniteCuePlayer.CuePlayback Playback;
    internal readonly AudioSource? Voice;
    internal readonly bool Routed;
    internal bool Advanced;
    internal bool Followed;
    internal bool Anchored;
    internal bool SnapshotMoved;

    internal Cue(string action, Vector3? position, FortniteCuePlayer.CuePlayback playback, Vector3 scoutCenter) {
      Action = action;
      Position = position;
      ScoutCenter = scoutCenter;
      Playback = playback;
      var sources = FortniteCuePlayer.PlaybackSources(playback);
      // Only a playback with exactly one source is captured. Otherwise the fields keep their
      // defaults and Verify rejects the cue.
      if (sources.Length != 1) return;
      Voice = sources[0];
      Wave = Voice.clip?.name;
      Channels = Voice.clip?.channels ?? 0;
      Volume = Voice.volume;
      Pitch = Voice.pitch;
      Spatial = Voice.spatialBlend;
      if (MainCamera.instance != null) {
        var camera = MainCamera.instance.transform;
        var offset = Voice.transform.position - camera.position;
        // Records the angle only when the source is more than 1 mm from the camera; closer sources
        // keep FocusAngle at 0.
        if (offset.magnitude * 100f > 0.1f) FocusAngle = Vector3.Angle(camera.forward, offset);
      }
      // Routed requires the SFX player's default mixer group and a voice that does not loop.
      Routed = SFX_Player.instance != null && Voice.outputAudioMixerGroup != null &&
        Voice.outputAudioMixerGroup == SFX_Player.instance.defaultMixerGroup && !Voice.loop;
    }

    /// <summary>
    /// Each flag latches true once seen and is never reset.
    /// </summary>
    internal void Poll(Item? projectile) {
      if (Voice != null && Voice.isPlaying && Voice.timeSamples > 0) Advanced = true;
      if (Playback.Anchor != null) Anchored = true;
      if (projectile != null && Playback.Anchor == projectile.transform) Followed = true;
      if (Voice != null && Position.HasValue && Vector3.Distance(Voice.transform.position, Position.Value) > 0.001f) SnapshotMoved = true;
    }

    internal void Verify(string action, HashSet<string> waves, int channels, float rawGain, float pitch, bool spatial) {
      // For 2D voices, the expected gain is scaled by 1 at or below 20°, by 0.5 at or above 60°,
      // and linearly in between. For example, 40° gives 0.75, so a raw 0.5 expects 0.375.
      var focus = spatial ? 1f : Mathf.Lerp(1f, 0.5f, Mathf.InverseLerp(20f, 60f, FocusAngle));
      var gain = rawGain * focus;
      // A 3D cue must have followed the projectile. A 2D cue must sit exactly at the Scout's
      // center, with no anchor and no later movement.
      var placed = Position.HasValue && (spatial ? Followed : Position.Value.Equals(ScoutCenter) && !Anchored && !SnapshotMoved);
      Check(Action == action && waves.Contains(Wave!) && Advanced && Routed && Channels == channels &&
          Mathf.Abs(Volume - gain) < 0.005f && Mathf.Abs(Pitch - pitch) < 0.001f &&
          Mathf.Approximately(Spatial, spatial ? 1f : 0f) && placed,
        $"Invalid {action} voice: {Action}/{Wave}, gain {Volume:F3} vs {gain:F3} " +
        $"(raw {rawGain:F3}, focus angle {FocusAngle:F1}°), pitch {Pitch:F3}, channels {Channels}, " +
        $"3D {Spatial:F1}, position {Position}, Scout {ScoutCenter:F3}, advanced {Advanced}, " +
        $"followed {Followed}, anchored {Anchored}, snapshot moved {SnapshotMoved}, routed {Routed}.");
    }
  }

  /// <summary>
  /// One stock PlaySFX call made during a Scout poof; the distance and remaining cooldown at call
  /// time appear only in failure messages.
  /// </summary>
  sealed class StockPoof {
    internal readonly SFX_Instance Sound;
    internal readonly Vector3 Position;
    internal readonly bool StockArguments;
    internal readonly float Distance;
    internal readonly float CooldownRemaining;
    internal bool Admitted;

    internal StockPoof(SFX_Instance sound, Vector3 position, bool stockArguments) {
      Sound = sound;
      Position = position;
      StockArguments = stockArguments;
      Distance = Vector3.Distance(MainCamera.instance.transform.position, position);
      // Seconds left on the cooldown at call time, clamped at zero.
      CooldownRemaining = Mathf.Max(0f, LastPlayed(sound) + sound.settings.cooldown - Time.unscaledTime);
    }

    public override string ToString() =>
      $"{Sound.name} pos {Position:F2}, admitted {Admitted}, " +
      $"distance/range {Distance:F2}/{Sound.settings.range:F2} m (3D {Sound.settings.spatialBlend:F2}), " +
      $"cooldown {CooldownRemaining:F2}s, stock args {StockArguments}";
  }

  /// <summary>
  /// Shared state written by the hooks and read by Run; only one instance is active, through
  /// _fixture.
  /// </summary>
  sealed class Fixture {
    internal readonly Character Scout;
    internal bool RecordingPoof;
    internal Item? Flight;
    internal GameObject? Wall;
    internal (Vector3 Point, float Elapsed, float Speed, int Layer)? Hit;
    internal int Completions;
    internal readonly List<Cue> Cues = new();
    internal readonly List<Vector3> Poofs = new();
    internal readonly List<StockPoof> StockPoofs = new();

    internal Fixture(Character scout) {
      Scout = scout;
    }

    /// <summary>
    /// Subscribed to WarpCompleted, so each completed warp raises the count by one.
    /// </summary>
    internal void Completed(Character character) => Completions++;

    /// <summary>
    /// Updates every cue's flags against the current projectile.
    /// </summary>
    internal void Poll() {
      foreach (var cue in Cues) cue.Poll(Flight);
    }
  }
}
