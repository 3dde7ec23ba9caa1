using System;
using System.Collections.Generic;

namespace PeakFortnite.Core {
    /// <summary>
    /// Bounds deferred command processing. The caller drains a single
    /// per-frame snapshot; packets enqueued during execution therefore wait
    /// for the next batch instead of extending the current one.
    /// </summary>
    public sealed class FixedCommandQueue {
        /// <summary>
        /// Payloads longer than 65536 characters are refused at enqueue.
        /// </summary>
        public const int MaximumPayloadCharacters = 64 * 1024;
        private readonly struct Entry {
            internal readonly int Actor;
            internal readonly string Json;
            internal Entry(int actor, string json) { Actor = actor; Json = json; }
        }
        private readonly int _capacity;
        private readonly Queue<Entry> _queue = new Queue<Entry>();
        private uint _generation;
        private bool _processing;

        public FixedCommandQueue(int capacity = 256) {
            if (capacity < 1 || capacity > 4096)
                throw new ArgumentOutOfRangeException("capacity");
            _capacity = capacity;
        }

        public int Count { get { return _queue.Count; } }

        public bool TryEnqueue(int actor, string json) {
            // A full queue or an oversized payload is rejected; commands
            // already queued are never discarded.
            if (actor <= 0 || string.IsNullOrEmpty(json) ||
                json.Length > MaximumPayloadCharacters || _queue.Count >= _capacity)
                return false;
            _queue.Enqueue(new Entry(actor, json));
            return true;
        }

        /// <summary>
        /// Executes the commands currently queued exactly once. A nested call
        /// returns at once, and a clear during execution ends the batch.
        /// </summary>
        public int ProcessBatch(Action<int, string> execute) {
            if (execute == null) throw new ArgumentNullException("execute");
            if (_processing) return 0;
            _processing = true;
            int snapshot = _queue.Count, handled = 0;
            // Clear bumps the generation, and the loop compares it so a Clear from inside a
            // command stops the batch.
            uint generation = _generation;
            try {
                for (int i = 0; i < snapshot && generation == _generation && _queue.Count > 0; i++) {
                    Entry entry = _queue.Dequeue();
                    // Counted before execution, so a command that throws still counts, and its
                    // entry has already left the queue.
                    handled++;
                    execute(entry.Actor, entry.Json);
                }
                return handled;
            }
            finally {
                _processing = false;
            }
        }

        /// <summary>
        /// Wrap-around is harmless because only equality with the captured value matters.
        /// </summary>
        public void Clear() { _queue.Clear(); unchecked { _generation++; } }
    }
}
