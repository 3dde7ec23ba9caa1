/*
 * Runs an in-game audio check for two foraged fruits. It only runs in batch-mode offline play with
 * a local character. For each fruit it spawns the item, picks it up, equips it, starts and cancels
 * a bite, drops it, picks it up again and eats it fully. It asserts that the custom pickup, drop
 * and bite cues start with the expected timing, and that the native hunger recovery, peel spawn
 * and stock use sound still behave as before. Start launches Run through Observe, which turns any
 * exception into a FAIL result. Probe reads the shared static result string, and CheckFruit's
 * finally block puts slots, equipped slot and hunger back and destroys what it spawned.
 */
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace PeakFortnite.Runtime;

internal static class LabAppleCheck
{
  /// <summary>
  /// Reads the private lastTimePlayed field of an SFX_Instance; CheckFruit compares it before and
  /// after the completed bite to prove the stock use sound did not fire again.
  /// </summary>
  private static readonly AccessTools.FieldRef<SFX_Instance, float> LastPlayed =
      AccessTools.FieldRefAccess<SFX_Instance, float>("lastTimePlayed");
  /// <summary>
  /// Bound once to the private DoDropping method so TapDrop can drive the game's own drop logic
  /// with forged input flags.
  /// </summary>
  private static readonly Action<CharacterItems> NativeDrop =
      (Action<CharacterItems>)AccessTools.Method(typeof(CharacterItems), "DoDropping")
          .CreateDelegate(typeof(Action<CharacterItems>));
  /// <summary>
  /// Item ID and prefab name the native Yellow Berrynana's spawn must carry; also used to find
  /// peels in slots and in the scene.
  /// </summary>
  private const ushort YellowPeelId = 94;
  private const string YellowPeelPrefab = "Berrynana Peel Yellow";
  /// <summary>
  /// Null before the first Start, "PENDING" while a run is in progress, then a PASS or FAIL line;
  /// Start refuses while it is "PENDING", so only one run exists at a time.
  /// </summary>
  private static string _result;

  internal static string Start(MonoBehaviour owner)
  {
    // Runs outside the coroutine, so anything it throws reaches Start's caller instead of becoming
    // a FAIL result.
    LabAudioSilence.Validate();
    if (!Application.isBatchMode || !PhotonNetwork.OfflineMode ||
        Character.localCharacter == null || _result == "PENDING")
      throw new InvalidOperationException("The fruit audio check requires private native offline PEAK.");

    // Set before StartCoroutine because Unity advances the coroutine to its first yield inside
    // that call; an early Check failure in Run therefore already stores FAIL before "STARTED" is
    // returned.
    _result = "PENDING";
    owner.StartCoroutine(Observe(Run()));
    return "STARTED native Red Crispberry and Yellow Berrynana inventory and use audio";
  }

  internal static string Probe() => _result ?? "FAIL native Apple audio check has not started";

  /// <summary>
  /// A yield cannot sit inside a try that has a catch, so each step is advanced inside the try and
  /// its value is yielded outside it. Waits such as WaitForSecondsRealtime still reach Unity, and
  /// the first exception ends the loop with a FAIL result.
  /// </summary>
  private static IEnumerator Observe(IEnumerator run)
  {
    using (run as IDisposable)
    {
      while (true)
      {
        try { if (!run.MoveNext()) break; }
        catch (Exception exception) { _result = "FAIL native Apple audio: " + exception; break; }
        yield return run.Current;
      }
    }
  }

  private static void Check(bool condition, string message)
  {
    if (!condition)
      throw new InvalidOperationException(message);
  }

  private static IEnumerator Run()
  {
    // Confirms the bite action has exactly the two expected wave names and that ValidateAction
    // reports two, and that both inventory actions define two waves, before any item is spawned.
    Check(FortniteCuePlayer.WaveNamesForAction("CoconutEat").ToHashSet().SetEquals(
              new[] { "Item_Durrable_Burger_01", "new_health_get" }) &&
          FortniteCuePlayer.ValidateAction("CoconutEat") == 2,
          "The two authored fruit bite layers are missing.");
    Check(FortniteCuePlayer.WaveNamesForAction("ForagedFruitPickup").Count() == 2 &&
          FortniteCuePlayer.WaveNamesForAction("ForagedFruitDrop").Count() == 2,
          "The authored fruit inventory cue graph is missing one of its wave definitions.");

    // Results come back through callbacks because an iterator cannot have out parameters; each
    // stays empty if its fruit throws.
    string apple = "";
    // The non-generic enumerable is forwarded step by step so its waits run on this coroutine; Red
    // Crispberry is compared against Green and expects a 0.05 recovery and no peel.
    foreach (var _ in CheckFruit(4, "Apple Berry Red", 3, "Apple Berry Green",
                                 .05f, false, result => apple = result))
      yield return _;
    string banana = "";
    // Berrynana Yellow is compared against Brown, expects a 0.15 recovery and must leave a peel.
    foreach (var _ in CheckFruit(12, "Berrynana Yellow", 10, "Berrynana Brown",
                                 .15f, true, result => banana = result))
      yield return _;
    LabAudioSilence.Validate();
    // Only reached when both fruits finished without a Check throwing.
    _result = "PASS native Apple audio: " + apple + " " + banana;
  }

  private static IEnumerable CheckFruit(
      ushort id, string prefab, ushort otherId, string otherPrefab,
      float expectedRecovery, bool expectsPeel, Action<string> report)
  {
    // A shared object, so the lambdas, the local FindGround and the cast-finished event handler
    // all see the same slots, peel snapshot and completion flag.
    var context = new FruitCheckContext { id = id };
    const float timeoutSeconds = 4f;
    var scout = Character.localCharacter;
    var items = scout.refs.items;
    var originalSlot = items.currentSelectedSlot;
    // Snapshot of slots empty at the start; peel detection and peel cleanup look only at these
    // slots.
    context.emptySlots = scout.player.itemSlots.Where(candidate => candidate.IsEmpty()).ToArray();
    // The fruit must land in one of the first three slots; if none of them is free, the check
    // fails here.
    ItemSlot slot = context.emptySlots.FirstOrDefault(
        candidate => candidate.itemSlotID < 3);
    Check(slot != null, prefab + " needs one free native item slot.");
    // Peels that already exist are recorded so a newly spawned one can be told apart; null when no
    // peel is expected.
    context.knownPeels = expectsPeel
        ? LabAppleCheck.YellowPeels().ToHashSet()
        : null;
    float hungerBefore = scout.refs.afflictions
        .GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
    // Declared before the try so the finally block can clean up whatever was created before a
    // failure.
    GameObject groundObject = null;
    GameObject neighborGround = null;
    Item held = null;
    FortniteCuePlayer.CuePlayback pickupCue = null;
    FortniteCuePlayer.CuePlayback dropCue = null;
    FortniteCuePlayer.CuePlayback recollectionCue = null;
    bool retrieved = false;
    context.completed = false;
    Guid fixtureId = Guid.Empty;
    try
    {
      groundObject = PhotonNetwork.Instantiate(
          "0_Items/" + prefab, scout.Center + Vector3.up, Quaternion.identity);
      yield return null;
      var ground = groundObject.GetComponent<Item>();
      // Every collider must resolve back to this item, which is what native pickup relies on.
      Check(ground.itemID == context.id &&
                ground.GetComponent<ForagedFruitEatingAudio>() != null &&
                ground.colliders.All(collider => Item.TryGetItemFromCollider(
                    collider, out Item hit) && hit == ground),
            prefab + " identity or native pickup registration differs.");
      // The comparison fruit must lack the custom eating audio and keep its stock use sound. It is
      // destroyed at once and nulled so the finally block does not destroy it twice.
      neighborGround = PhotonNetwork.Instantiate(
          "0_Items/" + otherPrefab, scout.Center + Vector3.up * 2f, Quaternion.identity);
      Check(neighborGround.TryGetComponent(out Item neighbor) && neighbor.itemID == otherId &&
                neighborGround.GetComponent<ForagedFruitEatingAudio>() == null &&
                neighborGround.GetComponent<ItemUseFeedback>()?.sfxUsed != null,
            "The comparison fruit lost its stock use feedback: " + otherPrefab);
      PhotonNetwork.Destroy(neighborGround);
      neighborGround = null;
      var previousPickup = ForagedFruitEatingAudio.LastInventoryPickup;
      bool pickupCached =
          FortniteCuePlayer.WaveNamesForAction("ForagedFruitPickup").All(FortniteAudio.Cached);
      // The slot is read right after the request, so the pickup must complete synchronously here.
      // From then on the slot cleanup, not the ground destroy, owns the fruit.
      ground.RequestPickup(scout.refs.view);
      retrieved = !slot.IsEmpty();
      Check(retrieved, "Native pickup did not store " + prefab);
      groundObject = null;
      Check(slot.data != null && slot.data.guid != Guid.Empty,
            "Native pickup lost the fruit instance data.");
      // The instance GUID identifies this exact fruit through cancel, drop and recollection.
      fixtureId = slot.data.guid;
      pickupCue = ForagedFruitEatingAudio.LastInventoryPickup;
      Check(pickupCue != null && pickupCue != previousPickup,
            $"Native pickup stored {slot.prefab?.name}. Selected slot {items.currentSelectedSlot}, " +
            $"owner present {scout.player.photonView.Owner != null}, " +
            $"mixer present {SFX_Player.instance?.defaultMixerGroup != null}, " +
            $"source mix {FortniteAudio.MixVolume:F2}, pickup cached {pickupCached}.");
      AudioSource[] pickupVoices = InventoryVoices(
          pickupCue, previousPickup, "ForagedFruitPickup", false, scout.Center,
          "player_melee_equip_02", "Med_Fish_PU");
      AudioSource notification = pickupVoices.Single(
          voice => voice.clip.name == "player_melee_equip_02");
      AudioSource pickupLayer = pickupVoices.Single(voice => voice.clip.name == "Med_Fish_PU");
      // The second pickup layer is delayed, so it must not have started yet when the cue is
      // created.
      Check(pickupLayer.timeSamples == 0, "The second pickup layer began immediately.");
      items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
      // Waits up to 0.55 s for both voices to advance past sample zero.
      float pickupDeadline = Time.realtimeSinceStartup + .55f;
      while (pickupVoices.Any(voice => voice.timeSamples == 0) &&
             Time.realtimeSinceStartup < pickupDeadline)
        yield return null;
      // Positive when the notification started first. For example, a notification at 0.200 s and a
      // layer at 0.100 s gives 0.100, which is inside the 0.065 to 0.145 window.
      float pickupOffset = PlaybackClock(notification) - PlaybackClock(pickupLayer);
      Check(pickupVoices.All(voice => voice.isPlaying && voice.timeSamples > 0) &&
                pickupOffset is >= .065f and <= .145f,
            $"The original pickup voices missed the 100 ms gap: {pickupOffset:F3} s.");
      yield return new WaitForSecondsRealtime(.3f);
      held = scout.data.currentItem;
      // The native cast time must still be 1.2 s.
      Check(held != null && held.itemID == context.id && Mathf.Approximately(
                held.usingTimePrimary, 1.2f),
            prefab + " cast or equipped identity differs.");
      var eatingAudio = held.GetComponent<ForagedFruitEatingAudio>();
      var nativeBite = held.GetComponent<Action_RestoreHunger>();
      var usage = held.GetComponent<ItemUseFeedback>();
      var stockSound = usage.sfxUsed;
      Check(eatingAudio != null && nativeBite.OnCastFinished &&
                Mathf.Approximately(nativeBite.restorationAmount, expectedRecovery) &&
                stockSound != null,
            prefab + " native hunger configuration or stock sound differs.");
      if (expectsPeel)
      {
        var nativePeel = held.GetComponent<Action_ConsumeAndSpawn>();
        Check(nativePeel != null && nativePeel.OnCastFinished &&
                  nativePeel.itemToSpawn != null &&
                  nativePeel.itemToSpawn.itemID == YellowPeelId &&
                  nativePeel.itemToSpawn.name == YellowPeelPrefab,
              "Native Yellow Berrynana must still bind its Yellow Peel.");
      }

      // Hunger is forced to 0.5 so the later recovery amount can be measured.
      scout.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, .5f, true);
      held.StartUsePrimary();
      var biteCue = eatingAudio.Playback;
      // The bite cue must be scheduled but silent, because its voices wait for their authored
      // delay.
      Check(biteCue?.Active == true &&
                FortniteCuePlayer.PlaybackSources(biteCue).All(source => source.timeSamples == 0),
            prefab + " source bite began before its authored delay or failed to schedule.");
      var previousDrop = ForagedFruitEatingAudio.LastInventoryDrop;
      // One continue step gives the cast progress, so the following drop tap is made mid-cast. The
      // fruit must stay held under the same GUID, with no ground copy and no new drop cue.
      held.ContinueUsePrimary();
      Check(held.progress > 0f, "The refusal control needs active native cast progress.");
      TapDrop(scout);
      Check(scout.data.currentItem == held &&
                slot.data?.guid == fixtureId &&
                FindGround() == null &&
                ForagedFruitEatingAudio.LastInventoryDrop == previousDrop,
            "A rejected native fruit drop played audio or changed custody.");

      // Cancelling must stop and clear the bite cue and keep the fruit. Hunger must stay above
      // 0.49, so no recovery was applied, and no peel may appear.
      held.CancelUsePrimary();
      Check(biteCue.Stopped && !biteCue.Active && FortniteCuePlayer.PlaybackSources(biteCue).Length == 0 &&
                slot.prefab != null && slot.prefab.itemID == id &&
                scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger) > .49f &&
                (!expectsPeel ||
                 (!context.PeelInEmptySlot() && !context.PeelOnGround())),
            "Cancelling use consumed the fruit, spawned a peel or left an audio voice scheduled: " + prefab);
      // With no cast active, the same tap must now really drop the fruit.
      TapDrop(scout);
      var dropped = FindGround();
      groundObject = dropped != null ? dropped.gameObject : null;
      Check(dropped != null && slot.IsEmpty() && scout.data.currentItem != held,
            "The native drop did not confirm the same ground fruit and clear its source slot.");
      dropCue = ForagedFruitEatingAudio.LastInventoryDrop;
      // Drop voices are spatial and must sit within 4 cm of the dropped fruit.
      AudioSource[] dropVoices = InventoryVoices(
          dropCue, previousDrop, "ForagedFruitDrop", true, dropped.Center(),
          "Small_Fish_Drop", "Flopper_Drop2_Medium_01");
      float dropDeadline = Time.realtimeSinceStartup + .42f;
      while (dropVoices.Any(voice => voice.timeSamples == 0) &&
             Time.realtimeSinceStartup < dropDeadline)
        yield return null;
      // For example, clocks of 0.210 s and 0.185 s differ by 0.025 s and pass; anything over 0.04
      // s fails.
      float dropOffset = Mathf.Abs(
          PlaybackClock(dropVoices[0]) - PlaybackClock(dropVoices[1]));
      Check(dropVoices.All(voice => voice.isPlaying && voice.timeSamples > 0) &&
                dropOffset <= .04f,
            $"The two drop layers did not start together: {dropOffset:F3} s.");
      // Recollection must keep the GUID, raise a pickup cue distinct from the first one and leave
      // the drop cue unchanged.
      dropped.RequestPickup(scout.refs.view);
      Check(slot.prefab?.itemID == context.id && slot.data?.guid == fixtureId,
            "Native recollection changed the fruit GUID.");
      groundObject = null;
      recollectionCue = ForagedFruitEatingAudio.LastInventoryPickup;
      InventoryVoices(recollectionCue, pickupCue, "ForagedFruitPickup", false, scout.Center,
                      "player_melee_equip_02", "Med_Fish_PU");
      Check(ForagedFruitEatingAudio.LastInventoryDrop == dropCue,
            "Recollecting the fruit duplicated the original drop cue.");
      items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
      yield return new WaitForSecondsRealtime(.45f);
      held = scout.data.currentItem;
      Check(held != null && held.itemID == context.id && held.data?.guid == fixtureId,
            "The same fruit did not re-equip after recollection.");
      eatingAudio = held.GetComponent<ForagedFruitEatingAudio>();
      usage = held.GetComponent<ItemUseFeedback>();
      stockSound = usage.sfxUsed;
      // Snapshot of the stock sound's last play time, compared after the bite.
      double stockLastPlayed = LastPlayed(stockSound);
      float hungerBeforeCompletedUse = scout.refs.afflictions
          .GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
      // Subscribed before the use starts so the finish is not missed; the finally block
      // unsubscribes.
      held.OnPrimaryFinishedCast += context.OnBiteFinished;
      held.StartUsePrimary();
      var replacementCue = eatingAudio.Playback;
      // The new bite cue must be anchored to the re-equipped instance.
      Check(replacementCue?.Anchor == held.transform,
            "The original bite did not follow " + prefab);
      float started = Time.realtimeSinceStartup;
      float bothWavesHeardAt = 0f;
      float finishDeadline = started + timeoutSeconds;
      // Calls ContinueUsePrimary every frame to hold the use, until the cast-finished event fires,
      // the item is gone or 4 s pass.
      while (held != null && !context.completed &&
             Time.realtimeSinceStartup < finishDeadline)
      {
        held.ContinueUsePrimary();
        // Records the first frame at which both bite waves are playing through a mixer group.
        if (bothWavesHeardAt == 0f)
        {
          AudioSource[] sources = FortniteCuePlayer.PlaybackSources(replacementCue);
          if (sources.Length == 2 && sources.All(
                  voice => voice.isPlaying && voice.timeSamples > 0 &&
                           voice.outputAudioMixerGroup != null) &&
              sources.Any(voice => voice.clip.name == "Item_Durrable_Burger_01") &&
              sources.Any(voice => voice.clip.name == "new_health_get"))
            bothWavesHeardAt = Time.realtimeSinceStartup - started;
        }
        yield return null;
      }
      // Lower bound inclusive, upper exclusive: 0.4 s passes, 0.8 s fails.
      Check(context.completed &&
                bothWavesHeardAt is >= .32220608f and < .8f,
            prefab + " did not finish native eating or play both source waves in the expected window.");
      yield return null;
      string peelResult = "";
      // For Berrynana, waits up to 3 s for the peel to appear in a snapshot slot or on the ground.
      float peelWaitDeadline = Time.realtimeSinceStartup + 3f;
      while (expectsPeel && !context.PeelInEmptySlot() && !context.PeelOnGround() &&
             Time.realtimeSinceStartup < peelWaitDeadline)
        yield return null;
      if (expectsPeel)
      {
        Check(context.PeelInEmptySlot() || context.PeelOnGround(),
              "Native Yellow Berrynana did not return its stock peel.");
        peelResult = ", stock Yellow Peel spawned";
      }
      float hungerAfter = scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
      // The slot must be empty or hold the peel. With hunger at 0.50 before and 0.35 after, the
      // drop of 0.15 matches Berrynana within 0.025.
      Check((slot.IsEmpty() || (expectsPeel && slot.prefab.itemID == YellowPeelId)) &&
                Mathf.Abs((hungerBeforeCompletedUse - hungerAfter) - expectedRecovery) <= .025f,
            "Completed use did not apply native hunger recovery and consume " + prefab);
      // An unchanged value means the stock use sound never played during the completed bite.
      Check(LastPlayed(stockSound) == stockLastPlayed,
            "Stock bite duplicated the original cue: " + prefab);
      report($"{prefab} ID {context.id}, 1.20 s cast, bite {bothWavesHeardAt:F3} s, " +
             $"hunger {hungerBeforeCompletedUse:F3} to {hungerAfter:F3}, cancelled cleanly, " +
             $"no stock duplicate, {otherPrefab} isolated{peelResult}; " +
             $"pickup layers {pickupOffset * 1000f:F1} ms apart, drop layers {dropOffset * 1000f:F1} ms apart, " +
             "cast-time drop refused, same GUID dropped and recollected, " +
             $"pickup cached beforehand {pickupCached}.");
    }
    finally
    {
      // Runs on pass or failure: stops cues, releases the held use, empties the fixture slot and
      // any peels, then restores the equipped slot and hunger and destroys leftover ground
      // objects.
      pickupCue?.Stop();
      recollectionCue?.Stop();
      dropCue?.Stop();
      if (held != null)
      {
        held.OnPrimaryFinishedCast -= context.OnBiteFinished;
        if (held.isUsingPrimary)
          held.CancelUsePrimary();
      }
      // Guarded by retrieved so a slot this check never filled is not emptied.
      if (retrieved && !slot.IsEmpty())
        scout.player.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
      if (expectsPeel)
      {
        foreach (ItemSlot emptiedSlot in context.emptySlots.Where(
                     candidate => candidate.prefab != null && candidate.prefab.itemID == YellowPeelId))
          scout.player.EmptySlot(Optionable<byte>.Some(emptiedSlot.itemSlotID), true);
        // Only peels that are new and lying on the ground are destroyed; peels that existed before
        // are kept.
        foreach (Item peel in LabAppleCheck.YellowPeels().Where(context.IsGeneratedPeel))
          PhotonNetwork.Destroy(peel.gameObject);
      }
      items.EquipSlot(originalSlot);
      scout.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, hungerBefore, true);
      if (groundObject != null)
        PhotonNetwork.Destroy(groundObject);
      if (neighborGround != null)
        PhotonNetwork.Destroy(neighborGround);
    }

    // SingleOrDefault throws if more than one ground item matches the ID and fixture GUID, which
    // fails the check.
    Item FindGround() =>
        UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
            .SingleOrDefault(item => item.itemID == context.id &&
                                     item.itemState == ItemState.Ground &&
                                     item.data?.guid == fixtureId);
  }

  /// <summary>
  /// Simulates one press frame and one release frame by setting the input flags and calling
  /// DoDropping for each. The finally block restores the player's real flags even if a call throws.
  /// </summary>
  private static void TapDrop(Character scout)
  {
    var input = scout.input;
    var previousDrop = (input.dropWasPressed, input.dropIsPressed, input.dropWasReleased);
    try
    {
      (input.dropWasPressed, input.dropIsPressed, input.dropWasReleased) = (true, true, false);
      NativeDrop(scout.refs.items);
      (input.dropWasPressed, input.dropIsPressed, input.dropWasReleased) = (false, false, true);
      NativeDrop(scout.refs.items);
    }
    finally
    {
      (input.dropWasPressed, input.dropIsPressed, input.dropWasReleased) = previousDrop;
    }
  }

  /// <summary>
  /// Checks that the cue is new, belongs to the given action and has exactly the expected clips.
  /// Each voice must route to a mixer group, be fully 3D or 2D as requested and sit within 4 cm of
  /// origin. The error message lists each voice's clip, blend, distance and mixer state.
  /// </summary>
  private static AudioSource[] InventoryVoices(
      FortniteCuePlayer.CuePlayback cue,
      FortniteCuePlayer.CuePlayback previous, string action, bool spatial,
      Vector3 origin, params string[] expected)
  {
    var voices = FortniteCuePlayer.PlaybackSources(cue);
    Check(cue != null && cue != previous && cue.Action == action &&
              voices.Length == expected.Length &&
              voices.Select(voice => voice.clip.name).ToHashSet().SetEquals(expected) &&
              voices.All(voice =>
                  voice.outputAudioMixerGroup != null &&
                  Mathf.Approximately(voice.spatialBlend, spatial ? 1f : 0f) &&
                  Vector3.Distance(voice.transform.position, origin) <= .04f),
          $"{action} did not admit both voices at the native event. New cue {cue != null && cue != previous}, " +
          "voices " + string.Join(", ", voices.Select(
              voice => $"{voice.clip.name}/{voice.spatialBlend:F0}/" +
                       $"{Vector3.Distance(voice.transform.position, origin):F3} m/" +
                       $"{voice.outputAudioMixerGroup != null}")) + ".");
    return voices;
  }

  /// <summary>
  /// Seconds of clip played, scaled for pitch: 4410 samples at 44100 Hz is 0.1 s at pitch 1 and
  /// 0.05 s at pitch 2.
  /// </summary>
  private static float PlaybackClock(AudioSource voice) =>
      voice.timeSamples / (voice.clip.frequency * voice.pitch);

  /// <summary>
  /// Every loaded item with the peel ID, whatever its state or owner.
  /// </summary>
  private static Item[] YellowPeels() =>
      UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
          .Where(item => item.itemID == YellowPeelId).ToArray();

  private sealed class FruitCheckContext
  {
    public ItemSlot[] emptySlots;
    public HashSet<Item> knownPeels;
    public bool completed;
    public ushort id;

    /// <summary>
    /// Looks only at slots that were empty when the fruit check began.
    /// </summary>
    public bool PeelInEmptySlot() => emptySlots.Any(
        candidate => candidate.prefab != null && candidate.prefab.itemID == YellowPeelId);

    /// <summary>
    /// A new peel counts when it is absent from the snapshot, carries the prefab or clone name and
    /// has no custom eating audio. It does not check whether the peel is lying on the ground.
    /// </summary>
    public bool PeelOnGround() => YellowPeels().Any(
        peel => !knownPeels.Contains(peel) && peel.name is YellowPeelPrefab or "Berrynana Peel Yellow(Clone)" &&
                peel.GetComponent<ForagedFruitEatingAudio>() == null);

    public void OnBiteFinished() => completed = true;

    /// <summary>
    /// Used in cleanup so only peels created during this check and lying on the ground are
    /// destroyed.
    /// </summary>
    public bool IsGeneratedPeel(Item peel) =>
        !knownPeels.Contains(peel) && peel.itemState == ItemState.Ground;
  }
}
