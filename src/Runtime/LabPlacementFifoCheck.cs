/*
 * Runs a three-step lab check of the build session's placement queue. Begin queues six crafted
 * placement requests in one frame and verifies that none of them changes the world before physics
 * runs. Probe, called after a later fixed step, compares the live world and the collected replies
 * against a snapshot predicted on a scratch world, and Clear restores the snapshot taken before
 * the check. All three steps share the static fields that Begin sets, and Active stays true until
 * Discard runs. RequireContext throws away the state if the session, actor, origin or scene
 * changes in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime;

/// <summary>One-process production placement/network FIFO invariant.</summary>
internal static class LabPlacementFifoCheck
{
    /// <summary>
    /// Snapshot taken before any request; its presence makes the fixture Active, and Clear
    /// reapplies it.
    /// </summary>
    private static WorldSnapshot _before;
    /// <summary>
    /// Snapshot of the scratch world after both floors were placed on it, which is the state the
    /// queue should produce.
    /// </summary>
    private static WorldSnapshot _expected;
    private static BuildWorld _world;
    /// <summary>
    /// The session's private command queue, read through reflection so that every step can check
    /// its length.
    /// </summary>
    private static FixedCommandQueue _queue;
    private static PieceSpec _first;
    private static PieceSpec _second;
    private static Vector3 _origin;
    private static string _scene;
    private static string _noticeBefore;
    private static int _actor;
    /// <summary>
    /// Fixed-step time when the requests were sent; Probe and Clear need a later fixed step.
    /// </summary>
    private static double _issued;
    private static BuildSession _session;
    private static BuildCommand[] _requests;

    internal static bool Active => _before != null;

    internal static string Begin(BuildSession session)
    {
        // Only one queue fixture may run at a time: this one or the physics command check.
        if (Active || LabPhysicsCommandCheck.Active)
        {
            throw new InvalidOperationException("Clear the active queue/FIFO fixture first");
        }
        RequirePrivateLab();
        // Because && binds tighter than ||, the last clause rejects only a room that is not in
        // Photon offline mode.
        if (session == null ||
            !session.Initialized ||
            !session.Network.IsAuthority ||
            Character.localCharacter?.data == null ||
            !Character.localCharacter.data.fullyConscious ||
            LoadingScreenHandler.loading ||
            session.Network.InRoom && !PhotonNetwork.OfflineMode)
        {
            throw new InvalidOperationException("Initialized offline conscious Airport authority required");
        }
        // Held Place input or open editing could add commands to the queue and spoil the exact
        // count checks below.
        if (BuildBindings.Held("Fortnite_Place") || Plugin.Instance?.Controller?.Editing == true)
        {
            throw new InvalidOperationException("Release Place and close editing; keep other build input idle until fifoclear");
        }
        // If the private _commandQueue field is renamed or changes type, this yields null and the
        // fixture refuses to start.
        FixedCommandQueue queue = typeof(BuildSession)
            .GetField("_commandQueue", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(session) as FixedCommandQueue;
        if (queue == null)
        {
            throw new InvalidOperationException("Production command queue is unavailable to the FIFO fixture");
        }
        if (queue.Count != 0)
        {
            throw new InvalidOperationException("Let pending commands drain before fifocheck");
        }
        WorldSnapshot before = session.World.Snapshot();
        // Applies the snapshot to a separate world; a failure aborts before anything is sent, and
        // on success that world serves as scratch space to predict both placements.
        BuildWorld probe = new(session.World.Options);
        if (!probe.ApplySnapshot(before, out string reason))
        {
            throw new InvalidOperationException("FIFO preflight snapshot: " + reason);
        }
        int actor = session.Network.LocalActor;
        List<PieceSpec> fixture = [];
        Vector3 relative = Character.localCharacter.Center - session.Origin;
        // Grid cell of the local character at 5.12 units per cell. Example: a relative x of 12
        // gives floor(2.34) = 2, and -1 gives floor(-0.195) = -1.
        int originX = Mathf.FloorToInt(relative.x / 5.12f);
        int originZ = Mathf.FloorToInt(relative.z / 5.12f);
        int candidateCount = 0;
        // Searches only rings 1 and 2 (24 cells), stopping at two floors. Each floor is placed on
        // the probe, so the second is checked against the first.
        for (int ring = 1; ring <= 2 && fixture.Count < 2; ring++)
        {
            for (int x = -ring; x <= ring && fixture.Count < 2; x++)
            {
                for (int z = -ring; z <= ring && fixture.Count < 2; z++)
                {
                    if (Math.Max(Math.Abs(x), Math.Abs(z)) != ring)
                    {
                        continue;
                    }
                    candidateCount++;
                    PieceSpec floor = new(
                        new GridCell(originX + x, 0, originZ + z),
                        PieceKind.Floor, 0, BuildMaterial.Wood);
                    Vector3 fp = session.Origin + PieceVisuals.CellPosition(floor.Cell);
                    // Cheap checks come first: within reach of the head, clear of every character,
                    // backed by a source asset, and on terrain. Only then is the floor marked
                    // grounded for the world checks.
                    if (!BuildAimQuery.PlacementInRange(floor, session.Origin, session.Reach, Character.localCharacter.Head) ||
                        NearPlayerFootprint(fp) ||
                        !SourceBuildingAssets.TryResolve(floor, out _) ||
                        !session.TerrainGrounded(floor))
                    {
                        continue;
                    }
                    floor.Grounded = true;
                    // TryPlace charges resources and allocates an ID on the probe, which _expected
                    // later captures.
                    if (!probe.CanPlace(actor, floor, out _) ||
                        !session.PlacementClear(floor, actor) ||
                        !probe.TryPlace(actor, floor, out _, out _))
                    {
                        continue;
                    }
                    fixture.Add(floor);
                }
            }
        }
        if (fixture.Count != 2)
        {
            throw new InvalidOperationException(
                "FIFO fixture needs two clear grounded floor cells nearby; checked " +
                candidateCount + " bounded cells. No requests sent.");
        }
        PieceSpec invalid = null;
        // Looks for one wall that passes every world check yet lies outside placement range and
        // within reach plus 4 units of the wall's reference point. The wall is never placed on the
        // probe, so the expected snapshot leaves it out.
        for (int x = -4; x <= 4 && invalid == null; x++)
        {
            for (int z = -4; z <= 4 && invalid == null; z++)
            for (int rotation = 0; rotation < 4 && invalid == null; rotation++)
            {
                PieceSpec spec = new(
                    new GridCell(originX + x, 0, originZ + z),
                    PieceKind.Wall,
                    rotation,
                    BuildMaterial.Wood)
                {
                    Grounded = true
                };
                Vector3 point = session.Origin + PieceVisuals.CellPosition(spec.Cell) +
                    new Vector3(2.56f, 1.92f, 2.56f);
                if (BuildAimQuery.PlacementInRange(spec, session.Origin, session.Reach, Character.localCharacter.Head) ||
                    Vector3.Distance(Character.localCharacter.Head, point) > session.Reach + 4f ||
                    !SourceBuildingAssets.TryResolve(spec, out _) ||
                    !session.TerrainGrounded(spec) ||
                    !probe.CanPlace(actor, spec, out _) ||
                    !session.PlacementClear(spec, actor))
                {
                    continue;
                }
                invalid = spec;
            }
        }
        if (invalid == null)
        {
            throw new InvalidOperationException(
                "FIFO reach fixture needs a grounded clear wall beyond finite reach " +
                "but within the old center allowance; no requests sent");
        }
        _before = before;
        _expected = probe.Snapshot();
        _world = session.World;
        _queue = queue;
        _origin = session.Origin;
        _scene = SceneManager.GetActiveScene().name;
        _noticeBefore = session.Notice;
        _actor = actor;
        _issued = Time.fixedTimeAsDouble;
        _first = fixture[0];
        _second = fixture[1];
        // firstRequest is sent twice as an exact replay. reused carries the second floor's spec
        // under the first request's ID, epoch and scene, and invalidRequest is a separate
        // first-floor request with its spec removed.
        BuildCommand firstRequest = session.CreatePlacementRequest(_first);
        BuildCommand invalidRequest = session.CreatePlacementRequest(_first);
        invalidRequest.Spec = null;
        BuildCommand reused = new BuildCommand
        {
            Op = "place",
            Spec = _second.Copy(),
            Scene = firstRequest.Scene,
            PlacementEpoch = firstRequest.PlacementEpoch,
            RequestId = firstRequest.RequestId
        };
        // Probe expects five replies in this order, with none for the reused-ID request.
        _requests =
        [
            firstRequest,
            firstRequest,
            reused,
            invalidRequest,
            session.CreatePlacementRequest(invalid),
            session.CreatePlacementRequest(_second)
        ];
        _session = session;
        // Subscribes before sending so that no reply is missed; Discard removes the handler.
        _session.PlacementResultReceived += Replies.Add;
        for (int i = 0; i < _requests.Length; i++)
        {
            if (!session.Request(_requests[i]))
            {
                throw new InvalidOperationException(
                    "FIFO request " + i + " could not be sent; run fifoprobe then fifoclear");
            }
            // Each Request must add exactly one queue entry, so after request i the queue holds i
            // + 1.
            if (_queue.Count != i + 1)
            {
                throw new InvalidOperationException(
                    "FIFO request " + i + " did not enter production ingress exactly once; " +
                    "wait for physics then fifoclear");
            }
            // The serialized world must match the snapshot exactly, which shows that requests only
            // enqueue until physics runs. A throw in this loop leaves the fixture active, so the
            // messages point to Clear.
            if (BuildSerializer.Serialize(session.World.Snapshot()) !=
                BuildSerializer.Serialize(before))
            {
                throw new InvalidOperationException(
                    "FIFO request mutated world/resources before physics; run fifoclear after physics");
            }
        }
        return "PASS FIFO submission: six real requests in one Update (valid/replay/reused ID/" +
            "invalid/out-of-range/valid), world/resources unchanged; cells=" +
            _first.Cell + " -> " + _second.Cell + "; run fifoprobe then fifoclear with other building input idle";
    }

    internal static string Probe(BuildSession session)
    {
        RequireContext(session);
        // A strictly later fixed time means at least one physics step has run since Begin.
        bool later = Time.fixedTimeAsDouble > _issued;
        bool drained = _queue.Count == 0;
        // The two floors take the next two IDs after the snapshot's NextId, in placement order,
        // just as they did on the probe.
        BuildPiece expectedFirst = _expected.Pieces.First(p => p.Id == _before.NextId);
        BuildPiece expectedSecond = _expected.Pieces.First(p => p.Id == _before.NextId + 1);
        session.World.Pieces.TryGetValue(expectedFirst.Id, out BuildPiece first);
        session.World.Pieces.TryGetValue(expectedSecond.Id, out BuildPiece second);
        bool firstCommitted = first?.OwnerId == _actor &&
            PieceGeometry.Matches(first, expectedFirst.Spec, 0);
        bool futureCommitted = second?.OwnerId == _actor &&
            PieceGeometry.Matches(second, expectedSecond.Spec, 0);
        WorldSnapshot current = session.World.Snapshot();
        // Compares NextId and the ordered list of IDs with the prediction, so any extra allocation
        // fails the check.
        bool exactTwo = current.NextId == _expected.NextId &&
            current.Pieces.Length == _expected.Pieces.Length &&
            current.Pieces.Select(p => p.Id).SequenceEqual(
                _expected.Pieces.Select(p => p.Id));
        // Inventories must equal the probe's, which paid for the two floors only.
        bool chargedOnce = ResourcesEqual(current.Inventories, _expected.Inventories);
        // Every piece that existed before must still exist with its owner, its geometry at the
        // stored version, and its door state.
        bool priorUnchanged = _before.Pieces.All(expected =>
        {
            bool found = session.World.Pieces.TryGetValue(expected.Id, out BuildPiece actual);
            return found &&
                actual.OwnerId == expected.OwnerId &&
                PieceGeometry.Matches(actual, expected.Spec, expected.GeometryVersion) &&
                actual.DoorOpen == expected.DoorOpen &&
                actual.DoorDirection == expected.DoorDirection;
        });
        bool colliders = HasCollider(session, expectedFirst.Id) &&
            HasCollider(session, expectedSecond.Id);
        // The first floor and its replay both report the first piece and its canonical slot. The
        // missing-spec request gets no slot and a non-empty reason, the wall is refused as out of
        // range with piece 0, and the second floor reports its own piece and slot.
        bool failedAreDistinct = Replies.Count == 5 &&
            Replies.Select(reply => reply.RequestId).SequenceEqual(
                [_requests[0].RequestId, _requests[0].RequestId,
                _requests[3].RequestId, _requests[4].RequestId,
                _requests[5].RequestId]) &&
            Replies.Select(reply => reply.PieceId).SequenceEqual(
                [expectedFirst.Id, expectedFirst.Id, 0, 0, expectedSecond.Id]) &&
            Replies[0].Slot == PlacementInputState.CanonicalSlot(_first) &&
            Replies[1].Slot == Replies[0].Slot &&
            Replies[2].Slot == null && !string.IsNullOrEmpty(Replies[2].Reason) &&
            Replies[3].Reason == "Out of building range" &&
            Replies[4].Slot == PlacementInputState.CanonicalSlot(_second);
        bool noHudNotice = session.Notice == _noticeBefore;
        bool pass = later && drained && firstCommitted && futureCommitted &&
            exactTwo && chargedOnce && exactTwo && priorUnchanged && colliders &&
            failedAreDistinct && noHudNotice;
        return (pass ? "PASS" : "FAIL") +
            " production FIFO commit: laterPhysics=" + later +
            " first=" + firstCommitted + " followingValid=" + futureCommitted +
            " exactTwoIds=" + exactTwo + " chargedOnlyTwice=" + chargedOnce +
            " outOfRangeNotAllocated=" + exactTwo + " priorGeometry=" + priorUnchanged +
            " sourceColliders=" + colliders + " drained=" + drained +
            " placementReplies=" + failedAreDistinct +
            " untrackedHudNoticeUnaffected=" + noHudNotice +
            "; run fifoclear";
    }

    internal static string Clear(BuildSession session)
    {
        if (!Active)
        {
            return "No production FIFO fixture to restore";
        }
        RequireContext(session);
        // Restoring before the queue drains would let queued commands apply on top of the restored
        // world.
        if (Time.fixedTimeAsDouble <= _issued || _queue.Count != 0)
        {
            throw new InvalidOperationException(
                "Wait for production commands to drain in physics before fifoclear");
        }
        int[] fixtureIds = [_before.NextId, _before.NextId + 1];
        // Moves the construction start and collapse due times of earlier pieces forward by the
        // world-clock time elapsed since the snapshot, then sets the snapshot clock to now, so
        // timers keep their progress. Example: with the snapshot at 100 and now at 130, a start at
        // 95 becomes 125, still 5 seconds in. These edits change the stored snapshot's pieces.
        double clockDelta = session.World.Now - _before.Now;
        foreach (BuildPiece piece in _before.Pieces)
        {
            if (piece.ConstructionDuration > 0f)
            {
                piece.ConstructionStartedAt += clockDelta;
            }
            if (piece.IsCollapsePending)
            {
                piece.CollapseDueTime += clockDelta;
            }
        }
        _before.Now = session.World.Now;
        if (!session.World.ApplySnapshot(_before, out string reason))
        {
            throw new InvalidOperationException("FIFO restore: " + reason);
        }
        // Stops construction audio for the two fixture IDs after the restore removes those pieces.
        foreach (int id in fixtureIds)
        {
            FortniteConstructionAudio.End(id);
        }
        Discard();
        session.Reconcile();
        return "Production FIFO world/resources restored at current world clock; prior lifecycle clocks shifted; fixture construction loops ended";
    }

    /// <summary>
    /// Unsubscribes from the session and clears the shared fields and replies, which makes Active
    /// false.
    /// </summary>
    internal static void Discard()
    {
        if (_session != null)
        {
            _session.PlacementResultReceived -= Replies.Add;
        }
        _session = null;
        _requests = null;
        Replies.Clear();
        _before = null;
        _expected = null;
        _world = null;
        _queue = null;
        _first = null;
        _second = null;
        _scene = null;
        _noticeBefore = null;
    }

    private static void RequireContext(BuildSession session)
    {
        if (!Active)
        {
            throw new InvalidOperationException("Start fifocheck first");
        }
        // Any mismatch with Begin's context drops the saved snapshot without restoring it, then
        // throws.
        if (session == null ||
            !ReferenceEquals(_world, session.World) ||
            !session.Initialized ||
            !session.Network.IsAuthority ||
            _actor != session.Network.LocalActor ||
            _origin != session.Origin ||
            _scene != SceneManager.GetActiveScene().name ||
            session.Network.InRoom && !PhotonNetwork.OfflineMode)
        {
            Discard();
            throw new InvalidOperationException("FIFO fixture context changed; stale restoration discarded");
        }
    }

    /// <summary>
    /// A piece counts only if its visual has a MeshCollider with a mesh assigned.
    /// </summary>
    private static bool HasCollider(BuildSession session, int id) =>
        session.Visuals.TryGetValue(id, out GameObject visual) &&
        visual != null &&
        visual.GetComponent<MeshCollider>()?.sharedMesh != null;

    /// <summary>
    /// The comparison ignores order: the lengths must be equal, and each actual inventory needs an
    /// expected entry with the same owner and the same wood, brick and metal counts.
    /// </summary>
    private static bool ResourcesEqual(
        ResourceInventory[] actual,
        ResourceInventory[] expected) =>
        actual.Length == expected.Length &&
        actual.All(a => expected.Any(e =>
            e.OwnerId == a.OwnerId && e.Wood == a.Wood &&
            e.Brick == a.Brick && e.Metal == a.Metal));

    private static bool NearPlayerFootprint(Vector3 basis)
    {
        if (Character.localCharacter != null && NearFootprint(basis, Character.localCharacter.Center))
        {
            return true;
        }
        foreach (Character c in Character.AllCharacters)
        {
            if (c != null && NearFootprint(basis, c.Center))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Measures the horizontal distance from point to the 5.12-unit square whose corner is basis,
    /// then compares it against 0.75. Example: with basis x 0 and point x 6, dx = 0.88; if dz is 0,
    /// 0.77 is not below 0.5625, so the point is not near.
    /// </summary>
    private static bool NearFootprint(Vector3 basis, Vector3 point)
    {
        float dx = Mathf.Max(basis.x - point.x, 0f, point.x - basis.x - 5.12f);
        float dz = Mathf.Max(basis.z - point.z, 0f, point.z - basis.z - 5.12f);
        return dx * dx + dz * dz < .75f * .75f;
    }

    /// <summary>
    /// The assembly must load from a plugin folder nested under plugins, BepInEx and a lab folder,
    /// and a bridge command file must exist under that lab folder.
    /// </summary>
    private static void RequirePrivateLab()
    {
        DirectoryInfo plugin = new(Path.GetDirectoryName(typeof(LabPlacementFifoCheck).Assembly.Location));
        DirectoryInfo plugins = plugin.Parent;
        DirectoryInfo bepinex = plugins?.Parent;
        DirectoryInfo lab = bepinex?.Parent;
        if (plugin.Name != "PeakFortnite.Building" ||
            plugins?.Name != "plugins" ||
            bepinex?.Name != "BepInEx" ||
            lab?.Name != "lab" ||
            !File.Exists(Path.Combine(lab.FullName, "bridge", "command.txt")))
        {
            throw new InvalidOperationException(
                "Production FIFO fixture is restricted to the private lab bridge installation");
        }
    }

    /// <summary>
    /// Placement results from the session since Begin, kept in arrival order.
    /// </summary>
    private static readonly List<BuildPlacementResult> Replies = [];

}
