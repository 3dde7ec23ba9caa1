/*
 * Assigns an AudioSource to the SFX player's default mixer group, and returns false without
 * changing anything when the source or that group is null.
 */
using UnityEngine;

namespace PeakFortnite.Runtime
{
    internal static class PeakAudioRouting
    {
        internal static bool TryRouteSfx(AudioSource? source)
        {
            if (source == null) return false;
            var player = SFX_Player.instance;
            var sfx = player != null ? player.defaultMixerGroup : null;
            if (sfx == null) return false;
            if (source.outputAudioMixerGroup != sfx) source.outputAudioMixerGroup = sfx;
            return true;
        }
    }
}
