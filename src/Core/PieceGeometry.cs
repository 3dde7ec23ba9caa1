/*
 * Compares piece specs, follows one local edit request against a piece's geometry version, and
 * caches edit replies per actor. Same and Matches define equality over cell, kind, rotation,
 * material and the edit fields, and EditCommitState uses them to classify the current piece
 * against its baseline and its proposed edit. The calls go in order: Begin, then Submit, then
 * Inspect, MatchesReply or TimedOut while a request is pending, and Finish or Clear at the end.
 * EditReplyCache keys replies by actor, epoch and request id, and drops stale entries on every
 * call.
 */
using System;
using System.Globalization;

namespace PeakFortnite.Core {
    public static class PieceGeometry {
        /// <summary>
        /// Returns false if either side is null, even when both are null.
        /// </summary>
        public static bool Same(PieceSpec a, PieceSpec b) {
            return a != null && b != null && a.Cell == b.Cell && a.Kind == b.Kind &&
                   a.Rotation == b.Rotation && a.Material == b.Material &&
                   a.EditMask == b.EditMask && a.EditCode == b.EditCode;
        }

        /// <summary>
        /// A negative version never matches, whatever the piece holds.
        /// </summary>
        public static bool Matches(BuildPiece current, PieceSpec expected, int version) {
            return current != null && version >= 0 && current.GeometryVersion == version &&
                   Same(current.Spec, expected);
        }

        /// <summary>
        /// Invariant-culture formatting gives the same colon-joined string for the same spec in any
        /// locale; a null spec gives the literal "missing".
        /// </summary>
        public static string Key(PieceSpec spec) {
            return spec == null ? "missing" : string.Join(":",
                spec.Cell.X.ToString(CultureInfo.InvariantCulture),
                spec.Cell.Y.ToString(CultureInfo.InvariantCulture),
                spec.Cell.Z.ToString(CultureInfo.InvariantCulture),
                ((int)spec.Kind).ToString(CultureInfo.InvariantCulture),
                spec.Rotation.ToString(CultureInfo.InvariantCulture),
                ((int)spec.Material).ToString(CultureInfo.InvariantCulture),
                spec.EditMask.ToString(CultureInfo.InvariantCulture),
                spec.EditCode.ToString(CultureInfo.InvariantCulture));
        }
    }

    public sealed class EditCommitState {
        private PieceSpec _baseline;
        private PieceSpec _proposed;
        public int PieceId { get; private set; }
        public int GeometryVersion { get; private set; }
        public int RequestId { get; private set; }
        public double SentAt { get; private set; }
        public bool Pending { get { return RequestId > 0; } }
        /// <summary>
        /// Each read goes through Copy on the stored baseline; a null baseline gives null.
        /// </summary>
        public PieceSpec Baseline { get { return _baseline == null ? null : _baseline.Copy(); } }

        public void Begin(BuildPiece piece) {
            if (piece == null || piece.Spec == null || piece.Id <= 0 || piece.GeometryVersion < 0)
                throw new ArgumentException("Invalid edit target");
            // Clearing first drops any request still pending for a previous target.
            Clear();
            PieceId = piece.Id;
            GeometryVersion = piece.GeometryVersion;
            _baseline = piece.Spec.Copy();
        }

        public bool Submit(int requestId, int mask, int code, double now) {
            // Requires an earlier Begin and no pending request. The id must be positive, because
            // Pending is true only while RequestId is above zero.
            if (PieceId <= 0 || Pending || requestId <= 0 || double.IsNaN(now) || double.IsInfinity(now) || now < 0)
                return false;
            // The proposal is the baseline with only the edit mask and edit code replaced.
            _proposed = _baseline.Copy();
            _proposed.EditMask = mask;
            _proposed.EditCode = code;
            RequestId = requestId; SentAt = now;
            return true;
        }

        public EditViewState Inspect(BuildPiece current) {
            if (current == null || current.Id != PieceId) return EditViewState.Missing;
            if (PieceGeometry.Matches(current, _baseline, GeometryVersion)) return EditViewState.Unchanged;
            // One version step is expected when the proposal differs from the baseline, and none
            // when it is identical; at int.MaxValue it stays put to avoid overflow. For example,
            // version 4 with a real change expects 5.
            int expectedVersion = GeometryVersion == int.MaxValue
                ? int.MaxValue
                : GeometryVersion + (PieceGeometry.Same(_baseline, _proposed) ? 0 : 1);
            // Changed covers both edits made by others and any piece that no longer matches the
            // baseline while nothing is pending.
            return Pending && current.GeometryVersion == expectedVersion &&
                   PieceGeometry.Same(current.Spec, _proposed)
                ? EditViewState.AwaitingOwnCommit
                : EditViewState.Changed;
        }

        public bool MatchesReply(int requestId, int pieceId) {
            return Pending && RequestId == requestId && PieceId == pieceId;
        }

        public bool TimedOut(double now, double timeout = 8.0) {
            // Only a pending request can time out; with the default of 8, a request sent at 10
            // times out at 18.
            return Pending && !double.IsNaN(now) && !double.IsInfinity(now) && now - SentAt >= timeout;
        }

        /// <summary>
        /// PieceId and the baseline stay set, so Inspect can still compare after the request
        /// resolves.
        /// </summary>
        public void Finish() {
            RequestId = 0;
            SentAt = 0;
            _proposed = null;
        }

        public void Clear() {
            Finish();
            PieceId = 0;
            GeometryVersion = 0;
            _baseline = null;
        }
    }

    public sealed class EditReplyCache {
        private sealed class Entry {
            public string Epoch;
            public string Signature;
            public string Reply;
            public int Id;
            public double Time;
        }
        private const int ActorLimit = 64;
        private const int RepliesPerActor = 32;
        private const double Lifetime = 30;
        private readonly System.Collections.Generic.Dictionary<int,
            System.Collections.Generic.List<Entry>> _actors =
            new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Entry>>();

        public EditReplayLookup Find(int actor, string epoch, int id,
                                     string signature, double now, out string reply) {
            // Pruning first means an expired entry is never replayed.
            reply = null; Prune(now);
            System.Collections.Generic.List<Entry> entries;
            if (!_actors.TryGetValue(actor, out entries)) return EditReplayLookup.Missing;
            foreach (var entry in entries) {
                if (entry.Id != id || entry.Epoch != epoch) continue;
                // The same epoch and id with a different signature is reported as ReusedId rather
                // than replayed.
                if (entry.Signature != signature) return EditReplayLookup.ReusedId;
                reply = entry.Reply;
                return EditReplayLookup.Replay;
            }
            return EditReplayLookup.Missing;
        }

        public void Store(int actor, string epoch, int id, string signature,
                          string reply, double now) {
            Prune(now);
            // Invalid input is ignored after pruning; a null signature is still accepted.
            if (actor <= 0 || id <= 0 || string.IsNullOrEmpty(epoch) || string.IsNullOrEmpty(reply)) return;
            System.Collections.Generic.List<Entry> entries;
            if (!_actors.TryGetValue(actor, out entries)) {
                // A new actor beyond 64 evicts the actor whose first stored entry is oldest.
                if (_actors.Count >= ActorLimit) _actors.Remove(OldestActor());
                entries = new System.Collections.Generic.List<Entry>();
                _actors.Add(actor, entries);
            }
            // An earlier reply with the same epoch and id is replaced. At 32 entries the first one
            // in the list is dropped.
            entries.RemoveAll(e => e.Epoch == epoch && e.Id == id);
            if (entries.Count >= RepliesPerActor) entries.RemoveAt(0);
            entries.Add(new Entry { Epoch = epoch, Id = id, Signature = signature, Reply = reply, Time = now });
        }

        private int OldestActor() {
            int actor = 0;
            double oldest = double.PositiveInfinity;
            foreach (var item in _actors)
                if (item.Value[0].Time < oldest) { oldest = item.Value[0].Time; actor = item.Key; }
            return actor;
        }

        /// <summary>
        /// Entries older than 30 are removed, while those exactly 30 old stay. Empty actors are
        /// collected first and removed after the loop, since the dictionary cannot change during
        /// enumeration.
        /// </summary>
        private void Prune(double now) {
            var empty = new System.Collections.Generic.List<int>();
            foreach (var item in _actors) {
                item.Value.RemoveAll(e => now - e.Time > Lifetime);
                if (item.Value.Count == 0) empty.Add(item.Key);
            }
            foreach (int actor in empty) _actors.Remove(actor);
        }

        public void Clear() { _actors.Clear(); }
    }
}
