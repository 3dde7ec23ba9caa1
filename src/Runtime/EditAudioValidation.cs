/*
 * Runs an in-game self-test of the edit sound cues and returns a pass summary, or throws
 * InvalidOperationException at the first failed check. It first plays each of three edit cues
 * three times at a tiny volume through FortniteCuePlayer. It checks each source's spatial mode,
 * loop flag, pitch and volume ranges, and that the third play stops the first. Then, with the mix
 * volume at zero, it listens to EditSoundFeedback.Requested and drives an EditSurface through wall
 * painting and stair selection. It reaches private members by reflection and counts the cue
 * requests. The finally block always removes the listener, restores the volume and stops every
 * started playback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using TMPro;
using UnityEngine.InputSystem;
using Photon.Pun;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime;

static class EditAudioValidation
{
    internal static string Run(BuildSession session)
    {
        int checks = 0;
        // Every call counts one check, so the summary reports how many ran; the first failing one
        // throws with its note.
        void Check(bool pass, string note) { checks++; if (!pass) throw new InvalidOperationException("Edit audio: " + note); }
        var started = new List<FortniteCuePlayer.CuePlayback>();
        var requests = new List<string>();
        // Kept in a variable so the same delegate instance can be removed in finally.
        Action<string> subscriber = requests.Add;
        float volume = FortniteAudio.MixVolume;
        try
        {
            var names = new[] { "EditEnter", "EditCell", "EditCancel" };
            // Expected level, lowest pitch and highest pitch for each entry of names, matched by
            // index.
            var levels = new[] { 0.45000002f, 0.42000002f, 0.45000002f };
            var lowPitch = new[] { 0.95f, 1.0f, 1.40f };
            var highPitch = new[] { 1.05f, 1.10f, 1.50f };
            FortniteCuePlayer.CuePlayback firstCell = null;
            for (int n = 0; n < names.Length; n++)
            {
                Check(FortniteCuePlayer.ValidateAction(names[n]) == 1, "one original wave for " + names[n]);
                FortniteCuePlayer.CuePlayback a = null, b = null, c = null;
                for (int i = 0; i < 3; i++)
                {
                    // A volume of 0.0001 keeps the test nearly silent, and it is divided out again
                    // below.
                    Check(FortniteCuePlayer.PlayTracked(names[n], null, 0.0001f, out var play),
                        "original graph schedules " + names[n]);
                    started.Add(play);
                    var sources = FortniteCuePlayer.PlaybackSources(play);
                    Check(sources.Length == 1 && sources[0].clip != null, "one native audio source");
                    var source = sources[0];
                    Check(source.spatialBlend == 0f && !source.loop,
                        "source UI cue remains nonspatial and one-shot");
                    Check(source.pitch >= lowPitch[n] - 0.00001f
                            && source.pitch <= highPitch[n] + 0.00001f,
                        "source pitch range");
                    // Divides by the requested volume to recover the cue's own level; a source at
                    // 0.000045 gives 0.45, inside the accepted band of 0.4275 to 0.4725 for the
                    // first cue.
                    float baseVolume = source.volume / 0.0001f;
                    Check(baseVolume >= levels[n] * .95f - 0.00001f
                            && baseVolume <= levels[n] * 1.05f + 0.00001f,
                        "source cue volume applied once with modulator range");
                    if (i == 0) a = play; else if (i == 1) b = play; else c = play;
                }
                // After three plays the first is stopped with no voices and the other two still
                // play, so the cue allows two at once and drops the oldest.
                Check(a!.Stopped && a.ActiveVoices == 0 && b!.Active && c!.Active, "explicit MaxCount2 StopOldest");
                // The surviving play of the previous cue must still be active after this cue's
                // three plays, so different cues do not evict each other.
                if (firstCell != null) Check(firstCell.Active, "different edit cues do not share concurrency group");
                firstCell = c;
            }

            // Muted so the surface actions below make no audible sound while their requests are
            // recorded.
            FortniteAudio.MixVolume = 0f;
            EditSoundFeedback.Requested += subscriber;
            using var surface = new EditSurface(session);
            var paint = AccessTools.Method(typeof(EditSurface), "Paint");
            var paintSolid = AccessTools.Field(typeof(EditSurface), "_paintSolid");

            // A wall transition is the distinct displayed construction cell.
            surface.Begin(new BuildPiece { Id = 900003, OwnerId = 1,
                Spec = new PieceSpec(new(200, 500, 200), PieceKind.Wall, 0, BuildMaterial.Wood, -1, false),
                Health = 150, MaxHealth = 150 });
            // Begin alone must not request a cue.
            Check(requests.Count == 0, "opening raw overlay does not double emit controller entry");
            // Calls the private Paint with argument 0; the first call changes the cell and must
            // request EditCell exactly once.
            paint.Invoke(surface, [0]);
            Check(requests.SequenceEqual(["EditCell"]), "changed wall cell emits once");
            paint.Invoke(surface, [0]);
            Check(requests.Count == 1, "revisiting held cell is silent");
            // Forcing _paintSolid to true makes the next Paint restore the cell, which counts as a
            // second change.
            paintSolid.SetValue(surface, true);
            paint.Invoke(surface, [0]);
            Check(requests.Count == 2, "restoring a changed wall cell emits once");
            paint.Invoke(surface, [0]);
            Check(requests.Count == 2, "unchanged solid cell is silent");
            // Neither reset nor End may request a cue.
            surface.ResetMask();
            Check(requests.Count == 2, "reset does not invent a tile-change cue");
            surface.End();
            Check(requests.Count == 2, "cleanup does not emit cancel");

            // A stair transition is the preview's discrete selected state.
            surface.Begin(new BuildPiece { Id = 900004, OwnerId = 1,
                Spec = new PieceSpec(new(200, 500, 200), PieceKind.Ramp, 0, BuildMaterial.Wood, -1, false),
                Health = 150, MaxHealth = 150 });
            StairEditGesture gesture = (StairEditGesture)AccessTools
                .Field(typeof(EditSurface), "_stairGesture").GetValue(surface);
            var select = AccessTools.Method(typeof(EditSurface), "UpdateStairSelection");
            gesture.Begin(0.1f, 0.1f);
            // Takes mask and code before the selection update; the count may grow by one only if
            // either changed, so the check holds whether or not the gesture changes the selection.
            int mask = surface.Mask, code = surface.EditCode, count = requests.Count;
            select.Invoke(surface, null);
            Check(requests.Count == count + (surface.Mask != mask || surface.EditCode != code ? 1 : 0),
                "changed stair selection emits once");
            count = requests.Count;
            select.Invoke(surface, null);
            Check(requests.Count == count, "unchanged stair state is silent");
            // Moves the gesture to a new point, and the same changed-or-silent rule is applied.
            gesture.Visit(0.9f, 0.1f);
            mask = surface.Mask; code = surface.EditCode;
            select.Invoke(surface, null);
            Check(requests.Count == count + (surface.Mask != mask || surface.EditCode != code ? 1 : 0),
                "next stair gesture transition emits once");

            return "PASS edit audio: " + checks + " checks;3 original graphs/waves, native UI spatial mode, volume/pitch ranges, MaxCount2 StopOldest, wall/stair transition hooks and silent no-ops; native event timing still unverified";
        }
        finally
        {
            EditSoundFeedback.Requested -= subscriber;
            FortniteAudio.MixVolume = volume;
            // Stops every play started above, including ones already stopped by the two-voice
            // limit.
            foreach (var p in started) p?.Stop();
        }
    }
}
