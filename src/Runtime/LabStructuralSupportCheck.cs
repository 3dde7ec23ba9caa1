/*
 * Runs an in-game lab scenario that checks how the build authority keeps, queues and collapses
 * unsupported structures, and reports the outcome through one shared static result string. Start
 * checks the environment, marks the run pending and starts Run wrapped in Observe, which turns any
 * thrown failure into a FAIL result; Probe can read that string at any time. Run builds a
 * four-floor branch on lab terrain pads and cuts its supports with pickaxe swings or creative
 * removal. It steps a private lab clock to probe each collapse deadline from both sides, and its
 * finally block restores the ragdoll, terrain and world snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PeakFortnite.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime;

internal static class LabStructuralSupportCheck {
	/// <summary>
	/// Offset used to sample just before and just after a collapse deadline; Ordered also uses it
	/// as the tolerance when comparing computed deadlines.
	/// </summary>
	const double BoundaryEpsilon = 0.00001;
	/// <summary>
	/// Real-time pause before each pickaxe hit in Swing.
	/// </summary>
	const float SwingDelay = 0.45f;
	/// <summary>
	/// Shared between Start, Observe, Run and Probe: null before any run, "PENDING" while one is
	/// active, then the final PASS or FAIL text.
	/// </summary>
	static string _result;
	/// <summary>
	/// Refuses to start while a run is already pending, or unless the scene is an empty,
	/// initialised, offline Airport in batch mode where this client is the authority. An empty
	/// world matters because Run predicts piece IDs and counts pieces exactly.
	/// </summary>
	internal static string Start(MonoBehaviour owner, BuildSession session) {
		LabAudioSilence.Validate();
		if (_result == "PENDING" || SceneManager.GetActiveScene().name != "Airport" || !Application.isBatchMode || !PhotonNetwork.OfflineMode || !BuilderController.PlayerReady() || !session.Initialized || !session.Network.IsAuthority || session.World.Pieces.Count != 0)
			throw new InvalidOperationException("Structural support check needs an empty private offline Airport");
		_result = "PENDING";
		// The coroutine runs on the caller's MonoBehaviour, so stopping or destroying that owner
		// also stops the check and leaves the result at PENDING.
		owner.StartCoroutine(Observe(Run(session)));
		return "STARTED native structural support check";
	}
	/// <summary>
	/// Polled by the caller; it returns the live result string rather than waiting for one.
	/// </summary>
	internal static string Probe() => _result ?? "FAIL native structural support check was not started";
	/// <summary>
	/// Steps the inner iterator by hand because C# does not allow yield inside a try that has a
	/// catch. An exception from any step ends the run with a FAIL result.
	/// </summary>
	static IEnumerator Observe(IEnumerator run) {
		// Disposing the inner iterator runs Run's finally block, so the world is restored whether
		// the run ends normally or by an exception.
		using ((IDisposable)run) while (true) {
			try {
				if (!run.MoveNext()) break;
			} catch (Exception error) {
				_result = "FAIL native structural support: " + error.Message;
				break;
			}
			yield return run.Current;
		}
	}
	/// <summary>
	/// Drives the whole scenario. Every Check throws on failure, and that exception reaches
	/// Observe. The local functions after the finally block share this method's session, world,
	/// clock, bodies and counters.
	/// </summary>
	static IEnumerator Run(BuildSession session) {
		// The snapshot taken before any changes is what the finally block restores; owner is the
		// actor whose wood is checked for placement debits.
		var world = session.World; var before = world.Snapshot(); var owner = session.Network.LocalActor;
		var player = Character.localCharacter;
		// Ragdoll positions and velocities are captured once. Move offsets from this saved pose,
		// and the finally block puts it back.
		var bodies = player.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
		var positions = bodies.Select(body => body.position).ToArray();
		var velocities = bodies.Select(body => body.linearVelocity).ToArray();
		var startHead = player.Head;
		// Every test piece is laid out relative to this cell: walls on its level and floors one
		// level up.
		var baseCell = new GridCell(180, 40, 180);
		var basePosition = session.Origin + PieceVisuals.CellPosition(baseCell);
		var terrain = new List<GameObject>(); var pieces = new List<NativePiece>(); int checks = 0;
		// The lab clock is disposed when the iterator finishes or is disposed, after the finally
		// block below has run.
		using var clock = session.AcquireLabClock();
		// clockStart turns absolute world times into offsets on the lab clock, and step is the
		// spacing between collapse waves.
		var clockStart = clock.Now; var step = world.Options.CollapseStepInterval;
		try {
			// Deferred collapse with a positive step is required, since every later deadline is
			// computed as start plus wave times step.
			Check(bodies.Length != 0 && world.Options.RequireSupport && world.Options.DeferredSupportCollapse && step > 0, "The live authority has no deferred support queue");
			// Floors at grid offsets (0,0), (0,1), (1,1) and (0,2) become hub, stem, fork and
			// leaf. Only the stem touches the other three.
			var hubSpec = Source(0, 0); var stemSpec = Source(0, 1); var forkSpec = Source(1, 1); var leafSpec = Source(0, 2);
			var sourceSpecs = new[] { hubSpec, stemSpec, forkSpec, leafSpec };
			// Each wall can touch only one floor: the first wall meets the fork, the last wall
			// meets the hub and the rescue wall meets the stem.
			var firstSpec = Wall(1, 1, 3); var lastSpec = Wall(0, 0, 0); var rescueSpec = Wall(0, 1, 1);
			Check(Linked(hubSpec, stemSpec) && Linked(stemSpec, forkSpec) &&
				Linked(stemSpec, leafSpec) && !Linked(hubSpec, forkSpec) &&
				!Linked(hubSpec, leafSpec) && !Linked(forkSpec, leafSpec),
				"Source geometry does not form the intended four-floor branch");
			Check(sourceSpecs.All(floor => Linked(firstSpec, floor) == (floor == forkSpec) &&
				Linked(lastSpec, floor) == (floor == hubSpec) &&
				Linked(rescueSpec, floor) == (floor == stemSpec)), "A source wall connects to the wrong branch section");
			// Large slab for the player to stand on; its top sits 1.05 below the base cell, which
			// keeps it clear of the wall footings.
			Floor("Lab support standing slab", basePosition + new Vector3(5.12f, -1.05f, 7.68f), new Vector3(17.92f, 0.4f, 23.04f));
			// The first wall must not be grounded before its pad exists, so the rejection below
			// comes only from the movable pad.
			Check(!session.TerrainGrounded(firstSpec), "Movable footing slot already has terrain support");
			var footingCollider = WallCollider(firstSpec);
			// A kinematic rigidbody makes the pad a movable body, which the authority must refuse
			// as footing even when the spec claims terrain contact.
			var footing = footingCollider.gameObject.AddComponent<Rigidbody>(); footing.isKinematic = true;
			Physics.SyncTransforms();
			Move(WallPoint(firstSpec, session.Origin, 1.35f) + Vector3.right * 2f);
			var movableFooting = firstSpec.Copy(); movableFooting.Grounded = true; movableFooting.TerrainFaceContact = true;
			var ownerResources = world.EnsurePlayer(owner);
			var resourcesBeforeFootingReject = ownerResources.Wood;
			// The spec is marked grounded with terrain face contact, so the rejection has to come
			// from the authority's own check and not from the request's flags.
			var rejectedFooting = Reply(movableFooting);
			Check(rejectedFooting != null && rejectedFooting.PieceId == 0 &&
				rejectedFooting.Reason == "Piece needs terrain or a connected supported structure." &&
				ownerResources.Wood == resourcesBeforeFootingReject &&
				world.Pieces.Count == 0 && session.Visuals.Count == 0,
				"Authority let movable footing anchor a wall or charged for the rejected placement: " +
				rejectedFooting?.Reason);
			// With the rigidbody gone the same pad is static terrain, so the same wall must now
			// place and cost exactly one PlacementCost.
			UnityEngine.Object.DestroyImmediate(footing); Physics.SyncTransforms();
			var first = NativeBuild(firstSpec, true);
			Check(ownerResources.Wood == resourcesBeforeFootingReject - world.Options.PlacementCost,
				"The same footing as static terrain did not accept exactly one placement debit");
			// Pads for the other two walls are added now; each slot is first checked to have no
			// terrain support of its own.
			foreach (var invalid in new[] { lastSpec, rescueSpec }) {
				Check(!session.TerrainGrounded(invalid), "Wall received terrain support outside its dedicated pad: " + invalid.Cell);
				WallCollider(invalid);
			}
			Move(basePosition + new Vector3(2.56f, 1.35f, 5.12f));
			// Build order gives IDs to the last wall, fork, stem, hub and leaf in that order. The
			// wave tests later rely on the fork's ID being lower than the stem's and the leaf's.
			var lastWall = NativeBuild(lastSpec, true);
			var fork = NativeBuild(forkSpec, false);
			var stem = NativeBuild(stemSpec, false);
			var hub = NativeBuild(hubSpec, false);
			var leaf = NativeBuild(leafSpec, false);
			var floors = new[] { hub, stem, fork, leaf };
			// Exactly the first and last walls should be grounded, and nothing should be queued
			// while both roots stand.
			Check(world.Pieces.Values.Count(piece => piece.Spec.Grounded) == 2 && world.Pieces.Values.All(piece => !piece.IsCollapsePending), "Initial branch does not have two terrain roots");
			// Moves the clock past the longest build time so every piece reaches full health
			// before the swings.
			Advance(world.Now + world.Pieces.Values.Max(piece => piece.ConstructionDuration) + 0.01);
			Check(world.Pieces.Values.All(piece => !piece.IsConstructing), "Branch did not reach full construction");
			var strike = Swing(first);
			using ((IDisposable)strike) while (strike.MoveNext()) yield return strike.Current;
			// After the first wall falls, the last wall still carries hub, then stem, then fork
			// and leaf, so no piece may gain a pending deadline.
			Check(world.Pieces.Count == floors.Length + 1 && lastWall.Piece.Spec.Grounded && world.Pieces.Values.All(piece => !piece.IsCollapsePending && piece.CollapseOrder == -1 && piece.CollapseDueTime == -1), "The alternate foundation did not preserve the entire connected branch");
			// Waiting five steps proves the branch stays put well beyond the first few deadlines
			// it would have had.
			Advance(world.Now + step * 5);
			foreach (var piece in floors) NativePresent(piece);
			NativePresent(lastWall);
			// Creative sessions remove the last root through the Delete input; otherwise two
			// pickaxe hits destroy it.
			if (session.Creative) {
				foreach (var item in CreativeRemoval(lastWall, hub)) yield return item;
			} else {
				var swing = Swing(lastWall);
				using ((IDisposable)swing) while (swing.MoveNext()) yield return swing.Current;
			}
			Check(world.Pieces.Count == floors.Length, "Last root cut removed part of the branch immediately");
			// With the last root gone, waves follow the distance from the cut: hub at 1 step, stem
			// at 2, fork and leaf both at 3. At now = 10 with step 0.5, the deadlines are 10.5, 11
			// and 11 plus 0.5, that is 11.5.
			Ordered(world.Now, (1, hub), (2, stem), (3, fork), (3, leaf));
			var dueTimes = floors.Select(piece => piece.Piece.CollapseDueTime).ToArray();
			// Just before the hub's deadline every floor must still exist; just after it only the
			// hub must be gone.
			Advance(dueTimes[0] - BoundaryEpsilon);
			foreach (var piece in floors) NativePresent(piece);
			Advance(dueTimes[0] + BoundaryEpsilon);
			Missing(hub);
			var survivors = new[] { stem, fork, leaf };
			foreach (var piece in survivors) NativePresent(piece);
			Check(survivors.All(piece => piece.Piece.IsCollapsePending), "Remaining pieces lost their queue after the hub fell");
			// Grounding the stem's slot reconnects the survivors, so every remaining deadline must
			// be cleared.
			var rescue = NativeBuild(rescueSpec, true);
			Check(world.Pieces.Values.All(piece => !piece.IsCollapsePending && piece.CollapseOrder == -1 && piece.CollapseDueTime == -1), "New terrain root did not cancel every survivor deadline");
			// Sampling past the latest original deadline plus one step shows that the cancelled
			// deadlines never fire.
			Advance(dueTimes.Last() + step);
			foreach (var piece in survivors) NativePresent(piece);
			NativePresent(rescue);
			Check(!world.Pieces.ContainsKey(hub.Id), "Restoring support resurrected the fallen hub");
			// Math.Max keeps the clock from running backwards when the rescue wall was already
			// built by the earlier advance.
			Advance(Math.Max(world.Now, rescue.Piece.ConstructionStartedAt + rescue.Piece.ConstructionDuration + 0.01));
			var destroy = Swing(rescue);
			using ((IDisposable)destroy) while (destroy.MoveNext()) yield return destroy.Current;
			// Without the hub, the rescue wall roots the stem, so the stem falls in wave 1 and the
			// fork and leaf share wave 2.
			Ordered(world.Now, (1, stem), (2, fork), (2, leaf));
			var stemDeadline = stem.Piece.CollapseDueTime; var sharedDeadline = fork.Piece.CollapseDueTime;
			Advance(stemDeadline - BoundaryEpsilon);
			foreach (var piece in survivors) NativePresent(piece);
			// The fork was built before both the stem and the leaf, so its lower ID would come
			// first if the queue sorted by ID alone.
			Check(fork.Id < stem.Id && fork.Id < leaf.Id, "Fixture IDs cannot distinguish wave order from creation order");
			// Moves the private clock past the stem's deadline without sampling it, so the world
			// has not advanced yet; the next fixed tick inside Reply must apply the collapse.
			clock.SetTime(stemDeadline + BoundaryEpsilon - clockStart);
			Check(world.Now < stemDeadline, "Setting the private clock advanced the world outside the fixed tick");
			var resourcesBeforePending = world.EnsurePlayer(owner).Wood;
			var stemSettledAtReply = false;
			// The leaf still occupies its slot, so this placement must be refused. The callback
			// records the world state at the moment the reply fires, after the tick has retired
			// the stem.
			var pending = Reply(leafSpec, StemSettledAtReply);
			Check(pending != null && pending.PieceId == 0 && pending.Reason == "A piece already occupies this slot." && world.EnsurePlayer(owner).Wood == resourcesBeforePending, "The pending leaf's slot did not reject a duplicate without a debit");
			// The stem has to be gone before the reply is delivered, while the fork and leaf keep
			// their queue and colliders.
			Check(stemSettledAtReply, "The first fixed tick must retire only the stem before placement replies");
			Physics.SyncTransforms();
			Missing(stem); NativePresent(fork); NativePresent(leaf);
			Advance(sharedDeadline - BoundaryEpsilon);
			NativePresent(fork); NativePresent(leaf);
			clock.SetTime(sharedDeadline + BoundaryEpsilon - clockStart);
			var sharedWaveSettledAtReply = false;
			// After the shared deadline the leaf slot is empty but unsupported, so the refusal
			// reason changes while the wood stays unchanged.
			var leaving = Reply(leafSpec, SharedWaveSettledAtReply);
			Check(leaving != null && leaving.PieceId == 0 && leaving.Reason == "Piece needs terrain or a connected supported structure." && world.EnsurePlayer(owner).Wood == resourcesBeforePending, "The vacated leaf slot did not reject unsupported placement without a debit");
			Check(sharedWaveSettledAtReply, "Both same-distance pieces must retire in the same fixed tick before placement replies");
			Physics.SyncTransforms(); Missing(fork); Missing(leaf);
			// Only the three wave pieces are compared. The expected order stem, fork, leaf puts
			// wave first and ID second within the shared deadline.
			var destructionOrder = session.LabDestructionOrder.Where(id => id == stem.Id || id == fork.Id || id == leaf.Id);
			Check(destructionOrder.SequenceEqual(new[] { stem.Id, fork.Id, leaf.Id }), "Native breakup did not follow wave order and then piece ID within the shared deadline");
			// Waits up to seven real seconds for every tracked destruction root to be destroyed;
			// the timeout does nothing, and the Check below reports the failure.
			yield return new WaitUntil(RootsGone, TimeSpan.FromSeconds(7), () => { });
			Check(world.Pieces.Count == 0 && session.Visuals.Count == 0 && RootsGone(), "Collapsed and directly cut pieces left native destruction roots behind");
			_result = $"PASS native structural support: {checks} checks. Authority rejected movable footing without a debit " +
				"and accepted the same static footing. The alternate foundation carried the branch after the first cut, and a new foundation cancelled the pending waves after the hub fell. " +
				$"After the rescue was cut, the stem fell alone at {step:F3} s and the fork and leaf shared the next deadline. " +
				"Both fixed steps settled the authority queue and retired the matching source colliders and visuals before placement replied." +
				(session.Creative ? " Creative Remove rejected a covered legacy request, exact contact and Delete input. The same Delete action removed the clear final support." : "");
			// Invoked from inside the placement reply: two pieces remain, the stem's visual,
			// collider and sections are retired, and the fork and leaf hold orders 0 and 1 on the
			// shared deadline.
			void StemSettledAtReply() => stemSettledAtReply = world.Pieces.Count == 2 && !session.Visuals.ContainsKey(stem.Id) &&
				!stem.Collider.enabled && stem.Sections.Destroying && fork.Piece.CollapseOrder == 0 &&
				fork.Piece.CollapseDueTime == sharedDeadline && leaf.Piece.CollapseOrder == 1 &&
				leaf.Piece.CollapseDueTime == sharedDeadline && fork.Collider.enabled && leaf.Collider.enabled;
			void SharedWaveSettledAtReply() => sharedWaveSettledAtReply = world.Pieces.Count == 0 && session.Visuals.Count == 0 &&
				!fork.Collider.enabled && !leaf.Collider.enabled && fork.Sections.Destroying && leaf.Sections.Destroying;
		} finally {
			// Cleanup runs on pass, on a failed Check and on disposal; a failure here replaces any
			// earlier error in Observe.
			session.ResetWeakSpots();
			for (int index = 0; index < bodies.Length; index++) {
				bodies[index].position = positions[index];
				bodies[index].transform.position = positions[index];
				bodies[index].linearVelocity = velocities[index];
			}
			foreach (var slab in terrain) UnityEngine.Object.DestroyImmediate(slab);
			// Copying the current time into the snapshot keeps the restore from moving world time
			// backwards.
			Physics.SyncTransforms(); before.Now = world.Now;
			if (!world.ApplySnapshot(before, out var restoreError)) throw new InvalidOperationException("Could not restore the private world: " + restoreError);
			session.Reconcile();
		}
		// Shifts every saved body by the same offset, so the head captured at start lands on
		// target, and zeroes velocity so the ragdoll does not drift.
		void Move(Vector3 target) {
			for (int index = 0; index < bodies.Length; index++) {
				bodies[index].position = positions[index] + (target - startHead);
				bodies[index].transform.position = bodies[index].position; bodies[index].linearVelocity = Vector3.zero;
			}
			Physics.SyncTransforms();
		}
		// Converts an absolute world time into an offset on the lab clock, then syncs transforms
		// so raycasts see any colliders changed by the tick.
		void Advance(double time) { clock.Sample(time - clockStart); Physics.SyncTransforms(); }
		// Every call counts toward the total in the PASS message, and a failure adds the session's
		// current notice to the message.
		void Check(bool ok, string message) { checks++; if (!ok) throw new InvalidOperationException(message + "; " + session.Notice); }
		// Floor one level above the base cell, offset by x and z.
		PieceSpec Source(int x, int z) => new PieceSpec(new GridCell(baseCell.X + x, baseCell.Y + 1, baseCell.Z + z), PieceKind.Floor, 0, BuildMaterial.Wood, -1, false);
		PieceSpec Wall(int x, int z, int rotation) => new PieceSpec(new GridCell(baseCell.X + x, baseCell.Y, baseCell.Z + z), PieceKind.Wall, rotation, BuildMaterial.Wood, -1, false);
		// Roots are destroyed after the destroy visuals finish, so this stays false until every
		// built piece's root is gone.
		bool RootsGone() => pieces.All(piece => piece.Root == null);
		// Creates a terrain box on the Map layer whose top face is at top, since the box centre is
		// half its height lower. It is added to terrain so the finally block destroys it.
		BoxCollider Floor(string name, Vector3 top, Vector3 size) {
			var floor = new GameObject(name) { layer = LayerMask.NameToLayer("Map") }; terrain.Add(floor);
			floor.transform.position = top - Vector3.up * (size.y * 0.5f);
			var collider = floor.AddComponent<BoxCollider>(); collider.size = size; Physics.SyncTransforms(); return collider;
		}
		// Places a small pad under the wall's source footing: of the ground samples in the
		// borrowed collision geometry, it picks the one closest to the wall's ground-level centre.
		BoxCollider WallCollider(PieceSpec spec) {
			var collision = PieceVisuals.BorrowCollision(spec, out var ownsCollision);
			try {
				// WallPoint with a zero origin and height 0, minus the cell position, gives the
				// wall's base centre relative to its cell.
				var localCentre = WallPoint(spec, Vector3.zero, 0) - PieceVisuals.CellPosition(spec.Cell);
				var footing = SourceBuildingAssets.ReadGeometry(collision).GroundSamples()
					.OrderBy(point => (point - localCentre).sqrMagnitude)
					.First();
				var padTop = session.Origin + PieceVisuals.CellPosition(spec.Cell) + footing;
				var slab = Floor("Lab support footing " + spec.Cell, padTop, new Vector3(1.2f, 0.4f, 1.2f));
				// A 0.75 ray from 0.4 above the pad top must hit this slab first, and the session
				// must then consider the wall grounded.
				Check(Physics.Raycast(padTop + Vector3.up * 0.4f, Vector3.down, out var groundHit, 0.75f,
					BuildSession.TerrainMask, QueryTriggerInteraction.Ignore) && groundHit.collider == slab &&
					session.TerrainGrounded(spec), "Source wall foot did not contact its terrain pad: " + spec.Cell);
				return slab;
			} finally {
				// The collision object is destroyed only when BorrowCollision reported that this
				// call owns it.
				if (ownsCollision && collision != null) UnityEngine.Object.Destroy(collision);
			}
		}
		// A piece counts as physically present only while a terrain-mask raycast along its stored
		// surface ray still hits its own collider.
		static bool PhysicallyPresent(NativePiece piece) =>
			Physics.RaycastAll(piece.SurfaceRay, 5, BuildSession.TerrainMask, QueryTriggerInteraction.Ignore)
				.Any(hit => hit.collider == piece.Collider);
		// Sends one placement and runs exactly one fixed tick. It returns null if no reply with
		// the matching request ID arrived during that tick. observeReply runs inside the reply
		// event, so it sees the world exactly as it is when the reply is sent.
		BuildPlacementResult Reply(PieceSpec spec, Action observeReply = null) {
			BuildPlacementResult result = null;
			var request = session.CreatePlacementRequest(spec);
			void Receive(BuildPlacementResult reply) {
				if (reply.RequestId != request.RequestId) return;
				result = reply;
				observeReply?.Invoke();
			}
			session.PlacementResultReceived += Receive;
			try {
				Check(session.Request(request), "Could not send placement for " + spec.Cell);
				session.FixedTick();
			} finally {
				// Unsubscribing in finally keeps a failed send from leaving a handler that would
				// overwrite a later result.
				session.PlacementResultReceived -= Receive;
			}
			return result;
		}
		NativePiece NativeBuild(PieceSpec spec, bool grounded) {
			// The world's next ID is read before sending, so the Check proves this reply created
			// the piece and did not refer to some other one.
			var id = world.Snapshot().NextId; var result = Reply(spec);
			Check(result != null && result.PieceId == id, $"Authority did not place {spec.Kind} {spec.Cell}: {result?.Reason}");
			Physics.SyncTransforms();
			var piece = world.Pieces[id]; var root = session.Visuals[id];
			var collider = root.GetComponent<MeshCollider>(); var sections = root.GetComponent<SourceSectionVisuals>();
			Check(piece.Spec.Grounded == grounded && collider != null && collider.sharedMesh != null && sections != null,
				$"Wrong terrain connection or missing source visual for {spec.Kind} {spec.Cell}");
			// Hull keeps the original mesh so later checks catch a swapped collider mesh. The
			// surface ray is aimed from the player's head at build time.
			var native = new NativePiece { Piece = piece, Root = root, Collider = collider, Hull = collider.sharedMesh,
				Sections = sections, SurfaceRay = SurfaceRay(collider, spec, player.Head) };
			pieces.Add(native); NativePresent(native);
			return native;
		}
		// A live piece must be in the world and in the visuals under the same root, with its
		// original collider enabled, its mesh unchanged, not destroying, and still hit by its ray.
		void NativePresent(NativePiece piece) => Check(world.Pieces.ContainsKey(piece.Id) && session.Visuals.TryGetValue(piece.Id, out var root) && root == piece.Root &&
			piece.Collider.enabled && piece.Collider.sharedMesh == piece.Hull && !piece.Sections.Destroying && PhysicallyPresent(piece),
			"Queued or supported piece lost its original collider: " + piece.Id);
		// A removed piece keeps its root object during the destroy animation, but loses its world
		// entry, visual ownership, collider, ray hit and construction audio loop.
		void Missing(NativePiece piece) => Check(!world.Pieces.ContainsKey(piece.Id) && !session.Visuals.ContainsKey(piece.Id) &&
			piece.Root != null && piece.Sections.Destroying && !piece.Collider.enabled && !PhysicallyPresent(piece) &&
			FortniteConstructionAudio.LoopSource(piece.Id) == null,
			"Removed piece kept collision, live visual ownership or construction audio: " + piece.Id);
		// Two real-time-spaced pickaxe hits: full 150 wood health drops to 75, and the second hit
		// destroys the piece.
		IEnumerator Swing(NativePiece root) {
			yield return new WaitForSecondsRealtime(SwingDelay);
			var spec = root.Piece.Spec;
			// Stands two units behind the wall's face at head height; for rotation 0 the face
			// point is the cell corner plus (2.56, 1.35, 0) and the head goes two units further
			// along negative z.
			var toRoot = Quaternion.Euler(0, spec.Rotation * 90, 0) * Vector3.back; var head = WallPoint(spec, session.Origin, 1.35f) + toRoot * 2.0f;
			Move(head);
			var vertices = root.Hull.vertices; var triangles = root.Hull.triangles; var hitPoint = default(Vector3);
			bool found = false;
			// Uses the first triangle centroid that the pickaxe can reach from the head and that
			// lands on this piece's collider, so the damage point is one a player could really
			// strike.
			for (int index = 0; index < triangles.Length; index += 3) {
				var candidate = root.Root.transform.TransformPoint((vertices[triangles[index]] + vertices[triangles[index + 1]] + vertices[triangles[index + 2]]) / 3);
				if (HarvestTargets.ValidatePoint(player.Head, candidate, PickaxeTool.Reach, out var hit) && hit.collider == root.Collider) {
					hitPoint = hit.point; found = true; break;
				}
			}
			Check(found, "No visible source collision triangle for support " + root.Id);
			Check(root.Piece.Health == 150, "Wood support was not fully built before the cut");
			Check(session.Request(new BuildCommand { Op = "damage", PieceId = root.Id, Point = hitPoint }), "First support hit did not queue");
			session.FixedTick(); Check(root.Piece.Health == 75, "First support hit did not apply 75 HP");
			yield return new WaitForSecondsRealtime(SwingDelay);
			Move(head);
			Check(session.Request(new BuildCommand { Op = "damage", PieceId = root.Id, Point = hitPoint }), "Second support hit did not queue");
			session.FixedTick(); Physics.SyncTransforms(); Missing(root);
		}
		// Tests creative removal through the real Delete input. Fully covered and partly covered
		// shots must be refused, and the same shot must succeed once the cover is disabled. The
		// finally block restores the camera, input bindings, keyboard state and controller.
		IEnumerable<object> CreativeRemoval(NativePiece root, NativePiece downstream) {
			var controller = Plugin.Instance.Controller;
			var camera = MainCamera.instance.transform;
			var movement = camera.GetComponent<MainCameraMovement>();
			bool wasMovementEnabled = movement != null && movement.enabled;
			var pose = new Pose(camera.position, camera.rotation);
			// Records whether a keyboard existed before, so the lab device is cleared afterwards
			// only if this method supplied it.
			var wasTestKeyboard = Keyboard.current != null;
			LabInputDevice.Start();
			var keyboard = Keyboard.current;
			var previousKeys = new KeyboardState(keyboard.allKeys.Where(key => key.isPressed).Select(key => key.keyCode).ToArray());
			var inputMap = InputSystem.actions.FindActionMap("FortniteBuilding", true);
			var inputOverrides = inputMap.SaveBindingOverridesAsJson();
			GameObject blocker = null;
			// Queues a full keyboard state holding only the given keys, so Press() with no keys
			// releases everything, then lets the controller read the input.
			void Press(params Key[] keys) {
				InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys));
				InputSystem.Update(); controller.Tick();
			}
			try {
				blocker = new GameObject("Lab creative removal foreground");
				var cover = blocker.AddComponent<BoxCollider>();
				var aim = WallPoint(root.Piece.Spec, session.Origin, 1.35f);
				var head = aim + Vector3.back * 2f;
				// Places the player, centres the cover halfway between head and aim, and puts the
				// camera at a shoulder offset looking at the aim point, so camera and Scout view
				// along different lines.
				void Hold(Vector3 coverSize) {
					Move(head);
					blocker.transform.position = Vector3.Lerp(player.Head, aim, 0.5f);
					cover.size = coverSize;
					var eye = player.Head + Vector3.right * 0.88f - Vector3.forward * 0.15f;
					camera.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye));
					Physics.SyncTransforms();
				}
				void RemovalRefused() {
					NativePresent(root);
					NativePresent(downstream);
					Check(!downstream.Piece.IsCollapsePending, "A refused creative removal queued the supported floor");
				}
				// The notice is overwritten first, so matching the refusal text afterwards proves
				// this request produced it.
				void RemoveOnly(Vector3 point) {
					session.Say("Creative removal queued for verification");
					Check(session.Request(new BuildCommand { Op = "remove", PieceId = root.Id, Point = point }), "Could not queue creative removal");
					session.FixedTick();
					Check(session.Notice == "Aim directly at a visible structure within reach", "Authority allowed a covered creative removal or failed to process it");
					RemovalRefused();
				}
				// Cover on the default layer must lie outside the terrain mask, so that it blocks
				// sight without counting as terrain support.
				Check(controller != null && !controller.OwnsInput && movement != null && (1 << blocker.layer & BuildSession.TerrainMask) == 0, "Creative removal requires a camera, stowed tools and ordinary solid cover");
				movement.enabled = false;
				BuildBindings.GetAction("Fortnite_Remove").ApplyBindingOverride("<Keyboard>/delete");
				controller.SetActive(true);
				Check(controller.Active, "The creative builder did not equip");
				yield return new WaitForSecondsRealtime(0.12f);
				// A wide, thin panel blocks the whole wall; the request uses a zero point, which
				// cannot be a real contact.
				Hold(new Vector3(6.12f, 4.84f, 0.18f));
				RemoveOnly(Vector3.zero);
				yield return new WaitForSecondsRealtime(0.12f);
				// A small cube sits on the head-to-aim line, so the shoulder camera still sees the
				// wall while the player's line is blocked.
				Hold(Vector3.one * 0.22f);
				Check(controller.PhysicalTargetId(out var hit) == root.Id && !BuildAimQuery.CanReachSolidPiece(
					player, root.Id, session.Reach, hit.point), "The shoulder reticle must see the wall while the contact remains hidden from the Scout");
				RemoveOnly(hit.point); session.Say("Testing the creative Remove input");
				Press(Key.Delete);
				Check(BuildBindings.Held("Fortnite_Remove") && session.Notice == "Aim directly at a visible structure within reach",
					"The Delete action did not reject the covered contact");
				Press();
				session.FixedTick(); RemovalRefused();
				yield return new WaitForSecondsRealtime(0.12f);
				// Disabling the same cover clears the player's line without moving anything, so
				// only visibility changes between the refused and accepted attempts.
				cover.enabled = false;
				Hold(Vector3.one * 0.22f);
				Check(controller.PhysicalTargetId(out hit) == root.Id && BuildAimQuery.CanReachSolidPiece(
					player, root.Id, session.Reach, hit.point), "Clearing cover did not make the same shoulder contact reachable from the Scout");
				Press(Key.Delete);
				Press();
				session.FixedTick(); Physics.SyncTransforms();
				Missing(root);
				// The hub was carried only by this wall, so removing it must queue the floor.
				Check(downstream.Piece.IsCollapsePending, "Removing the visible final support did not queue the floor");
			} finally {
				controller?.SetActive(false); ToolCameraRig.Release();
				camera.SetPositionAndRotation(pose.position, pose.rotation);
				if (movement != null) movement.enabled = wasMovementEnabled;
				UnityEngine.Object.DestroyImmediate(blocker);
				// The action map is disabled while overrides are reloaded, then enabled again.
				inputMap.Disable();
				inputMap.LoadBindingOverridesFromJson(inputOverrides); inputMap.Enable();
				// Restores the keys held before the test so no Delete press stays latched.
				InputSystem.QueueStateEvent(keyboard, previousKeys); InputSystem.Update();
				if (!wasTestKeyboard) LabInputDevice.Clear();
			}
		}
		// Compares the pending queue, sorted by CollapseOrder, with the expected list. Each entry
		// must hold order equal to its index and a deadline of start plus wave times step; entries
		// sharing a wave must share an exactly equal deadline.
		void Ordered(double start, params (int Step, NativePiece Piece)[] expected) {
			var queued = world.Pieces.Values.Where(piece => piece.IsCollapsePending).OrderBy(piece => piece.CollapseOrder).ToArray();
			Check(queued.Select(piece => piece.Id).SequenceEqual(expected.Select(entry => entry.Piece.Id)), "Wrong collapse sequence: " + string.Join(", ", queued.Select(piece => piece.Id)));
			for (int index = 0; index < queued.Length; index++) {
				var (wave, piece) = expected[index];
				Check(queued[index].CollapseOrder == index && Math.Abs(queued[index].CollapseDueTime - start - wave * step) < BoundaryEpsilon, "Collapse deadline or tie-breaking order changed for piece " + queued[index].Id);
				if (index > 0 && wave == expected[index - 1].Step) Check(queued[index].CollapseDueTime == queued[index - 1].CollapseDueTime, "Pieces in the same support wave have different authority deadlines");
				NativePresent(piece);
			}
		}
	}
	/// <summary>
	/// Point on the wall's face at the given height; with rotation 0 and height 1.35 it is the cell
	/// corner plus (2.56, 1.35, 0), and each rotation step turns the offset 90 degrees about the
	/// cell centre.
	/// </summary>
	static Vector3 WallPoint(PieceSpec spec, Vector3 origin, float height) {
		const float half = 2.56f;
		return origin + PieceVisuals.CellPosition(spec.Cell) + new Vector3(half, 0, half) +
			Quaternion.Euler(0, spec.Rotation * 90, 0) * new Vector3(0, height, -half);
	}
	/// <summary>
	/// Two specs count as linked if their support edges connect or their source topology centres
	/// connect.
	/// </summary>
	static bool Linked(PieceSpec first, PieceSpec second) =>
		SupportGeometry.Connected(SupportGeometry.Edges(first), SupportGeometry.Edges(second)) ||
		SourceTopologyCentres.Connected(first, second);
	/// <summary>
	/// Finds a ray that hits the collider within 5 units. It first tries the line from one unit
	/// before the bounds centre, toward it from the head for walls and straight down for floors;
	/// failing that, it tries each triangle from one unit out along its normal.
	/// </summary>
	static Ray SurfaceRay(MeshCollider collider, PieceSpec spec, Vector3 head) {
		var centre = collider.bounds.center;
		var direction = spec.Kind != PieceKind.Floor ? (centre - head).normalized : Vector3.down;
		var first = new Ray(centre - direction, direction);
		if (collider.Raycast(first, out _, 5)) return first;
		var mesh = collider.sharedMesh;
		var vertices = mesh.vertices; var triangles = mesh.triangles;
		for (int index = 0; index < triangles.Length; index += 3) {
			var firstCorner = collider.transform.TransformPoint(vertices[triangles[index]]);
			var secondCorner = collider.transform.TransformPoint(vertices[triangles[index + 1]]);
			var thirdCorner = collider.transform.TransformPoint(vertices[triangles[index + 2]]);
			var normal = Vector3.Cross(secondCorner - firstCorner, thirdCorner - firstCorner).normalized;
			var ray = new Ray((firstCorner + secondCorner + thirdCorner) / 3 + normal, -normal);
			if (collider.Raycast(ray, out var hit, 5)) return ray;
		}
		throw new InvalidOperationException("No ray hit the original collision mesh for " + spec.Cell);
	}
	/// <summary>
	/// References captured when a piece is built; Root and Sections remain after removal so its
	/// destroy state can still be checked.
	/// </summary>
	sealed class NativePiece {
		internal BuildPiece Piece;
		internal GameObject Root;
		internal MeshCollider Collider;
		internal Mesh Hull;
		internal SourceSectionVisuals Sections;
		internal Ray SurfaceRay;
		internal int Id => Piece.Id;
	}
}
