using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using PeakFortnite.Core;
using PeakFortnite.Example;
using PeakFortnite.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PeakFortnite.Tests.Jobs
{
    /// <summary>
    /// Host-authoritative sync (a local client's command through admission, the fixed-step queue
    /// and the host's replies and snapshot) and world snapshots out (probe, the session guard's
    /// snapshot before close) and back (restoreworld from world-backup.json).
    /// </summary>
    [Collection("Plugin")]
    public class SyncAndSnapshotTests(PluginHost host)
    {
        static BuildSession Session => Plugin.Instance.Session;

        [Fact]
        public void A_client_placement_passes_admission_and_the_queue_and_the_host_snapshot_carries_it()
        {
            var session = Session;
            var queue = Queue(session);
            var before = session.World.Snapshot();
            int wood = session.World.Inventories[session.Network.LocalActor].Wood;
            var replies = new List<BuildPlacementResult>();
            var states = new List<string>();
            session.PlacementResultReceived += replies.Add;
            session.Network.StateReceived += states.Add;
            try
            {
                var command = session.CreatePlacementRequest(new PieceSpec(new GridCell(0, 0, 1), PieceKind.Wall, 0, BuildMaterial.Wood));
                Assert.True(session.Request(command));
                // Admitted at ingress and queued: the world changes only in the host's fixed step.
                Assert.Equal(1, queue.Count);
                Assert.Equal(before.Revision, session.World.Revision);
                LabHost.Step(5);
                Assert.Equal(0, queue.Count);
                var reply = Assert.Single(replies);
                Assert.Equal(command.RequestId, reply.RequestId);
                Assert.True(reply.PieceId > 0, reply.Reason);
                Assert.True(session.Visuals[reply.PieceId] != null);
                Assert.Equal(wood - 10, session.World.Inventories[session.Network.LocalActor].Wood);

                // A snapshot request reaches the host, which sends its full state back; a guest's
                // world takes it as it stands.
                // (Requests are held to one a second; another test's may have just gone.)
                for (var until = DateTime.UtcNow.AddSeconds(2); states.Count == 0 && DateTime.UtcNow < until; Thread.Sleep(50))
                    session.Network.RequestSnapshot();
                var state = BuildSerializer.Deserialize<BuildState>(Assert.Single(states));
                Assert.True(state.Full && state.Initialized);
                Assert.Equal(LabHost.SceneName, state.Scene);
                Assert.Equal(session.Origin, state.Origin);
                Assert.Contains(state.World.Pieces, piece => piece.Id == reply.PieceId && PieceGeometry.Same(piece.Spec, command.Spec));
                var guest = new BuildWorld(session.World.Options);
                Assert.True(guest.ApplySnapshot(state.World, out string why), why);
                Assert.Equal(session.World.Pieces.Keys.Order(), guest.Pieces.Keys.Order());
            }
            finally
            {
                session.PlacementResultReceived -= replies.Add;
                session.Network.StateReceived -= states.Add;
                Restore(session, before);
            }
        }

        [Fact]
        public void The_host_replays_a_repeated_placement_and_drops_reused_ids_other_protocols_echoes_and_bursts()
        {
            var session = Session;
            var queue = Queue(session);
            var before = session.World.Snapshot();
            int wood = session.World.Inventories[session.Network.LocalActor].Wood;
            var replies = new List<BuildPlacementResult>();
            session.PlacementResultReceived += replies.Add;
            try
            {
                var first = session.CreatePlacementRequest(new PieceSpec(new GridCell(0, 0, 1), PieceKind.Wall, 0, BuildMaterial.Wood));
                var reused = session.CreatePlacementRequest(new PieceSpec(new GridCell(0, 0, 1), PieceKind.Wall, 1, BuildMaterial.Wood));
                reused.RequestId = first.RequestId;
                var malformed = session.CreatePlacementRequest(first.Spec);
                malformed.Spec = null;
                var otherProtocol = session.CreatePlacementRequest(first.Spec);
                otherProtocol.Protocol = 2;
                foreach (var command in new[] { first, first, reused, malformed, otherProtocol })
                    Assert.True(session.Request(command));
                // The room hands a raised event back to its sender; the host takes no echo of its own.
                Assert.True(PhotonNetwork.RaiseEvent(173, new object[] { "PeakFortnite.Build", 1, "command", BuildSerializer.Serialize(first) },
                    new RaiseEventOptions { TargetActors = [session.Network.LocalActor] }, SendOptions.SendReliable));
                // Another protocol and the echo never enter the queue; the rest wait for the fixed step.
                Assert.Equal(4, queue.Count);
                LabHost.Step(5);
                // The repeat gets the first reply again, the reused id none, the malformed one a reason.
                Assert.Equal(new[] { first.RequestId, first.RequestId, malformed.RequestId }, replies.Select(reply => reply.RequestId));
                Assert.True(replies[0].PieceId > 0 && replies[1].PieceId == replies[0].PieceId && replies[2].PieceId == 0);
                Assert.Equal("That selection is not a Fortnite building pattern", replies[2].Reason);
                Assert.Equal(before.Pieces.Length + 1, session.World.Pieces.Count);
                Assert.Equal(wood - 10, session.World.Inventories[session.Network.LocalActor].Wood);

                // A burst past the placement bucket is refused at ingress with a notice.
                LabHost.Step(10);
                replies.Clear();
                var far = new PieceSpec(new GridCell(0, 0, 40), PieceKind.Wall, 0, BuildMaterial.Wood);
                for (int i = 0; i <= BuildCommandAdmission.PlacementBurstCapacity; i++)
                    session.Request(session.CreatePlacementRequest(far));
                Assert.Equal(BuildCommandAdmission.PlacementBurstCapacity, queue.Count);
                Assert.Equal("Placement requests are arriving too quickly; try again shortly", session.Notice);
                LabHost.Step(10);
                Assert.Equal(BuildCommandAdmission.PlacementBurstCapacity, replies.Count);
                Assert.All(replies, reply => Assert.Equal("Out of building range", reply.Reason));
            }
            finally
            {
                session.PlacementResultReceived -= replies.Add;
                Restore(session, before);
            }
        }

        [Fact]
        public void Probe_gives_the_world_snapshot_and_restoreworld_brings_it_back_from_world_backup()
        {
            string backup = Path.Combine(host.Mailbox, "world-backup.json");
            string original = SnapshotLine(host.Send("probe"));
            try
            {
                Assert.StartsWith("Original-material construction demo started", host.Send("demowalls"));
                // The backup is taken once the wood wall stands (it builds in 4 s, on the world's clock).
                PluginHost.RunUntil(() => !Session.World.Pieces.Values.Any(piece => piece.Spec.Material == BuildMaterial.Wood && piece.IsConstructing));
                string built = host.Send("probe");
                Assert.Contains(" pieces=3 ", built);
                var saved = BuildSerializer.Deserialize<WorldSnapshot>(SnapshotLine(built));
                Assert.Equal(3, saved.Pieces.Length);
                // A backup from older rules keeps its health ratio under today's cap.
                var wood = saved.Pieces.Single(piece => piece.Spec.Material == BuildMaterial.Wood);
                wood.MaxHealth = 100f;
                wood.Health = 50f;
                File.WriteAllText(backup, BuildSerializer.Serialize(saved));
                Assert.Equal("Original pre-demo world/resources restored", host.Send("demoreset"));
                Assert.Contains(" pieces=0 ", host.Send("probe"));

                Assert.Equal("Restored 3 lab structures; 1 legacy shape health caps migrated; original backup preserved", host.Send("restoreworld"));
                var restored = BuildSerializer.Deserialize<WorldSnapshot>(SnapshotLine(host.Send("probe")));
                Assert.Equal(saved.Pieces.Select(piece => (piece.Id, PieceGeometry.Key(piece.Spec))), restored.Pieces.Select(piece => (piece.Id, PieceGeometry.Key(piece.Spec))));
                var woodNow = restored.Pieces.Single(piece => piece.Id == wood.Id);
                Assert.Equal((150f, 75f), (woodNow.MaxHealth, woodNow.Health));
                Assert.All(restored.Pieces, piece => Assert.True(Session.Visuals[piece.Id] != null));
                Assert.True(File.Exists(backup));
            }
            finally
            {
                host.Send("demoreset");
                File.WriteAllText(backup, original);
                Assert.StartsWith("Restored 0 lab structures", host.Send("restoreworld"));
                host.Send("stow");
                File.Delete(backup);
            }
        }

        [Fact]
        public void Restoreworld_refuses_a_missing_or_invalid_backup_and_leaves_the_world_alone()
        {
            string backup = Path.Combine(host.Mailbox, "world-backup.json");
            string before = SnapshotLine(host.Send("probe"));
            int revision = Session.World.Revision;
            try
            {
                File.Delete(backup);
                Assert.StartsWith("FAIL System.IO.FileNotFoundException", host.Send("restoreworld"));
                File.WriteAllText(backup, "{\"Pieces\":null}");
                Assert.StartsWith("FAIL System.IO.InvalidDataException: Invalid lab world backup", host.Send("restoreworld"));
                // Two pieces in one slot: the world refuses the whole snapshot.
                var twice = BuildSerializer.Deserialize<WorldSnapshot>(before);
                var wall = new PieceSpec(new GridCell(0, 0, 2), PieceKind.Wall, 0, BuildMaterial.Wood, -1, true);
                twice.Pieces = [Piece(1, wall), Piece(2, wall)];
                twice.NextId = 3;
                File.WriteAllText(backup, BuildSerializer.Serialize(twice));
                Assert.StartsWith("FAIL System.IO.InvalidDataException: Duplicate piece in snapshot.", host.Send("restoreworld"));
                Assert.Equal(revision, Session.World.Revision);
                Assert.Equal(before, WithoutClock(SnapshotLine(host.Send("probe")), before));
            }
            finally { File.Delete(backup); }
        }

        [Fact]
        public void The_session_guard_writes_the_snapshot_before_close_at_its_deadline()
        {
            var session = Session;
            string deadline = Path.Combine(host.Mailbox, "autoclose-utc.txt");
            string written = Path.Combine(host.Mailbox, "session-before-close.txt");
            var owners = new List<GameObject>();
            int quits = 0;
            // The plug-in's own callback first stows and releases everything (PrepareToQuit), which
            // would end this shared session; this one gives the same snapshot without it.
            Func<string> snapshot = () => "scene=" + LabHost.SceneName + " origin=" + session.Origin + "\n" +
                BuildSerializer.Serialize(session.World.Snapshot());
            bool Arm(DateTime at)
            {
                File.WriteAllText(deadline, at.ToString("O"));
                var owner = new GameObject("Lab session guard");
                owners.Add(owner);
                LabSessionGuard.Arm(owner, host.Mailbox, snapshot, () => quits++);
                return owner.GetComponent<LabSessionGuard>() != null;
            }
            try
            {
                // Deadlines in the past or more than 16 minutes ahead never arm the guard.
                Assert.False(Arm(DateTime.UtcNow.AddMinutes(-1)));
                Assert.False(Arm(DateTime.UtcNow.AddMinutes(17)));
                Assert.True(Arm(DateTime.UtcNow.AddSeconds(0.5)));
                var until = DateTime.UtcNow.AddSeconds(10);
                while (quits == 0 && DateTime.UtcNow < until) { LabHost.Step(); Thread.Sleep(10); }
                Assert.Equal(1, quits);
                string[] lines = File.ReadAllLines(written);
                Assert.True(DateTime.TryParse(lines[0], out _));
                Assert.Equal("scene=Airport origin=" + session.Origin, lines[1]);
                Assert.Equal(WithoutClock(BuildSerializer.Serialize(session.World.Snapshot()), lines[2]), lines[2]);
                // The guard took its own deadline file away.
                Assert.False(File.Exists(deadline));
                LabHost.Step(5);
                Assert.Equal(1, quits);
            }
            finally
            {
                foreach (var owner in owners) UnityEngine.Object.Destroy(owner);
                LabHost.Step();
                File.Delete(deadline);
                File.Delete(written);
            }
        }

        /// <summary>A scene loaded again under its name is a new scene: the session drops the old world and its pieces.</summary>
        [Fact]
        public void A_scene_loaded_again_under_its_name_starts_a_new_world()
        {
            var session = Session;
            var before = session.World.Snapshot();
            var scene = SceneManager.GetActiveScene();
            var again = SceneManager.LoadSceneNow(scene.name, LoadSceneMode.Additive);
            try
            {
                Assert.True(session.Request(session.CreatePlacementRequest(new PieceSpec(new GridCell(0, 0, 1), PieceKind.Wall, 0, BuildMaterial.Wood))));
                LabHost.Step(5);
                Assert.NotEmpty(session.Visuals);
                SceneManager.SetActiveScene(again);
                LabHost.Step(2);
                Assert.Empty(session.World.Pieces);
                Assert.Empty(session.Visuals);
            }
            finally
            {
                SceneManager.SetActiveScene(scene);
                SceneManager.UnloadSceneAsync(again);
                Restore(session, before);
            }
        }

        static FixedCommandQueue Queue(BuildSession session) => (FixedCommandQueue)typeof(BuildSession)
            .GetField("_commandQueue", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(session);

        static string SnapshotLine(string probe) => probe.Substring(probe.IndexOf('\n') + 1);

        /// <summary>The probe's snapshot with the clock of another, so two probes of one world compare equal.</summary>
        static string WithoutClock(string snapshot, string clockFrom)
        {
            var world = BuildSerializer.Deserialize<WorldSnapshot>(snapshot);
            world.Now = BuildSerializer.Deserialize<WorldSnapshot>(clockFrom).Now;
            return BuildSerializer.Serialize(world);
        }

        static BuildPiece Piece(int id, PieceSpec spec) =>
            new() { Id = id, OwnerId = 1, Spec = spec.Copy(), MaxHealth = BuildRules.MaxHealth(spec), Health = BuildRules.MaxHealth(spec) };

        /// <summary>Puts the world back as the test found it, on the world's clock, and redraws it.</summary>
        static void Restore(BuildSession session, WorldSnapshot before)
        {
            LabHost.Step(5);
            foreach (int id in session.World.Pieces.Keys.Where(id => id >= before.NextId)) FortniteConstructionAudio.End(id);
            before.Now = session.World.Now;
            // A new revision, so the session redraws it as it does any change.
            before.Revision = session.World.Revision + 1;
            Assert.True(session.World.ApplySnapshot(before, out string why), why);
            session.Reconcile();
        }
    }
}
