/*
 * Keeps the authoritative model of player-built pieces, per-player resource stocks and harvest
 * depletion, and changes it only through Can/Try methods that validate input and report a reason
 * string when they refuse. Placing, editing, damaging and removing pieces keeps slot, cell-bucket
 * and edge indexes in step, then recomputes support distances by breadth-first search outward from
 * terrain-rooted pieces. Unsupported pieces are either removed at once or scheduled to collapse in
 * timed waves. AdvanceTime moves a monotonic clock that drives timed construction, timed repair
 * and due collapses. Snapshot and ApplySnapshot copy the whole state out and back in, and Revision
 * rises on most visible changes so callers can detect updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeakFortnite.Core
{
    /// <summary>
    /// Not thread-safe: every method reads and writes the shared dictionaries directly, and
    /// Neighbors iterates live bucket lists.
    /// </summary>
    public sealed class BuildWorld
    {
        /// <summary>
        /// A plain patch yields at most HarvestPatchCapacity units in steps of HarvestPerHit, so
        /// 100 / 10 gives ten full hits.
        /// </summary>
        public const int HarvestPerHit = 10;
        public const int HarvestPatchCapacity = 100;
        public const int MaximumHarvestPatches = 2048;
        /// <summary>
        /// A tree takes TreeHealth / TreeHitDamage = 300 / 50 = six normal hits; a critical hit
        /// deals 100 and so counts as two.
        /// </summary>
        public const int TreeHealth = 300;
        public const int TreeHitDamage = 50;
        /// <summary>
        /// Wood is paid per whole TreeHitDamage dealt, so a normal hit gives 6 and a critical hit
        /// gives 12.
        /// </summary>
        public const int TreeWoodPerHit = 6;
        public const int MaximumTreeLocatorLength = 2048;
        /// <summary>
        /// Simulation clock in seconds. Only AdvanceTime and ApplySnapshot set it, and both refuse
        /// to move it backwards.
        /// </summary>
        public double Now { get; private set; }
        private readonly Dictionary<int, BuildPiece> _pieces = new Dictionary<int, BuildPiece>();
        private readonly Dictionary<int, ResourceInventory> _inventories = new Dictionary<int, ResourceInventory>();
        /// <summary>
        /// Maps each occupied slot key to its piece id, which enforces at most one piece per slot.
        /// </summary>
        private readonly Dictionary<(PieceKind, GridCell, int), int> _slots = new Dictionary<(PieceKind, GridCell, int), int>();
        /// <summary>
        /// Piece ids grouped by grid cell so that Neighbors can scan a 3x3x3 block of cells instead
        /// of every piece.
        /// </summary>
        private readonly Dictionary<GridCell, List<int>> _buckets = new Dictionary<GridCell, List<int>>();
        /// <summary>
        /// Cached support edges for each piece. They are built in Index and replaced when an edit
        /// changes the shape.
        /// </summary>
        private readonly Dictionary<int, List<SupportGeometry.Segment>> _edges = new Dictionary<int, List<SupportGeometry.Segment>>();
        /// <summary>
        /// Hop count from each supported piece to its nearest terrain-rooted piece. A piece with no
        /// entry is unsupported.
        /// </summary>
        private Dictionary<int, int> _distances = new Dictionary<int, int>();
        /// <summary>
        /// Swapped with _distances in RecomputeSupport so the previous distances stay readable for
        /// collapse timing without a new allocation.
        /// </summary>
        private Dictionary<int, int> _previousDistances = new Dictionary<int, int>();
        /// <summary>
        /// Reused BFS work queue for ComputeDistances.
        /// </summary>
        private readonly Queue<int> _supportQueue = new Queue<int>();
        /// <summary>
        /// Ids removed since the last DrainRemovedIds call, in removal order.
        /// </summary>
        private readonly List<int> _removed = new List<int>();
        /// <summary>
        /// Ids are handed out in increasing order and are not reused until Clear or ApplySnapshot
        /// resets the counter.
        /// </summary>
        private int _nextId = 1;
        private readonly Dictionary<string, HarvestPatch> _harvestPatches = new Dictionary<string, HarvestPatch>(StringComparer.Ordinal);
        public IReadOnlyDictionary<int, BuildPiece> Pieces => _pieces;
        public IReadOnlyDictionary<int, ResourceInventory> Inventories => _inventories;
        public WorldOptions Options { get; private set; }
        public int Revision { get; private set; }
        /// <summary>
        /// Together with the three fields below, these mark whether _distances can be extended
        /// incrementally. The cache is valid only when the support limit and the static topology
        /// and profile generations still match the values stamped by ComputeDistances.
        /// </summary>
        private bool _supportCacheValid;
        private int _supportDistanceLimit;
        private long _supportTopologyGeneration;
        private long _supportProfileGeneration;

        /// <summary>
        /// Rejects negative resource settings, limits below one and a collapse step interval that
        /// is not finite or not within (0, 300] seconds.
        /// </summary>
        public BuildWorld(WorldOptions options = null)
        {
            Options = options ?? new WorldOptions();
            if (Options.ResourceCap < 0 || Options.InitialResources < 0 ||
                Options.PlacementCost < 0 || Options.MaxPieces < 1 ||
                Options.MaxPiecesPerPlayer < 1 || Options.RepairHealthPerResource < 1 ||
                Options.MaxSupportDistance < 1 || !Finite(Options.CollapseStepInterval) ||
                Options.CollapseStepInterval <= 0 || Options.CollapseStepInterval > 300f)
                throw new ArgumentException("Invalid building world options.", nameof(options));
        }

        /// <summary>
        /// The starting stock is clamped to the cap. For example, InitialResources 500 with
        /// ResourceCap 300 gives 300 of each material.
        /// </summary>
        private int InitialResourceBalance => Math.Min(Options.InitialResources, Options.ResourceCap);

        /// <summary>
        /// Creates an inventory on first use, with the same clamped starting amount of wood, brick
        /// and metal. Throws for ids of zero or below.
        /// </summary>
        public ResourceInventory EnsurePlayer(int ownerId)
        {
            if (ownerId <= 0) throw new ArgumentOutOfRangeException(nameof(ownerId));
            if (!_inventories.TryGetValue(ownerId, out var inventory))
            {
                var value = InitialResourceBalance;
                inventory = new ResourceInventory { OwnerId = ownerId, Wood = value, Brick = value, Metal = value };
                _inventories.Add(ownerId, inventory);
            }
            return inventory;
        }

        /// <summary>
        /// Adds up to amount but never past ResourceCap, and returns the amount actually added. The
        /// long arithmetic avoids overflow. For example, cap 999, current 995 and amount 10 give 4.
        /// Revision rises only when something was added.
        /// </summary>
        public int GrantResources(int ownerId, BuildMaterial material, int amount)
        {
            if (!BuildRules.ValidMaterial(material) || amount <= 0 || ownerId <= 0) return 0;
            var inventory = EnsurePlayer(ownerId);
            var granted = (int)Math.Min(amount, (long)Options.ResourceCap - inventory.Get(material));
            if (granted > 0) { inventory.Set(material, inventory.Get(material) + granted); Revision++; }
            return granted;
        }

        /// <summary>
        /// Checks run from cheapest to most specific, and the first failure sets the reason.
        /// Support is checked last and only when RequireSupport is set.
        /// </summary>
        public bool CanPlace(int ownerId, PieceSpec spec, out string reason)
        {
            if (ownerId <= 0) return Fail("Invalid player.", out reason);
            if (!ValidSpec(spec, out reason)) return false;
            if (_pieces.Count >= Options.MaxPieces) return Fail("World building limit reached.", out reason);
            var limit = Options.MaxPiecesPerPlayer;
            // A player cannot own more pieces than exist, so the per-player count is only scanned
            // once the world total reaches the per-player limit. The scan stops as soon as the
            // limit is hit.
            if (_pieces.Count >= limit)
            {
                var count = 0;
                foreach (var piece in _pieces.Values)
                    if (piece.OwnerId == ownerId && ++count >= limit) break;
                if (count >= limit) return Fail("Your building limit is reached.", out reason);
            }
            if (IsPlacementSlotOccupied(spec)) return Fail("A piece already occupies this slot.", out reason);
            // Placement is paid in the piece's own material. EnsurePlayer may create the inventory
            // here, even when the check then fails.
            if (EnsurePlayer(ownerId).Get(spec.Material) < Options.PlacementCost)
                return Fail($"Not enough {spec.Material.ToString().ToLowerInvariant()}.", out reason);
            if (Options.RequireSupport && !HasSupport(spec)) return Fail("Piece needs terrain or a connected supported structure.", out reason);
            reason = null;
            return true;
        }

        public bool TryPlace(int ownerId, PieceSpec spec, out BuildPiece piece, out string reason)
        {
            piece = null;
            if (!CanPlace(ownerId, spec, out reason)) return false;
            // Guards the id counter, because _nextId++ past int.MaxValue would wrap.
            if (_nextId == int.MaxValue) return Fail("Building identifier limit reached.", out reason);
            piece = new BuildPiece { Id = _nextId++, OwnerId = ownerId, Spec = spec.Copy(), MaxHealth = BuildRules.MaxHealth(spec), Health = BuildRules.MaxHealth(spec) };
            // With timed construction and a profile that has an initial fraction, the piece starts
            // below the profile's full health and gains the rest over BuildTime. For example,
            // MaxHealth 200 with fraction 0.25 gives Health 50 and ConstructionHealthBudget 150.
            if (Options.TimedConstruction && SourceLifecycleProfiles.TryGet(spec, out var profile) &&
                profile.InitialHealthFraction.HasValue)
            {
                piece.ConstructionStartedAt = Now;
                piece.ConstructionDuration = profile.BuildTime;
                piece.ConstructionProgress = 0f;
                // The mask and code are frozen at placement so that later edits can still find the
                // same profile in TryGetRepairCeiling and ValidLifecycle.
                piece.ConstructionMask = spec.EditMask;
                piece.ConstructionCode = spec.EditCode;
                piece.Health = profile.MaxHealth * profile.InitialHealthFraction.Value;
                piece.ConstructionHealthBudget = profile.MaxHealth - piece.Health;
            }
            _pieces.Add(piece.Id, piece);
            // Index must run before the support step, because Connected reads this piece's entry
            // in _edges.
            Index(piece);
            var inventory = EnsurePlayer(ownerId);
            // CanPlace has already confirmed the balance covers the cost, so this cannot go
            // negative.
            inventory.Set(spec.Material, inventory.Get(spec.Material) - Options.PlacementCost);
            // Tries the cheap incremental distance append first and falls back to a full
            // recompute. The full recompute may then remove the new piece, or schedule its
            // collapse, if it turns out to be unsupported.
            if (!TryAppendSupportDistance(piece)) RecomputeSupport();
            Revision++;
            return true;
        }

        /// <summary>
        /// This overload keeps the stored grounded flag and edit code. A shape change still clears
        /// terrain contact, as explained in EditInternal.
        /// </summary>
        public bool TryEdit(int actorId, int pieceId, int editMask, out string reason)
        {
            return EditInternal(actorId, pieceId, editMask, null, null, null, out reason);
        }

        public bool TryEdit(int actorId, int pieceId, int editMask, bool grounded, out string reason, int editCode = 0, bool terrainFaceContact = false)
        {
            return EditInternal(actorId, pieceId, editMask, grounded, editCode, terrainFaceContact, out reason);
        }

        /// <summary>
        /// Null arguments mean "keep the current value", except terrain contact, which is handled
        /// separately below. Only ramps may carry a non-zero edit code, in the range 0 to 4095.
        /// </summary>
        private bool EditInternal(int actorId, int pieceId, int editMask, bool? grounded, int? editCode, bool? terrainFaceContact, out string reason)
        {
            if (!Editable(actorId, pieceId, out var piece, out reason)) return false;
            if (!BuildRules.ValidMask(piece.Spec.Kind, editMask)) return Fail("Keep at least one valid edit cell.", out reason);
            var newGrounded = grounded ?? piece.Spec.Grounded;
            var newCode = editCode ?? piece.Spec.EditCode;
            if (newCode < 0 || newCode > 4095 || (piece.Spec.Kind != PieceKind.Ramp && newCode != 0))
                return Fail("Invalid edit path.", out reason);
            var changed = piece.Spec.EditMask != editMask || piece.Spec.EditCode != newCode;
            // With no explicit contact flag, a shape change drops terrain contact because the old
            // contact belonged to the old shape. An unchanged shape keeps its flag.
            var newContact = terrainFaceContact ?? (!changed && piece.Spec.TerrainFaceContact);
            // An edit that changes nothing succeeds without touching Revision or support.
            if (!changed && piece.Spec.Grounded == newGrounded && piece.Spec.TerrainFaceContact == newContact) { reason = null; return true; }
            if (changed && piece.GeometryVersion == int.MaxValue) return Fail("Structure shape revision limit reached.", out reason);
            // A shape change bumps GeometryVersion and forces any door closed.
            if (changed) { piece.GeometryVersion++; piece.DoorOpen = false; }
            piece.Spec.EditMask = editMask;
            piece.Spec.Grounded = newGrounded;
            piece.Spec.TerrainFaceContact = newContact;
            piece.Spec.EditCode = newCode;
            piece.MaxHealth = BuildRules.MaxHealth(piece.Spec);
            // MaxHealth may fall after the edit. Health plus the pending fractional remainder is
            // then clamped so the piece never exceeds its new maximum.
            if (piece.Health + piece.ConstructionHealthRemainder > piece.MaxHealth)
            {
                piece.Health = piece.MaxHealth;
                piece.ConstructionHealthRemainder = 0;
            }
            // A repair in progress ends once the clamp has already filled the piece.
            if (piece.IsRepairing && piece.Health == piece.MaxHealth) ClearRepair(piece);
            _edges[piece.Id] = SupportGeometry.Edges(piece.Spec);
            // A full recompute is needed because the new edges may have lost connections that
            // neighbours relied on.
            RecomputeSupport();
            Revision++;
            reason = null;
            return true;
        }

        /// <summary>
        /// Only walls have doors, and the direction must be -1 or 1. Geometry is unchanged, so
        /// support is not recomputed.
        /// </summary>
        public bool TrySetDoor(int actorId, int pieceId, bool open, int direction, out string reason)
        {
            if (!Editable(actorId, pieceId, out var piece, out reason)) return false;
            if (piece.Spec.Kind != PieceKind.Wall || (direction != -1 && direction != 1))
                return Fail("Invalid door state.", out reason);
            if (piece.DoorOpen == open && piece.DoorDirection == direction) { reason = null; return true; }
            piece.DoorOpen = open;
            piece.DoorDirection = direction;
            Revision++;
            reason = null;
            return true;
        }

        /// <summary>
        /// Reports the full price for the missing health, clamped to int. Unlike RepairOffer, it
        /// does not check the construction ceiling or the payer's balance, and it returns 0 when
        /// the piece is full, already repairing or not editable.
        /// </summary>
        public int RepairQuote(int actorId, int pieceId)
        {
            BuildPiece piece;
            if (!Editable(actorId, pieceId, out piece, out _) || piece.IsRepairing) return 0;
            var missing = piece.MaxHealth - (double)piece.Health;
            if (!(missing > 0)) return 0;
            return (int)Math.Min((double)int.MaxValue, RepairPrice(piece, missing));
        }

        /// <summary>
        /// Returns the full price and the part the payer can afford, or (0, 0) when no repair is
        /// possible. Actor 0 is billed to the owner, matching TryRepair.
        /// </summary>
        public (int Required, int Affordable) RepairOffer(int actorId, int pieceId)
        {
            BuildPiece piece;
            if (!Editable(actorId, pieceId, out piece, out _) || piece.IsRepairing) return default;
            var missing = piece.MaxHealth - (double)piece.Health;
            if (!(missing > 0) || !TryGetRepairCeiling(piece, out _)) return default;
            var owner = actorId == 0 ? piece.OwnerId : actorId;
            var (required, affordable) = AffordableRepair(piece, missing, ResourceBalance(owner, piece.Spec.Material));
            return ((int)Math.Min((double)int.MaxValue, required), affordable);
        }

        /// <summary>
        /// When a player has no inventory yet, this reports the starting balance without creating
        /// one, so quotes have no side effects.
        /// </summary>
        private int ResourceBalance(int payer, BuildMaterial material)
        {
            return _inventories.TryGetValue(payer, out var inventory) ? inventory.Get(material) : InitialResourceBalance;
        }

        /// <summary>
        /// The affordable amount is the whole-unit minimum of the price and the balance, while the
        /// required price stays a double.
        /// </summary>
        private (double Required, int Affordable) AffordableRepair(BuildPiece piece, double missing, int balance)
        {
            var full = RepairPrice(piece, missing);
            return (full, (int)Math.Min(full, balance));
        }

        /// <summary>
        /// Flat mode charges one unit per RepairHealthPerResource of health, rounded up: missing 95
        /// at 10 per unit costs 10. Proportional mode charges three quarters of the placement cost
        /// scaled by the missing fraction, rounded down but at least 1: 50 of 200 missing at cost
        /// 10 gives floor(1.875) = 1.
        /// </summary>
        private double RepairPrice(BuildPiece piece, double missing)
        {
            if (!Options.ProportionalRepairCost) return Math.Ceiling(missing / Options.RepairHealthPerResource);
            return Math.Max(1, Math.Floor(missing / piece.MaxHealth * Options.PlacementCost * 0.75));
        }

        /// <summary>
        /// Partial repairs are allowed. If the payer cannot cover the full price, whatever they can
        /// afford is spent and a matching share of health is restored.
        /// </summary>
        public bool TryRepair(int actorId, int pieceId, out string reason)
        {
            if (!Editable(actorId, pieceId, out var piece, out reason)) return false;
            if (piece.IsRepairing) return Fail("Piece is already being repaired.", out reason);
            // The ceiling both refuses repairs whose construction profile can no longer be found
            // and feeds the instant-repair bookkeeping below.
            if (!TryGetRepairCeiling(piece, out var builtCeiling)) return Fail("Construction source profile unavailable.", out reason);
            var missing = (double)piece.MaxHealth - piece.Health;
            if (missing <= 0) return Fail("Piece is already fully repaired.", out reason);
            var payer = actorId == 0 ? piece.OwnerId : actorId;
            var balance = ResourceBalance(payer, piece.Spec.Material);
            var (required, resources) = AffordableRepair(piece, missing, balance);
            if (resources == 0) return Fail("Not enough material to repair.", out reason);
            // EnsurePlayer creates the payer's inventory if needed. Its starting balance equals
            // what ResourceBalance just reported, so subtracting from that value is consistent.
            EnsurePlayer(payer).Set(piece.Spec.Material, balance - resources);
            // Proportional mode restores the paid share of the missing health: 3 of 7 units
            // against 100 missing gives about 42.86. Flat mode restores units times the rate,
            // capped at missing: 4 units at 10 gives 40.
            var health = Options.ProportionalRepairCost
                ? missing * (resources / required)
                : Math.Min(missing, (double)resources * Options.RepairHealthPerResource);
            // Timed repair spreads the health over the profile's RepairTime, scaled by the
            // fraction of max health being restored, and AdvanceRepair applies it gradually.
            // Pieces still under construction take the instant path instead.
            if (Options.TimedRepair && !piece.IsConstructing && SourceLifecycleProfiles.TryGet(piece.Spec, out var profile))
            {
                piece.RepairStartedAt = Now;
                piece.RepairDuration = profile.RepairTime * health / piece.MaxHealth;
                piece.RepairHealthBudget = health;
                piece.RepairBaseHealth = piece.Health;
                piece.ConstructionHealthRemainder = 0;
            }
            else
            {
                // Instant repair first fills up to the built ceiling. Any excess is charged
                // against the construction budget through ConstructionHealthGranted, so
                // AdvanceTime will not credit that health again. For example, ceiling 120, health
                // 100 and amount 50 give deficit 20, and 30 is added to the granted total.
                var amount = (float)health;
                var deficit = Math.Max(0f, builtCeiling - piece.Health);
                var forgiving = Math.Max(0f, amount - deficit);
                piece.ConstructionHealthGranted = Math.Min(piece.ConstructionHealthBudget, piece.ConstructionHealthGranted + forgiving);
                piece.Health = Math.Min(piece.MaxHealth, piece.Health + amount);
                piece.ConstructionHealthRemainder = 0;
            }
            Revision++;
            reason = null;
            return true;
        }

        /// <summary>
        /// For a piece that was never built over time, the ceiling is MaxHealth. Otherwise the
        /// ceiling is the profile's initial health plus construction health credited so far, capped
        /// by the current MaxHealth: profile 200, budget 150 and granted 60 give 110. The lookup
        /// uses the frozen construction mask and code. Returns false if no profile is found.
        /// </summary>
        private static bool TryGetRepairCeiling(BuildPiece piece, out float builtCeiling)
        {
            builtCeiling = piece.MaxHealth;
            if (piece.ConstructionDuration <= 0f) return true;
            var spec = piece.Spec;
            if (spec.EditMask != piece.ConstructionMask || spec.EditCode != piece.ConstructionCode)
            {
                spec = spec.Copy();
                spec.EditMask = piece.ConstructionMask;
                spec.EditCode = piece.ConstructionCode;
            }
            if (!SourceLifecycleProfiles.TryGet(spec, out var profile)) return false;
            builtCeiling = Math.Min(piece.MaxHealth, profile.MaxHealth - piece.ConstructionHealthBudget + piece.ConstructionHealthGranted);
            return true;
        }

        /// <summary>
        /// Actor 0 ignores ownership. Any other actor may only damage their own pieces unless
        /// AllowTeamDamage is set.
        /// </summary>
        public bool TryDamage(int actorId, int pieceId, float damage, out string reason)
        {
            if (!_pieces.TryGetValue(pieceId, out var piece)) return Fail("Piece no longer exists.", out reason);
            if (actorId < 0 || (actorId != 0 && actorId != piece.OwnerId && !Options.AllowTeamDamage))
                return Fail("You cannot damage this player's structure.", out reason);
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0) return Fail("Invalid damage.", out reason);
            piece.Health = Math.Max(0, piece.Health - damage);
            // Damage discards any sub-float construction remainder, keeping Health as the only
            // exact value.
            piece.ConstructionHealthRemainder = 0;
            // A destroyed piece is removed and support recomputed, which may remove or schedule
            // collapses for pieces that relied on it.
            if (piece.Health == 0) { RemoveInternal(pieceId); RecomputeSupport(); }
            else if (piece.IsRepairing) piece.RepairBaseHealth = piece.Health - piece.RepairHealthBudget * piece.RepairProgress(Now);
            Revision++;
            reason = null;
            return true;
        }

        /// <summary>
        /// The refund goes to the owner, capped by ResourceCap, even when someone else removes the
        /// piece.
        /// </summary>
        public bool TryRemove(int actorId, int pieceId, out string reason)
        {
            if (!Editable(actorId, pieceId, out var piece, out reason)) return false;
            if (Options.RefundOnRemove) GrantResources(piece.OwnerId, piece.Spec.Material, Options.PlacementCost);
            RemoveInternal(pieceId);
            RecomputeSupport();
            Revision++;
            reason = null;
            return true;
        }

        /// <summary>
        /// Hands back the ids removed since the last call, then empties the list.
        /// </summary>
        public int[] DrainRemovedIds() { var ids = _removed.ToArray(); _removed.Clear(); return ids; }

        /// <summary>
        /// Records every existing id in ascending order as removed so consumers can drop them.
        /// Revision keeps increasing rather than resetting.
        /// </summary>
        public void Clear()
        {
            foreach (var id in _pieces.Keys.OrderBy(id => id)) _removed.Add(id);
            _pieces.Clear(); _inventories.Clear();
            _slots.Clear(); _buckets.Clear(); _edges.Clear(); _distances.Clear(); _supportCacheValid = false;
            _harvestPatches.Clear();
            _nextId = 1;
            Revision++;
        }

        /// <summary>
        /// Pieces and inventories are deep-copied and sorted by id, so equal states give identical
        /// snapshots.
        /// </summary>
        public WorldSnapshot Snapshot()
        {
            return new WorldSnapshot
            {
                Revision = Revision, NextId = _nextId, Now = Now,
                Pieces = _pieces.Values.OrderBy(p => p.Id).Select(p => p.Copy()).ToArray(),
                Inventories = _inventories.Values.OrderBy(p => p.OwnerId).Select(p => p.Copy()).ToArray(),
                HarvestPatches = HarvestSnapshot()
            };
        }

        /// <summary>
        /// All validation builds local collections and a separate candidate world, so a rejected
        /// snapshot leaves this world unchanged. The clock may not move backwards, and at most 256
        /// inventories are accepted.
        /// </summary>
        public bool ApplySnapshot(WorldSnapshot snapshot, out string reason)
        {
            if (snapshot == null || snapshot.Version != 1 || snapshot.Revision < 0 || snapshot.NextId < 1 ||
                snapshot.Pieces == null || snapshot.Inventories == null || !ValidTime(snapshot.Now) || snapshot.Now < Now)
                return Fail("Invalid building snapshot header.", out reason);
            if (snapshot.Pieces.Length > Options.MaxPieces || snapshot.Inventories.Length > 256) return Fail("Snapshot exceeds limits.", out reason);
            var pieces = new Dictionary<int, BuildPiece>();
            var slots = new HashSet<(PieceKind, GridCell, int)>();
            var inventories = new Dictionary<int, ResourceInventory>();
            if (!ValidateHarvestSnapshot(snapshot.HarvestPatches, out var harvestPatches, out reason))
                return false;
            foreach (var piece in snapshot.Pieces)
            {
                if (piece == null || piece.Id < 1 || piece.Id >= snapshot.NextId || piece.OwnerId < 1 || piece.GeometryVersion < 0 || !ValidSpec(piece.Spec, out reason) ||
                    !Finite(piece.Health) || !Finite(piece.MaxHealth) || piece.Health <= 0 ||
                    piece.MaxHealth != BuildRules.MaxHealth(piece.Spec) || piece.Health > piece.MaxHealth) return Fail("Invalid piece in snapshot.", out reason);
                if (!ValidLifecycle(piece, snapshot.Now, out reason)) return false;
                if ((piece.DoorDirection != -1 && piece.DoorDirection != 1) ||
                    (piece.DoorOpen && piece.Spec.Kind != PieceKind.Wall)) return Fail("Invalid snapshot door state.", out reason);
                // Piece ids and slot keys must both be unique, matching the _slots rule that Index
                // enforces.
                if (pieces.ContainsKey(piece.Id) || !slots.Add(SupportGeometry.SlotKey(piece.Spec))) return Fail("Duplicate piece in snapshot.", out reason);
                pieces.Add(piece.Id, piece.Copy());
            }
            foreach (var inventory in snapshot.Inventories)
            {
                if (inventory == null || inventory.OwnerId < 1 || inventories.ContainsKey(inventory.OwnerId) ||
                    !ValidResource(inventory.Wood) || !ValidResource(inventory.Brick) || !ValidResource(inventory.Metal))
                    return Fail("Invalid inventory in snapshot.", out reason);
                inventories.Add(inventory.OwnerId, inventory.Copy());
            }
            // Every piece owner must have an inventory.
            if (pieces.Values.Any(p => !inventories.ContainsKey(p.OwnerId))) return Fail("Piece owner inventory missing from snapshot.", out reason);
            // The candidate world, built with the same options, computes support distances without
            // disturbing the live indexes.
            var candidate = new BuildWorld(Options);
            foreach (var piece in pieces) { candidate._pieces.Add(piece.Key, piece.Value); candidate.Index(piece.Value); }
            candidate.ComputeDistances();
            // Pending collapses must be numbered 0 to n-1 with non-decreasing due times, and only
            // unsupported pieces may be pending. This matches the order RecomputeSupport assigns.
            var expectedQueue = pieces.Values.Where(p => p.IsCollapsePending).OrderBy(p => p.CollapseOrder).ToArray();
            if (expectedQueue.Length > 0 && (!Options.RequireSupport || !Options.DeferredSupportCollapse))
                return Fail("Support collapse is disabled for this snapshot.", out reason);
            var previousDue = -1d;
            for (var i = 0; i < expectedQueue.Length; i++)
            {
                var piece = expectedQueue[i];
                if (piece.CollapseOrder != i || piece.CollapseDueTime < previousDue || candidate._distances.ContainsKey(piece.Id))
                    return Fail("Invalid collapse queue in snapshot.", out reason);
                previousDue = piece.CollapseDueTime;
            }
            // Under RequireSupport, every unsupported piece must already carry a collapse
            // deadline.
            if (Options.RequireSupport && pieces.Values.Any(p => !candidate._distances.ContainsKey(p.Id) && !p.IsCollapsePending))
                return Fail(Options.DeferredSupportCollapse ? "Unsupported snapshot piece has no collapse deadline." : "Unsupported snapshot piece.", out reason);
            // Commit point: from here the live state is replaced with the validated copies.
            _pieces.Clear(); _inventories.Clear();
            _slots.Clear(); _buckets.Clear(); _edges.Clear(); _distances.Clear(); _removed.Clear();
            foreach (var piece in pieces) { _pieces.Add(piece.Key, piece.Value); Index(piece.Value); }
            foreach (var inventory in inventories) _inventories.Add(inventory.Key, inventory.Value);
            _harvestPatches.Clear();
            foreach (var item in harvestPatches) _harvestPatches.Add(item.Key, item.Value);
            _nextId = snapshot.NextId; Revision = snapshot.Revision; Now = snapshot.Now;
            // ComputeDistances is used instead of RecomputeSupport, so the collapse deadlines
            // loaded from the snapshot are kept as they are.
            ComputeDistances();
            reason = null;
            return true;
        }

        public bool AdvanceTime(double now) { return AdvanceTime(now, out _); }

        /// <summary>
        /// Rejects non-finite or backward times. Due collapses are gathered first and removed after
        /// the loop, because removing entries while enumerating _pieces would break the
        /// enumeration.
        /// </summary>
        public bool AdvanceTime(double now, out string reason)
        {
            if (!ValidTime(now) || now < Now) return Fail("Building time must be finite and monotonic.", out reason);
            Now = now;
            var changed = false;
            List<BuildPiece> collapses = null;
            foreach (var piece in _pieces.Values)
            {
                if (piece.IsCollapsePending && piece.CollapseDueTime <= Now) (collapses ?? (collapses = new List<BuildPiece>())).Add(piece);
                if (piece.IsRepairing) changed |= AdvanceRepair(piece);
                if (piece.IsConstructing)
                {
                    // Progress is elapsed time over duration, clamped between the previous
                    // progress and 1. For example, start 10, duration 4 and now 12 give 0.5.
                    var progress = (float)Math.Min(1.0, Math.Max((double)piece.ConstructionProgress, (Now - piece.ConstructionStartedAt) / piece.ConstructionDuration));
                    if (progress > piece.ConstructionProgress)
                    {
                        // Only the part of the budget beyond what is already granted is credited.
                        // Health granted earlier by instant repair therefore delays further
                        // construction gains until progress catches up.
                        var granted = piece.ConstructionHealthBudget * progress;
                        var addition = Math.Max(0.0, (double)granted - piece.ConstructionHealthGranted);
                        piece.ConstructionHealthGranted = Math.Max(piece.ConstructionHealthGranted, granted);
                        piece.ConstructionProgress = progress;
                        CreditConstructionHealth(piece, addition);
                        changed = true;
                    }
                }
            }
            if (collapses != null)
            {
                // Sorting by due time, then collapse order, then id makes removal order
                // deterministic.
                collapses.Sort((a, b) => (a.CollapseDueTime, a.CollapseOrder, a.Id).CompareTo((b.CollapseDueTime, b.CollapseOrder, b.Id)));
                foreach (var piece in collapses) RemoveInternal(piece.Id);
                // Removing collapsed pieces can leave others unsupported, and the recompute
                // schedules them as a further wave.
                RecomputeSupport();
                changed = true;
            }
            // Revision rises at most once per call, however many pieces changed.
            if (changed) Revision++;
            reason = null;
            return true;
        }

        /// <summary>
        /// Sets health from the repair base plus progress times budget, capped at MaxHealth. Ends
        /// the repair when progress reaches 1 or the piece is full, and reports whether anything
        /// changed.
        /// </summary>
        private bool AdvanceRepair(BuildPiece piece)
        {
            var previous = piece.Health;
            var progress = piece.RepairProgress(Now);
            piece.Health = (float)Math.Min(piece.MaxHealth, piece.RepairBaseHealth + progress * piece.RepairHealthBudget);
            if (progress == 1 || piece.Health == piece.MaxHealth) { ClearRepair(piece); return true; }
            return piece.Health != previous;
        }

        /// <summary>
        /// A zero RepairDuration is what ValidRepair treats as "not repairing", so every repair
        /// field is zeroed together.
        /// </summary>
        private static void ClearRepair(BuildPiece piece)
        {
            piece.RepairStartedAt = piece.RepairDuration = piece.RepairHealthBudget = piece.RepairBaseHealth = 0;
        }

        /// <summary>
        /// An inactive repair must have all fields zero. An active one needs valid timing, no
        /// construction in progress, no remainder, progress below 1, and health exactly equal to
        /// the float-rounded repair formula at that time.
        /// </summary>
        private static bool ValidRepair(BuildPiece piece, double now)
        {
            if (piece.RepairDuration == 0)
                return piece.RepairStartedAt == 0 && piece.RepairHealthBudget == 0 && piece.RepairBaseHealth == 0;
            if (!ValidTime(piece.RepairStartedAt) || piece.RepairStartedAt > now || !Finite(piece.RepairDuration) ||
                piece.RepairDuration < 0 || !Finite(piece.RepairHealthBudget) ||
                piece.RepairHealthBudget <= 0 || piece.RepairHealthBudget > float.MaxValue ||
                !Finite(piece.RepairBaseHealth) || piece.IsConstructing || piece.ConstructionHealthRemainder != 0) return false;
            var progress = piece.RepairProgress(now);
            return progress < 1 && piece.Health < piece.MaxHealth &&
                (float)(piece.RepairBaseHealth + progress * piece.RepairHealthBudget) == piece.Health;
        }

        /// <summary>
        /// Health is a float. The exact double total is split into the float Health and a double
        /// remainder, so small per-tick increments are not lost to rounding. Reaching MaxHealth
        /// clears the remainder.
        /// </summary>
        private static void CreditConstructionHealth(BuildPiece piece, double addition)
        {
            var exact = piece.Health + piece.ConstructionHealthRemainder + addition;
            if (exact >= piece.MaxHealth)
            {
                piece.Health = piece.MaxHealth;
                piece.ConstructionHealthRemainder = 0;
                return;
            }
            piece.Health = (float)exact;
            piece.ConstructionHealthRemainder = exact - piece.Health;
        }

        /// <summary>
        /// A valid remainder must be no more than half the gap to the adjacent float in its
        /// direction, which is what the rounding in CreditConstructionHealth produces. Stepping the
        /// bit pattern by one gives that adjacent value for positive health.
        /// </summary>
        private static bool ValidConstructionRemainder(BuildPiece piece)
        {
            var remainder = piece.ConstructionHealthRemainder;
            if (!Finite(remainder)) return false;
            if (remainder == 0) return true;
            var exact = piece.Health + remainder;
            if (exact <= 0 || exact > piece.MaxHealth) return false;
            var nearest = BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(piece.Health) + (remainder > 0 ? 1 : -1));
            return Finite(nearest) && Math.Abs(remainder) <= Math.Abs((double)nearest - piece.Health) * 0.5;
        }

        private bool ValidLifecycle(BuildPiece piece, double now, out string reason)
        {
            // Construction fields must be finite and non-negative, with granted health no more
            // than the budget within a 0.0001 tolerance.
            if (!ValidRepair(piece, now)) return Fail("Invalid repair state in snapshot.", out reason);
            if (!Finite(piece.ConstructionProgress) || piece.ConstructionProgress < 0 || piece.ConstructionProgress > 1 ||
                !Finite(piece.ConstructionDuration) || piece.ConstructionDuration < 0 ||
                !Finite(piece.ConstructionHealthBudget) || piece.ConstructionHealthBudget < 0 ||
                !Finite(piece.ConstructionHealthGranted) || piece.ConstructionHealthGranted < 0 ||
                piece.ConstructionHealthGranted > piece.ConstructionHealthBudget + 0.0001f ||
                !ValidConstructionRemainder(piece) ||
                !ValidTime(piece.ConstructionStartedAt) || piece.ConstructionStartedAt > now)
                return Fail("Invalid construction state in snapshot.", out reason);
            // A piece without timed construction must hold the fixed defaults, including mask -1
            // and code 0.
            if (piece.ConstructionDuration == 0)
            {
                if (piece.ConstructionStartedAt != 0 || piece.ConstructionProgress != 1 || piece.ConstructionHealthBudget != 0 ||
                    piece.ConstructionHealthGranted != 0 || piece.ConstructionHealthRemainder != 0 ||
                    piece.ConstructionMask != -1 || piece.ConstructionCode != 0) return Fail("Invalid legacy construction state.", out reason);
            }
            else
            {
                // The profile is looked up with the frozen construction mask and code. The budget
                // must equal the profile's MaxHealth times (1 - initial fraction).
                var constructed = piece.Spec.Copy();
                constructed.EditMask = piece.ConstructionMask;
                constructed.EditCode = piece.ConstructionCode;
                if (!ValidSpec(constructed, out _) || !SourceLifecycleProfiles.TryGet(constructed, out var profile) ||
                    !profile.InitialHealthFraction.HasValue || piece.ConstructionDuration != profile.BuildTime ||
                    Math.Abs(piece.ConstructionHealthBudget - profile.MaxHealth * (1f - profile.InitialHealthFraction.Value)) > 0.0001f)
                    return Fail("Construction source profile or frozen budget mismatch.", out reason);
                // Progress must match the snapshot time within 0.0001. Granted health may run
                // ahead of budget times progress, through instant repair, but not behind it.
                var expectedProgress = (float)Math.Min(1, Math.Max(0, (now - piece.ConstructionStartedAt) / piece.ConstructionDuration));
                if (Math.Abs(piece.ConstructionProgress - expectedProgress) > 0.0001f ||
                    piece.ConstructionHealthGranted + 0.0001f < piece.ConstructionHealthBudget * piece.ConstructionProgress)
                    return Fail("Construction progress or consumed health pool disagrees with snapshot time.", out reason);
            }
            // -1 in both collapse fields means no collapse is pending. An active order must be
            // less than MaxPieces.
            if (piece.CollapseDueTime == -1)
            { if (piece.CollapseOrder != -1) return Fail("Invalid inactive collapse order.", out reason); }
            else if (!ValidTime(piece.CollapseDueTime) || piece.CollapseOrder < 0 || piece.CollapseOrder >= Options.MaxPieces)
                return Fail("Invalid pending collapse state.", out reason);
            reason = null;
            return true;
        }

        /// <summary>
        /// Accepts finite times from 0 to 1e12 seconds.
        /// </summary>
        private static bool ValidTime(double value)
        { return Finite(value) && value >= 0 && value <= 1000000000000; }

        private bool ValidResource(int value)
        { return value >= 0 && value <= Options.ResourceCap; }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        private static bool Fail(string message, out string reason) { reason = message; return false; }

        /// <summary>
        /// Rotation must be 0 to 3, and only ramps may carry an edit code. The long casts keep
        /// Math.Abs from overflowing on int.MinValue when coordinates are checked against the
        /// ±100000 bound.
        /// </summary>
        private static bool ValidSpec(PieceSpec spec, out string reason)
        {
            if (spec == null || !BuildRules.ValidMask(spec.Kind, spec.EditMask) || !BuildRules.ValidMaterial(spec.Material) || spec.Rotation < 0 || spec.Rotation > 3)
                return Fail("Invalid building piece.", out reason);
            if (spec.EditCode < 0 || spec.EditCode > 4095 ||
                (spec.Kind != PieceKind.Ramp && spec.EditCode != 0)) return Fail("Invalid edit path.", out reason);
            if (Math.Abs((long)spec.Cell.X) > 100000L || Math.Abs((long)spec.Cell.Y) > 100000L || Math.Abs((long)spec.Cell.Z) > 100000L)
                return Fail("Building position is outside world limits.", out reason);
            reason = null;
            return true;
        }
        public bool CanEdit(int actorId, int pieceId, out string reason)
        {
            return Editable(actorId, pieceId, out _, out reason);
        }

        /// <summary>
        /// Actor 0 bypasses the ownership check, negative actors are always refused, and other
        /// actors need ownership or AllowTeamEditing.
        /// </summary>
        private bool Editable(int actorId, int pieceId, out BuildPiece piece, out string reason)
        {
            if (!_pieces.TryGetValue(pieceId, out piece)) return Fail("Piece no longer exists.", out reason);
            if (actorId < 0 || (actorId != 0 && piece.OwnerId != actorId && !Options.AllowTeamEditing))
                return Fail("You cannot edit this player's structure.", out reason);
            reason = null;
            return true;
        }
        internal bool IsPlacementSlotOccupied(PieceSpec spec)
        {
            return _slots.ContainsKey(SupportGeometry.SlotKey(spec));
        }

        internal bool TryGetPieceInSlot(PieceSpec spec, out BuildPiece piece)
        {
            piece = null;
            return _slots.TryGetValue(SupportGeometry.SlotKey(spec), out var id) && _pieces.TryGetValue(id, out piece);
        }

        /// <summary>
        /// _slots.Add throws on a duplicate slot, so callers must rule out an occupied slot first,
        /// as CanPlace and ApplySnapshot do.
        /// </summary>
        private void Index(BuildPiece piece)
        {
            _slots.Add(SupportGeometry.SlotKey(piece.Spec), piece.Id);
            if (!_buckets.TryGetValue(piece.Spec.Cell, out var bucket)) _buckets.Add(piece.Spec.Cell, bucket = new List<int>());
            bucket.Add(piece.Id);
            _edges.Add(piece.Id, SupportGeometry.Edges(piece.Spec));
        }

        /// <summary>
        /// Yields every piece in the 27 cells around and including the given cell, the piece itself
        /// included. Iteration reads the live bucket lists, so buckets must not change while a
        /// caller is enumerating.
        /// </summary>
        private IEnumerable<int> Neighbors(GridCell cell)
        {
            for (var y = -1; y <= 1; y++) for (var x = -1; x <= 1; x++) for (var z = -1; z <= 1; z++)
                if (_buckets.TryGetValue(new GridCell(cell.X + x, cell.Y + y, cell.Z + z), out var bucket))
                    for (var i = 0; i < bucket.Count; i++) yield return bucket[i];
        }

        /// <summary>
        /// A new spec is supported if it touches terrain, or if it connects to a neighbour that is
        /// supported, not collapsing, and below MaxSupportDistance, so the new piece stays within
        /// the limit.
        /// </summary>
        private bool HasSupport(PieceSpec spec)
        {
            if (IsTerrainRoot(spec)) return true;
            var edges = SupportGeometry.Edges(spec);
            foreach (var id in Neighbors(spec.Cell))
                if (!_pieces[id].IsCollapsePending && _distances.TryGetValue(id, out var other) && other < Options.MaxSupportDistance &&
                    (SupportGeometry.Connected(edges, _edges[id]) || SourceTopologyCentres.Connected(spec, _pieces[id].Spec))) return true;
            return false;
        }

        /// <summary>
        /// Two pieces connect if their support edges meet or if SourceTopologyCentres reports a
        /// connection between their specs.
        /// </summary>
        private bool Connected(int a, int b)
        {
            return SupportGeometry.Connected(_edges[a], _edges[b]) || SourceTopologyCentres.Connected(_pieces[a].Spec, _pieces[b].Spec);
        }

        private static bool IsTerrainRoot(PieceSpec spec)
        {
            return spec.TerrainFaceContact || (spec.Grounded && BuildRules.HasGroundContact(spec));
        }

        /// <summary>
        /// Valid only when the cache stamps match and _distances covers every piece except the new
        /// one. The new piece takes one more than its closest connected neighbour below the limit.
        /// This returns false when a connected neighbour has no distance, when the piece has no
        /// support, or when some neighbour's distance exceeds the new one plus 1. In that last case
        /// the new piece would give that neighbour a shorter route, so distances elsewhere must
        /// change. For example, neighbours at 3 and 7 give 4, and 7 &gt; 5 forces a full recompute.
        /// </summary>
        private bool TryAppendSupportDistance(BuildPiece piece)
        {
            if (!_supportCacheValid || _supportDistanceLimit != Options.MaxSupportDistance ||
                _supportTopologyGeneration != SourceTopologyCentres.Generation ||
                _supportProfileGeneration != SourceSupportProfiles.Generation || _distances.Count != _pieces.Count - 1) return false;
            var distance = IsTerrainRoot(piece.Spec) ? 0 : int.MaxValue;
            var parentMaximum = -1;
            foreach (var id in Neighbors(piece.Spec.Cell))
            {
                if (id == piece.Id || !Connected(piece.Id, id)) continue;
                if (!_distances.TryGetValue(id, out var other)) return false;
                parentMaximum = Math.Max(parentMaximum, other);
                if (other < Options.MaxSupportDistance) distance = Math.Min(distance, other + 1);
            }
            if (distance == int.MaxValue || parentMaximum > distance + 1L) return false;
            _distances.Add(piece.Id, distance);
            return true;
        }

        /// <summary>
        /// Breadth-first search from terrain roots at distance 0. Pieces at MaxSupportDistance do
        /// not pass support on, so stored distances never exceed the limit. The search is skipped
        /// when every piece is a root or none is.
        /// </summary>
        private void ComputeDistances()
        {
            _supportCacheValid = false;
            _distances.Clear();
            foreach (var piece in _pieces.Values) if (IsTerrainRoot(piece.Spec)) _distances.Add(piece.Id, 0);
            if (_distances.Count != _pieces.Count && _distances.Count != 0)
            {
                _supportQueue.Clear();
                foreach (var id in _distances.Keys) _supportQueue.Enqueue(id);
                while (_supportQueue.Count > 0 && _distances.Count < _pieces.Count)
                {
                    var id = _supportQueue.Dequeue();
                    var distance = _distances[id];
                    if (distance >= Options.MaxSupportDistance) continue;
                    foreach (var neighbor in Neighbors(_pieces[id].Spec.Cell))
                        if (!_distances.ContainsKey(neighbor) && Connected(id, neighbor))
                        { _distances.Add(neighbor, distance + 1); _supportQueue.Enqueue(neighbor); }
                }
            }
            // Stamps the inputs this result depends on so TryAppendSupportDistance can tell
            // whether the cache is still valid.
            _supportDistanceLimit = Options.MaxSupportDistance;
            _supportTopologyGeneration = SourceTopologyCentres.Generation;
            _supportProfileGeneration = SourceSupportProfiles.Generation;
            _supportCacheValid = true;
        }

        /// <summary>
        /// After the swap, prior holds the old distances, which are used to time collapse waves.
        /// </summary>
        private void RecomputeSupport()
        {
            var prior = _distances;
            _distances = _previousDistances;
            _previousDistances = prior;
            ComputeDistances();
            // Supported pieces, or every piece when support is not required, lose any pending
            // collapse.
            foreach (var piece in _pieces.Values)
                if (!Options.RequireSupport || _distances.ContainsKey(piece.Id)) { piece.CollapseDueTime = -1; piece.CollapseOrder = -1; }
            if (!Options.RequireSupport || _distances.Count == _pieces.Count) return;
            // Only newly unsupported pieces are picked up. Pieces already pending keep their
            // original deadlines.
            var unsupported = _pieces.Values.Where(piece => !piece.IsCollapsePending && !_distances.ContainsKey(piece.Id)).ToArray();
            if (!Options.DeferredSupportCollapse)
            {
                // Without deferred collapse, unsupported pieces are removed at once in id order.
                // RemoveInternal does not recompute support, so the removal is not cascaded
                // further in this step.
                foreach (var piece in unsupported.OrderBy(piece => piece.Id)) RemoveInternal(piece.Id);
                return;
            }
            if (unsupported.Length > 0)
            {
                // Waves follow the old distances. The piece with the smallest former distance
                // falls one interval from now, and each extra former hop adds another interval.
                // With interval 0.5 and former distances 2, 3 and 5, pieces fall at Now+0.5, +1.0
                // and +2.0. A piece with no former distance counts as 0.
                var inheritedWave = unsupported.Min(piece => prior.TryGetValue(piece.Id, out var distance) ? distance : 0);
                foreach (var piece in unsupported)
                    piece.CollapseDueTime = Now + ((prior.TryGetValue(piece.Id, out var distance) ? distance : 0) - inheritedWave + 1d
                        ) * Options.CollapseStepInterval;
            }
            // Every pending piece is renumbered from 0 by due time and then id, which is the
            // contiguous order that ApplySnapshot checks.
            var order = 0;
            foreach (var piece in _pieces.Values.Where(piece => piece.IsCollapsePending).OrderBy(piece => piece.CollapseDueTime).ThenBy(piece => piece.Id))
                piece.CollapseOrder = order++;
        }

        /// <summary>
        /// Ignores ids that do not exist. Drops the piece from every index, removes a cell bucket
        /// once it is empty, and records the id. Support is not recomputed here, so callers must do
        /// that.
        /// </summary>
        private void RemoveInternal(int id)
        {
            if (!_pieces.TryGetValue(id, out var piece)) return;
            _pieces.Remove(id);
            _slots.Remove(SupportGeometry.SlotKey(piece.Spec));
            _edges.Remove(id);
            _distances.Remove(id);
            var bucket = _buckets[piece.Spec.Cell];
            bucket.Remove(id);
            if (bucket.Count == 0) _buckets.Remove(piece.Spec.Cell);
            _removed.Add(id);
        }

        /// <summary>
        /// Deep copies sorted by key with ordinal ordering, for deterministic output.
        /// </summary>
        public HarvestPatch[] HarvestSnapshot()
        {
            return _harvestPatches.Values.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Copy()).ToArray();
        }

        /// <summary>
        /// A tree patch is tied to its locator, so a different locator under the same key is
        /// refused. Damage is at most the remaining health, and wood is paid per whole 50 dealt: a
        /// critical hit with 50 left deals 50 and grants 6. Damage still lands when a full
        /// inventory grants nothing.
        /// </summary>
        public bool TryHarvestTree(int actor, string key, string locator, bool critical, out int granted, out int remaining, out string reason)
        {
            granted = 0; remaining = 0;
            if (actor <= 0 || !ValidHarvestKey(key) || !ValidTreeLocator(locator)) return Fail("Invalid tree.", out reason);
            _harvestPatches.TryGetValue(key, out var patch);
            if (patch != null && patch.TreeLocator != locator) return Fail("Harvesting target changed.", out reason);
            if (patch == null && _harvestPatches.Count >= MaximumHarvestPatches) return Fail("Harvesting target limit reached.", out reason);
            remaining = TreeHealth - (patch != null ? patch.TreeDamage : 0);
            if (remaining <= 0) return Fail("This tree is already broken.", out reason);
            var damage = Math.Min(remaining, TreeHitDamage * (critical ? 2 : 1));
            granted = GrantResources(actor, BuildMaterial.Wood, damage / TreeHitDamage * TreeWoodPerHit);
            if (patch == null) { patch = new HarvestPatch { Key = key, Material = BuildMaterial.Wood, TreeLocator = locator }; _harvestPatches.Add(key, patch); }
            patch.TreeDamage += damage;
            remaining -= damage;
            // GrantResources only bumps Revision when it adds something, so the recorded tree
            // damage is made visible here otherwise.
            if (granted == 0) Revision++;
            reason = null;
            return true;
        }

        /// <summary>
        /// Unknown keys and non-tree patches report a full tree.
        /// </summary>
        public int RemainingTreeHealth(string key)
        {
            return _harvestPatches.TryGetValue(key, out var patch) && patch.TreeLocator != null ? TreeHealth - patch.TreeDamage : TreeHealth;
        }

        /// <summary>
        /// Lazily yields copies of the patches whose trees have taken exactly TreeHealth damage.
        /// </summary>
        public IEnumerable<HarvestPatch> DestroyedTrees()
        {
            return _harvestPatches.Values.Where(IsDestroyedTree).Select(patch => patch.Copy());
        }

        private static bool IsDestroyedTree(HarvestPatch patch)
        {
            return patch.TreeLocator != null && patch.TreeDamage == TreeHealth;
        }

        internal void CollectDestroyedTreeLocators(List<(string Key, string Locator)> destination)
        {
            foreach (var patch in _harvestPatches.Values)
                if (IsDestroyedTree(patch)) destination.Add((patch.Key, patch.TreeLocator));
        }

        /// <summary>
        /// Patches of other materials, or ones that belong to a tree, are refused. A hit takes up
        /// to 10 of the 100 units, so a patch with 95 used yields 5. When the inventory is full,
        /// the hit fails without creating the patch or using it up.
        /// </summary>
        public bool TryHarvest(int actor, string key, BuildMaterial material, out int granted, out string reason)
        {
            granted = 0;
            if (actor <= 0 || !ValidHarvestKey(key) || !BuildRules.ValidMaterial(material)) return Fail("Invalid harvesting target.", out reason);
            _harvestPatches.TryGetValue(key, out var patch);
            if (patch != null && (patch.Material != material || patch.TreeLocator != null))
                return Fail("Harvesting target changed material.", out reason);
            if (patch == null && _harvestPatches.Count >= MaximumHarvestPatches)
                return Fail("Harvesting target limit reached.", out reason);
            var available = HarvestPatchCapacity - (patch != null ? patch.Used : 0);
            if (available <= 0) return Fail("This patch is depleted", out reason);
            granted = GrantResources(actor, material, Math.Min(HarvestPerHit, available));
            if (granted == 0) return Fail("Material inventory is full", out reason);
            if (patch == null) { patch = new HarvestPatch { Key = key, Material = material }; _harvestPatches.Add(key, patch); }
            patch.Used += granted;
            reason = null;
            return true;
        }

        /// <summary>
        /// Accepts exactly 64 characters, each from 0-9 or a-f.
        /// </summary>
        private static bool ValidHarvestKey(string key)
        {
            return key != null && key.Length == 64 && key.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
        }

        private static bool ValidTreeLocator(string locator)
        {
            return !string.IsNullOrWhiteSpace(locator) && locator.Length <= MaximumTreeLocatorLength;
        }

        /// <summary>
        /// Tree patches must be wood, have no plain usage, and hold damage that is a positive
        /// multiple of 50 up to 300. Other patches must have no tree damage and between 1 and 100
        /// units used. Duplicate keys are rejected.
        /// </summary>
        private static bool ValidateHarvestSnapshot(HarvestPatch[] input, out Dictionary<string, HarvestPatch> patches, out string reason)
        {
            patches = new Dictionary<string, HarvestPatch>(StringComparer.Ordinal);
            if (input == null || input.Length > MaximumHarvestPatches) return Fail("Invalid harvest snapshot size.", out reason);
            foreach (var patch in input)
            {
                if (patch == null || !ValidHarvestKey(patch.Key) || !BuildRules.ValidMaterial(patch.Material) || patches.ContainsKey(patch.Key))
                    return Fail("Invalid harvest depletion in snapshot.", out reason);
                if (patch.TreeLocator != null
                    ? !ValidTreeLocator(patch.TreeLocator) || patch.Material != BuildMaterial.Wood || patch.Used != 0 ||
                      patch.TreeDamage <= 0 || patch.TreeDamage > TreeHealth || patch.TreeDamage % TreeHitDamage != 0
                    : patch.TreeDamage != 0 || patch.Used <= 0 || patch.Used > HarvestPatchCapacity)
                    return Fail("Invalid harvest depletion in snapshot.", out reason);
                patches.Add(patch.Key, patch.Copy());
            }
            reason = null;
            return true;
        }
    }
}
