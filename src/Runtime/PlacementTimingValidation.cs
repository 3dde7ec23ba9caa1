using System;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Steps the placement input state and the host admission bucket on a synthetic clock and
    /// checks them against the source placement intervals.
    /// </summary>
    internal static class PlacementTimingValidation
    {
        internal static string Run()
        {
            int checks = 0;
            void Check(bool condition, string failure) { checks++; if (!condition) throw new Exception(failure); }
            const double first = SourcePlacementTiming.FirstIntervalSeconds, repeat = SourcePlacementTiming.RepeatIntervalSeconds;
            const double early = 1e-4;
            var state = new PlacementInputState();
            var a = new PieceSpec(new GridCell(0, 0, 0), PieceKind.Wall, 0, BuildMaterial.Wood);
            var b = new PieceSpec(new GridCell(1, 0, 0), PieceKind.Wall, 0, BuildMaterial.Wood);
            string slotA = PlacementInputState.CanonicalSlot(a), slotB = PlacementInputState.CanonicalSlot(b);
            Check(slotA != null && slotA != slotB, "Neighbouring walls must have distinct canonical slots");
            // A press submits only once the first interval has passed.
            double t = 100;
            Check(state.Step(t, true, true, a, true) == PlacementInputDecision.None, "A press submitted before the first interval");
            Check(state.Step(t + first - early, true, false, a, true) == PlacementInputDecision.None, "A press submitted early");
            Check(state.Step(t + first, true, false, a, true) == PlacementInputDecision.Submit, "A press did not submit at the first interval");
            state.TrackRequest(a, 1);
            t += first;
            // Holding on the outstanding slot never duplicates it inside the retry window.
            Check(state.Step(t + repeat, true, false, a, true) == PlacementInputDecision.None, "Holding duplicated an outstanding slot");
            // Holding onto a new slot repeats after the repeat interval.
            Check(state.Step(t + repeat - early, true, false, b, true) == PlacementInputDecision.None, "A held repeat came before the repeat interval");
            Check(state.Step(t + repeat, true, false, b, true) == PlacementInputDecision.Submit, "A held repeat did not submit at the repeat interval");
            state.TrackRequest(b, 2);
            t += repeat;
            Check(state.PendingSlots == 2, "Both submitted slots must stay reserved");
            // A visible result releases its slot, so holding back onto it submits again.
            Check(state.CompleteRequest(slotA, 1, out PieceSpec submitted, PlacementRequestOutcome.Visible) &&
                PieceGeometry.Same(submitted, a), "The visible result did not resolve the first request");
            Check(state.Step(t + repeat, true, false, a, true) == PlacementInputDecision.Submit, "A visible slot did not accept a new hold");
            state.TrackRequest(a, 3);
            t += repeat;
            double submittedA = t;
            // A rejected slot keeps its cooldown for holds, but a fresh press retries at once.
            Check(state.CompleteRequest(slotB, 2, false), "The rejected result did not resolve the second request");
            Check(state.Step(t + repeat, true, false, b, true) == PlacementInputDecision.None, "A held input retried a rejected slot");
            Check(state.Step(t + repeat, false, false, b, true) == PlacementInputDecision.None, "A release submitted");
            Check(state.Step(t + 2 * repeat, true, true, b, true) == PlacementInputDecision.None &&
                state.Step(t + 2 * repeat + first, true, false, b, true) == PlacementInputDecision.Submit,
                "A fresh press did not retry the rejected slot after the first interval");
            t += 2 * repeat + first;
            // An unacknowledged request is retried only after the retry window.
            Check(state.Step(submittedA + PlacementInputState.UnacknowledgedRetrySeconds - early, true, false, a, true) == PlacementInputDecision.None,
                "An unacknowledged slot retried inside its window");
            Check(state.Step(submittedA + PlacementInputState.UnacknowledgedRetrySeconds, true, false, a, true) == PlacementInputDecision.Submit,
                "An unacknowledged slot was not retried after its window");
            // The same invalid candidate and reason are reported once.
            state.Reset();
            Check(state.Step(200, true, true, a, false, "blocked") == PlacementInputDecision.None &&
                state.Step(200 + first, true, false, a, false, "blocked") == PlacementInputDecision.Invalid &&
                state.Step(200 + first + repeat, true, false, a, false, "blocked") == PlacementInputDecision.None,
                "An invalid candidate was not reported exactly once");
            // The host admits one burst, then refills at its token rate.
            var admission = new BuildCommandAdmission();
            int admitted = 0;
            for (int i = 0; i < BuildCommandAdmission.PlacementBurstCapacity + 1; i++)
                if (admission.TryAdmitAtIngress(1, "place", 10)) admitted++;
            Check(admitted == BuildCommandAdmission.PlacementBurstCapacity, "The placement burst admitted " + admitted);
            double token = 1 / BuildCommandAdmission.PlacementTokensPerSecond;
            Check(!admission.TryAdmitAtIngress(1, "place", 10 + token * .5) && admission.TryAdmitAtIngress(1, "place", 10 + token * 1.5),
                "The placement bucket did not refill at its token rate");
            // Other actions keep a minimum interval, and placements bypass it at execution.
            Check(admission.TryAdmitAtExecution(1, "edit", 20) && !admission.TryAdmitAtExecution(1, "edit", 20 + BuildCommandAdmission.ActionIntervalSeconds - early) &&
                admission.TryAdmitAtExecution(1, "edit", 20 + BuildCommandAdmission.ActionIntervalSeconds) && admission.TryAdmitAtExecution(1, "place", 20),
                "Non-placement actions did not keep their minimum interval");
            return "PASS placement timing: " + checks + " checks; first/repeat " + (first * 1000).ToString("F0") + "/" +
                (repeat * 1000).ToString("F0") + " ms, retry " + PlacementInputState.UnacknowledgedRetrySeconds.ToString("F1") +
                " s, burst " + BuildCommandAdmission.PlacementBurstCapacity + " at " + BuildCommandAdmission.PlacementTokensPerSecond.ToString("F0") + "/s";
        }
    }
}
