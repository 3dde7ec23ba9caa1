/*
 * Keeps a fuse sound on a dynamite item, switching between a held cue and a projectile cue as the
 * tracked item's state changes. While the item is held, it also plays a warning cue once, when a
 * float value read from the dynamite falls within DynamiteAudio.WarningSecondsRemaining.
 * Initialize must run first to supply the tracker and the first playback, and LateUpdate then
 * polls every frame. An audio configuration change only sets a flag; the next LateUpdate stops
 * every playback so the cue starts again. Finish stops everything for good, and a second class
 * just stores an explosion playback and a muted voice count.
 */
using UnityEngine;

namespace PeakFortnite.Runtime;

sealed class DynamiteFuseAudio : MonoBehaviour
{
    TrackNetworkedObject _tracker;
    bool _finished;
    bool _warned;
    /// <summary>
    /// Set from the AudioSettings callback and cleared in LateUpdate, so the stop happens on the
    /// frame loop rather than inside the callback.
    /// </summary>
    volatile bool _audioChanged;
    /// <summary>
    /// The previous held cue while it fades after a switch; the next switch or any stop cuts it
    /// short, so at most one fade runs at a time.
    /// </summary>
    FortniteCuePlayer.CuePlayback _fadingHeld;
    internal FortniteCuePlayer.CuePlayback Playback { get; private set; }
    internal string Cue { get; private set; }
    internal FortniteCuePlayer.CuePlayback WarningPlayback { get; private set; }
    internal float WarningStartedWith { get; private set; }

    internal void Initialize(
        TrackNetworkedObject tracker,
        string cue,
        FortniteCuePlayer.CuePlayback playback)
    {
        _tracker = tracker;
        Cue = cue;
        Playback = playback;
        playback.Attach(transform);
    }
    void OnEnable() => AudioSettings.OnAudioConfigurationChanged += OnAudioChanged;
    void OnAudioChanged(bool deviceWasChanged) => _audioChanged = true;
    void LateUpdate()
    {
        if (_finished) return;
        if (_audioChanged)
        {
            _audioChanged = false;
            // Playback stays non-null but inactive, so the Active check below fails and a fresh
            // cue starts in this same frame.
            StopPlayback();
        }
        var owner = _tracker.trackedObject;
        // Without a tracked object that has both Dynamite and Item, nothing changes this frame and
        // current playbacks keep running.
        if (owner == null
            || !owner.TryGetComponent(out Dynamite dynamite)
            || !owner.TryGetComponent(out Item item)) return;
        string target = item.itemState == ItemState.Held
            ? "DynamiteHeldFuse"
            : "DynamiteProjectileFuse";
        // Leaving the held state stops the warning, but _warned stays set, so the warning never
        // plays again for this component.
        if (target == "DynamiteHeldFuse") StartWarning(dynamite, item.transform);
        else WarningPlayback?.Stop();
        // Returns only when the wanted cue is current and still playing; a finished cue of the
        // same name is started again.
        if (Playback?.Active == true && Cue == target) return;
        if (!DynamiteAudio.TryStart(
            target, transform.position, out var next, true)) return;
        _fadingHeld?.Stop();
        _fadingHeld = null;
        if (Playback != null)
        {
            // Only a held cue fades out, over HeldFadeOutSeconds, while the projectile cue starts;
            // a projectile cue is stopped at once.
            if (Cue == "DynamiteHeldFuse")
            {
                _fadingHeld = Playback;
                _fadingHeld.FadeOut(DynamiteAudio.HeldFadeOutSeconds);
            }
            else Playback.Stop();
        }
        Playback = next;
        Playback.Attach(transform);
        Cue = target;
    }

    void StartWarning(Dynamite dynamite, Transform held)
    {
        if (_warned) return;
        var remaining = dynamite.GetData<FloatItemData>((DataEntryKey)10);
        // Returns when the value is missing, zero or less, or above the threshold; with a
        // threshold of 3, a value of 2.5 starts the warning and 3.5 waits.
        if (remaining == null || remaining.Value <= 0f
            || remaining.Value > DynamiteAudio.WarningSecondsRemaining) return;
        // Set before TryStart, so a failed start is not retried on every frame.
        _warned = true;
        if (!DynamiteAudio.TryStart(
            "DynamiteWarning", held.position, out var playback, false)) return;
        WarningStartedWith = remaining.Value;
        WarningPlayback = playback;
        playback.Attach(held);
    }
    internal void Finish()
    {
        // Stops LateUpdate from starting new cues after this stop.
        _finished = true;
        StopPlayback();
    }
    void StopPlayback()
    {
        Playback?.Stop();
        WarningPlayback?.Stop();
        _fadingHeld?.Stop();
        _fadingHeld = null;
    }
    void OnDisable()
    {
        AudioSettings.OnAudioConfigurationChanged -= OnAudioChanged;
        // Re-enabling subscribes again, but _warned and _finished keep their values.
        StopPlayback();
    }
}

sealed class DynamiteExplosionAudioProof : MonoBehaviour
{
    internal FortniteCuePlayer.CuePlayback Playback { get; private set; }
    internal int MutedStockVoices { get; private set; }
    internal void Initialize(FortniteCuePlayer.CuePlayback playback, int mutedStockVoices)
    {
        Playback = playback;
        MutedStockVoices = mutedStockVoices;
    }
}
