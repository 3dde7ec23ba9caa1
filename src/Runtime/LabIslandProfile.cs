/*
 * Profiles frame work for one live session through a single static Active instance that callers
 * time into. Sample and its edit and collapse wrappers read the Stopwatch when built and, on
 * Dispose, add the elapsed milliseconds to one slot of the current frame's array. Update runs once
 * per frame and folds that array into the open phase. Start checks for a batch-mode, offline,
 * empty world and launches Run wrapped in Observe; Run either idles inside one phase or drives a
 * build stress pass that is handed the profile. Run then saves a report, and its finally always
 * releases Active; Probe reports the resulting PASS or FAIL text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Frame profile of a live session. Plugin.Update, the session, edits and presentations time
    /// their work into the active profile; named phases collect the frames between Begin and End.
    /// </summary>
    internal sealed class LabIslandProfile : IDisposable
    {
        /// <summary>
        /// The three enums share one slot array in declaration order: Work takes slots 0 to 7,
        /// EditStep 8 to 24 and CollapseStep 25 to 33, so reordering or adding a member shifts
        /// every later slot.
        /// </summary>
        internal enum Work { Bridge, Chest, Fixed, HarvestIndex, Hud, Pose, Session, ToolTick }
        internal enum EditStep
        {
            BakeCollision, BlueprintCreate, Clearance, Commit, EnterCue, Entry, GridActivate, GridBuild, GridColors,
            GridCreate, GridHover, GridSource, ModelRead, Reconcile, Reply, SectionRead, ToolActivate
        }
        internal enum CollapseStep { Audio, AudioColdWave, AudioVoice, BeginVisual, Particles, Pose, Reconcile, Upload, Vertices }

        /// <summary>Times one frame work item; a null profile makes it do nothing.</summary>
        internal readonly struct Sample : IDisposable
        {
            readonly LabIslandProfile _profile;
            readonly int _slot;
            readonly long _started;

            internal Sample(LabIslandProfile profile, Work work) : this(profile, (int)work) { }

            /// <summary>
            /// The slot is a raw index into the slot arrays, so callers must keep it below
            /// SlotCount.
            /// </summary>
            internal Sample(LabIslandProfile profile, int slot)
            {
                _profile = profile;
                _slot = slot;
                // The clock is read only while a profile is active, so gameplay pays one null test.
                _started = profile != null ? Stopwatch.GetTimestamp() : 0L;
            }

            /// <summary>
            /// The time goes to the profile captured at construction; a default or null-profile
            /// sample adds nothing.
            /// </summary>
            public void Dispose() => _profile?.Add(_slot, _started);
        }

        /// <summary>Times one edit step into the active profile; record false skips it.</summary>
        internal readonly struct EditSample : IDisposable
        {
            readonly Sample _sample;
            internal EditSample(EditStep step, bool record = true) =>
                _sample = new Sample(record ? Active : null, WorkCount + (int)step);
            public void Dispose() => _sample.Dispose();
        }

        /// <summary>Times one collapse step into the active profile; record false skips it.</summary>
        internal readonly struct CollapseSample : IDisposable
        {
            readonly Sample _sample;
            internal CollapseSample(CollapseStep step, bool record = true) =>
                _sample = new Sample(record ? Active : null, WorkCount + EditCount + (int)step);
            public void Dispose() => _sample.Dispose();
        }

        sealed class Phase
        {
            internal readonly List<float> Frames = new List<float>();
            // Per slot: total and largest per-frame milliseconds while the phase was open.
            internal readonly double[] Total = new double[SlotCount], Largest = new double[SlotCount];
        }

        static readonly int WorkCount = Enum.GetValues(typeof(Work)).Length;
        static readonly int EditCount = Enum.GetValues(typeof(EditStep)).Length;
        static readonly int SlotCount = WorkCount + EditCount + Enum.GetValues(typeof(CollapseStep)).Length;
        /// <summary>
        /// Names are built in the same group order as the slot offsets, so SlotNames[slot] labels
        /// the matching slot.
        /// </summary>
        static readonly string[] SlotNames = Enum.GetNames(typeof(Work)).Select(name => "Work." + name)
            .Concat(Enum.GetNames(typeof(EditStep)).Select(name => "Edit." + name))
            .Concat(Enum.GetNames(typeof(CollapseStep)).Select(name => "Collapse." + name)).ToArray();
        /// <summary>
        /// Null until Start, "PENDING" while a run is in progress, then the PASS or FAIL text; it
        /// is static so Probe can still read it after the profile is disposed.
        /// </summary>
        static string _result;

        internal static LabIslandProfile Active { get; private set; }

        readonly Dictionary<string, Phase> _phases = new Dictionary<string, Phase>();
        readonly List<string> _events = new List<string>();
        // Work of the frame in progress; Update folds it into the open phase.
        readonly double[] _frame = new double[SlotCount];
        readonly double _created = Time.realtimeSinceStartupAsDouble;
        string _phaseName;
        Phase _phase;
        int _toolChanges, _edits;
        double _editLongest;

        internal LabIslandProfile()
        {
            // Only one profile can exist at a time, because the constructor claims the static
            // Active.
            if (Active != null) throw new InvalidOperationException("Another island profile is already active");
            Active = this;
        }

        internal static string Start(Plugin owner, BuildSession session, BuilderController controller,
            string bridgePath, bool idle, int seconds = 180)
        {
            LabAudioSilence.Validate();
            LabQuicksaveIsolation.Verify();
            // The soak places and removes pieces, so it needs this client's own empty offline
            // world, a ready player and stowed tools.
            if (_result == "PENDING" || Active != null || !Application.isBatchMode || !PhotonNetwork.OfflineMode
                || !session.Initialized || !session.Network.IsAuthority || !BuilderController.PlayerReady()
                || session.World.Pieces.Count != 0 || controller.OwnsInput || seconds <= 0)
                throw new InvalidOperationException("Start with an empty private offline level, a ready player and stowed tools");
            // Goes two directory levels up from the bridge file: for /a/b/c/bridge.txt the report
            // folder is /a/b/private/test-results/current.
            string directory = Path.Combine(Directory.GetParent(Path.GetFullPath(bridgePath)).Parent.FullName,
                "private", "test-results", "current");
            string workload = (idle ? "idle" : "build-soak") + "-" + seconds + "s";
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run(session, controller, directory, idle, seconds, workload)));
            // StartCoroutine runs Run up to its first yield, so the profile is normally already
            // Active here; the null test covers a run that failed before yielding.
            return "STARTED native island frame profile\n" + Active?.Describe("workload=" + workload);
        }

        internal static string Probe() => _result ?? "FAIL native island frame profile was not started";

        /// <summary>
        /// C# forbids yield inside a try that has a catch, so each MoveNext is guarded on its own
        /// and the yield stays outside the try.
        /// </summary>
        static IEnumerator Observe(IEnumerator run)
        {
            // Disposing the run executes its finally, so the profile is released on any exit.
            using ((IDisposable)run)
                while (true)
                {
                    try { if (!run.MoveNext()) break; }
                    catch (Exception exception) { _result = "FAIL native island frame profile: " + exception.Message; break; }
                    yield return run.Current;
                }
        }

        static IEnumerator Run(BuildSession session, BuilderController controller, string directory, bool idle,
            int seconds, string workload)
        {
            LabIslandProfile profile = new LabIslandProfile();
            try
            {
                // The environment line is captured before the workload so the report shows the
                // state the run started in.
                string state = profile.Describe("workload=" + workload);
                string soak = null;
                if (idle)
                {
                    profile.Begin("idle");
                    yield return new WaitForSecondsRealtime(seconds);
                    profile.End();
                }
                else
                {
                    // The stress pass receives the profile and returns its report through the
                    // callback, which must have fired by the time the pass ends.
                    IEnumerator stress = LabSystemDiagnostics.MeasureBuildStress(session, true, value => soak = value,
                        seconds, controller, profile);
                    using ((IDisposable)stress)
                        while (stress.MoveNext())
                            yield return stress.Current;
                    if (soak == null) throw new InvalidOperationException("The build soak ended without a report");
                }
                LabAudioSilence.Validate();
                // The saved summary is part of the PASS text, so Probe returns the phase table
                // directly.
                _result = "PASS native island frame profile\n" + state + "\n" + (soak != null ? soak + "\n" : "")
                    + profile.Save(directory, "island-" + workload + "-profile");
            }
            finally
            {
                profile.Dispose();
            }
        }

        /// <summary>Called once per frame before any sampled work; closes the previous frame.</summary>
        internal void Update()
        {
            // Frames outside an open phase are dropped; Largest is the worst per-frame sum for a
            // slot, not the worst single sample.
            if (_phase != null)
            {
                _phase.Frames.Add(Time.unscaledDeltaTime * 1000f);
                for (int slot = 0; slot < SlotCount; slot++)
                {
                    _phase.Total[slot] += _frame[slot];
                    _phase.Largest[slot] = Math.Max(_phase.Largest[slot], _frame[slot]);
                }
            }
            // Clearing here starts the next frame's totals whether or not a phase is open.
            Array.Clear(_frame, 0, _frame.Length);
        }

        void Add(int slot, long started)
        {
            // Converts Stopwatch ticks to milliseconds: at a frequency of 10,000,000, 25,000 ticks
            // add 2.5 ms.
            _frame[slot] += (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
        }

        internal void MarkToolChange()
        {
            _toolChanges++;
            Mark("tool-change");
        }

        internal void MarkEdit(double milliseconds)
        {
            _edits++;
            // Only the count and the longest edit are kept for the summary; each edit's time still
            // appears in the event list.
            _editLongest = Math.Max(_editLongest, milliseconds);
            Mark("edit " + milliseconds.ToString("F2") + "ms");
        }

        internal void MarkGameplayAction(GameplayAction action) => Mark(action.ToString());

        // Events keep their real time and phase, so a reader can pair an input with its result.
        void Mark(string label) => _events.Add((Time.realtimeSinceStartupAsDouble - _created).ToString("F3") + "s "
            + (_phaseName ?? "-") + " frame " + Time.frameCount + " " + label);

        /// <summary>Opens a named phase; phases with the same name are merged.</summary>
        internal void Begin(string phase)
        {
            // Closing first means the previous phase never receives frames from the new one;
            // clearing _frame keeps work timed before Begin out of the phase's first frame.
            End();
            // Reopening an existing name appends to the same Phase, so its frames and totals
            // accumulate across visits.
            if (!_phases.TryGetValue(phase, out _phase)) _phases.Add(phase, _phase = new Phase());
            _phaseName = phase;
            Array.Clear(_frame, 0, _frame.Length);
        }

        internal void End()
        {
            // Work keeps accumulating in _frame after End but is cleared by the next Update
            // without being recorded.
            _phase = null;
            _phaseName = null;
        }

        internal string Describe(string workload) =>
            "ACTIVE island profile " + workload + " scene=" + SceneManager.GetActiveScene().name
            + " graphics=" + SystemInfo.graphicsDeviceType + " targetFrameRate=" + Application.targetFrameRate
            + " screen=" + Screen.width + "x" + Screen.height + " batch=" + Application.isBatchMode;

        /// <summary>Writes the phases and events as a text report and returns its summary.</summary>
        internal string Save(string directory, string name)
        {
            var lines = new List<string>();
            foreach (KeyValuePair<string, Phase> entry in _phases)
            {
                Phase phase = entry.Value;
                float[] sorted = phase.Frames.OrderBy(value => value).ToArray();
                // Nearest-rank lookup on the sorted frame times, clamped to the last index: with
                // 200 frames p50 reads index 100, p95 index 190 and p99 index 198; an empty phase
                // reports 0.
                float At(double fraction) => sorted.Length == 0 ? 0f
                    : sorted[Math.Min(sorted.Length - 1, (int)(fraction * sorted.Length))];
                // A slot's mean is divided by the phase's frame count, with a floor of 1 so an
                // empty phase does not divide by zero.
                lines.Add("phase " + entry.Key + ": " + sorted.Length + " frames, p50/p95/p99/max "
                    + At(.5).ToString("F2") + "/" + At(.95).ToString("F2") + "/" + At(.99).ToString("F2") + "/"
                    + (sorted.Length == 0 ? 0f : sorted[sorted.Length - 1]).ToString("F2") + "ms");
                // Slots are listed by total time, each with its mean per frame and worst frame.
                foreach (int slot in Enumerable.Range(0, SlotCount).Where(slot => phase.Total[slot] > 0d)
                    .OrderByDescending(slot => phase.Total[slot]))
                    lines.Add("  " + SlotNames[slot] + " mean " + (phase.Total[slot] / Math.Max(1, sorted.Length)).ToString("F3")
                        + "ms, worst frame " + phase.Largest[slot].ToString("F3") + "ms");
            }
            // The tool change and edit counts cover the whole profile, not one phase.
            lines.Add("tool changes " + _toolChanges + ", edits " + _edits + " (longest " + _editLongest.ToString("F2") + "ms)");
            string summary = string.Join("\n", lines);
            // Missing folders are created, and a report with the same name is overwritten.
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name + ".txt");
            // The file also holds the event log, while the returned string carries only the
            // summary and the path.
            File.WriteAllText(path, summary + "\n\nevents:\n" + string.Join("\n", _events) + "\n");
            return summary + "\nsaved " + path;
        }

        public void Dispose()
        {
            End();
            // The test leaves Active alone if another profile has already taken its place.
            if (Active == this) Active = null;
        }
    }
}
