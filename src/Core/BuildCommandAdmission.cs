/*
 * Decides per actor id whether a build command may proceed, at two checkpoints keyed by the
 * operation string. TryAdmitAtIngress limits "place" with a refilling token bucket and lets
 * everything else through. TryAdmitAtExecution does the reverse, spacing non-place operations at
 * least ActionIntervalSeconds apart. Both keep per-actor state in dictionaries until Clear, and
 * both reject non-positive actor ids and non-finite times.
 */
namespace PeakFortnite.Core
{
    using System.Collections.Generic;
    using System;

    /// <summary>
    /// Per-actor rate limiting of build commands, driven by caller-supplied timestamps:
    /// a token bucket for placements and a minimum interval for every other action.
    /// </summary>
    public sealed class BuildCommandAdmission
    {
        /// <summary>
        /// A fresh bucket starts full, so an actor may place 16 times at one timestamp. After that,
        /// the refill rate of 200 per second allows one more placement every 5 milliseconds.
        /// </summary>
        public const int PlacementBurstCapacity = 16;
        public const double PlacementTokensPerSecond = 200.0;
        public const double ActionIntervalSeconds = 0.07;

        readonly Dictionary<int, Bucket> _placements = new Dictionary<int, Bucket>();
        readonly Dictionary<int, double> _lastAction = new Dictionary<int, double>();

        private sealed class Bucket
        {
            internal double Time;
            internal double Tokens = PlacementBurstCapacity;
        }

        /// <summary>Immediate drop for an implausible placement burst.</summary>
        public bool TryAdmitAtIngress(int actor, string operation, double receivedAt)
        {
            if (actor <= 0 || !Finite(receivedAt)) { return false; }
            if (operation != "place") { return true; }
            Bucket bucket;
            if (!_placements.TryGetValue(actor, out bucket))
            {
                bucket = new Bucket { Time = receivedAt };
                _placements.Add(actor, bucket);
            }
            // The bucket only moves forward in time: an earlier timestamp neither refills it nor
            // rewinds it.
            if (receivedAt > bucket.Time)
            {
                bucket.Tokens = Math.Min(
                    PlacementBurstCapacity,
                    bucket.Tokens + (receivedAt - bucket.Time) * PlacementTokensPerSecond);
                bucket.Time = receivedAt;
            }
            // The 1e-9 slack absorbs rounding in the refill, so a bucket at 0.9999999999 still
            // pays for one placement and is then clamped to zero.
            if (bucket.Tokens + 1e-9 < 1.0) { return false; }
            bucket.Tokens = Math.Max(0.0, bucket.Tokens - 1.0);
            return true;
        }

        /// <summary>Stable drop for flooded non-placement actions.</summary>
        public bool TryAdmitAtExecution(int actor, string operation, double executionAt)
        {
            if (actor <= 0 || !Finite(executionAt)) { return false; }
            if (operation == "place") { return true; } // Placement uses the token bucket only.
            double lastAt;
            if (_lastAction.TryGetValue(actor, out lastAt) &&
                executionAt - lastAt + 1e-9 < ActionIntervalSeconds) { return false; }
            _lastAction[actor] = executionAt;
            return true;
        }

        /// <summary>Clears all rate-limit state.</summary>
        public void Clear()
        {
            _placements.Clear();
            _lastAction.Clear();
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
