/*
 * Runs an in-game lab scenario on two freshly placed metal walls that checks held pickaxe swings,
 * weak spot markers, wall editing and repair, and reports a PASS or FAIL string. Start checks the
 * scene and session, marks the shared static result as pending and starts Run through Observe on
 * the plugin's coroutine runner; Probe can read that result at any time. Run presses synthetic
 * keyboard states and sets camera poses through the nested Checker, waits on conditions with
 * QuickStep, and asserts health, marker, combo and HUD state after each step. Run's finally block
 * calls Restore whether the scenario passes or throws, and Observe turns any thrown exception into
 * the FAIL result.
 */
using System.Collections;
using System.Linq;
using Photon.Pun;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using LS = UnityEngine.InputSystem.LowLevel.KeyboardState;

namespace PeakFortnite.Runtime;

internal static class LabHeldWeakSpotCheck
{
    /// <summary>
    /// Null before any successful Start, "PENDING" while a run is in progress, then the PASS or
    /// FAIL text. It is static so Probe can read it between frames and so Start can refuse a second
    /// run while one is pending.
    /// </summary>
    private static string _result;

    /// <summary>
    /// Failed preconditions throw instead of returning a failure string, so the caller gets the
    /// reason as an exception. On success this returns at once while the scenario goes on across
    /// later frames.
    /// </summary>
    internal static string Start(Plugin owner, BuildSession session)
    {
        // Called before every other check, so its failure is raised ahead of the scene and session
        // checks.
        LabAudioSilence.Validate();
        // Requires all of these: no pending run, the Airport scene, a ready player, an initialized
        // session with local authority, a keyboard, a main camera, no placed pieces, and no online
        // room (being outside a room or in offline mode both pass, since && binds tighter than
        // ||). The empty world matters because Run predicts the new piece ids from
        // snapshot.NextId.
        if (_result == "PENDING" || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Airport" || !BuilderController.PlayerReady() ||
            !session.Initialized || !session.Network.IsAuthority || Keyboard.current == null || MainCamera.instance == null ||
            session.World.Pieces.Count != 0 || session.Network.InRoom && !PhotonNetwork.OfflineMode)
            throw new System.InvalidOperationException("Held weak spot stress needs an empty private Airport and a lab keyboard");
        // Set before the coroutine starts, so a second Start call in the same frame already sees
        // PENDING and throws.
        _result = "PENDING";
        // Run is wrapped by Observe so that an exception inside it becomes a FAIL result and does
        // not only stop the coroutine.
        owner.StartCoroutine(Observe(Run(session, owner.Controller)));
        return "STARTED native held weak spot stress";
    }

    internal static string Probe() { return _result ?? "FAIL native held weak spot was not started"; }

    /// <summary>
    /// On timeout the empty callback runs and the wait simply ends, so a timeout is not an error
    /// here; the caller's next Assert is what detects that the condition never became true.
    /// Realtime mode keeps the limit in unscaled seconds.
    /// </summary>
    internal static WaitUntil QuickStep(System.Func<bool> condition, float seconds = 2f)
    {
        return new WaitUntil(condition, System.TimeSpan.FromSeconds(seconds), () => { }, WaitTimeoutMode.Realtime);
    }

    /// <summary>
    /// C# does not allow yield return inside a try that has a catch clause, so MoveNext is called
    /// by hand inside the try and each yielded value is passed on outside it.
    /// </summary>
    private static IEnumerator Observe(IEnumerator run)
    {
        // Disposing the iterator on exit runs any finally block in Run that is still pending.
        using ((System.IDisposable)run)
        {
            while (true)
            {
                // MoveNext returning false means Run reached its end, where it has already written
                // the PASS result.
                try { if (!run.MoveNext()) break; }
                catch (System.Exception error)
                {
                    // For Checker.Assert failures the message already carries the combo and
                    // session notice state at the moment of failure.
                    _result = "FAIL native held weak spot: " + error.Message;
                    break;
                }
                // Hands Run's current yield (a WaitUntil, a realtime wait or null) to Unity, which
                // waits on it before the next MoveNext.
                yield return run.Current;
            }
        }
    }

    /// <summary>
    /// Holds the fixture state Run sets up (session, controller, player, camera, keyboard, combo
    /// clock) and the one live cover object, and counts assertions for the PASS summary.
    /// </summary>
    private sealed class Checker
    {
        /// <summary>
        /// Incremented by every Assert call, so the reported total counts every assertion that was
        /// evaluated.
        /// </summary>
        public int checks;
        public MeleeComboClock combo;
        public BuildSession session;
        public Keyboard keyboard;
        public BuilderController controller;
        public Character player;
        public Transform camera;
        /// <summary>
        /// Only one cover is tracked: Cover replaces this reference, so every Cover in the scenario
        /// is followed by ClearCover before the next one.
        /// </summary>
        public GameObject blocker;

        public void Assert(bool condition, string message)
        {
            checks++;
            // Appends the combo phase, variant and sequence and the session notice, so a failure
            // shows the melee state when it happened.
            if (!condition) throw new System.InvalidOperationException(message + $"; combo={combo.Phase}/{combo.Variant}/{combo.Sequence}; {session.Notice}");
        }

        /// <summary>
        /// Replaces the whole keyboard state with exactly these keys, so an empty array releases
        /// everything and a key stays down across yields until the next call. InputSystem.Update
        /// processes the queued event at once and controller.Tick reads it in the same call,
        /// without waiting a frame.
        /// </summary>
        public void Input(Key[] pressed)
        {
            InputSystem.QueueStateEvent(keyboard, new LS(pressed));
            InputSystem.Update();
            controller.Tick();
        }

        /// <summary>
        /// Puts the camera at the player's head looking at the target, so the view ray and the head
        /// ray coincide; Run turns mouse look off so this pose holds.
        /// </summary>
        public void Aim(Vector3 target)
        {
            var eye = player.Head;
            camera.SetPositionAndRotation(eye, Quaternion.LookRotation(target - eye));
        }

        /// <summary>
        /// Refreshes the HUD and then compares the controller's target tuple. A null expectedEdit
        /// skips the edit prompt check, while "" requires an empty edit prompt.
        /// </summary>
        public void Hud(int expectedId, string expectedStatus, string expectedEdit = null)
        {
            controller.UpdateHud();
            var (id, status, edit) = controller.TargetHudState;
            Assert(id == expectedId && status == expectedStatus && (expectedEdit == null || edit == expectedEdit),
                $"Expected target {expectedId} with '{expectedStatus}' and edit '{expectedEdit}', got {id} with '{status}' and edit '{edit}'");
        }

        /// <summary>
        /// True only when HarvestTargets accepts the point from the head within PickaxeTool.Reach
        /// and the collider it hits belongs to the piece with this id; a cover box or an opening in
        /// front of the point makes it false.
        /// </summary>
        public bool CanUseAuthoritativePoint(Vector3 point, int pieceId, out HarvestHit hit)
        {
            return HarvestTargets.ValidatePoint(player.Head, point, PickaxeTool.Reach, out hit) &&
                hit.collider != null && hit.collider.GetComponentInParent<BuildPieceTag>()?.PieceId == pieceId;
        }

        /// <summary>
        /// World-space center made from the session origin, the cell position and a fixed offset
        /// turned by Rotation quarter turns about Y. Example: Rotation 1 turns (0, 1.92, -2.56)
        /// into (-2.56, 1.92, 0), and adding (2.56, 0, 2.56) gives (0, 1.92, 2.56) from the cell
        /// position.
        /// </summary>
        public Vector3 PieceCenter(PieceSpec spec)
        {
            var pitch = 2.56f;
            return session.Origin + PieceVisuals.CellPosition(spec.Cell) +
                new Vector3(pitch, 0f, pitch) + Quaternion.Euler(0f, spec.Rotation * 90f, 0f) * new Vector3(0f, 1.92f, -pitch);
        }

        /// <summary>
        /// Returns the head-ray hit point of the first usable triangle, not the triangle's
        /// centroid. avoid rejects candidates within 0.45 of a given point, both before and after
        /// the hit is resolved. requireMarker also needs BuildWeakSpot.Next to produce a marker
        /// there, and aims the camera as a side effect. Throws when no triangle qualifies.
        /// </summary>
        public Vector3 WallPoint(BuildPiece piece, Vector3? avoid = null, bool requireMarker = false)
        {
            var collider = session.Visuals[piece.Id].GetComponent<MeshCollider>();
            var mesh = collider.sharedMesh;
            var vertices = mesh.vertices;
            var indices = mesh.triangles;
            var center = PieceCenter(piece.Spec);
            // indices.Length / 3 is the triangle count. Each centroid is the mean of its three
            // vertices, moved to world space and ordered by distance from PieceCenter, so points
            // near the middle of the wall are tried first.
            foreach (var point in System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, indices.Length / 3), i =>
                    (vertices[indices[i * 3]] + vertices[indices[i * 3 + 1]] + vertices[indices[i * 3 + 2]]) / 3f),
                sourcePoint => collider.transform.TransformPoint(sourcePoint)), point => (point - center).sqrMagnitude))
            {
                if (avoid.HasValue && Vector3.Distance(avoid.Value, point) < 0.45f) continue;
                if (!CanUseAuthoritativePoint(point, piece.Id, out var hit)) continue;
                // Checked again on the resolved hit, which can land away from the centroid that
                // passed the first check.
                if (avoid.HasValue && Vector3.Distance(avoid.Value, hit.point) < 0.45f) continue;
                if (requireMarker)
                {
                    Aim(hit.point);
                    // The camera is aimed first so that Next sees the same view a player at this
                    // point would have.
                    if (BuildWeakSpot.Next(piece, player, hit, null, PickaxeTool.Reach, Time.unscaledTime, 0) == null) continue;
                }
                return hit.point;
            }
            throw new System.InvalidOperationException("No reachable source triangle on wall " + piece.Id);
        }

        /// <summary>
        /// Puts a box collider of the given size on the line from origin (the head by default)
        /// toward target, at that distance. SyncTransforms makes physics queries see it at once
        /// instead of after the next simulation step.
        /// </summary>
        public void Cover(Vector3 target, float distance, Vector3? origin = null, float size = 0.26f)
        {
            blocker = new GameObject("Lab pickaxe solid cover");
            var start = origin ?? player.Head;
            blocker.transform.position = start + (target - start).normalized * distance;
            blocker.AddComponent<BoxCollider>().size = Vector3.one * size;
            Physics.SyncTransforms();
        }

        public void ClearCover()
        {
            if (blocker == null) return;
            // Destroy only takes effect at the end of the frame, so the object is deactivated
            // first to take its collider out of queries immediately.
            blocker.SetActive(false);
            Object.Destroy(blocker);
            blocker = null;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Moves the camera to a shoulder-like offset beside the wall and checks three things: the
        /// marker BuildWeakSpot.Next picks is aimable from there; with only the view's path to it
        /// covered, a replay from the same random state gives a different aimable marker; and with
        /// the camera disabled, the replay gives the original head-ray marker. The finally restores
        /// the camera, the random state and the cover, and aims at point again.
        /// </summary>
        public void AssertThirdPersonHitAndRepairRejection(BuildPiece piece, Vector3 point)
        {
            Assert(CanUseAuthoritativePoint(point, piece.Id, out var hit), "No head-ray contact for the marker cover fixture");
            var camera = this.camera.GetComponent<Camera>();
            Assert(camera != null && camera.isActiveAndEnabled, "No active local view for the marker cover fixture");
            // Horizontal direction along the wall face. For a vertical hit normal the cross
            // product is zero, which leaves the view straight out from the surface.
            var lateral = Vector3.Cross(Vector3.up, hit.normal).normalized;
            var view = player.Head + lateral * 0.8f + hit.normal * 0.35f;
            // Saved so that every Next call starts from the same random state, and any difference
            // between markers comes from the cover or the camera.
            var state = UnityEngine.Random.state;
            try
            {
                this.camera.SetPositionAndRotation(view, Quaternion.LookRotation(point - view));
                // Every argument except the current time is fixed, so repeated calls differ only
                // by random state, camera and cover.
                BuildWeakSpot Next() => BuildWeakSpot.Next(piece, player, hit, null, PickaxeTool.Reach, Time.unscaledTime, 0);
                // Aims from the offset view at a point 0.04 behind the surface along the normal,
                // so the ray meets the face and does not stop short of it. True only if that aim
                // hits the same target as the head hit and lies on the target's surface.
                bool ViewTargets(Vector3 target, Vector3 normal)
                {
                    return PickaxeTool.TryAimFromView(new Ray(view, target - normal * 0.04f - view), player.Head, PickaxeTool.Reach, out var aim) &&
                        HarvestTargets.SameTarget(hit, aim) && BuildWeakSpot.SameSurface(aim, target, normal);
                }

                var marker = Next();
                Assert(marker != null && ViewTargets(marker.Point, marker.Normal), "The clear offset camera could not aim at the chosen marker");
                // A 0.14 box at 32% of the way from the view to the marker sits near the camera
                // and away from the head's line. The next assert checks that the head still
                // reaches the marker, the view still reaches the original point, and only the
                // view's path to the marker is blocked.
                Cover(marker.Point - marker.Normal * 0.04f, Vector3.Distance(view, marker.Point - marker.Normal * 0.04f) * 0.32f, view, 0.14f);
                Assert(CanUseAuthoritativePoint(marker.Point, piece.Id, out _) && ViewTargets(point, hit.normal) &&
                    !ViewTargets(marker.Point, marker.Normal), "Cover must block only the offset camera's path to the marker");

                UnityEngine.Random.state = state;
                var moved = Next();
                Assert(moved != null && (moved.Point - marker.Point).sqrMagnitude > 0.01f && ViewTargets(moved.Point, moved.Normal),
                    "The marker did not move to an aimable part of the wall");

                // With the view disabled and the same random state, Next must give back the first
                // marker within 0.01 (squared distance below 0.0001), i.e. follow the head ray.
                camera.enabled = false;
                UnityEngine.Random.state = state;
                var hostMarker = Next();
                Assert(hostMarker != null && (hostMarker.Point - marker.Point).sqrMagnitude < 0.0001f, "Host marker placement without a live camera did not follow the head ray");
            }
            finally { camera.enabled = true; UnityEngine.Random.state = state; ClearCover(); Aim(point); }
        }
    }

    /// <summary>
    /// Each phase ends with asserts, so the first failed step throws out of the try, Restore runs,
    /// and Observe records the message. Waits are bounded by QuickStep or realtime waits, so a
    /// stalled step ends in a failed assert and does not hang.
    /// </summary>
    private static IEnumerator Run(BuildSession session, BuilderController controller)
    {
        var checker = new Checker { session = session, controller = controller };
        var world = checker.session.World;
        // Taken before anything changes, so Restore can put the world back, including both placed
        // walls and their damage.
        var snapshot = world.Snapshot();
        var local = checker.session.Network.LocalActor;
        checker.player = Character.localCharacter;
        checker.camera = MainCamera.instance.transform;
        var mover = checker.camera.GetComponent<MainCameraMovement>();
        var cameraPose = new Pose(checker.camera.position, checker.camera.rotation);
        var mouseLook = mover != null && mover.enabled;
        var shoulder = ToolCameraRig.ThirdPersonEnabled;
        var oldConfirm = checker.controller.EditConfirmation;
        checker.combo = checker.controller.PickaxeCombo;
        checker.keyboard = Keyboard.current;
        // Keys the real keyboard holds now, queued back in Restore so no lab key stays pressed
        // afterwards.
        var pressed = checker.keyboard.allKeys.Where(key => key.isPressed).Select(key => key.keyCode).ToArray();
        var actions = InputSystem.actions.FindActionMap("FortniteBuilding", true);
        var bindings = actions.SaveBindingOverridesAsJson();
        checker.blocker = null;
        // Undoes every setting Run changes, with cover and tools cleared first. The snapshot is
        // stamped with the current world time so that applying it does not move the clock back. A
        // failed ApplySnapshot throws from inside finally, and that exception replaces any earlier
        // one in Observe's FAIL message.
        void Restore()
        {
            checker.ClearCover();
            checker.controller.StowTools();
            checker.session.ResetWeakSpots();
            checker.controller.EditConfirmation = oldConfirm;
            ToolCameraRig.ThirdPersonEnabled = shoulder;
            checker.camera.SetPositionAndRotation(cameraPose.position, cameraPose.rotation);
            if (mover != null) mover.enabled = mouseLook;
            actions.Disable();
            actions.LoadBindingOverridesFromJson(bindings, true);
            actions.Enable();
            InputSystem.QueueStateEvent(checker.keyboard, new LS(pressed));
            InputSystem.Update();
            snapshot.Now = world.Now;
            if (!world.ApplySnapshot(snapshot, out var error)) throw new System.InvalidOperationException("Could not restore the private world: " + error);
            checker.session.Reconcile();
        }

        PieceSpec left = null, right = null;
        BuildPiece first, second;
        // The world is empty, so the first place command gets NextId and the second gets the id
        // after it.
        var firstId = snapshot.NextId;
        int geometry = 0;
        Vector3 face = default, side = default;
        MeshCollider window = null;
        var firstPoint = default(Vector3);
        try
        {
            checker.controller.StowTools();
            checker.checks = 0;
            // Third person off, rig released and mouse look disabled, so the poses set by Aim are
            // not changed between frames.
            ToolCameraRig.ThirdPersonEnabled = false;
            ToolCameraRig.Release();
            if (mover != null) mover.enabled = false;
            // With automatic confirmation, releasing the keys after an edit selection commits the
            // edit, as the geometry wait after the edit shows.
            checker.controller.EditConfirmation = AutoConfirmEdits.Edit;
            // Known keys are bound so Input can trigger each action by key code whatever the
            // player's own bindings are; Restore reloads the saved overrides.
            BuildBindings.GetAction("Fortnite_Pickaxe").ApplyBindingOverride("<Keyboard>/p");
            BuildBindings.GetAction("Fortnite_Swing").ApplyBindingOverride("<Keyboard>/j");
            BuildBindings.GetAction("Fortnite_Edit").ApplyBindingOverride("<Keyboard>/f");
            BuildBindings.GetAction("Fortnite_EditSelect").ApplyBindingOverride("<Keyboard>/k");
            BuildBindings.GetAction("Fortnite_ToggleBuild").ApplyBindingOverride("<Keyboard>/b");
            BuildBindings.GetAction("Fortnite_Repair").ApplyBindingOverride("<Keyboard>/h");

            firstId = snapshot.NextId;
            left = LabBuildLifecycle.FindWall(session, true);
            checker.Assert(left != null, "No reachable first wall");
            var firstDirection = checker.PieceCenter(left) - checker.player.Head;
            // The second wall must use a different support slot and lie at least 35 degrees from
            // the first as seen from the head, so aiming at one cannot also hit the other.
            right = LabBuildLifecycle.FindWall(session, true, candidate =>
                SupportGeometry.Slot(candidate) != SupportGeometry.Slot(left) &&
                Vector3.Angle(firstDirection, checker.PieceCenter(candidate) - checker.player.Head) >= 35f);
            checker.Assert(right != null, "No independently aimed second wall");
            // Both walls are metal, which the later assert expects to finish at 500 HP.
            left.Material = right.Material = BuildMaterial.Metal;
            checker.Assert(session.Request(new BuildCommand { Op = "place", Spec = left }), "First wall placement was not queued");
            yield return QuickStep(() => checker.session.Visuals.ContainsKey(firstId), 2f);
            checker.Assert(world.Pieces.TryGetValue(firstId, out first), "First wall did not appear");
            var secondId = firstId + 1;
            checker.Assert(session.Request(new BuildCommand { Op = "place", Spec = right }), "Second wall placement was not queued");
            yield return QuickStep(() => checker.session.Visuals.ContainsKey(secondId), 2f);
            checker.Assert(world.Pieces.TryGetValue(secondId, out second), "Second wall did not appear");
            // Construction may take up to 26 seconds before both walls count as built.
            yield return QuickStep(() => !first.IsConstructing && !second.IsConstructing, 26f);
            checker.Assert(first.Health == 500 && second.Health == 500, "Both metal walls must finish at 500 HP");
            Physics.SyncTransforms();

            // Points are chosen after SyncTransforms so the wall colliders are in their final
            // poses.
            firstPoint = checker.WallPoint(first);
            var secondPoint = checker.WallPoint(second);
            checker.AssertThirdPersonHitAndRepairRejection(first, firstPoint);
            checker.Aim(firstPoint);
            checker.Input(new[] { Key.P });
            checker.Assert(checker.controller.PickaxeEquipped, "Bound pickaxe action did not equip");

            // J is held from here across several yields. The first hit deals 75 (500 to 425), uses
            // variant 1 and sequence 1, and places a marker on the first wall.
            checker.Input(new[] { Key.J });
            yield return QuickStep(() => first.Health < 500f, 2f);
            var marker = session.LocalWeakSpot;
            checker.Assert(first.Health == 425f && second.Health == 500f && checker.combo.Variant == 1 &&
                checker.combo.Sequence == 1 && marker != null && marker.PieceId == firstId && session.LocalWeakSpotView != null, "The first held swing did not hit and mark the first wall once");
            // The marker must land more than 0.3 from the struck point and still be reachable from
            // the head, so a hit moves the marker.
            checker.Assert(Vector3.Distance(firstPoint, marker.Point) > 0.3f && checker.CanUseAuthoritativePoint(marker.Point, firstId, out _),
                "First marker did not relocate onto the struck wall");
            checker.Aim(marker.Point);
            yield return QuickStep(() => checker.combo.Sequence >= 2, 2f);
            // During the second windup no damage may have landed yet; the combo is at sequence 2
            // on the alternate variant and only just started.
            checker.Assert(checker.combo.Sequence == 2 && checker.combo.Variant == 2 && checker.combo.Age(Time.unscaledTime) < 0.20148015f &&
                first.Health == 425f && second.Health == 500f, "The second held swing did not start its alternate windup");

            // Turning to the second wall during the windup checks that contact uses the wall aimed
            // at when the hit lands: 500 to 425 on the second wall, the marker moves there, and
            // there is no critical impact.
            checker.Aim(secondPoint);
            yield return QuickStep(() => second.Health < 500f, 2f);
            var secondMarker = session.LocalWeakSpot;
            checker.Assert(first.Health == 425f && second.Health == 425f && secondMarker?.PieceId == secondId &&
                session.LocalWeakSpotImpact == null && checker.combo.Sequence == 2,
                "Contact used the old target or carried its critical marker onto the second wall");
            checker.Assert(checker.CanUseAuthoritativePoint(secondMarker.Point, secondId, out var secondHit) && session.LocalWeakSpotMatches(second, secondHit), "Second marker cannot be aimed through its real collider");
            checker.Aim(secondMarker.Point);
            // Aiming at the second wall's marker turns the third hit into a critical one: 425 to
            // 275, i.e. 150 instead of 75. Keys are released right after, so the held input stops.
            yield return QuickStep(() => second.Health < 425f, 2f);
            checker.Input(new Key[0]);
            var impact = session.LocalWeakSpotImpact;
            var critical = session.LocalWeakSpot;
            checker.Assert(first.Health == 425f && second.Health == 275f && checker.combo.Sequence == 3 && checker.combo.Variant == 1 &&
                impact != null && critical?.PieceId == secondId, "Third held swing did not apply exactly 150 HP to the current marker");
            checker.Assert(Vector3.Distance(critical.Point, secondMarker.Point) > 0.3f, "Critical contact did not advance the marker");
            // With the input released the combo must go idle at sequence 3 without a fourth
            // strike.
            yield return QuickStep(() => checker.combo.Phase == MeleePhase.Idle, 2f);
            checker.Assert(checker.combo.Phase == MeleePhase.Idle && checker.combo.Sequence == 3 && second.Health == 275f,
                "Releasing held input allowed an extra strike");

            checker.Aim(critical.Point);
            checker.Input(new[] { Key.J });
            checker.Assert(checker.combo.Swinging, "Cover swing did not begin");
            // The swing starts first and the cover goes in at 55% of the head-to-marker distance,
            // so contact is blocked when the hit resolves. Afterwards no damage, the same marker
            // object and no impact effect are expected.
            checker.Cover(critical.Point, Vector3.Distance(checker.player.Head, critical.Point) * 0.55f);
            checker.Assert(!checker.CanUseAuthoritativePoint(critical.Point, secondId, out _), "Foreground did not occlude the marked face");
            checker.Input(new Key[0]);
            yield return QuickStep(() => checker.combo.Phase == MeleePhase.Idle, 2f);
            checker.Assert(checker.combo.Phase == MeleePhase.Idle && first.Health == 425f && second.Health == 275f &&
                session.LocalWeakSpot == critical && session.LocalWeakSpotImpact == null,
                "Cover applied damage, advanced the marker or played a critical effect");
            checker.ClearCover();

            // Full wall mask with bit 4 cleared; 4 is the cell index the edit hover is expected to
            // be on below.
            var cleared = BuildRules.FullMask(PieceKind.Wall);
            cleared &= ~(1 << 4);
            geometry = second.GeometryVersion;
            face = checker.PieceCenter(second.Spec);
            checker.Aim(face);
            checker.Input(new[] { Key.F });
            checker.Assert(checker.controller.Editing && !checker.controller.PickaxeEquipped, "Edit did not suspend the held pickaxe");
            // J while editing must neither start a swing nor change health.
            checker.Input(new[] { Key.J });
            checker.Assert(checker.controller.Editing && checker.controller.EditHoverCell == 4 && !checker.combo.Swinging &&
                second.Health == 275f, "Swing input leaked into the edit or did not aim at the center cell");
            checker.Input(new[] { Key.K });
            checker.Assert(checker.controller.EditedMask == cleared, "Bound edit select did not cut the center window");
            checker.Input(new Key[0]);
            // Releasing the keys commits the edit: GeometryVersion rises, the pickaxe comes back,
            // and the old marker is dropped because the geometry changed.
            yield return QuickStep(() => second.GeometryVersion > geometry && !checker.controller.Editing, 2f);
            checker.Assert(second.Spec.EditMask == cleared && checker.controller.PickaxeEquipped && session.LocalWeakSpot == null &&
                session.LocalWeakSpotView == null && second.Health == 275f, "Committed geometry did not invalidate the old marker and restore the pickaxe");

            Physics.SyncTransforms();
            window = session.Visuals[secondId].GetComponent<MeshCollider>();
            // The wall's local right axis, turned by the same quarter turns as the piece.
            side = Quaternion.Euler(0f, second.Spec.Rotation * 90f, 0f) * Vector3.right;
            // Tries offsets along the face and takes the first point whose head ray misses the
            // edited collider up to 0.25 past the point, i.e. passes through the opening.
            // FirstOrDefault gives Vector3.zero when none passes, which the assert below tests
            // for.
            var windowPoint = new[] { 0f, -0.18f, 0.18f, -0.35f, 0.35f }
                .Select(offset => face + side * offset)
                .FirstOrDefault(point =>
                {
                    var sightRay = new Ray(checker.player.Head, point - checker.player.Head);
                    return !window.Raycast(sightRay, out _, Vector3.Distance(checker.player.Head, point) + 0.25f);
                });
            checker.Assert(windowPoint != Vector3.zero, "The edited source mesh has no clear center ray");
            // The box goes 0.45 beyond the window point, behind the wall, so the ray through the
            // hole ends on the box and not on the wall.
            checker.Cover(windowPoint, Vector3.Distance(checker.player.Head, windowPoint) + 0.45f);
            checker.Assert(!checker.CanUseAuthoritativePoint(windowPoint, secondId, out _), "Reticle through the source window still resolves to its wall");
            checker.Aim(windowPoint);
            checker.Input(new[] { Key.J });
            yield return QuickStep(() => checker.combo.Swinging, 2f);
            checker.Assert(checker.combo.Swinging, "Open window swing did not start");
            checker.Input(new Key[0]);
            yield return QuickStep(() => checker.combo.Phase == MeleePhase.Idle, 2f);
            checker.Assert(checker.combo.Phase == MeleePhase.Idle && second.Health == 275f && session.LocalWeakSpot == null,
                "A swing through the physical opening damaged or marked the edited wall");

            checker.ClearCover();
            // A frame point where a marker can be placed, found after the window cut.
            var repairView = checker.WallPoint(second, requireMarker: true);
            checker.Aim(repairView);
            // Pressing and then releasing J at once asks for a single swing. The loop aims again
            // every frame until health changes or 2 real seconds pass, so contact resolves along
            // repairView.
            checker.Input(new[] { Key.J });
            checker.Input(new Key[0]);
            var deadline = UnityEngine.Time.realtimeSinceStartupAsDouble + 2.0;
            while (second.Health == 275f && UnityEngine.Time.realtimeSinceStartupAsDouble < deadline)
            {
                checker.Aim(repairView);
                yield return null;
            }
            var frameMarker = session.LocalWeakSpot;
            // An ordinary hit on the frame: 275 to 200, with a new marker tagged with the current
            // geometry version.
            checker.Assert(second.Health == 200f && frameMarker?.PieceId == secondId && frameMarker.GeometryVersion == second.GeometryVersion,
                $"The surviving window frame did not accept an ordinary strike with a new marker (HP {second.Health}, marker {frameMarker?.PieceId})");
            yield return QuickStep(() => checker.combo.Phase == MeleePhase.Idle, 2f);

            var quote = world.RepairQuote(local, secondId);
            var inventory = world.EnsurePlayer(local);
            var originalMetal = inventory.Get(BuildMaterial.Metal);
            // A quote above 1 keeps the full repair cost distinguishable from the 1-metal partial
            // repair tested later.
            checker.Assert(quote > 1 && originalMetal >= quote, "The damaged frame did not offer a repair costing multiple metal");
            var repairAction = BuildBindings.GetAction("Fortnite_Repair");
            var editAction = BuildBindings.GetAction("Fortnite_Edit");
            var repairLabel = BuildBindings.Label("Fortnite_Repair");
            var editLabel = BuildBindings.Label("Fortnite_Edit");
            var editPrompt = $"{editLabel}  Edit";
            checker.Aim(repairView);
            // B toggles build mode, which stows the pickaxe and switches the HUD to repair
            // prompts.
            checker.Input(new[] { Key.B });
            checker.Assert(checker.controller.Active && !checker.controller.PickaxeEquipped, "Builder input did not suspend the pickaxe for repair");
            checker.Input(new Key[0]);
            checker.Hud(secondId, $"{repairLabel}  Repair ({quote} metal)", editPrompt);
            // The returned text ends the PASS summary.
            var nativeProof = LabSceneCapture.WithHud("native-ui");
            try
            {
                // Rebinding must update the labels live to T and N. The finally puts f and h back
                // so the later H presses still work even if these asserts fail.
                editAction.ApplyBindingOverride("<Keyboard>/t");
                repairAction.ApplyBindingOverride("<Keyboard>/n");
                var changedEdit = BuildBindings.Label("Fortnite_Edit");
                var changedRepair = BuildBindings.Label("Fortnite_Repair");
                checker.Assert(changedEdit == "T" && changedRepair == "N", "Native Edit and Repair rebinds did not resolve to their new keys");
                checker.Hud(secondId, $"{changedRepair}  Repair ({quote} metal)", changedEdit + "  Edit");
            }
            finally
            {
                editAction.ApplyBindingOverride("<Keyboard>/f");
                repairAction.ApplyBindingOverride("<Keyboard>/h");
            }
            checker.Hud(secondId, $"{repairLabel}  Repair ({quote} metal)", editPrompt);
            checker.Aim(windowPoint);
            // Aimed through the window, there is no target and both status and edit prompt are
            // empty, with and without the box behind it.
            checker.Hud(0, "", "");
            checker.Cover(windowPoint, Vector3.Distance(checker.player.Head, windowPoint) + 0.45f);
            checker.Hud(0, "", "");
            checker.ClearCover();
            checker.Assert(checker.CanUseAuthoritativePoint(repairView, secondId, out var frameHit),
                "Repair fixture lost the window frame's head contact");
            var lateral = Vector3.Cross(Vector3.up, frameHit.normal).normalized;
            // The same shoulder-like offset as in the marker check, now pointing at the frame
            // point.
            var repairThirdView = checker.player.Head + lateral * 0.8f + frameHit.normal * 0.35f;
            checker.camera.SetPositionAndRotation(repairThirdView, Quaternion.LookRotation(repairView - repairThirdView));
            checker.Assert(checker.controller.PhysicalTargetId(out var cameraOnlyHit) == secondId &&
                BuildAimQuery.CanReachSolidPiece(checker.player, secondId, checker.session.Reach, cameraOnlyHit.point),
                "Clear offset repair view did not reach the edited frame");
            var blockedRepairPoint = cameraOnlyHit.point;
            // A 0.16 box halfway between head and contact blocks the head's reach while the offset
            // camera still sees the frame.
            checker.Cover(blockedRepairPoint, Vector3.Distance(checker.player.Head, blockedRepairPoint) * 0.5f, size: 0.16f);
            checker.Assert(checker.controller.PhysicalTargetId() == secondId &&
                !BuildAimQuery.CanReachSolidPiece(checker.player, secondId, checker.session.Reach, blockedRepairPoint),
                "Cover must block the Scout's exact repair contact while leaving it visible to the shoulder camera");
            // The HUD still names the frame but shows no repair status for a target the head
            // cannot reach; null skips the edit prompt check.
            checker.Hud(secondId, "", null);
            // The notice is cleared so the next comparison only reflects this attempt.
            checker.session.Say("");
            checker.Input(new[] { Key.H });
            checker.Input(new Key[0]);
            checker.session.FixedTick();
            checker.Assert(checker.session.Notice == "Aim directly at a visible structure within reach" && !second.IsRepairing && second.Health == 200f &&
                inventory.Get(BuildMaterial.Metal) == originalMetal, "Real Repair input advertised or accepted a shoulder-only target");
            checker.session.Say("");
            // The command is queued directly, bypassing the client check, so the host's own reach
            // check is tested with the blocked point.
            checker.Assert(checker.session.Request(new BuildCommand { Op = "repair", PieceId = secondId, Point = blockedRepairPoint }), "Head-blocked command could not exercise authority");
            checker.session.FixedTick();
            checker.Assert(checker.session.Notice == "Aim directly at a visible structure within reach" && !second.IsRepairing && second.Health == 200f &&
                inventory.Get(BuildMaterial.Metal) == originalMetal, "Authority accepted the blocked exact contact despite the camera-only view");
            checker.ClearCover();
            yield return new WaitForSecondsRealtime(0.12f);

            checker.Aim(repairView);
            try
            {
                // With 0 metal the HUD shows the need for metal and the host rejects the repair
                // with a not-enough-material notice. With 1 metal the prompt becomes a partial
                // repair. The finally puts the original stock back.
                inventory.Set(BuildMaterial.Metal, 0);
                checker.Hud(secondId, "Need metal to repair", editPrompt);
                checker.Input(new[] { Key.H });
                checker.Input(new Key[0]);
                checker.session.FixedTick();
                checker.Assert(!second.IsRepairing && second.Health == 200f && inventory.Get(BuildMaterial.Metal) == 0 &&
                    session.Notice.IndexOf("Not enough material", System.StringComparison.OrdinalIgnoreCase) >= 0,
                    "The host did not reject the unaffordable repair with the frame unchanged");
                inventory.Set(BuildMaterial.Metal, 1);
                checker.Hud(secondId, $"{repairLabel}  Partial repair (1 metal)", editPrompt);
            }
            finally { inventory.Set(BuildMaterial.Metal, originalMetal); }
            yield return new WaitForSecondsRealtime(0.1f);

            checker.Aim(repairView);
            checker.Hud(secondId, $"{repairLabel}  Repair ({quote} metal)");
            checker.Input(new[] { Key.H });
            checker.Input(new Key[0]);
            // The full repair must charge the quote once and leave the frame's marker and impact
            // state unchanged.
            yield return QuickStep(() => second.IsRepairing, 2f);
            checker.Assert(second.IsRepairing && world.EnsurePlayer(local).Get(BuildMaterial.Metal) == originalMetal - quote && session.LocalWeakSpot == frameMarker && session.LocalWeakSpotImpact == null,
                "Repair did not charge once, or changed the marker or critical effect");
            yield return new WaitForSecondsRealtime(0.1f);
            checker.Aim(repairView);
            // A second H during the repair must only produce the already-being-repaired notice,
            // with no second charge; health rises meanwhile.
            checker.Input(new[] { Key.H });
            checker.Input(new Key[0]);
            checker.session.FixedTick();
            yield return QuickStep(() => second.Health > 200f, 2f);
            checker.Assert(second.Health > 200f && first.Health == 425f && world.EnsurePlayer(local).Get(BuildMaterial.Metal) == originalMetal - quote &&
                session.Notice.IndexOf("already being repaired", System.StringComparison.OrdinalIgnoreCase) >= 0, "Repeated repair charged twice or changed the other wall");
            checker.Assert(second.IsRepairing, "The live wall must still be repairing during the HUD interruption check");
            // Progress is floored to whole percent, e.g. 0.374 shows as "REPAIRING 37%".
            var repairingPrompt = $"REPAIRING {Mathf.FloorToInt((float)second.RepairProgress(world.Now) * 100f)}%";
            checker.Hud(secondId, repairingPrompt, editPrompt);
            var hud = GUIManager.instance.hudCanvas;
            checker.Assert(hud != null && hud.enabled, "The native HUD canvas is unavailable for the interruption check");
            var beforeHidden = second.Health;
            try
            {
                // With the HUD canvas off, the target state must read empty while the repair and
                // the material count go on unchanged. The finally turns the canvas back on.
                hud.enabled = false;
                checker.Hud(0, "", "");
                checker.Assert(second.IsRepairing && second.Health == beforeHidden && inventory.Get(BuildMaterial.Metal) == originalMetal - quote,
                    "Hiding the HUD changed authoritative repair or material state");
            }
            finally { hud.enabled = true; }
            checker.Hud(secondId, repairingPrompt, editPrompt);
            // Direct damage of 75 takes the first wall from 425 to 350 and leaves a repair quote
            // above 1.
            checker.Assert(world.TryDamage(local, firstId, 75, out _) && first.Health == 350f && world.RepairQuote(local, firstId) > 1, "The first wall did not reach a partial repair test state");
            yield return new WaitForSecondsRealtime(0.1f);

            checker.Aim(firstPoint);
            try
            {
                // With 1 metal the repair charges exactly that metal and ends at 425, below the
                // full 500, without moving the frame's marker.
                inventory.Set(BuildMaterial.Metal, 1);
                checker.Hud(firstId, $"{repairLabel}  Partial repair (1 metal)");
                checker.Input(new[] { Key.H });
                checker.Input(new Key[0]);
                checker.session.FixedTick();
                checker.Assert(first.IsRepairing && inventory.Get(BuildMaterial.Metal) == 0, "Native partial repair did not charge exactly the one displayed metal");
                yield return QuickStep(() => !first.IsRepairing, 4f);
                checker.Assert(!first.IsRepairing && first.Health == 425f && inventory.Get(BuildMaterial.Metal) == 0 && session.LocalWeakSpot == frameMarker,
                    "Partial repair did not finish below full health or disturbed the existing marker");
            }
            finally { inventory.Set(BuildMaterial.Metal, originalMetal - quote); }
            // B again leaves build mode and gives the pickaxe back; the HUD then shows only the
            // edit prompt for the first wall.
            checker.Input(new[] { Key.B });
            checker.Input(new Key[0]);
            checker.Assert(!checker.controller.Active && checker.controller.PickaxeEquipped, "Leaving repair mode did not restore the pickaxe");
            checker.Hud(firstId, "", editPrompt);

            // Reached only after every assert passed; the count comes from Checker.checks.
            _result = $"PASS native held weak spot: {checker.checks} checks. " +
                "Held 1/2/1 swings hit the first wall for 75, redirected during windup, then hit the second wall for 75 and 150. " +
                "A covered offset view moved the marker to a clear surface. Foreground cover blocked contact, and window editing cleared the old marker. " +
                "The opening hid the repair HUD and let pickaxe swings pass through. The frame accepted a fresh hit, rejected shoulder-only repair in " +
                "the HUD, input and authority, displayed affordable, partial and unaffordable repair states, and charged the full repair once. " +
                "A partial repair charged one metal and left the other wall below full health. Live Edit and Repair prompts used rebound labels, " +
                "and hiding the native HUD cleared both until restored. " + nativeProof;
        }
        finally { Restore(); }
    }
}
