/*
 * Turns per-frame input into None, Invalid or Submit and keeps a cooldown for each canonical slot.
 * Step detects a press edge and waits 0.005 after it. It reports an invalid candidate once for
 * each distinct key and rejection, and it reserves the slot for 0.5 before returning Submit. The
 * caller then binds a request id with TrackRequest and resolves it with CompleteRequest. Reserved
 * slots are capped at 128, and the one that expires first is evicted.
 */
using System;
using System.Collections.Generic;

namespace PeakFortnite.Core {
    /// <summary>
    /// Turns press and hold input into placement submissions.  A submitted
    /// slot cannot reissue until its own request has resolved.
    /// </summary>
    public sealed class PlacementInputState {
        /// <summary>
        /// Until ends the slot's cooldown. A RequestId of 0 means no outstanding request, Spec is
        /// the tracked submission, and AwaitingVisibility is set by that outcome.
        /// </summary>
        private readonly Dictionary<string, (double Until, int RequestId, PieceSpec Spec, bool AwaitingVisibility)> _pending =
            new Dictionary<string, (double, int, PieceSpec, bool)>();
        public int PendingSlots { get { return _pending.Count; } }
        public bool RequiresRelease { get { return _requireRelease; } }
        internal bool HasPendingPress { get { return _pendingPress; } }
        public const double UnacknowledgedRetrySeconds = .5;
        public const int MaximumPendingSlots = 128;
        private bool _wasHeld, _pendingPress;
        private bool _requireRelease;
        private double _eligibleAt;
        private string _invalidKey;

        public static string CanonicalSlot(PieceSpec candidate) {
            return candidate == null ? null : SupportGeometry.Slot(candidate);
        }

        public void TrackRequest(PieceSpec submitted, int requestId) {
            string slot = CanonicalSlot(submitted);
            // A request can only be tracked after Step reserved its slot; the cooldown end is
            // kept, not extended.
            if (requestId <= 0 || slot == null || !_pending.TryGetValue(slot, out var pending))
                throw new ArgumentException("The placement request has no reserved slot");
            _pending[slot] = (pending.Until, requestId, submitted.Copy(), false);
        }
        /// <summary>
        /// With sent true the slot is released as Visible; with false it is kept as Rejected.
        /// </summary>
        public bool CompleteRequest(string slot, int requestId, bool sent = true) {
            PieceSpec ignored;
            return CompleteRequest(slot, requestId, out ignored, sent);
        }

        public bool CompleteRequest(string slot, int requestId, out PieceSpec submitted,
                                    bool sent = true) {
            return CompleteRequest(slot, requestId, out submitted,
                sent ? PlacementRequestOutcome.Visible : PlacementRequestOutcome.Rejected);
        }

        public bool CompleteRequest(string slot, int requestId, out PieceSpec submitted,
                                    PlacementRequestOutcome outcome) {
            submitted = null;
            // A reply whose id is not the slot's current request returns false and changes
            // nothing.
            if (requestId <= 0 || slot == null || !_pending.TryGetValue(slot, out var pending) ||
                pending.RequestId != requestId) return false;
            submitted = pending.Spec;
            // A rejected or not yet visible request keeps the slot's cooldown
            // without a request; an accepted request releases the slot.
            if (outcome == PlacementRequestOutcome.Rejected ||
                outcome == PlacementRequestOutcome.AwaitingVisibility) {
                _pending[slot] = (pending.Until, 0, null, outcome == PlacementRequestOutcome.AwaitingVisibility);
            } else {
                _pending.Remove(slot);
            }
            return true;
        }

        public void Reset() {
            _pending.Clear();
            _wasHeld = _pendingPress = false;
            _requireRelease = false;
            _eligibleAt = 0;
            _invalidKey = null;
        }
        /// <summary>
        /// Everything is cleared, and if the button is still held, no action follows until it is
        /// released.
        /// </summary>
        public void SuppressUntilRelease(bool held) {
            Reset();
            _requireRelease = held;
            _wasHeld = held;
        }

        public PlacementInputDecision Step(double now, bool held, bool pressed, PieceSpec candidate,
                                           bool valid, string rejection = null,
                                           bool allowRepeat = true) {
            if (double.IsNaN(now) || double.IsInfinity(now))
                throw new ArgumentOutOfRangeException("now");
            // After a suppression, input is ignored until an explicit release.
            if (_requireRelease) {
                if (held) return PlacementInputDecision.None;
                _requireRelease = false; _wasHeld = false;
                // After the release, a press reported in the same step is still handled.
                if (!pressed) return PlacementInputDecision.None;
            }
            // An edge is a reported press or a hold that began this step.
            bool edge = pressed || (held && !_wasHeld);
            _wasHeld = held;
            if (edge) {
                _invalidKey = null;
                _pendingPress = true;
                _eligibleAt = now + .005;
            }
            // Returns nothing when neither held nor carrying a press, or while still inside the
            // 0.005 delay after an edge.
            if (!held && !_pendingPress || now + 1e-9 < _eligibleAt) return PlacementInputDecision.None;
            // Without repeat, only a fresh press may emit a request.
            if (!allowRepeat && !_pendingPress) return PlacementInputDecision.None;
            if (candidate == null) {
                // While held, the pending press survives so it can fire once a candidate appears.
                if (!held) _pendingPress = false;
                return PlacementInputDecision.None;
            }
            if (!valid) {
                _pendingPress = false;
                string key = PieceGeometry.Key(candidate) + ":" + rejection;
                // Holding on the same rejected spot yields Invalid once and then None, until the
                // key, the reason or a new edge changes it.
                if (key == _invalidKey) return PlacementInputDecision.None;
                _invalidKey = key;
                return PlacementInputDecision.Invalid;
            }
            _invalidKey = null;
            string slot = CanonicalSlot(candidate);
            if (_pending.TryGetValue(slot, out var pending) && now + 1e-9 < pending.Until) {
                // A fresh press during an explicit rejection cooldown may retry
                // at once. An outstanding or not yet visible request must
                // still traverse the ordinary cooldown and never duplicate.
                if (!_pendingPress || pending.RequestId != 0 || pending.AwaitingVisibility) {
                    _pendingPress = false;
                    return PlacementInputDecision.None;
                }
            }
            // A new slot beyond 128 evicts the entry with the earliest Until, whether or not it
            // has a request.
            if (_pending.Count >= MaximumPendingSlots && !_pending.ContainsKey(slot)) {
                string expiring = null;
                double earliest = double.MaxValue;
                foreach (var item in _pending) if (item.Value.Until < earliest) { earliest = item.Value.Until; expiring = item.Key; }
                if (expiring != null) _pending.Remove(expiring);
            }
            // At now 10 the slot is blocked until 10.5, and the next submit is possible from
            // 10.005.
            _pending[slot] = (now + UnacknowledgedRetrySeconds, 0, null, false);
            _pendingPress = false;
            _eligibleAt = now + .005;
            return PlacementInputDecision.Submit;
        }
    }
}
