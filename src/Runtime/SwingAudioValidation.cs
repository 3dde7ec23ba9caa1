/*
 * Runs a self-check of pickaxe-swing audio concurrency and returns a pass summary, or throws on
 * the first failed check. It first insists that the cue runner is idle. It then reads the swing
 * cue's concurrency overrides from cues.json beside the assembly, plays one edit cue and four
 * tracked swings at near-silent mix volume, and checks that only the oldest swing was stopped. The
 * finally block stops every playback it started and restores the mix volume, even when a check
 * throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace PeakFortnite.Runtime;

// Four swings on the original pickaxe cue exercise its explicit three-instance
// limit. The fourth swing retires the whole oldest cue with all waveform layers,
// leaving the three newest swings and the unrelated edit cue untouched.
internal static class SwingAudioValidation
{
    internal static string Run()
    {
        RequireIdleCueRunner();

        int checks = 0;
        // Local helper that counts every check so the summary can report the total; a failure
        // throws at once, which skips the remaining checks but still runs the cleanup.
        void Check(bool pass, string note)
        {
            checks++;
            if (!pass) throw new InvalidOperationException("Swing audio: " + note);
        }

        float volume = FortniteAudio.MixVolume;
        var spawned = new List<FortniteCuePlayer.CuePlayback>();
        var swings = new List<FortniteCuePlayer.CuePlayback>();
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(FortniteCuePlayer).Assembly.Location), "assets", "audio", "cues.json");
            var catalog = JObject.Parse(File.ReadAllText(path));
            // SingleOrDefault yields null when nothing matches, and the null-conditional chain
            // carries that null into the checks below, so they fail with a message; more than one
            // matching graph or node throws instead.
            var swingGraph = catalog["DeferredGraphs"]?.OfType<JObject>().SingleOrDefault(g => (string)g["Action"] == "PickaxeSwing");
            var soundCue = swingGraph?["Nodes"]?.OfType<JObject>().SingleOrDefault(n => (string)n["Type"] == "SoundCue");
            var overrides = soundCue?["SourceProperties"] as JObject;
            var concurrency = overrides?["ConcurrencyOverrides"] as JObject;
            Check((bool?)overrides?["bOverrideConcurrency"] == true, "source explicitly enables the swing override");
            Check((int?)concurrency?["MaxCount"] == 3, "source explicitly limits three cue instances");
            Check((bool?)concurrency?["bLimitToOwner"] == true, "source explicitly limits to owner; current pickaxe playback is local-only");
            Check((string)concurrency?["ResolutionRule"] == "EMaxConcurrentResolutionRule::StopOldest", "source explicitly stops oldest");
            Check(FortniteCuePlayer.ValidateAction("PickaxeSwing") > 0, "original swing wave references are available");

            FortniteAudio.MixVolume = 0.00001f;
            // The edit cue starts before the swings, so the last check can show that a different
            // action survives the swing limit.
            Check(FortniteCuePlayer.PlayTracked("EditCell", null, 0.00001f, out FortniteCuePlayer.CuePlayback edit), "independent edit cue schedules");
            spawned.Add(edit);
            AudioSource[] oldestLayers = null;
            for (int swing = 0; swing < 4; swing++)
            {
                Check(FortniteCuePlayer.PlayTracked("PickaxeSwing", null, 0.00001f, out FortniteCuePlayer.CuePlayback hit), "original swing cue schedules");
                spawned.Add(hit);
                swings.Add(hit);
                AudioSource[] sources = FortniteCuePlayer.PlaybackSources(hit);
                Check(sources.Length != 0 && sources.All(s => s != null && s.clip != null), "swing cue has original waveform sources");
                if (swing == 0)
                    oldestLayers = sources;
                // Worked count: after swings one, two and three the active count is 1, 2 and 3;
                // the fourth swing keeps it at Math.Min(4, 3) = 3 because the oldest instance is
                // retired.
                Check(swings.Count(h => h.Active) == Math.Min(swing + 1, 3), "active cue-instance count follows the explicit three-instance limit");
            }

            Check(swings[0].Stopped && swings[0].ActiveVoices == 0, "fourth swing stops the entire oldest cue instance");
            // A null source counts as stopped, so destroyed layers of the retired cue also pass.
            Check(oldestLayers.All(s => s == null || !s.isPlaying), "all waveform layers of the oldest swing are stopped");
            Check(swings.Skip(1).All(h => h.Active && !h.Stopped), "exactly the three newest swing instances survive");
            Check(edit.Active && !edit.Stopped, "swing limit does not stop the different edit action");
            return $"PASS swing audio: {checks} checks; explicit MaxCount3 owner-scoped StopOldest on original local-pickaxe cues, complete oldest-layer cleanup and independent edit action; remote-owner playback is not implemented";
        }
        finally
        {
            foreach (var playback in spawned)
                playback?.Stop();
            FortniteAudio.MixVolume = volume;
        }
    }

    /// <summary>
    /// Reads the private static _runner and its _voices collection by reflection. A missing field
    /// throws, a null runner returns at once since nothing can be playing, and any existing voice
    /// aborts the run before the test can disturb that playback.
    /// </summary>
    private static void RequireIdleCueRunner()
    {
        FieldInfo runnerField = typeof(FortniteCuePlayer).GetField("_runner", BindingFlags.Static | BindingFlags.NonPublic);
        if (runnerField == null)
            throw new InvalidOperationException("Swing fixture cannot inspect the cue runner");
        var runner = runnerField.GetValue(null) as FortniteCuePlayer.CueRunner;
        if (runner == null)
            return;
        var voices = typeof(FortniteCuePlayer.CueRunner)
            .GetField("_voices", BindingFlags.Instance | BindingFlags.NonPublic)?
            .GetValue(runner) as ICollection;
        if (voices == null)
            throw new InvalidOperationException("Swing fixture cannot inspect existing cue voices");
        if (voices.Count != 0)
            throw new InvalidOperationException("Swing fixture requires idle cue voices to preserve unrelated playback");
    }
}
