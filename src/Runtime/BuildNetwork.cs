/*
 * Routes building traffic between players over one custom Photon event. The master client is the
 * authority, and so is any instance that is offline or not in a room. Other peers send commands
 * and snapshot requests to the master, and the authority sends back per-actor results and state
 * JSON, which is split into numbered chunks and rebuilt on the receiver. When the target is the
 * local player, or the local player is the authority, a send raises the matching event directly
 * and skips the network. Tick must run regularly: it moves the handler to a new Photon client,
 * resets state when the room or master changes, and expires stalled transfers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    public sealed class BuildNetwork : IDisposable
    {
        /// <summary>
        /// Every packet starts with Protocol and ProtocolVersion, and OnEvent drops any packet
        /// whose code, protocol or version does not match.
        /// </summary>
        const byte EventCode = 173;
        const string Protocol = "PeakFortnite.Build";
        const int ProtocolVersion = 1;
        /// <summary>
        /// Counts UTF-16 characters, not bytes. Sends are already capped at 2,097,152 characters,
        /// so a state needs at most 88 chunks (2,097,152 / 24,000 rounded up), which is under
        /// MaxChunks; on receive, MaxChunks limits how large an array a sender can make us
        /// allocate.
        /// </summary>
        const int ChunkChars = 24000;
        const int MaxBytes = 2097152;
        const int MaxChunks = 96;
        const int MaxCommandBytes = 65536;
        const int MaxReplyBytes = 8192;
        /// <summary>
        /// At most four partly received snapshots are held. A chunk that would start a fifth clears
        /// them all and asks for a fresh snapshot.
        /// </summary>
        const int MaxTransfers = 4;
        /// <summary>
        /// Ids of the last 16 finished transfers are kept so that late duplicate chunks do not
        /// start them again.
        /// </summary>
        const int CompletedTransferLimit = 16;
        /// <summary>
        /// Measured from the first chunk of a transfer; Tick drops any transfer older than this.
        /// </summary>
        const double TransferSeconds = 15;

        readonly Dictionary<int, Transfer> _transfers = new Dictionary<int, Transfer>();
        readonly Queue<int> _completedTransfers = new Queue<int>(CompletedTransferLimit);
        /// <summary>
        /// The authority uses this to accept at most one snapshot request per second from each
        /// actor.
        /// </summary>
        readonly Dictionary<int, double> _lastSnapshotRequest = new Dictionary<int, double>();
        readonly ManualLogSource _log;

        LoadBalancingClient _client;
        Room _room;
        int _master;
        int _nextTransfer;
        /// <summary>
        /// Starts far in the past so the first request always passes the one-second throttle.
        /// </summary>
        double _lastOwnSnapshotRequest = -100;
        bool _disposed;

        public bool InRoom => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null;
        public bool IsAuthority => !InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;
        /// <summary>
        /// Falls back to 1 when there is no local player or its actor number is not positive.
        /// </summary>
        public int LocalActor => PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber > 0 ? PhotonNetwork.LocalPlayer.ActorNumber : 1;
        public int MasterActor => InRoom && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : LocalActor;

        public event Action<int, string> CommandReceived;
        public event Action<string> StateReceived;
        public event Action<string> EditResultReceived;
        internal event Action<string> PlacementResultReceived;
        internal event Action<string> WeakSpotReceived;
        public event Action<int> SnapshotRequested;
        public event Action RoomReset;
        public event Action AuthorityChanged;

        public BuildNetwork(ManualLogSource log)
        {
            _log = log;
            EnsureSubscribed();
        }

        public bool SendCommand(string json)
        {
            // The authority handles its own command at once with LocalActor as the sender. A
            // non-authority is always in a room, so it forwards the command to the master, and the
            // result is RaiseEvent's.
            if (_disposed || !ValidSize(json, MaxCommandBytes)) return false;
            if (IsAuthority)
            {
                CommandReceived?.Invoke(LocalActor, json);
                return true;
            }
            return Raise(new object[] { Protocol, ProtocolVersion, "command", json }, MasterActor);
        }

        public bool SendEditResult(int actor, string json)
        {
            // Only the authority replies. A reply to itself is raised locally; a reply to another
            // actor is sent only if that actor is in the current room.
            if (_disposed || !IsAuthority || !ValidSize(json, MaxReplyBytes)) return false;
            if (actor == LocalActor)
            {
                EditResultReceived?.Invoke(json);
                return true;
            }
            return IsMember(actor) && Raise(new object[] { Protocol, ProtocolVersion, "edit-result", json }, actor);
        }

        internal bool SendPlacementResult(int actor, string json)
        {
            if (_disposed || !IsAuthority || !ValidSize(json, MaxReplyBytes)) return false;
            if (actor == LocalActor)
            {
                PlacementResultReceived?.Invoke(json);
                return true;
            }
            return IsMember(actor) && Raise(new object[] { Protocol, ProtocolVersion, "placement-result", json }, actor);
        }

        internal void SendWeakSpot(int actor, string json)
        {
            if (_disposed || !IsAuthority || !ValidSize(json, MaxReplyBytes)) return;
            if (actor == LocalActor)
            {
                WeakSpotReceived?.Invoke(json);
                return;
            }
            if (IsMember(actor)) Raise(new object[] { Protocol, ProtocolVersion, "weak-spot", json }, actor);
        }

        public void BroadcastState(string json)
        {
            // Raises StateReceived locally first so the authority applies its own state, then
            // sends chunks to every other player (target 0) when online.
            if (_disposed || !IsAuthority || !ValidSize(json, MaxBytes)) return;
            StateReceived?.Invoke(json);
            if (InRoom && !PhotonNetwork.OfflineMode) SendChunks(json, 0);
        }

        public void SendState(int targetActor, string json)
        {
            if (_disposed || !IsAuthority || !ValidSize(json, MaxBytes)) return;
            if (targetActor == LocalActor)
            {
                StateReceived?.Invoke(json);
                return;
            }
            if (InRoom && IsMember(targetActor)) SendChunks(json, targetActor);
        }

        public void RequestSnapshot()
        {
            if (_disposed) return;
            double now = Now;
            // Requests are throttled to one per second on the sending side; the master throttles
            // again per sender.
            if (now - _lastOwnSnapshotRequest < 1) return;
            _lastOwnSnapshotRequest = now;

            if (IsAuthority)
            {
                SnapshotRequested?.Invoke(LocalActor);
                return;
            }
            Raise(new object[] { Protocol, ProtocolVersion, "snapshot" }, MasterActor);
        }

        public void Tick()
        {
            if (_disposed) return;
            EnsureSubscribed();
            RefreshContext();
            if (_transfers.Count == 0) return;

            double now = Now;
            List<int> expired = null;
            foreach (KeyValuePair<int, Transfer> pair in _transfers)
            {
                // For example, a transfer that started at 10.0 s is dropped on the first Tick
                // after 25.0 s.
                if (now - pair.Value.Started <= TransferSeconds) continue;
                if (expired == null) expired = new List<int>();
                expired.Add(pair.Key);
            }
            if (expired == null) return;

            // Removal waits until after the loop because the dictionary cannot change while it is
            // being enumerated.
            foreach (int id in expired) _transfers.Remove(id);
            _log?.LogWarning("Incomplete building snapshot expired; requesting a fresh snapshot.");
            RequestSnapshot();
        }

        void RefreshContext()
        {
            Room room = InRoom ? PhotonNetwork.CurrentRoom : null;
            int master = MasterActor;
            bool roomChanged = room != _room;
            // Leaving a room counts as a room change. A master change is noticed only while in a
            // room.
            if (!roomChanged && (room == null || master == _master)) return;

            _room = room;
            _master = master;
            // Partial transfers, completed ids and throttles all belong to the old room or master,
            // so they are cleared.
            _transfers.Clear();
            _completedTransfers.Clear();
            _lastSnapshotRequest.Clear();
            _lastOwnSnapshotRequest = -100;
            if (roomChanged) RoomReset?.Invoke();
            else AuthorityChanged?.Invoke();
            // _lastOwnSnapshotRequest was just reset, so this request passes the throttle.
            if (room != null) RequestSnapshot();
        }

        void EnsureSubscribed()
        {
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            // Compares by reference, so the handler moves over whenever
            // PhotonNetwork.NetworkingClient is a different object.
            if (client == _client) return;
            if (_client != null) _client.EventReceived -= OnEvent;
            _client = client;
            if (_client != null) _client.EventReceived += OnEvent;
        }

        void SendChunks(string json, int targetActor)
        {
            // Rounds up. For example, 50,000 characters give (50,000 + 23,999) / 24,000 = 3 chunks
            // of 24,000, 24,000 and 2,000; an empty string still sends one empty chunk.
            int count = Math.Max(1, (json.Length + ChunkChars - 1) / ChunkChars);
            if (count > MaxChunks) return;
            // Receivers key partial transfers by this id.
            int transfer = ++_nextTransfer;
            for (int index = 0; index < count; index++)
            {
                int start = index * ChunkChars;
                string chunk = json.Substring(start, Math.Min(ChunkChars, json.Length - start));
                // Layout: protocol, version, "state", transfer id, index, count, chunk.
                // ReceiveChunk accepts only this 7-element form.
                if (!Raise(new object[] { Protocol, ProtocolVersion, "state", transfer, index, count, chunk }, targetActor))
                {
                    _log?.LogWarning("Building snapshot send failed; peer must request a fresh snapshot.");
                    // The remaining chunks are not sent, so a receiver's partial transfer waits
                    // until Tick expires it after 15 seconds.
                    return;
                }
            }
        }

        bool Raise(object[] packet, int targetActor)
        {
            if (!InRoom) return false;
            RaiseEventOptions options = new RaiseEventOptions();
            // A target of 0 or less goes to every other player; otherwise only to that actor.
            // Sending is always reliable.
            if (targetActor > 0) options.TargetActors = new[] { targetActor };
            else options.Receivers = ReceiverGroup.Others;
            return PhotonNetwork.RaiseEvent(EventCode, packet, options, SendOptions.SendReliable);
        }

        void OnEvent(EventData ev)
        {
            if (_disposed || !InRoom || ev.Code != EventCode || !(ev.CustomData is object[] data) || data.Length < 3 ||
                data[0] as string != Protocol || !(data[1] is int version) || version != ProtocolVersion || !(data[2] is string kind))
            {
                return;
            }
            int actor = ev.Sender;
            // Ignores packets from itself and from senders not in the current room.
            if (actor == LocalActor || !IsMember(actor)) return;

            try
            {
                // Refreshes first so the authority and master checks below use the current master.
                RefreshContext();
                if (_disposed || !InRoom) return;
                // Commands and snapshot requests are accepted only by the authority. Results and
                // state are accepted only by a non-authority, and only from the current master.
                if (kind == "command" && IsAuthority && data.Length == 4 && data[3] is string command && ValidSize(command, MaxCommandBytes))
                    CommandReceived?.Invoke(actor, command);
                else if (kind == "snapshot" && IsAuthority && data.Length == 3)
                {
                    double now = Now;
                    if (_lastSnapshotRequest.TryGetValue(actor, out double lastRequest) && now - lastRequest < 1) return;
                    _lastSnapshotRequest[actor] = now;
                    SnapshotRequested?.Invoke(actor);
                }
                else if (kind == "edit-result" && !IsAuthority && actor == MasterActor && data.Length == 4 &&
                         data[3] is string result && ValidSize(result, MaxReplyBytes))
                    EditResultReceived?.Invoke(result);
                else if (kind == "placement-result" && !IsAuthority && actor == MasterActor && data.Length == 4 &&
                         data[3] is string placementResult && ValidSize(placementResult, MaxReplyBytes))
                    PlacementResultReceived?.Invoke(placementResult);
                else if (kind == "weak-spot" && !IsAuthority && actor == MasterActor && data.Length == 4 &&
                         data[3] is string weakSpot && ValidSize(weakSpot, MaxReplyBytes))
                    WeakSpotReceived?.Invoke(weakSpot);
                else if (kind == "state" && !IsAuthority && actor == MasterActor) ReceiveChunk(data);
            }
            catch (Exception exception) { _log?.LogWarning("Building network message failed: " + exception.Message); }
        }

        void ReceiveChunk(object[] data)
        {
            // Drops any malformed chunk: wrong element count or types, count outside 1..MaxChunks,
            // index out of range, or chunk over ChunkChars.
            if (data.Length != 7 || !(data[3] is int id) || !(data[4] is int index) || !(data[5] is int count) ||
                !(data[6] is string chunk) || count < 1 || count > MaxChunks || index < 0 || index >= count || chunk.Length > ChunkChars)
            {
                return;
            }
            // A duplicate chunk of a transfer that already finished is ignored.
            if (_completedTransfers.Contains(id)) return;

            if (!_transfers.TryGetValue(id, out Transfer transfer))
            {
                if (_transfers.Count >= MaxTransfers)
                {
                    _transfers.Clear();
                    RequestSnapshot();
                    return;
                }
                transfer = new Transfer(count, Now);
                _transfers.Add(id, transfer);
            }
            // A chunk whose count differs from the first chunk's count makes the transfer
            // unusable, so it is discarded and a fresh snapshot is requested.
            if (transfer.Chunks.Length != count)
            {
                _transfers.Remove(id);
                RequestSnapshot();
                return;
            }
            // Repeated indices are skipped so that Received counts distinct chunks.
            if (transfer.Chunks[index] != null) return;

            transfer.Chunks[index] = chunk;
            transfer.Bytes += Encoding.UTF8.GetByteCount(chunk);
            transfer.Received++;
            // Over the UTF-8 size limit, the transfer is dropped without asking for a new one.
            if (transfer.Bytes > MaxBytes)
            {
                _transfers.Remove(id);
                return;
            }
            if (transfer.Received != count) return;

            _transfers.Remove(id);
            // Chunks join in index order however they arrived.
            string json = string.Concat(transfer.Chunks);
            if (!ValidSize(json, MaxBytes)) return;
            // The queue is kept at 16 ids by dropping the oldest.
            if (_completedTransfers.Count == CompletedTransferLimit) _completedTransfers.Dequeue();
            _completedTransfers.Enqueue(id);
            StateReceived?.Invoke(json);
        }

        bool IsMember(int actor)
        {
            return actor > 0 && InRoom && PhotonNetwork.CurrentRoom.Players.ContainsKey(actor);
        }

        static bool ValidSize(string text, int maxBytes)
        {
            // The character-length check rejects cheaply first, because the UTF-8 byte count is
            // never less than the UTF-16 length. Null text fails.
            return text != null && text.Length <= maxBytes && Encoding.UTF8.GetByteCount(text) <= maxBytes;
        }

        /// <summary>
        /// Real seconds since startup, unaffected by time scale.
        /// </summary>
        static double Now => Time.realtimeSinceStartupAsDouble;

        public void Dispose()
        {
            // Safe to call twice. It unsubscribes and clears every handler, so no events fire
            // after disposal.
            if (_disposed) return;
            _disposed = true;
            if (_client != null) _client.EventReceived -= OnEvent;
            _client = null;
            _transfers.Clear();
            _completedTransfers.Clear();
            _lastSnapshotRequest.Clear();
            CommandReceived = null; StateReceived = null; EditResultReceived = null; PlacementResultReceived = null; WeakSpotReceived = null; SnapshotRequested = null;
            RoomReset = null; AuthorityChanged = null;
        }

        sealed class Transfer
        {
            /// <summary>
            /// One slot per chunk index; Bytes and Received are updated together in ReceiveChunk.
            /// </summary>
            public readonly string[] Chunks;
            public readonly double Started;
            public int Bytes;
            public int Received;

            public Transfer(int count, double started)
            {
                Chunks = new string[count];
                Started = started;
            }
        }
    }
}
