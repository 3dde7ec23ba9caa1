/*
 * Keeps a grid-based building world for the active scene, replicates it from one authority to
 * guests, and keeps Unity visuals, audio, weak-spot markers and tree presentation in step with it.
 * On the authority, HandleCommand admits incoming command JSON into a bounded queue. FixedTick
 * drains that queue through ExecuteCommand, which re-checks range and aim before routing
 * placements, edits, damage, harvest, door, repair and remove operations to BuildWorld. Whenever
 * the world revision moves, Reconcile creates or updates one GameObject per piece. Broadcast sends
 * full or delta snapshots, and guests merge them in ReceiveState. Placement and edit requests
 * carry an epoch and request id, so the host can replay cached replies and the requester can match
 * them; Reset and OnAuthorityChanged clear that shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Newtonsoft.Json;
using Photon.Pun;
using PeakFortnite.Core;
using Unity.Collections;
using UnityEngine.Pool;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Object = UnityEngine.Object;
using CorePieceKind = PeakFortnite.Core.PieceKind;
using CoreBuildingMaterial = PeakFortnite.Core.BuildMaterial;

namespace PeakFortnite.Runtime;

/// <summary>
/// Owns the replicated localized build grid, its source-derived visuals,
/// materialization, durability and the host-authoritative command queue.
/// </summary>
public sealed class BuildSession : IDisposable
{
    /// <summary>
    /// Used as the resource cap for non-creative sessions; creative sessions use 999 instead.
    /// </summary>
    internal const int BattleRoyaleMaterialCap = 500;
    /// <summary>
    /// Damage for an ordinary pickaxe hit on a structure; a hit on the active weak spot uses 150
    /// instead.
    /// </summary>
    private const float PlayerBuildPickaxeDamage = 75f;
    /// <summary>
    /// The latest weak-spot update this client accepted; null while no marker is pending or shown.
    /// It lapses at _weakSpotExpires, 30 seconds after it is received.
    /// </summary>
    private WeakSpotUpdate? _localWeakSpot;
    private WeakSpotPresentation? _weakSpotView;
    private WeakSpotPresentation? _weakSpotImpact;
    private float _weakSpotExpires;
    private float _weakSpotReceivedAt;
    public BuildWorld World { get; private set; }
    public BuildNetwork Network { get; }
    public Vector3 Origin { get; private set; }
    public bool Initialized { get; private set; }
    public string Notice { get; private set; } = "Press B to open the builder";
    public readonly Dictionary<int, GameObject> Visuals = [];
    /// <summary>
    /// Roots still playing their break animation; CleanupDestroyedVisuals destroys each once its
    /// sections report they are finished, or once the root or sections are gone.
    /// </summary>
    private readonly List<(GameObject root, SourceSectionVisuals sections)> _dyingVisuals = [];
    internal BuildingDestructionParticles DestructionParticles { get; } = new();
    /// <summary>
    /// The geometry last built for each piece id, so Reconcile can update health, construction and
    /// door state in place instead of rebuilding the root.
    /// </summary>
    private readonly Dictionary<int, RenderedPiece> _rendered = [];
    private readonly BuildCommandAdmission _commandAdmission = new();
    /// <summary>
    /// Unscaled time of each actor's last damage or harvest swing, checked against the 0.4 second
    /// gate in ExecuteCommand.
    /// </summary>
    private readonly Dictionary<int, float> _lastSwing = [];
    /// <summary>
    /// Authority-side weak spot currently offered to each actor; it is replaced or removed after
    /// every structure or tree hit.
    /// </summary>
    private readonly Dictionary<int, BuildWeakSpot> _weakSpots = [];
    /// <summary>
    /// Handles returned by HarvestTreePresentation.Hide for trees the world reports as destroyed;
    /// ReconcileTrees disposes a handle when that tree's health comes back above zero.
    /// </summary>
    private readonly Dictionary<string, IDisposable> _brokenTrees = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at -1 so that the first ReconcileRevision differs from any non-negative world
    /// revision and reconciles once.
    /// </summary>
    private int _lastRevision = -1;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Roots waiting for local foot correction; Reconcile and QueuePlacementFootAssist add to it,
    /// and ApplyPendingFootAssists empties it at the end of each FixedTick.
    /// </summary>
    private readonly HashSet<GameObject> _pendingFootAssists = [];
    private readonly WorldOptions _options;
    /// <summary>
    /// Holds raw command JSON between HandleCommand and FixedTick, with room for 256 entries; a
    /// full queue makes HandleCommand reject the request.
    /// </summary>
    private readonly FixedCommandQueue _commandQueue = new(256);
    /// <summary>
    /// Base for the next delta broadcast; while null, Broadcast sends a full snapshot.
    /// </summary>
    private WorldSnapshot? _lastSent;
    private bool _dirty;
    private float _nextBroadcast;
    private float _nextSnapshot;
    private string _scene = "";
    private int _sceneHandle;
    /// <summary>
    /// Guards FixedTick against re-entry; PlacementClear also reads it to decide whether to pass
    /// the pending foot-assist roots.
    /// </summary>
    private bool _fixedTicking;
    private bool _disposed;
    private float _nextQueueWarning;
    /// <summary>
    /// The "N" format yields 32 lowercase hex characters, which is the exact shape ValidEditEpoch
    /// accepts. A new epoch is made on counter overflow, Reset and authority change, so replies for
    /// older requests no longer match.
    /// </summary>
    private string _editEpoch = Guid.NewGuid().ToString("N");
    private int _nextEditRequest;
    /// <summary>
    /// Stores the serialized reply per actor, epoch, request id and signature, so an identical
    /// resubmission gets the same answer without being run again.
    /// </summary>
    private readonly EditReplyCache _editReplies = new();
    private string _placementEpoch = Guid.NewGuid().ToString("N");
    private int _nextPlacementRequest;
    private readonly EditReplyCache _placementReplies = new();
    /// <summary>
    /// Non-null only from AcquireLabClock until that lease is disposed or Reset runs; while set,
    /// its Now replaces ClockNow.
    /// </summary>
    private LabClockLease? _labClock;
    /// <summary>
    /// Filled on first use of TerrainMask.
    /// </summary>
    private static int? _terrainMask;
    /// <summary>
    /// Lets an offline batch lab move the world clock by explicit elapsed offsets. A lease stays
    /// usable only while it is the session's active lease and the world it captured is still
    /// current.
    /// </summary>
    internal sealed class LabClockLease : IDisposable
    {
        private readonly BuildSession _session;
        private readonly BuildWorld _world;
        private readonly double _start;
        internal double Now { get; private set; }
        internal LabClockLease(BuildSession session)
        {
            _session = session;
            _world = session.World;
            // Elapsed values passed to SetTime are offsets from this captured world time.
            Now = _start = _world.Now;
        }
        internal void SetTime(double elapsed)
        {
            // Throws when a newer lease replaced this one, when Reset swapped in a new world, or
            // when the session is no longer offline.
            if (_session._labClock != this || _session.World != _world || !PhotonNetwork.OfflineMode)
                throw new InvalidOperationException("The private recording world changed");
            Now = _start + elapsed;
            // Time may only move forward. With a start of 10 and an elapsed of -1, Now becomes 9,
            // which is below a world time of 10, so the call throws.
            if (double.IsNaN(Now) || double.IsInfinity(Now) || Now < _world.Now)
                throw new InvalidOperationException("The private recording clock must advance monotonically");
        }
        internal void Sample(double elapsed)
        {
            // Runs the same advance-then-reconcile order that Tick uses, so a sampled frame
            // commits due world changes and builds their visuals.
            SetTime(elapsed);
            _session.AdvanceAuthorityWorld();
            _session.ReconcileRevision();
        }
        public void Dispose()
        {
            // Only the active lease clears the field, so disposing a lease that was already
            // replaced leaves the newer one in place.
            if (_session._labClock == this) _session._labClock = null;
        }
    }
    internal Action ApplyLabOriginHeight(float height)
    {
        // Allowed only on the authority of an initialized, still empty, isolated offline batch lab
        // with a finite height.
        if (_disposed || !Application.isBatchMode || !LabQuicksaveIsolation.Active ||
            !PhotonNetwork.OfflineMode || !Initialized || !Network.IsAuthority ||
            World.Pieces.Count != 0 || !ChestReplacement.Finite(height))
        {
            throw new InvalidOperationException("The grid origin override requires a fresh isolated offline lab.");
        }

        // The captured world lets the returned undo do nothing after Reset has replaced World.
        var world = World;
        Vector3 original = Origin;
        // Only the height changes; x and z keep their values.
        Origin = new Vector3(original.x, height, original.z);
        // The returned action restores the original origin while the same world is still active.
        return () =>
        {
            if (!_disposed && ReferenceEquals(world, World)) Origin = original;
        };
    }
    internal LabClockLease AcquireLabClock()
    {
        // One lease at a time, under the same fresh offline batch conditions as the origin
        // override, except the isolation check.
        if (_disposed || _labClock != null || !Application.isBatchMode ||
            !PhotonNetwork.OfflineMode || !Initialized || !Network.IsAuthority ||
            World.Pieces.Count != 0)
            throw new InvalidOperationException("The capture clock requires a fresh private offline lab");
        return _labClock = new LabClockLease(this);
    }
    /// <summary>
    /// Computed once for the "Terrain" and "Map" layers. CanTouch also raycasts with this mask, so
    /// it can find a piece only when the piece's collider sits on one of these layers.
    /// </summary>
    public static int TerrainMask => _terrainMask ??= LayerMask.GetMask("Terrain", "Map");
    internal event Action<BuildPlacementResult>? PlacementResultReceived;
    public event Action<BuildEditResult>? EditResultReceived;
    public event Action<string>? EditContextChanged;
    public float Reach { get; }
    public bool Creative { get; }
    /// <summary>
    /// Holds the correction text from the last PlacementClear call, including successful ones; a
    /// rejected placement or edit reports this text as its reason.
    /// </summary>
    public string? PlacementRejection { get; private set; } = "";

    /// <summary>
    /// Non-creative sessions cost 10 per placement, cap resources at 500 and use proportional
    /// repair cost; creative sessions place for free with a cap of 999.
    /// </summary>
    public BuildSession(ManualLogSource log, int resources, bool creative, int maxPieces, float reach)
    {
        _log = log;
        // Source assets are loaded before any handler can resolve a spec against them.
        SourceBuildingAssets.EnsureLoaded();
        Creative = creative;
        Reach = reach;
        _options = new()
        {
            InitialResources = resources,
            PlacementCost = creative ? 0 : 10,
            ResourceCap = creative ? 999 : BattleRoyaleMaterialCap,
            RequireSupport = true,
            MaxPieces = maxPieces,
            MaxPiecesPerPlayer = maxPieces,
            TimedConstruction = true,
            TimedRepair = true,
            ProportionalRepairCost = !creative,
            DeferredSupportCollapse = true
        };
        World = new BuildWorld(_options);
        Network = new BuildNetwork(log);
        // The network raises these handlers for host commands, guest state, replies, weak-spot
        // updates, snapshot requests, room resets and authority changes.
        Network.CommandReceived += HandleCommand;
        Network.StateReceived += ReceiveState;
        Network.EditResultReceived += ReceiveEditResult;
        Network.PlacementResultReceived += ReceivePlacementResult;
        Network.WeakSpotReceived += ReceiveWeakSpot;
        Network.SnapshotRequested += SendSnapshot;
        Network.RoomReset += Reset;
        Network.AuthorityChanged += OnAuthorityChanged;
        // Records the current scene so that the first Tick or FixedTick does not treat it as a
        // scene change and reset.
        var initial = SceneManager.GetActiveScene();
        _scene = initial.name;
        _sceneHandle = initial.handle;
    }

    public void Tick()
    {
        // Incoming network events are handled first, so the steps below see this frame's state and
        // commands.
        Network.Tick();
        var scene = SceneManager.GetActiveScene();
        string sceneName = _scene;
        // A changed handle reloads the name, and Reset runs below; a new name always comes with a new handle.
        bool sceneChanged = scene.handle != _sceneHandle;
        if (sceneChanged) (_sceneHandle, sceneName) = (scene.handle, scene.name);
        if (sceneChanged)
        {
            _scene = sceneName;
            Reset();
        }
        // Only the authority owns the resource and awaits ground: guests remain
        // displays unless promoted (in which case Tick creates the true grid).
        if (Network.IsAuthority && !Initialized && Character.localCharacter != null && !LoadingScreenHandler.loading &&
            Physics.Raycast(Character.localCharacter.Center + Vector3.up, Vector3.down, out var ground, 15f,
                BuildSession.TerrainMask, QueryTriggerInteraction.Ignore))
        {
            // The grid is anchored at world x and z zero; only its height comes from the ground
            // hit, through GroundOrigin.
            Origin = new Vector3(0f, BuildAimQuery.GroundOrigin(ground.point.y), 0f);
            Initialized = true;
            World.EnsurePlayer(Network.LocalActor);
            // Marks the new grid dirty so the next Broadcast tells guests about it.
            _dirty = true;
            _log.LogInfo($"Building grid ready at elevation {Origin.y:F2}");
        }
        // Guests request a snapshot every few seconds until the grid is initialized.
        if (!Network.IsAuthority && !Initialized && Time.unscaledTime >= _nextSnapshot)
        {
            // Requests repeat every 3 seconds until a snapshot with Initialized set arrives.
            Network.RequestSnapshot();
            _nextSnapshot = Time.unscaledTime + 3f;
        }
        // Lets elapsed-time work such as construction and delayed collapses commit even when no
        // command arrives.
        if (Network.IsAuthority) AdvanceAuthorityWorld();
        CleanupDestroyedVisuals();
        ReconcileRevision();
        // New particle warmups run only while no destruction animation is playing.
        if (_dyingVisuals.Count == 0) DestructionParticles.WarmNext();
        RefreshWeakSpot();
        // While dirty, Broadcast runs at most once per 0.12 seconds, so several revisions in that
        // window go out as one state.
        if (Network.IsAuthority && _dirty && Time.unscaledTime >= _nextBroadcast)
        {
            Broadcast();
            _nextBroadcast = Time.unscaledTime + 0.12f;
        }
    }
    // Advancing before a fixed command, and again before each replicated tick,
    // lets elapsed-time gates (pickaxe, dash, door cadence) mature on the FixedUpdate.
    private void AdvanceAuthorityWorld()
    {
        // Time never moves backward. With a world time of 12.0 and a clock of 11.9, at is 12.0 and
        // the method returns without advancing.
        double at = Math.Max(World.Now, ClockNow);
        if (at == World.Now) return;
        int before = World.Revision;
        World.AdvanceTime(at);
        // Only a committed revision marks the state dirty; advancing time alone does not trigger a
        // broadcast.
        if (World.Revision != before) _dirty = true;
    }
    // Apply effects once per committed revision. Keeping this independent of the
    // 120 ms network cadence prevents rare elapsed-time collapses from hiding.
    private void ReconcileRevision()
    {
        // Skips the work when the world revision has not moved since the last reconcile.
        if (World.Revision == _lastRevision) return;
        Reconcile();
        _lastRevision = World.Revision;
    }
    /// <summary>
    /// Prefers the lab lease, then Photon server time while in a room, then local unscaled time.
    /// </summary>
    private double ClockNow => _labClock?.Now ??
        (PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.unscaledTimeAsDouble);

    public void Say(string text) => Notice = text;
    /// <summary>
    /// Returns whatever the network reports for the send; the host's answer arrives later.
    /// </summary>
    public bool Request(BuildCommand c) => Network.SendCommand(BuildSerializer.Serialize(c));

    internal BuildCommand CreatePlacementRequest(PieceSpec spec)
    {
        // A null spec is a programming error rather than a rejected placement, so it throws.
        if (spec == null) throw new ArgumentNullException(nameof(spec));
        // Ids run from 1 upward. Before the counter would overflow, a new epoch starts and the
        // counter restarts at 0, so the next id is 1 under the new epoch.
        if (_nextPlacementRequest == int.MaxValue) (_placementEpoch, _nextPlacementRequest) = (Guid.NewGuid().ToString("N"), 0);
        return new BuildCommand
        {
            Op = "place",
            Spec = spec.Copy(),
            Scene = _scene,
            RequestId = ++_nextPlacementRequest,
            PlacementEpoch = _placementEpoch
        };
    }

    /// <summary>
    /// Creates the local edit baseline. Increasing the per-action identifier
    /// when the modal opens prevents a previous action's acknowledgement from
    /// completing a later modal.
    /// </summary>
    public BuildCommand CreateEditRequest(int pieceId, PieceSpec expected, int geometryVersion, int mask, int code, Vector3 point)
    {
        // Piece ids must be positive and versions non-negative; the host applies the same limits
        // in HandleEditCommand.
        if (expected == null || pieceId <= 0 || geometryVersion < 0)
            throw new ArgumentException("Invalid edit submission baseline");
        // Rolls over to a new epoch in the same way as placement request ids.
        if (_nextEditRequest == int.MaxValue) (_editEpoch, _nextEditRequest) = (Guid.NewGuid().ToString("N"), 0);
        return new BuildCommand
        {
            Op = "edit",
            PieceId = pieceId,
            Mask = mask,
            EditCode = code,
            ExpectedSpec = expected.Copy(),
            ExpectedGeometryVersion = geometryVersion,
            RequestId = ++_nextEditRequest,
            EditEpoch = _editEpoch,
            Scene = _scene,
            Point = point
        };
    }

    /// <summary>Requests an authoritative snapshot after an edit state conflict.</summary>
    public void RequestEditResync() => Network.RequestSnapshot();

    // Host-side. Offline accepts its own command, but every path is revalidated.
    private void HandleCommand(int actor, string json)
    {
        // Only the live authority accepts commands. Payloads that are empty, longer than 65536
        // characters or from a non-positive actor are dropped without notice.
        if (_disposed || !Network.IsAuthority) return;
        const int maxPayload = 65536;
        if (actor <= 0 || string.IsNullOrEmpty(json) || json.Length > maxPayload) return;
        BuildCommand? command;
        // Parsed here only to check the protocol and read the op; the queue keeps the raw JSON,
        // and ExecuteCommand parses it again.
        try { command = BuildSerializer.Deserialize<BuildCommand>(json); }
        catch { return; }
        if (command == null || command.Protocol != 1) return;
        // Rate admission at ingress, per actor and op; edits and the shared ops are checked again
        // when they run, while placements are not.
        if (!_commandAdmission.TryAdmitAtIngress(actor, command.Op, Time.unscaledTimeAsDouble))
        {
            if (actor == Network.LocalActor) Notice = "Placement requests are arriving too quickly; try again shortly";
            return;
        }
        // On success the method returns; otherwise only the local actor sees a notice, and the log
        // warning appears at most once per second.
        if (_commandQueue.TryEnqueue(actor, json)) return;
        if (actor == Network.LocalActor) Notice = "Building commands are busy; try again shortly";
        if (Time.unscaledTime >= _nextQueueWarning)
        {
            _nextQueueWarning = Time.unscaledTime + 1f;
            _log.LogWarning("Building command queue rejected a request (full or invalid payload)");
        }
    }

    /// <summary>
    /// Processes up to the configured budget on the deterministic timeline.
    /// </summary>
    public void FixedTick()
    {
        // Re-entry is ignored, so a command that causes another FixedTick call cannot process the
        // queue recursively.
        if (_disposed || _fixedTicking) return;
        _fixedTicking = true;
        try
        {
            Network.Tick();
            var scene = SceneManager.GetActiveScene();
            string sceneName = _scene;
            bool sceneChanged = scene.handle != _sceneHandle;
            // Uses the same handle-based scene check as Tick.
            if (sceneChanged) (_sceneHandle, sceneName) = (scene.handle, scene.name);
            if (sceneChanged)
            {
                _scene = sceneName;
                Reset();
                // Reset has already cleared the queue, so nothing queued for the old scene runs.
                return;
            }
            if (Network.IsAuthority && _commandQueue.Count > 0)
            {
                // The world is advanced and reconciled before any queued command runs, so commands
                // see current geometry and time.
                AdvanceAuthorityWorld();
                ReconcileRevision();
            }
            // Each command runs in its own try, so one failure is logged and the rest of the batch
            // still runs.
            _commandQueue.ProcessBatch((actor, json) =>
            {
                try { ExecuteCommand(actor, json); }
                catch (Exception exception)
                {
                    _log.LogError($"Building command failed: {exception}");
                    if (actor == Network.LocalActor) Notice = "The building command could not be completed";
                }
            });
        }
        finally
        {
            // The nested finally clears _fixedTicking even if the foot correction throws.
            try { ApplyPendingFootAssists(); }
            finally { _fixedTicking = false; }
        }
    }

    // Revalidates every host-side precondition in the queued command context.
    private void ExecuteCommand(int actor, string json)
    {
        // Authority can change between enqueue and execution, so this check is repeated.
        if (!Network.IsAuthority) return;
        BuildCommand? c;
        try { c = BuildSerializer.Deserialize<BuildCommand>(json); } catch { return; }
        if (c == null || c.Protocol != 1) return;
        // Edits and placements branch off here and run their own checks; every other op needs an
        // initialized world, no loading screen, execution admission and a fully conscious
        // character.
        if (c.Op == "edit") { HandleEditCommand(actor, c); return; }
        if (c.Op == "place") { HandlePlacementCommand(actor, c); return; }
        if (!Initialized || LoadingScreenHandler.loading) return;
        float now = Time.unscaledTime;
        if (!_commandAdmission.TryAdmitAtExecution(actor, c.Op, Time.unscaledTimeAsDouble)) return;
        var character = FindCharacter(actor);
        if (character == null || character.data == null || !character.data.fullyConscious) return;
        // The swing time is recorded before the hit is validated, so a rejected swing also starts
        // the 0.4 second wait.
        if (c.Op is "damage" or "harvest")
        {
            // A coarse fixed-time guard against pickaxe spam. The point still
            // must be adjacent to visible authoritative geometry below.
            if (_lastSwing.TryGetValue(actor, out float last) && now - last < 0.4f) return;
            _lastSwing[actor] = now;
        }
        string? reason = null; bool ok = false;
        // Harvest works without a piece; every other op needs the piece id to exist in the world.
        if (c.Op == "harvest") ok = Harvest(actor, character, c.Point, c.ContainerViewId, c.HarvestTreeKey, out reason);
        else if (World.Pieces.TryGetValue(c.PieceId, out var piece))
        {
            // Uses an offset of (2.56, 1.92, 2.56) from the cell position as the piece centre,
            // also used for audio. The range allows 4 m of slack, so a Reach of 8 accepts a head
            // up to 12 m from that point.
            var center = Origin + PieceVisuals.CellPosition(piece.Spec.Cell) + new Vector3(2.56f, 1.92f, 2.56f);
            // After the range check: a door needs a BuildDoor on the visual and a clear
            // interaction from the head. Repair, and remove in creative only, use CanTouch through
            // all solids when the point is zero, and otherwise trace the supplied point. Any other
            // op leaves both ok and reason unset, so nothing is shown.
            if (Vector3.Distance(character.Head, center) > Reach + 4f) reason = "Out of reach";
            else if (c.Op == "door")
            {
                // Require a visible selected panel and an unobstructed ray from
                // client to host. No ownership check admits every player exactly
                // like vanilla BuildingDoor.Interact.
                if (!Visuals.TryGetValue(piece.Id, out var visual) || visual == null ||
                    visual.GetComponent<BuildDoor>() is not { } door)
                    reason = "This edit has no door";
                else if (!door.CanInteractFrom(character.Head, c.Point, 3.5f, character))
                    reason = "Door is obstructed or out of reach";
                else ok = World.TrySetDoor(actor, piece.Id,
                        c.DoorOpen, c.DoorOpen ? door.OpeningDirectionFor(character.Head) : piece.DoorDirection, out reason);
            }
            else if (c.Op == "damage") ok = DamageStructure(actor, character, piece, c.Point, out reason);
            else if ((c.Op == "repair" || (c.Op == "remove" && Creative)) &&
                     (c.Point.Equals(Vector3.zero) ? CanTouch(character, piece.Id, Reach, true) :
                          BuildAimQuery.CanReachSolidPiece(character, piece.Id, Reach, c.Point)))
                ok = c.Op == "repair" ? World.TryRepair(actor, c.PieceId, out reason)
                                      : World.TryRemove(actor, c.PieceId, out reason);
            else if (c.Op == "repair" || (c.Op == "remove" && Creative)) reason = "Aim directly at a visible structure within reach";
        }
        else reason = "Aim at a building piece";
        // A successful command marks the state dirty and reconciles right away, so visuals and the
        // repair cue at the piece's collider centre appear within this fixed step.
        if (ok)
        {
            _dirty = true;
            Reconcile();
            if (actor == Network.LocalActor && c.Op == "repair" &&
                Visuals.TryGetValue(c.PieceId, out var repaired) && repaired != null && repaired.TryGetComponent<Collider>(out var repairCollider))
                FortniteCuePlayer.PlayRepairStart(repairCollider.bounds.center);
            // Harvest writes its own notice with the amount gathered, so the generic message is
            // skipped.
            if (c.Op != "harvest") Notice = c.Op + " complete";
        }
        else if (actor == Network.LocalActor && !string.IsNullOrEmpty(reason)) Notice = reason!;
    }

    private void HandlePlacementCommand(int actor, BuildCommand command)
    {
        // A command is keyed when it carries either an id or an epoch; a keyed command must have
        // both valid values or it is dropped.
        bool keyed = command.RequestId != 0 || command.PlacementEpoch != null;
        // The signature is assigned only for keyed commands, and only keyed code reads it.
        string signature = null!;
        // Cache ages use real time since startup, independent of time scale and network time.
        double now = Time.realtimeSinceStartupAsDouble;
        if (keyed)
        {
            if (command.RequestId <= 0 || !ValidEditEpoch(command.PlacementEpoch)) return;
            // An identical retry has the same scene and geometry key and gets the cached reply;
            // the same id with different content is reported as reused and dropped without a
            // reply.
            signature = command.Scene + ":" + PieceGeometry.Key(command.Spec);
            var replay = _placementReplies.Find(
                actor, command.PlacementEpoch, command.RequestId, signature, now, out string cached);
            if (replay == EditReplayLookup.ReusedId) return;
            if (replay == EditReplayLookup.Replay) { Network.SendPlacementResult(actor, cached); return; }
        }

        PieceSpec? spec = command.Spec;
        var character = FindCharacter(actor);
        BuildPiece? piece = null;
        bool captured = false;
        string? reason;
        // Checks run in order, so the first failing check decides the reason sent back.
        if (keyed && command.Scene != _scene) reason = "The building scene changed";
        else if (!Initialized || LoadingScreenHandler.loading || character?.data == null ||
                 !character.data.fullyConscious) reason = "You cannot build right now";
        else if (spec == null || !SourceBuildingAssets.TryResolve(spec, out _))
            reason = "That selection is not a Fortnite building pattern";
        else if (!BuildAimQuery.PlacementInRange(spec, Origin, Reach, character.Head))
            reason = "Out of building range";
        else if (!PlacementClear(spec, actor, 0, out captured)) reason = PlacementRejection;
        else
        {
            // Terrain support is computed just before the world commit, only for a spec that
            // already passed clearance.
            ResolveTerrainSupport(spec);
            World.TryPlace(actor, spec, out piece, out reason);
        }
        // Any created piece marks the state dirty, whether or not the command was keyed.
        if (piece != null) _dirty = true;
        if (keyed)
        {
            // Built once, then cached and sent, so a replay delivers exactly the same JSON.
            // PieceId is 0 whenever nothing was placed.
            string made = BuildSerializer.Serialize(new BuildPlacementResult
            {
                RequestId = command.RequestId,
                PlacementEpoch = command.PlacementEpoch!,
                Scene = command.Scene!,
                Slot = PlacementInputState.CanonicalSlot(spec),
                PieceId = piece?.Id ?? 0,
                Reason = reason
            });
            _placementReplies.Store(actor, command.PlacementEpoch, command.RequestId, signature, made, now);
            Network.SendPlacementResult(actor, made);
        }
        if (piece != null)
        {
            // Reconciles at once and marks this id as the observed placement, so its root plays
            // the placement animation; captured also queues its foot correction.
            Reconcile(piece.Id, null, false, captured);
            FortniteConstructionAudio.PlayStart(piece.Id, spec!.Material,
                Origin + PieceVisuals.CellPosition(spec.Cell) + new Vector3(2.56f, 1.92f, 2.56f), 0.5f);
            // Keyed requests report through the result event, so the notice is used only for
            // unkeyed ones.
            if (!keyed && actor == Network.LocalActor) Notice = "Placed " + spec.Kind;
        }
        else if (!keyed && actor == Network.LocalActor && !string.IsNullOrEmpty(reason)) Notice = reason!;
    }

    private void ReceivePlacementResult(string json)
    {
        BuildPlacementResult? result;
        try { result = BuildSerializer.Deserialize<BuildPlacementResult>(json); }
        catch (JsonException) { return; }
        // Accepts only results for this client's current epoch and scene, with an id already
        // issued. With _nextPlacementRequest at 5, a result for id 6 is dropped.
        if (result == null || result.Protocol != 1 || result.PlacementEpoch != _placementEpoch ||
            result.Scene != _scene || result.RequestId <= 0 ||
            result.RequestId > _nextPlacementRequest || result.PieceId < 0) return;
        PlacementResultReceived?.Invoke(result);
    }

    /// <summary>
    /// Matches the Guid "N" shape: exactly 32 characters, each 0-9 or a-f. Both edit and placement
    /// epochs use it.
    /// </summary>
    private static bool ValidEditEpoch(string? epoch) =>
        epoch is { Length: 32 } && epoch.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Covers every field the edit depends on. Point components use round-trip "R" formatting with
    /// the invariant culture, so the same request produces the same string on every machine.
    /// </summary>
    private static string EditSignature(BuildCommand cmd) =>
        cmd.Scene + ":" + cmd.PieceId + ":" + cmd.ExpectedGeometryVersion + ":" +
        PieceGeometry.Key(cmd.ExpectedSpec) + ":" + cmd.Mask + ":" + cmd.EditCode + ":" +
        cmd.Point.x.ToString("R", CultureInfo.InvariantCulture) + ":" +
        cmd.Point.y.ToString("R", CultureInfo.InvariantCulture) + ":" +
        cmd.Point.z.ToString("R", CultureInfo.InvariantCulture);

    private void SendEditReply(int actor, BuildCommand cmd, bool accepted, string? reason,
        bool stale, string signature, bool cache = true)
    {
        // Without a valid id and epoch the requester could not match a reply, so none is sent.
        if (cmd.RequestId <= 0 || !ValidEditEpoch(cmd.EditEpoch)) return;
        // A missing piece gives version -1 and no spec, which tells the client the structure is
        // gone.
        World.Pieces.TryGetValue(cmd.PieceId, out BuildPiece? piece);
        string json = BuildSerializer.Serialize(new BuildEditResult
        {
            RequestId = cmd.RequestId,
            PieceId = cmd.PieceId,
            EditEpoch = cmd.EditEpoch!,
            Scene = cmd.Scene ?? _scene,
            Accepted = accepted,
            Reason = reason,
            Stale = stale,
            GeometryVersion = piece?.GeometryVersion ?? -1,
            CurrentSpec = piece?.Spec.Copy()
        });
        // Invalid and reused-id replies pass cache false, so they are never replayed.
        if (cache) _editReplies.Store(actor, cmd.EditEpoch, cmd.RequestId, signature, json,
            Time.realtimeSinceStartupAsDouble);
        Network.SendEditResult(actor, json);
    }

    private void HandleEditCommand(int actor, BuildCommand cmd)
    {
        // A request without a valid id or epoch cannot be answered, so only the local actor gets a
        // notice.
        if (cmd.RequestId <= 0 || !ValidEditEpoch(cmd.EditEpoch))
        {
            if (actor == Network.LocalActor) Notice = "Reopen the edit before confirming";
            return;
        }
        if (cmd.Scene == null || cmd.Scene.Length > 128 || cmd.ExpectedSpec == null ||
            cmd.ExpectedGeometryVersion < 0 || cmd.PieceId <= 0)
        {
            // Stale is true because the client's baseline cannot be used; the fixed signature
            // "invalid" goes unused since caching is off.
            SendEditReply(actor, cmd, false, "Invalid edit request; reopen the edit", true, "invalid", false);
            return;
        }
        string signature = EditSignature(cmd);
        var lookup = _editReplies.Find(actor, cmd.EditEpoch, cmd.RequestId, signature,
            Time.realtimeSinceStartupAsDouble, out string? cached);
        // Replay lookup runs before admission, so a retransmitted request gets its old reply
        // without using admission capacity.
        if (lookup == EditReplayLookup.Replay) { Network.SendEditResult(actor, cached!); return; }
        if (lookup == EditReplayLookup.ReusedId)
        {
            SendEditReply(actor, cmd, false, "Edit request identifier was reused", true, signature, false);
            return;
        }
        // A different scene, an uninitialized world or a loading screen all make the client's
        // baseline stale.
        if (cmd.Scene != _scene || !Initialized || LoadingScreenHandler.loading)
        {
            SendEditReply(actor, cmd, false, "The building scene changed; reopen the edit", true, signature);
            return;
        }
        if (!_commandAdmission.TryAdmitAtExecution(actor, cmd.Op, Time.unscaledTimeAsDouble))
        {
            SendEditReply(actor, cmd, false, "Please wait briefly before confirming again", false, signature);
            return;
        }
        var character = FindCharacter(actor);
        if (character == null || character.data == null || !character.data.fullyConscious)
        {
            SendEditReply(actor, cmd, false, "Your character cannot edit right now", false, signature);
            return;
        }
        if (!World.Pieces.TryGetValue(cmd.PieceId, out BuildPiece? piece))
        {
            SendEditReply(actor, cmd, false, "The structure no longer exists", true, signature);
            return;
        }
        // The stored spec and geometry version must both still match what the client saw when the
        // edit opened.
        if (!PieceGeometry.Matches(piece, cmd.ExpectedSpec, cmd.ExpectedGeometryVersion))
        {
            SendEditReply(actor, cmd, false, "The structure changed; reopen its edit grid", true, signature);
            return;
        }
        // Only the owner may edit, unless the world options allow team editing.
        if (piece.OwnerId != actor && !World.Options.AllowTeamEditing)
        {
            SendEditReply(actor, cmd, false, "You cannot edit this player's structure", false, signature);
            return;
        }
        // Re-trace, including the structure's own current visual pieces. The
        // client supplied the point only as a resolution hint.
        if (!BuildAimQuery.CanEdit(piece.Spec, piece.Id, Origin, Reach, character, cmd.Point))
        {
            SendEditReply(actor, cmd, false, "Aim at this structure within edit range", false, signature);
            return;
        }
        // The requested result is the current spec with only the new mask and code applied.
        var requested = piece.Spec.Copy();
        requested.EditMask = cmd.Mask;
        requested.EditCode = cmd.EditCode;
        if (!SourceBuildingAssets.TryResolve(requested, out _))
        {
            SendEditReply(actor, cmd, false, "That selection is not a Fortnite edit pattern", false, signature);
            return;
        }
        // An edit that leaves the geometry unchanged is acknowledged without a commit.
        if (PieceGeometry.Same(piece.Spec, requested))
        {
            SendEditReply(actor, cmd, true, null, false, signature);
            return;
        }
        bool edited = false;
        string? reason = null;
        try
        {
            // The piece being edited is passed as ignorePiece, so it does not block its own new
            // shape.
            bool clear;
            using (new LabIslandProfile.EditSample(LabIslandProfile.EditStep.Clearance))
                clear = PlacementClear(requested, actor, piece.Id);
            if (!clear) reason = PlacementRejection;
            else using (new LabIslandProfile.EditSample(LabIslandProfile.EditStep.Commit))
            {
                ResolveTerrainSupport(requested);
                edited = World.TryEdit(
                    actor, piece.Id, cmd.Mask, requested.Grounded, out reason, cmd.EditCode,
                    requested.TerrainFaceContact);
            }
        }
        catch (Exception exception)
        {
            // A validation exception becomes a rejection reply, so the client is still answered.
            _log.LogWarning($"Edit validation failed: {exception.Message}");
            reason = "The host could not validate this edit; try again";
        }
        if (!edited)
        {
            SendEditReply(actor, cmd, false, reason ?? "The host rejected this edit", false, signature);
            return;
        }
        // An applied command must receive its response even if local mesh,
        // collider or particle work faults afterward.
        _dirty = true;
        // Presentation errors are logged only; the edit is already committed and still receives
        // its acceptance reply below.
        try { using (new LabIslandProfile.EditSample(LabIslandProfile.EditStep.Reconcile)) Reconcile(); }
        catch (Exception exception)
        {
            _log.LogWarning($"Committed edit presentation refresh failed: {exception.Message}");
        }
        using var __ = new LabIslandProfile.EditSample(LabIslandProfile.EditStep.Reply);
        SendEditReply(actor, cmd, true, null, false, signature);
    }

    private void ReceiveEditResult(string json)
    {
        try
        {
            // Deserialization errors are caught below and logged as invalid acknowledgements.
            var result = BuildSerializer.Deserialize<BuildEditResult>(json);
            // Keeps only replies for this client's current epoch and scene. GeometryVersion -1 is
            // allowed because it means the piece no longer exists, and reasons longer than 512
            // characters are refused.
            if (result == null || result.Protocol != 1 || result.RequestId <= 0 ||
                result.PieceId <= 0 || result.EditEpoch != _editEpoch || result.Scene != _scene ||
                result.GeometryVersion < -1 || (result.Reason != null && result.Reason.Length > 512)) return;
            EditResultReceived?.Invoke(result);
        }
        catch (Exception exception) { _log.LogWarning("Invalid edit acknowledgement: " + exception.Message); }
    }

    private static Character? FindCharacter(int actor)
    {
        // Matches on the Photon owner actor number of each character's view.
        foreach (var c in Character.AllCharacters)
            if (c != null && c.photonView != null && c.photonView.OwnerActorNr == actor) return c;
        // Outside a room, actor 1 falls back to the local character; in a room, or for any other
        // actor, no match means null.
        return PhotonNetwork.InRoom || actor != 1 ? null : Character.localCharacter;
    }

    /// <summary>
    /// Applies a player pickaxe hit. Reach, material scaling, cooldown,
    /// host-side adjacency, repair and destruction are all resolved centrally.
    /// </summary>
    private bool DamageStructure(int actor, Character character, BuildPiece piece, Vector3 point, out string? reason)
    {
        // Ordinary hits deal 75; the weak-spot path below uses 150.
        const float damage = PlayerBuildPickaxeDamage;
        float now = Time.unscaledTime;
        // Pickaxe reach is clamped to 2-12 m both for validating the point and for placing the
        // next marker.
        float weakspotReach = Mathf.Clamp(PickaxeTool.Reach, 2f, 12f);
        // The sender supplies the ray it actually traced; the host first proves
        // that this ray is within range and points at the selected visual. A
        // zero point is accepted only in an offline batch session, by adjacency.
        HarvestHit hit = default;
        // A visual hit needs a non-zero point that passes ray validation within reach and lands on
        // a collider tagged with this piece's id.
        bool visualHit = point != Vector3.zero && HarvestTargets.ValidatePoint(character.Head, point,
            weakspotReach, out hit) && hit.collider != null &&
            hit.collider.GetComponentInParent<BuildPieceTag>()?.PieceId == piece.Id;
        // A zero point is accepted only in an offline batch session, and only when CanTouch
        // reaches the piece.
        bool hitOnly = point == Vector3.zero && Application.isBatchMode && PhotonNetwork.OfflineMode &&
            CanTouch(character, piece.Id, weakspotReach);
        if (!visualHit && !hitOnly)
        {
            reason = "Aim directly at a visible structure within reach";
            return false;
        }
        _weakSpots.TryGetValue(actor, out var active);
        // Critical hits require a real visual hit on the actor's active weak spot for this piece.
        bool weakspotHit = visualHit && active != null && active.Matches(piece, hit, now);
        if (!World.TryDamage(actor, piece.Id, weakspotHit ? 150f : damage, out reason)) return false;
        // Levels cycle through 0-7 on consecutive critical hits: a critical at level 2 makes the
        // next marker level 3, and at level 7 it wraps to 0. Any other hit restarts at 0.
        int nextLevel = weakspotHit ? (active!.Level + 1) % 8 : 0;
        // A new marker is offered only when the piece still exists after the damage and the hit
        // was visual.
        var marker = visualHit && World.Pieces.ContainsKey(piece.Id)
            ? BuildWeakSpot.Next(piece, character, hit, active, weakspotReach, now, nextLevel) : null;
        if (marker != null) _weakSpots[actor] = marker;
        else _weakSpots.Remove(actor);
        // An update is sent when a marker appears, when an earlier marker must be cleared on the
        // client, or after a critical hit. Level reports the level that was struck.
        if (marker != null || active != null || weakspotHit)
            Network.SendWeakSpot(actor, BuildSerializer.Serialize(new WeakSpotUpdate
            {
                Scene = _scene, PieceId = piece.Id, GeometryVersion = piece.GeometryVersion,
                HasMarker = marker != null, Point = marker?.Point ?? default,
                Normal = marker?.Normal ?? default,
                Relocated = active?.IsCurrentFor(piece, now) == true,
                Critical = weakspotHit, Level = weakspotHit ? active!.Level : 0,
                Impact = hit.point, ImpactNormal = hit.normal
            }));
        return true;
    }
    private void ReceiveWeakSpot(string payload)
    {
        var update = BuildSerializer.Deserialize<WeakSpotUpdate>(payload);
        // Exactly one target kind must be present: a piece with a positive id and a non-negative
        // version, or a tree key of 64 characters with PieceId 0. Every vector must be finite.
        if (update == null || update.Scene != _scene || update.Level is < 0 or > 7 ||
            (update.TreeKey == null ? update.PieceId <= 0 || update.GeometryVersion < 0 :
             (update.PieceId != 0 || update.TreeKey.Length != 64)) ||
            !Finite(update.Point) || !Finite(update.Normal) || !Finite(update.Impact) || !Finite(update.ImpactNormal)) return;
        // Every accepted update first clears the current marker, so an update without a marker
        // removes it.
        ClearWeakSpotView();
        // The impact effect and cue play only for critical hits with a usable normal, one whose
        // squared length is above 0.5.
        if (update.Critical && update.ImpactNormal.sqrMagnitude > .5f)
        {
            if (_weakSpotImpact != null) Object.Destroy(_weakSpotImpact.gameObject);
            _weakSpotImpact = WeakSpotPresentation.Show(update.Impact, update.ImpactNormal.normalized, true);
            FortniteCuePlayer.PlayWeakSpot(update.Impact, update.Level);
        }
        // A new marker is kept for 30 seconds and is shown at once if its target is alive.
        if (update.HasMarker && update.Normal.sqrMagnitude > .5f)
        {
            _localWeakSpot = update;
            _weakSpotReceivedAt = Time.unscaledTime;
            _weakSpotExpires = _weakSpotReceivedAt + 30f;
            FortniteCuePlayer.PlayWeakSpotSpawn(update.Point);
            RefreshWeakSpot();
        }
    }
    private void RefreshWeakSpot()
    {
        if (_localWeakSpot == null) return;
        // Runs every Tick and drops the marker after 30 seconds or while the local character is
        // not fully conscious.
        if (Time.unscaledTime >= _weakSpotExpires || Character.localCharacter?.data?.fullyConscious != true)
        {
            ClearWeakSpotView();
            return;
        }
        // A tree target is alive while its remaining health is positive; a piece target is alive
        // while the piece exists with the same geometry version.
        bool alive = _localWeakSpot.TreeKey != null
            ? World.RemainingTreeHealth(_localWeakSpot.TreeKey) > 0
            : World.Pieces.TryGetValue(_localWeakSpot.PieceId, out var piece) &&
              piece.GeometryVersion == _localWeakSpot.GeometryVersion;
        if (!alive)
        {
            // A marker already shown is cleared as soon as its target is gone. One not yet shown
            // gets up to one second for its target to appear before it is dropped.
            if (_weakSpotView != null || Time.unscaledTime - _weakSpotReceivedAt > 1f) ClearWeakSpotView();
            return;
        }
        // The view is created only once, the first time the target is seen alive.
        if (_weakSpotView == null)
            _weakSpotView = WeakSpotPresentation.Show(
                _localWeakSpot.Point, _localWeakSpot.Normal.normalized, relocated: _localWeakSpot.Relocated);
    }
    /// <summary>
    /// A local hit matches a piece marker only on the same piece and geometry version, before
    /// expiry, and on the same surface.
    /// </summary>
    internal bool LocalWeakSpotMatches(BuildPiece piece, HarvestHit hit) =>
        _localWeakSpot != null && _localWeakSpot.PieceId == piece.Id &&
        _localWeakSpot.GeometryVersion == piece.GeometryVersion &&
        Time.unscaledTime < _weakSpotExpires &&
        BuildWeakSpot.SameSurface(hit, _localWeakSpot.Point, _localWeakSpot.Normal);
    /// <summary>
    /// A tree marker matches only before expiry, on the same surface, and when the hit identifies
    /// the tree with the marker's key.
    /// </summary>
    internal bool LocalTreeWeakSpotMatches(HarvestHit hit) =>
        _localWeakSpot?.TreeKey != null && Time.unscaledTime < _weakSpotExpires &&
        BuildWeakSpot.SameSurface(hit, _localWeakSpot.Point, _localWeakSpot.Normal) &&
        HarvestTreePresentation.TryIdentify(hit, out var tree) && tree.Key == _localWeakSpot.TreeKey;
    internal WeakSpotUpdate? LocalWeakSpot => _localWeakSpot;
    internal WeakSpotPresentation? LocalWeakSpotView => _weakSpotView;
    internal WeakSpotPresentation? LocalWeakSpotImpact => _weakSpotImpact;
    private void ClearWeakSpotView()
    {
        _localWeakSpot = null;
        if (_weakSpotView != null)
        {
            // Deactivating hides the marker at once, because Object.Destroy takes effect only
            // after the current frame's update.
            _weakSpotView.gameObject.SetActive(false);
            Object.Destroy(_weakSpotView.gameObject);
        }
        _weakSpotView = null;
    }
    internal void ResetWeakSpots()
    {
        // Clears authority-side markers, the local marker and impact effect, and stops weak-spot
        // audio.
        _weakSpots.Clear();
        ClearWeakSpotView();
        if (_weakSpotImpact != null) Object.Destroy(_weakSpotImpact.gameObject);
        _weakSpotImpact = null;
        FortniteCuePlayer.StopWeakSpots();
    }

    // Proves that a visible face of the piece is reachable from the character's
    // head, probing its bounds and mesh vertices.
    private bool CanTouch(Character character, int id, float distance, bool respectAllSolids = false)
    {
        // Without a visual root and its collider, the piece counts as unreachable.
        if (!Visuals.TryGetValue(id, out GameObject visual) || visual == null)
        {
            return false;
        }
        Collider? collider = visual.GetComponent<Collider>();
        if (collider == null)
        {
            return false;
        }
        Vector3 eye = character.Head;
        Vector3 closest = collider.ClosestPointOnBounds(eye);
        var delta = closest - eye;
        // Quick rejection: the nearest point on the collider bounds must be within the distance
        // plus 0.3 m.
        if (delta.magnitude > distance + 0.3f)
        {
            return false;
        }
        // Also probe the local visible extremes; a large row's bounds center can
        // be distant from every supported 4 m shelf/wall face.
        List<Vector3> probes = [closest, collider.bounds.center];
        // Adds every mesh vertex, converted to world space, to the nearest point and the bounds
        // centre as ray targets.
        if (visual.GetComponent<MeshFilter>()?.sharedMesh is { } mesh)
            probes.AddRange(mesh.vertices.Select(visual.transform.TransformPoint));
        foreach (var point in probes)
        {
            delta = point - eye;
            // Skips targets beyond range and targets within 1 cm of the eye, which give no usable
            // direction.
            if (delta.magnitude > distance + 0.3f ||
                delta.sqrMagnitude < 1e-4f) continue;
            if (respectAllSolids)
            {
                // With respectAllSolids, the ray goes through BuildAimQuery.Physical, and the
                // first solid it reports must belong to this piece.
                var ray = new Ray(eye, delta.normalized);
                if (!BuildAimQuery.Physical(ray, character, distance, out var filtered)) continue;
                if (filtered.collider.GetComponentInParent<BuildPieceTag>()?.PieceId != id) continue;
                return true;
            }
            // Otherwise a TerrainMask ray reaching 0.15 m past the target must first hit a
            // collider tagged with this piece's id. The first target that passes returns true.
            if (Physics.Raycast(eye, delta.normalized, out var hit, delta.magnitude + 0.15f,
                BuildSession.TerrainMask, QueryTriggerInteraction.Ignore) &&
                hit.collider.GetComponentInParent<BuildPieceTag>() is { } touched && touched.PieceId == id) return true;
        }
        return false;
    }

    /// <summary>
    /// Harvests visible natural terrain, trees or containers. The host validates
    /// a real surface ray, its range and the target before granting materials.
    /// </summary>
    private bool Harvest(int actor, Character character, Vector3 point, int containerViewId,
        string? treeKey, out string? reason)
    {
        // This default reason remains for every early false return that sets no more specific
        // reason.
        reason = "Aim at nearby natural terrain to gather materials";
        if (!Finite(point)) return false;
        Vector3 eye = character.Head;
        Vector3 delta = point - eye;
        float max = Mathf.Clamp(PickaxeTool.Reach, 2f, 12f);
        // The point must be finite, between 0.1 m and the clamped pickaxe reach plus 0.25 m from
        // the head, and must pass HarvestTargets ray validation.
        if (delta.magnitude > max + 0.25f ||
            delta.magnitude < 0.1f) return false;
        if (!HarvestTargets.ValidatePoint(eye, point, max, out var hit))
            return false;
        // A named container must be the container actually hit; otherwise the request fails.
        if (containerViewId != 0 && (hit.Container == null || hit.Container.ViewId != containerViewId))
            return false;
        // A container hit can succeed only when the request named no tree, and it never falls
        // through to terrain harvesting.
        if (hit.Container != null)
        {
            // Once a container is hit, it is not a tree harvest and may not fall
            // through to its patch.
            return treeKey == null && hit.Container.TryHitContainer(character, hit.point, hit.normal, out reason);
        }
        // Building pieces are never harvested as terrain.
        if (hit.collider != null && hit.collider.GetComponentInParent<BuildPieceTag>() != null) return false;
        // A tree hit must match the requested tree key when one was given.
        if (HarvestTreePresentation.TryIdentify(hit, out var tree))
        {
            return (treeKey == null || treeKey == tree.Key) &&
                HarvestTree(actor, character, hit, tree, out reason);
        }
        // The request named a tree, but the ray hit terrain.
        if (treeKey != null) return false;
        // Terrain is harvested by the patch key of the hit and the hit's material;
        // World.TryHarvest decides the amount granted.
        string key = HarvestTargets.PatchKey(hit);
        if (!World.TryHarvest(actor, key, hit.material, out int granted, out reason))
        {
            return false;
        }
        reason = null;
        if (actor == Network.LocalActor) Notice = "+" + granted + " " + hit.material;
        return true;
    }

    private bool HarvestTree(int actor, Character character, HarvestHit hit,
        HarvestTreePresentation.Target tree, out string? reason)
    {
        float now = Time.unscaledTime;
        float toolReach = Mathf.Clamp(PickaxeTool.Reach, 2f, 12f);
        // Mirrors the structure weak-spot flow; the world receives the critical flag and reports
        // the wood granted and the tree's remaining health.
        _weakSpots.TryGetValue(actor, out var active);
        bool critical = active != null && active.MatchesTree(tree.Key, hit, now);
        if (!World.TryHarvestTree(
            actor, tree.Key, tree.Locator, critical, out int count, out int remaining, out reason))
            return false;

        // Sequential perfect hits continue around the same tree.
        int nextLevel = critical ? (active!.Level + 1) % 8 : 0;
        // A next marker is offered only while the tree still has health left.
        var marker = remaining > 0 ? BuildWeakSpot.NextTree(
            tree.Key, character, hit, active, toolReach, now, nextLevel) : null;
        if (marker != null) _weakSpots[actor] = marker;
        else _weakSpots.Remove(actor);
        // Relocated is true when the previous marker was on this same tree and had not yet
        // expired.
        if (marker != null || active != null || critical)
            Network.SendWeakSpot(actor, BuildSerializer.Serialize(new WeakSpotUpdate
            {
                Scene = _scene, TreeKey = tree.Key,
                HasMarker = marker != null, Point = marker?.Point ?? default,
                Normal = marker?.Normal ?? default,
                Relocated = active?.TreeKey == tree.Key && now < active.Expires,
                Critical = critical, Level = critical ? active!.Level : 0,
                Impact = hit.point, ImpactNormal = hit.normal
            }));

        // When health reaches zero, the tree is hidden and its handle stored for ReconcileTrees;
        // its coconuts are released and the break effect plays.
        if (remaining == 0)
        {
            _brokenTrees[tree.Key] = HarvestTreePresentation.Hide(tree);
            ReleaseTreeCoconuts(tree);
            PlayTreeBreak(tree, hit.point, hit.normal);
        }
        // A count of 0 means the hit landed but no wood was granted, shown as a full inventory.
        if (actor == Network.LocalActor) Notice = count > 0 ? "+" + count + " Wood" : "Wood inventory is full";
        return true;
    }
    private void ReleaseTreeCoconuts(HarvestTreePresentation.Target tree)
    {
        // A failure to release coconuts is logged and does not undo the harvest.
        try { HarvestTreePresentation.ReleaseCoconuts(tree); }
        catch (Exception exception) { _log.LogWarning("Coconut release unavailable: " + exception.Message); }
    }

    // A broken cue must never interrupt the authoritative tree state.
    private void PlayTreeBreak(HarvestTreePresentation.Target tree, Vector3 point, Vector3 normal)
    {
        // Any exception from the effect or the audio cue is logged.
        try
        {
            HarvestTreePresentation.PlayBreak(tree, point, normal);
            FortniteCuePlayer.Play("TreeBreakWood", point, FortniteAudio.MixVolume, 0f);
        }
        catch (Exception exception) { _log.LogWarning("Tree break feedback unavailable: " + exception.Message); }
    }

    /// <summary>
    /// Checks ground contact relative to the current grid origin.
    /// </summary>
    public bool TerrainGrounded(PieceSpec spec) => BuildGrounding.Grounded(spec, Origin);

    internal void ResolveTerrainSupport(PieceSpec spec)
    {
        // Core floor rules accept direct contact; large upper prefabs need a
        // separate, narrow face-terrain exception near shoreline/cliffs.
        spec.Grounded = TerrainGrounded(spec);
        // Face contact with terrain is tested only when the piece is not grounded, or when the
        // core rules find no ground contact for it; otherwise it is false.
        spec.TerrainFaceContact = !spec.Grounded || !BuildRules.HasGroundContact(spec)
            ? BuildGrounding.TryTerrainFaceContact(spec, Origin) : false;
    }

    // True if the candidate fits without intruding into a solid piece other
    // than the one it would replace.
    public bool PlacementClear(PieceSpec spec, int actor, int ignorePiece = 0) =>
        PlacementClear(spec, actor, ignorePiece, out _);

    // Input correction applies only to the local host's full, unedited roof placements.
    private bool PlacementClear(PieceSpec spec, int actor, int ignorePiece,
        out bool coneCorrection)
    {
        // Cone self-correction is allowed only for a new, full, unedited roof placed by the local
        // player on the authority.
        bool input = ignorePiece == 0 && spec.Kind == CorePieceKind.Roof && spec.EditCode == 0 &&
            spec.EditMask == BuildRules.FullMask(CorePieceKind.Roof) && Network.IsAuthority && actor == Network.LocalActor;
        // Always return any rented collision mesh.
        var mesh = PieceVisuals.BorrowCollision(spec, out bool owned);
        try
        {
            // During FixedTick, roots still waiting for foot correction are passed in so CanPlace
            // can account for them; at other times none are passed.
            var pendingAssists = _fixedTicking ? (IReadOnlyCollection<GameObject>)_pendingFootAssists : null;
            bool ok = PlacementFootAssist.CanPlace(spec, Origin, mesh, out var correction,
                out coneCorrection, ignorePiece, allowAssist: true, allowOwnCone: input,
                pendingFootAssists: pendingAssists);
            // The correction text is stored even on success; callers read it only after a
            // rejection.
            PlacementRejection = correction;
            return ok;
        }
        finally { if (owned) Object.Destroy(mesh); }
    }

    /// <summary>
    /// Compares by index, so two lists holding the same patches in a different order count as
    /// different, and the patches are then sent in the delta.
    /// </summary>
    internal static bool HarvestEqual(HarvestPatch[] first, HarvestPatch[] second) =>
        first.Length == second.Length &&
        !first.Where((p, i) => p.Key != second[i].Key || p.Material != second[i].Material ||
            p.Used != second[i].Used || p.TreeLocator != second[i].TreeLocator ||
            p.TreeDamage != second[i].TreeDamage).Any();

    /// <summary>
    /// The first send after a reset is full. Later sends carry only the pieces added or changed
    /// since _lastSent, judged by Fingerprint, plus removed ids.
    /// </summary>
    private void Broadcast()
    {
        // An offline/non-networked session has no peers. Room-scoped publishing
        // would throw, and retaining the current dirty flag would retry forever.
        if (!Network.InRoom || PhotonNetwork.OfflineMode)
        {
            // Marks the state clean and forgets the base, so the first send after joining a room
            // is full.
            _lastSent = null;
            _dirty = false;
            return;
        }
        var full = World.Snapshot();
        var state = State(true, full);
        if (_lastSent != null)
        {
            var old = _lastSent.Pieces.ToDictionary(p => p.Id, Fingerprint);
            state.Full = false;
            state.BaseRevision = _lastSent.Revision;
            // If the last send held pieces 1, 2 and 3 and the world now holds 2, a changed 3 and a
            // new 4, then Upserts holds 3 and 4 and Removed holds 1.
            state.Upserts = full.Pieces.Where(p => !old.TryGetValue(p.Id, out var before) || before != Fingerprint(p)).ToArray();
            var ids = new HashSet<int>(full.Pieces.Select(p => p.Id));
            state.Removed = _lastSent.Pieces.Where(p => !ids.Contains(p.Id)).Select(p => p.Id).ToArray();
            state.HarvestPatchesIncluded = !HarvestEqual(_lastSent.HarvestPatches, full.HarvestPatches);
            // The delta carries no pieces of its own, since guests rebuild them from their local
            // copy. Inventories are always included, and harvest patches only when they changed.
            state.World = new() { Version = 1, Revision = full.Revision, NextId = full.NextId, Now = full.Now,
                Pieces = [], Inventories = full.Inventories,
                HarvestPatches = state.HarvestPatchesIncluded ? full.HarvestPatches : [] };
        }
        Network.BroadcastState(BuildSerializer.Serialize(state));
        // The full snapshot becomes the next base. A guest that missed a delta sees a BaseRevision
        // mismatch and asks for a full snapshot.
        _lastSent = full;
        _dirty = false;
    }

    private BuildState State(bool full, WorldSnapshot world) => new() { Scene = _scene, Origin = Origin, Initialized = Initialized, Full = full, World = world };
    private void SendSnapshot(int actor)
    {
        // Only the authority answers snapshot requests.
        if (!Network.IsAuthority) return;
        // Adds the requester as a player before taking the snapshot, then marks the state dirty so
        // the next Broadcast also reaches other guests.
        World.EnsurePlayer(actor);
        Network.SendState(actor, BuildSerializer.Serialize(State(true, World.Snapshot())));
        _dirty = true;
    }

    private void ReceiveState(string json)
    {
        // The authority's own world is the source, so it ignores incoming states.
        if (Network.IsAuthority) return;
        try
        {
            var state = BuildSerializer.Deserialize<BuildState>(json);
            // States for another scene, with an unexpected protocol, no world or a non-finite
            // origin are ignored.
            if (state == null || state.Protocol != 1 || state.World == null ||
                state.Scene != _scene || !Finite(state.Origin)) return;
            // Network sends can be reordered; an older snapshot may not roll the
            // local materialization and destruction history backward.
            if (Initialized && state.World.Revision < World.Revision) return;
            if (!state.Full)
            {
                // A delta applies only to the exact revision it was built on. A local revision of
                // 40 with a base of 41 triggers a full snapshot request instead.
                if (!Initialized || state.BaseRevision != World.Revision) { Network.RequestSnapshot(); return; }
                var current = World.Snapshot();
                var full = current.Pieces.ToDictionary(p => p.Id);
                // Tree-only deltas must preserve the complete local piece set;
                // otherwise a valid patch delta would erase structures.
                if (!state.HarvestPatchesIncluded) state.World.HarvestPatches = current.HarvestPatches;
                // Removals are applied before upserts, and the merged set replaces the delta's
                // empty piece list.
                foreach (int id in state.Removed ?? []) full.Remove(id);
                foreach (var p in state.Upserts ?? []) full[p.Id] = p;
                state.World.Pieces = full.Values.ToArray();
            }
            // Pieces that appear for the first time in a delta are collected before ApplySnapshot
            // changes World.Pieces, so they receive the placement animation and start audio. Full
            // snapshots collect none.
            var originalPieces = !state.Full
                ? state.Upserts?.Where(piece => piece?.Spec != null && !World.Pieces.ContainsKey(piece.Id)).ToList()
                : null;
            if (!World.ApplySnapshot(state.World, out string? error))
            {
                _log.LogWarning("Rejected building state: " + error);
                // A rejected state is logged and followed by a request for a full snapshot.
                Network.RequestSnapshot();
                return;
            }
            Origin = state.Origin;
            Initialized = state.Initialized;
            // Snapshot effects play only for deltas, so a full resync does not replay destruction
            // or tree breaks.
            Reconcile(0, originalPieces, playSnapshotEffects: !state.Full);
            foreach (var piece in originalPieces ?? [])
                FortniteConstructionAudio.PlayStart(piece.Id, piece.Spec.Material,
                    Origin + PieceVisuals.CellPosition(piece.Spec.Cell) + new Vector3(2.56f, 1.92f, 2.56f), 0.5f);
        }
        catch (Exception ex) { _log.LogWarning("Invalid building snapshot: " + ex.Message); Network.RequestSnapshot(); }
    }

    // Covers every replicated field so that a delta includes each changed piece.
    private static string Fingerprint(BuildPiece p) =>
        p.Id + ":" + p.OwnerId + ":" + p.Spec.Cell.X + ":" + p.Spec.Cell.Y + ":" + p.Spec.Cell.Z + ":" + (int)p.Spec.Kind +
        ":" + p.Spec.Rotation + ":" + (int)p.Spec.Material + ":" + p.Spec.EditMask + ":" + p.Spec.EditCode +
        ":" + p.Spec.Grounded + ":" + p.Spec.TerrainFaceContact + ":" + p.Health + ":" + p.MaxHealth + ":" + p.GeometryVersion + ":" + p.DoorOpen + ":" + p.DoorDirection +
        ":" + p.ConstructionStartedAt.ToString("R", CultureInfo.InvariantCulture) + ":" + p.ConstructionDuration + ":" + p.ConstructionProgress + ":" + p.ConstructionMask +
        ":" + p.ConstructionCode + ":" + p.ConstructionHealthBudget + ":" + p.ConstructionHealthGranted +
        ":" + p.ConstructionHealthRemainder.ToString("R", CultureInfo.InvariantCulture) +
        ":" + p.CollapseDueTime.ToString("R", CultureInfo.InvariantCulture) + ":" + p.CollapseOrder +
        FormattableString.Invariant($":{p.RepairStartedAt:R}:{p.RepairDuration:R}:{p.RepairHealthBudget:R}:{p.RepairBaseHealth:R}");

    public void Reconcile() => Reconcile(0);

    // Restores trees whose health returned and hides trees the world reports as destroyed.
    private void ReconcileTrees(bool playBreaks)
    {
        // Keys are gathered into a pooled list first, because the dictionary cannot be modified
        // while it is being enumerated.
        if (_brokenTrees.Count != 0)
        {
            using var staleSource = CollectionPool<List<string>, string>.Get(out var stale);
            foreach (string key in _brokenTrees.Keys)
                if (World.RemainingTreeHealth(key) > 0) stale.Add(key);
            foreach (string key in stale)
            {
                _brokenTrees[key].Dispose();
                _brokenTrees.Remove(key);
            }
        }
        using var destroyedSource = CollectionPool<List<(string Key, string Locator)>, (string Key, string Locator)>
            .Get(out var destroyed);
        // The world lists destroyed trees; a tree already hidden, or one that cannot be resolved
        // in this scene, is skipped.
        World.CollectDestroyedTreeLocators(destroyed);
        foreach (var entry in destroyed)
        {
            if (_brokenTrees.ContainsKey(entry.Key) ||
                !HarvestTreePresentation.TryResolve(entry.Locator, entry.Key, out var tree)) continue;
            _brokenTrees.Add(entry.Key, HarvestTreePresentation.Hide(tree));
            // Only the authority releases coconuts; every peer hides the tree.
            if (Network.IsAuthority) ReleaseTreeCoconuts(tree);
            // The break effect plays 1 m above the tree root, pointing straight up, and only when
            // playBreaks is set.
            if (playBreaks) PlayTreeBreak(tree, tree.Root.position + Vector3.up, Vector3.up);
        }
    }

    private void Reconcile(int observedPlacement, List<BuildPiece>? remotePlacements = null,
        bool playSnapshotEffects = false, bool assistPlacedCone = false)
    {
        // Trees are handled first, then removals, then the pieces that remain.
        using var _ = new LabIslandProfile.CollapseSample(LabIslandProfile.CollapseStep.Reconcile);
        ReconcileTrees(playSnapshotEffects);
        // Ids the world reports as removed play their destruction; visuals left for other missing
        // ids play it only when snapshot effects are on.
        foreach (int id in World.DrainRemovedIds())
            if (!World.Pieces.ContainsKey(id))
                RemoveVisual(id, true);
        using (CollectionPool<List<int>, int>.Get(out var stale))
        {
            foreach (int id in Visuals.Keys) if (!World.Pieces.ContainsKey(id)) stale.Add(id);
            foreach (int id in stale) RemoveVisual(id, playDestruction: playSnapshotEffects);
        }
        foreach (var (id, piece) in World.Pieces)
        {
            var spec = piece.Spec;
            var geometry = (spec.Cell, spec.Kind, spec.Rotation, spec.Material, spec.EditMask, spec.EditCode);
            GameObject? root;
            Visuals.TryGetValue(id, out root);
            // When the geometry tuple is unchanged, health, construction and door state are
            // updated on the existing root without rebuilding it.
            if (root != null && _rendered.TryGetValue(id, out var rendered) && geometry.Equals(rendered.Geometry))
            {
                bool sameRoot = ReferenceEquals(root, rendered.Root);
                var sections = UpdateLifecycleVisual(root, piece, false, sections: sameRoot ? rendered.Sections : null);
                var door = sameRoot ? rendered.Door : root.GetComponent<BuildDoor>();
                if (door != null) door.ApplyState(piece.DoorOpen, piece.DoorDirection, false);
                // The cache entry is replaced only when the root or its section component differs
                // from what was stored.
                if (!sameRoot || !ReferenceEquals(sections, rendered.Sections))
                    _rendered[id] = new() { Geometry = geometry, Root = root, Sections = sections, Door = door };
                continue;
            }
            // Colliders are switched off before the deferred Destroy, so the old root cannot block
            // placement checks during the rest of the frame.
            if (root != null) { DisablePieceColliders(root); Object.Destroy(root); }
            root = PieceVisuals.Create(piece, Origin, false, true);
            // A rebuilt root replaces the old one under the same id, and its material's
            // destruction particles are scheduled for warmup.
            Visuals[id] = root; DestructionParticles.ScheduleWarmup(spec.Material);
            // Cones, and a placed piece that needs cone correction, receive a
            // local foot correction once every visible root exists.
            if (spec.Kind is CorePieceKind.Roof ||
                (assistPlacedCone && id == observedPlacement))
                _pendingFootAssists.Add(root);
            // A root counts as newly placed when it is the observed local placement or one of the
            // pieces newly seen in a delta.
            bool placed = id == observedPlacement || (remotePlacements?.Exists(piece => piece.Id == id) ?? false);
            var sectionVisuals = UpdateLifecycleVisual(root, piece, true, placed);
            var newDoor = root.GetComponent<BuildDoor>();
            if (newDoor != null)
            {
                // Door interaction sends a door command through Request; the host applies it, and
                // the next state updates this door.
                newDoor.StateRequested = (target, open, direction) => Request(new BuildCommand
                { Op = "door", PieceId = target.PieceId, DoorOpen = open, DoorDirection = direction, Point = target.RequestedPoint });
                // The new door's state is applied with true, where updated doors in the loop above
                // pass false.
                newDoor.ApplyState(piece.DoorOpen, piece.DoorDirection, true);
            }
            _rendered[id] = new() { Geometry = geometry, Root = root, Sections = sectionVisuals, Door = newDoor };
        }
    }

    private void RemoveVisual(int id, bool playDestruction)
    {
        if (Visuals.Remove(id, out var root))
        {
            // Construction audio always stops; a missing root skips the visual step.
            FortniteConstructionAudio.End(id);
            if (root != null)
            {
                // With destruction, the root plays its break animation; otherwise it is hidden at
                // once and destroyed.
                if (playDestruction) BeginVisualDestruction(root);
                else { root.SetActive(false); Object.Destroy(root); }
            }
        }
        // Cache entries are removed even when there was no visual.
        _rendered.Remove(id);
    }

    // Piece ids of the roots still playing their destruction, in start order.
    internal IEnumerable<int> LabDestructionOrder => _dyingVisuals
        .Where(entry => entry.root != null)
        .Select(entry => entry.root.GetComponent<BuildPieceTag>())
        .Where(tag => tag != null)
        .Select(tag => tag!.PieceId);

    internal void QueuePlacementFootAssist(GameObject root)
    {
        // Null roots are ignored.
        if (root != null) _pendingFootAssists.Add(root);
    }

    public void ApplyPendingFootAssists()
    {
        if (_pendingFootAssists.Count == 0) return;
        try
        {
            // All queued roots are lifted together; a refusal with text is shown as the notice and
            // logged.
            if (!PlacementFootAssist.TryLiftLocal(_pendingFootAssists, out string? rejection) &&
                !string.IsNullOrEmpty(rejection))
            {
                Notice = rejection!;
                _log.LogWarning("Foot placement correction refused: " + rejection);
            }
        }
        finally { _pendingFootAssists.Clear(); }
    }
    private SourceSectionVisuals? UpdateLifecycleVisual(GameObject root, BuildPiece piece, bool initial, bool observedPlacement = false, SourceSectionVisuals? sections = null)
    {
        // Reuses the cached section component when one is passed; otherwise looks it up or
        // attaches one with distance LOD from the resolved definition.
        var visual = sections != null ? sections : root.GetComponent<SourceSectionVisuals>();
        if (visual == null && SourceBuildingAssets.TryResolve(piece.Spec, out var definition))
        {
            // Attach the source section visuals together with their distance LOD.
            visual = SourceSectionVisuals.Attach(root, piece.Spec, definition, 1f);
            visual?.EnableLod(piece.Spec, definition);
        }
        if (visual == null) return null;
        // Lifecycle timing and frame-section count are set only when the root is first built.
        if (initial && SourceLifecycleProfiles.TryGet(piece.Spec, out var lifecycle))
        {
            visual.ConfigureTiming(lifecycle.PlaceDuration, lifecycle.BreakDuration, lifecycle.DestroyDuration);
            visual.SetFrameSectionCount(lifecycle.FrameSections);
        }
        // True when the current edit still matches the mask and code that construction started
        // with.
        bool source = piece.Spec.EditMask == piece.ConstructionMask && piece.Spec.EditCode == piece.ConstructionCode;
        float effectiveMax = piece.MaxHealth;
        if (piece.IsConstructing && piece.ConstructionMask >= 0)
        {
            float commandMax = piece.MaxHealth;
            if (!source)
            {
                var edited = piece.Spec.Copy();
                edited.EditMask = piece.ConstructionMask;
                edited.EditCode = piece.ConstructionCode;
                // When the edit changed mid-build, the command's maximum health comes from the
                // spec rebuilt with the construction mask and code.
                commandMax = BuildRules.MaxHealth(edited);
            }
            // At 0%/starting budget this is the edited material's minimum; at
            // completion it is the normal final max. No count or cost is spent.
            effectiveMax = Math.Min(piece.MaxHealth, commandMax - piece.ConstructionHealthBudget +
                piece.ConstructionHealthGranted);
        }
        // The health fraction uses the effective maximum. With MaxHealth 150, a command maximum of
        // 150, a budget of 140 and 40 granted, the maximum is min(150, 50) = 50, so 30 health
        // shows 0.6. The divisor is at least 0.001.
        visual.SetHealth(Mathf.Clamp01(piece.Health / Mathf.Max(.001f, effectiveMax)), !initial);
        if (piece.IsConstructing)
        {
            // Elapsed time is authoritative.
            float elapsed = Mathf.Max(piece.ConstructionProgress * piece.ConstructionDuration,
                (float)(Math.Max(World.Now, ClockNow) - piece.ConstructionStartedAt));
            // Elapsed time is the larger of progress times duration and time since start. With
            // progress 0.5 over 4 seconds, that is 2, which wins over 1 second since start.
            visual.BeginConstruction(piece.ConstructionDuration, elapsed, source, observedPlacement);
            FortniteConstructionAudio.Begin(
                piece.Id, piece.Spec.Material, root.transform.position + new Vector3(2.56f, 1.92f, 2.56f), elapsed);
        }
        else { visual.SetConstruction(1f); FortniteConstructionAudio.End(piece.Id); }
        return visual;
    }

    private static void DisablePieceColliders(GameObject root)
    {
        using var _ = CollectionPool<List<Collider>, Collider>.Get(out var colliders);
        // Inactive children are included, so no hidden collider stays enabled.
        root.GetComponentsInChildren(true, colliders);
        foreach (var collider in colliders) collider.enabled = false;
    }
    private void BeginVisualDestruction(GameObject root)
    {
        using var _ = new LabIslandProfile.CollapseSample(LabIslandProfile.CollapseStep.BeginVisual);
        var tag = root.GetComponent<BuildPieceTag>();
        var collider = root.GetComponent<MeshCollider>();
        // The centre for audio and particles is the mesh collider's bounds centre in world space,
        // or the root position when there is no mesh.
        var center = collider != null && collider.sharedMesh != null
            ? root.transform.TransformPoint(collider.sharedMesh.bounds.center) : root.transform.position;
        using (new LabIslandProfile.CollapseSample(LabIslandProfile.CollapseStep.Audio))
            FortniteDestructionAudio.Play(tag?.Material ?? 0, center);
        // Prevent the still-local invisible root from obstructing placement.
        // Native particles originate from this stamped root so desynchronized
        // clients do not require a network-spawned object.
        DisablePieceColliders(root);
        var sections = root.GetComponent<SourceSectionVisuals>();
        // Without section visuals there is no animation to wait for, so the root is destroyed
        // immediately.
        if (sections == null) Object.Destroy(root);
        else
        {
            sections.BeginDestroy();
            // Roots with section visuals stay until CleanupDestroyedVisuals sees their animation
            // finish.
            _dyingVisuals.Add((root, sections));
        }
        if (tag != null)
        {
            using var __ = new LabIslandProfile.CollapseSample(LabIslandProfile.CollapseStep.Particles);
            // Particles are sized by the collider mesh bounds, falling back to one unit, and
            // rotated like the root.
            DestructionParticles.Play(tag.Material, center, collider != null && collider.sharedMesh != null ? collider.sharedMesh.bounds.size : Vector3.one,
                root.transform.rotation);
        }
    }
    private void CleanupDestroyedVisuals()
    {
        // Walks backward so that RemoveAt does not skip the next entry.
        for (int index = _dyingVisuals.Count - 1; index >= 0; index--)
        {
            var (root, sections) = _dyingVisuals[index];
            // Entries are kept while the root and sections exist and the animation is still
            // running.
            if (root != null && sections != null && !sections.FinishedDestroying) continue;
            if (root != null) Object.Destroy(root);
            _dyingVisuals.RemoveAt(index);
        }
    }

    public void Reset()
    {
        // Dropping the reference makes any outstanding lease throw on its next SetTime.
        _labClock = null;
        _commandQueue.Clear();
        _commandAdmission.Clear();
        _nextQueueWarning = 0f;
        _editEpoch = Guid.NewGuid().ToString("N");
        _nextEditRequest = 0;
        _editReplies.Clear();
        ResetPlacementRequests();
        // New epochs invalidate edits and placements in flight; subscribers are told to reopen
        // their edit.
        EditContextChanged?.Invoke("The building session changed; reopen the edit");
        foreach (var (root, _) in _dyingVisuals) if (root != null) Object.Destroy(root);
        _dyingVisuals.Clear();
        FortniteConstructionAudio.StopAll();
        FortniteDestructionAudio.StopAll();
        FortniteCuePlayer.StopRepairStarts();
        DestructionParticles.Clear();
        // Every visual, dying root, sound, particle, weak spot, hidden tree and lab helper is
        // cleared before a new world is created.
        foreach (var v in Visuals.Values) if (v != null) Object.Destroy(v);
        _pendingFootAssists.Clear();
        Visuals.Clear(); _rendered.Clear(); _lastSwing.Clear(); ResetWeakSpots();
        foreach (var tree in _brokenTrees.Values) tree.Dispose();
        _brokenTrees.Clear(); HarvestTreePresentation.ClearIdentificationCache(); HarvestTargets.Reset(); LabBuildingDemo.Clear(); LabFootPlayerCheck.Clear();
        LabPhysicsCommandCheck.Discard();
        // The new world uses the same options; the grid waits for Tick to find ground again, or
        // for a guest snapshot.
        World = new BuildWorld(_options);
        Initialized = false; _lastSent = null; _lastRevision = -1; _dirty = false;
        Notice = "Press B to open the builder";
    }
    private void OnAuthorityChanged()
    {
        // Keeps the world and its visuals but drops queued commands, admission state, weak spots
        // and reply caches. New epochs make earlier replies unmatchable.
        _commandQueue.Clear();
        _commandAdmission.Clear();
        ResetWeakSpots();
        _editEpoch = Guid.NewGuid().ToString("N");
        _nextEditRequest = 0;
        _editReplies.Clear();
        ResetPlacementRequests();
        EditContextChanged?.Invoke("The host changed; reopen the edit");
        _lastSent = null;
        // With _lastSent cleared, a newly promoted authority broadcasts a full state on its next
        // allowed tick; a demoted one stays clean.
        _dirty = Network.IsAuthority;
        Notice = "Building authority transferred";
    }

    /// <summary>
    /// Rejects any NaN or infinite component.
    /// </summary>
    private static bool Finite(Vector3 v) =>
        !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
        !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    private struct RenderedPiece
    {
        /// <summary>
        /// The tuple order matches the one Reconcile builds: cell, kind, rotation, material, edit
        /// mask and edit code.
        /// </summary>
        internal (GridCell, CorePieceKind, int, CoreBuildingMaterial, int, int) Geometry;
        internal GameObject Root;
        internal SourceSectionVisuals? Sections;
        internal BuildDoor? Door;
    }
    private void ResetPlacementRequests()
    {
        // Same reset as for edits: a new epoch, the counter back at 0 and an empty reply cache.
        _placementEpoch = Guid.NewGuid().ToString("N");
        _nextPlacementRequest = 0;
        _placementReplies.Clear();
    }

    public void Dispose()
    {
        // Safe to call more than once; only the first call does the work.
        if (_disposed) return;
        _disposed = true;
        _commandQueue.Clear();
        // The network is disposed before Reset, and event handlers are cleared only afterward, so
        // Reset's EditContextChanged notice still reaches subscribers.
        Network.Dispose(); Reset();
        EditResultReceived = null;
        EditContextChanged = null;
        PlacementResultReceived = null;
    }
}
