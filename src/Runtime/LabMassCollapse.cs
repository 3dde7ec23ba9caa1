/*
 * Runs a lab test that builds a 1001-piece structure beside the local character in an offline
 * island level. The structure is one grounded support wall with 1000 pieces hanging from it. After
 * an external Break call, the test strikes the support with pickaxe damage requests and records
 * when each dependent piece disappears, checking that the pieces fall in breadth-first waves
 * outward from the support. Prepare checks the environment and starts the coroutine
 * Observe(Run(...)). Break sets the shared _trigger flag, but only after Run has set _ready. Probe
 * returns _result, which moves from PREPARING through READY and COLLAPSING to a PASS or FAIL line.
 * Run's finally block puts back the camera, the character's position and the world snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime
{
    internal static partial class LabMassCollapse
    {
        /// <summary>
        /// Number of pieces that must collapse. The structure holds Dependents + 1 pieces, the
        /// extra one being the support wall.
        /// </summary>
        private const int Dependents = 1000;
        /// <summary>
        /// Each deck is a DeckSize × DeckSize grid of floors. The structure has DeckSize levels.
        /// The same value scales the camera framing box and the site search box.
        /// </summary>
        private const int DeckSize = 10;
        /// <summary>
        /// Pieces placed per snapshot batch. The 1001 specs make 63 batches: 62 full batches and a
        /// last batch of 9.
        /// </summary>
        private const int BatchSize = 16;
        /// <summary>
        /// Real-time pause after each batch. 63 batches × 0.225 s is about 14.2 s of build time.
        /// </summary>
        private const double BatchIntervalSeconds = 0.225;
        /// <summary>
        /// The placement FindSite chose, consumed by Run and FrameCamera.
        /// </summary>
        private sealed class Site
        {
            /// <summary>
            /// The support wall's spec. Its Cell and Rotation anchor the whole structure.
            /// </summary>
            internal PieceSpec Wall;
            /// <summary>
            /// +1 or -1. Mirrors the decks' local x offsets to one side of the support.
            /// </summary>
            internal int Side;
            /// <summary>
            /// Componentwise minimum of the support cell and the far deck-edge cell. FrameCamera
            /// treats it as the box's low corner.
            /// </summary>
            internal Vector3 Basis;
            /// <summary>
            /// Head position from which the pickaxe reach and approach checks passed. Run warps the
            /// character so its head lands here.
            /// </summary>
            internal Vector3 StrikeHead;
            /// <summary>
            /// Name of the ground collider and the contact point, used for the READY message.
            /// </summary>
            internal string Footing;
            /// <summary>
            /// Diagnostic text, for example why a preferred cell was rejected. It is appended to
            /// the READY message.
            /// </summary>
            internal string Reference;
        }
        /// <summary>
        /// Status text returned by Probe. Prepare refuses to start while it is non-null.
        /// </summary>
        private static string _result;
        /// <summary>
        /// True only while Run is holding the built structure and waiting for Break.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Set by Break. Run polls it each frame to leave the waiting loop.
        /// </summary>
        private static bool _trigger;

        /// <summary>
        /// Checks every precondition synchronously and throws before any state changes if one
        /// fails. Otherwise it starts the test coroutine and returns the current status.
        /// </summary>
        internal static string Prepare(
            MonoBehaviour owner,
            BuildSession session,
            BuilderController controller,
            string bridge,
            BuildMaterial material)
        {
            // Batch mode is the headless run. It needs quicksave isolation and a Direct3D 11
            // device, because the particle burst is rendered offscreen. A visible run needs its
            // own switch instead.
            bool muted = Application.isBatchMode;
            bool enabled = muted
                ? LabQuicksaveIsolation.Active && SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11
                : LabQuicksaveIsolation.VisibleMassCollapse;
            // The live world must be empty, because Run snapshots it and later verifies exactly
            // Dependents + 1 pieces.
            if (_result != null || !enabled || !IsPrivateIsland(session) || session.World.Pieces.Count != 0
                || controller.OwnsInput || MainCamera.instance == null)
            {
                throw new InvalidOperationException(
                    "Mass collapse requires a fresh isolated offline island lab with graphics");
            }
            LabQuicksaveIsolation.Verify();
            if (muted)
            {
                // Only the headless run must be silenced. ListenerMatchesMode then checks the
                // listener against that mode.
                LabAudioSilence.Validate();
            }
            if (!ListenerMatchesMode(muted) || FortniteDestructionAudio.Volume <= 0f
                || FortniteAudio.MixVolume <= 0f || SFX_Player.instance?.defaultMixerGroup == null)
            {
                throw new InvalidOperationException(
                    "Mass collapse requires its configured listener and native SFX route");
            }
            // Set before the coroutine starts, so a second Prepare during the run is rejected.
            _result = "PREPARING native mass collapse";
            // In headless mode this is <fixture>\private\test-results\current; the visible
            // test writes no report directory.
            string report = muted
                ? Path.Combine(Directory.GetParent(Path.GetFullPath(bridge)).Parent.FullName,
                    "private", "test-results", "current")
                : null;
            // StartCoroutine advances the iterator to its first yield immediately. If a check
            // before VerifySharedBreakPose's first wait throws, Observe has already stored a FAIL
            // line, and the return below reports it.
            owner.StartCoroutine(Observe(Run(
                session, controller, muted, report, material)));
            return _result;
        }

        /// <summary>
        /// Starts the collapse once. A stored failure is rethrown with its message. A call before
        /// READY, or a repeat call, throws.
        /// </summary>
        internal static string Break()
        {
            if (_result?.StartsWith("FAIL native mass collapse", StringComparison.Ordinal) == true)
            {
                throw new InvalidOperationException(_result);
            }
            if (!_ready || _trigger)
            {
                throw new InvalidOperationException(
                    "The mass collapse test has no prepared support to break");
            }
            _trigger = true;
            return "STARTED native mass collapse";
        }

        internal static string Probe()
        {
            return _result ?? "NOT STARTED native mass collapse";
        }

        /// <summary>
        /// A headless run needs the silence layer active and listener volume 0. A visible run needs
        /// it inactive and volume above 0. Both need the listener unpaused.
        /// </summary>
        private static bool ListenerMatchesMode(bool muted)
        {
            return !AudioListener.pause && (muted
                ? LabAudioSilence.Active && AudioListener.volume == 0f
                : !LabAudioSilence.Active && AudioListener.volume > 0f);
        }

        /// <summary>
        /// Accepts only a "Level_" scene in Photon offline mode where this client is the build
        /// authority, the session is initialized and the player is ready.
        /// </summary>
        private static bool IsPrivateIsland(BuildSession session)
        {
            return SceneManager.GetActiveScene().name.StartsWith("Level_", StringComparison.Ordinal)
                && PhotonNetwork.OfflineMode
                && session.Network.IsAuthority
                && session.Initialized
                && BuilderController.PlayerReady();
        }

        /// <summary>
        /// Advances the wrapped iterator by hand, because C# does not allow yield return inside a
        /// try block that has a catch clause. Only MoveNext sits inside the try, so any exception
        /// from Run ends the coroutine with a FAIL status instead of an unlogged error.
        /// </summary>
        private static IEnumerator Observe(IEnumerator run)
        {
            // Disposing run when Observe finishes runs any of Run's finally blocks that are still
            // pending.
            using (run as IDisposable)
            {
                while (true)
                {
                    try
                    {
                        if (!run.MoveNext())
                        {
                            yield break;
                        }
                    }
                    catch (Exception failure)
                    {
                        _result = "FAIL native mass collapse: " + failure.Message;
                        Debug.LogWarning(_result);
                        yield break;
                    }
                    yield return run.Current;
                }
            }
        }

        /// <summary>
        /// Builds the 1001-piece structure beside the scout, waits for Break, strikes the support
        /// wall from its strike head and follows the support collapse wave by wave. The original
        /// world, camera and position are put back on every exit.
        /// </summary>
        private static IEnumerator Run(BuildSession session, BuilderController controller, bool muted,
            string report, BuildMaterial material)
        {
            // Everything captured here is put back in the finally block below.
            var scout = Character.localCharacter;
            var camera = MainCamera.instance.GetComponent<Camera>();
            var cameraPose = new Pose(camera.transform.position, camera.transform.rotation);
            float fieldOfView = camera.fieldOfView;
            var oldCenter = scout.Center;
            var world = session.World;
            // Snapshot of the empty live world, applied again at exit to remove the test
            // structure.
            var original = world.Snapshot();
            int actor = session.Network.LocalActor;
            var particles = session.DestructionParticles;
            // Stays null in a visible run, because profiling is only started when muted.
            LabIslandProfile profile = null;
            // Records that the character was moved, so the finally block only warps it back after
            // a warp.
            bool warped = false;
            try
            {
                // The shared-mesh breakup check runs first and its waits pass through. If it
                // fails, nothing has been built yet.
                using (var shared = VerifySharedBreakPose(material))
                    while (shared.MoveNext())
                        yield return shared.Current;
                if (world.Options.MaxPieces < Dependents + 1)
                    throw new InvalidOperationException("The live world cannot hold the " + (Dependents + 1) + "-piece structure");
                var site = FindSite(session, scout.Head, material)
                    ?? throw new InvalidOperationException("No clear mass-collapse site near the Scout");
                // The structure is assembled in a private world with free placement and brought
                // into the live world in batches, so each Reconcile builds at most BatchSize new
                // visuals.
                var synthetic = new BuildWorld(new WorldOptions
                {
                    InitialResources = world.Options.InitialResources, ResourceCap = world.Options.ResourceCap,
                    PlacementCost = 0, MaxPieces = Dependents + 1, MaxPiecesPerPlayer = Dependents + 1,
                    TimedConstruction = true, DeferredSupportCollapse = true
                });
                // Materialized so the first spec can be changed. Structure yields the level-0 wall
                // first, so specs[0] is the support.
                var specs = Structure(site.Wall.Cell, site.Wall.Rotation, site.Side, material).ToArray();
                // Only the bottom support wall stands on the ground; everything else hangs from it.
                specs[0].Grounded = true;
                string error;
                // The synthetic world keeps every piece placed so far, so each snapshot carries
                // the cumulative structure. Only the newest batch is new to the live world.
                for (int start = 0; start < specs.Length; start += BatchSize)
                {
                    for (int index = start; index < Math.Min(specs.Length, start + BatchSize); index++)
                        if (!synthetic.TryPlace(actor, specs[index], out _, out error))
                            throw new InvalidOperationException("Mass-collapse piece " + index + " rejected: " + error);
                    // Timed construction finishes before each batch reaches the live world.
                    synthetic.AdvanceTime(30d);
                    var batch = synthetic.Snapshot();
                    // Keeps the applied snapshot's clock from being earlier than the live world's
                    // clock.
                    batch.Now = Math.Max(batch.Now, world.Now);
                    if (!world.ApplySnapshot(batch, out error)) throw new InvalidOperationException(error);
                    session.Reconcile();
                    yield return new WaitForSecondsRealtime((float)BatchIntervalSeconds);
                }
                // IDs in the live world need not match spec order, so the support is found by kind
                // and cell. Single throws unless exactly one wall occupies that cell.
                var support = world.Pieces.Values.Single(piece => piece.Spec.Kind == PieceKind.Wall && piece.Spec.Cell == site.Wall.Cell);
                // Pieces that cannot be reached from the support are absent from the waves. The
                // check below compares the wave total with Dependents to catch them.
                var waves = ExpectedWaves(world.Pieces.Values, support.Id);
                if (world.Pieces.Count != Dependents + 1 || waves.Sum(wave => wave.Ids.Length) != Dependents)
                    throw new InvalidOperationException("Only " + waves.Sum(wave => wave.Ids.Length) + " of " + Dependents
                        + " dependents connect to the support wall");

                var supportCentre = WallCentre(session, site.Wall);
                // The framing box is the structure's extent: 5.12 × 10 = 51.2 across, 3.84 × 10 =
                // 38.4 high and 51.2 deep.
                FrameCamera(camera, site, supportCentre, new Vector3(5.12f * DeckSize, 3.84f * DeckSize, 5.12f * DeckSize));
                var view = new Pose(camera.transform.position, camera.transform.rotation);
                // Adds the center-to-head offset to the warp target, so the head, not the center,
                // arrives at StrikeHead.
                scout.photonView.RPC("WarpPlayerRPC", RpcTarget.All, site.StrikeHead + (scout.Center - scout.Head), false);
                warped = true;
                // Waits up to 8 seconds. On timeout the warping check below fails the run.
                yield return new WaitUntil(() => !scout.warping, TimeSpan.FromSeconds(8), () => { });
                var collider = session.Visuals.TryGetValue(support.Id, out var supportRoot) && supportRoot != null
                    ? supportRoot.GetComponent<MeshCollider>() : null;
                // Proves from the live collider that the new head position reaches the support,
                // and picks the impact point the damage requests use.
                if (scout.warping || collider == null || !TryWallContact(collider, scout.Head, support.Id, out var impact))
                    throw new InvalidOperationException("The Scout cannot reach the support wall from " + site.StrikeHead.ToString("F2"));
                // Emitters are given time to warm so the collapse measures warm presentation.
                double warmUntil = Time.realtimeSinceStartupAsDouble + 10d;
                // The loop stops once all expected emitters are warm or 10 seconds pass. The run
                // continues either way.
                while (particles.LabWarmEmitters(material) is var warm && warm.Warm < warm.Expected
                    && Time.realtimeSinceStartupAsDouble < warmUntil)
                    yield return null;

                _ready = true;
                _result = "READY native mass collapse: " + (Dependents + 1) + " " + material + " pieces on "
                    + site.Footing + ". " + site.Reference;
                // Holds the framed view every frame, so other camera logic cannot move it before
                // Break.
                while (!_trigger)
                {
                    camera.transform.SetPositionAndRotation(view.position, view.rotation);
                    yield return null;
                }
                _ready = false;
                _result = "COLLAPSING native mass collapse";
                if (muted)
                {
                    profile = new LabIslandProfile();
                    profile.Begin("collapse");
                }
                // Particle counting starts just before the strike, so the reported counts cover
                // only the collapse.
                particles.LabCounting = true;
                // Maps each dependent's ID to the seconds between the support's removal and the
                // frame it was first seen missing.
                var removed = new Dictionary<int, double>();
                double started = Time.realtimeSinceStartupAsDouble, nextStrike = 0d;
                // Pickaxe damage requests are repeated until the authority removes the support.
                while (world.Pieces.ContainsKey(support.Id))
                {
                    if (Time.realtimeSinceStartupAsDouble - started > 20d)
                        throw new InvalidOperationException("Pickaxe strikes did not break the support wall");
                    // Sends one damage request every 0.25 s until the support is gone or the 20 s
                    // limit is hit.
                    if (Time.realtimeSinceStartupAsDouble >= nextStrike)
                    {
                        session.Request(new BuildCommand { Op = "damage", PieceId = support.Id, Point = impact });
                        nextStrike = Time.realtimeSinceStartupAsDouble + 0.25d;
                    }
                    camera.transform.SetPositionAndRotation(view.position, view.rotation);
                    yield return null;
                }
                double broken = Time.realtimeSinceStartupAsDouble;
                // Captures the first 80 ms of the burst immediately after the support goes, at
                // 1280×720, since a capture label is always passed here.
                int burstPixels = RenderParticleBurst(camera, particles.LabRoot,
                    Vector3.Distance(view.position, supportCentre), "mass-collapse-" + material.ToString().ToLowerInvariant(),
                    material == BuildMaterial.Brick, out int rockPixels, out string captures);
                // Allows one collapse step per wave plus 10 s. For example, 20 waves at a 0.1 s
                // step interval give broken + 12 s.
                double limit = broken + waves.Length * world.Options.CollapseStepInterval + 10d;
                // Removal times are sampled once per frame, so each recorded time is rounded up to
                // the frame in which the piece was first missed.
                while (removed.Count < Dependents && Time.realtimeSinceStartupAsDouble < limit)
                {
                    foreach (var wave in waves)
                        foreach (int id in wave.Ids)
                            if (!removed.ContainsKey(id) && !world.Pieces.ContainsKey(id))
                                removed.Add(id, Time.realtimeSinceStartupAsDouble - broken);
                    camera.transform.SetPositionAndRotation(view.position, view.rotation);
                    yield return null;
                }
                if (removed.Count < Dependents)
                    throw new InvalidOperationException("Only " + removed.Count + " of " + Dependents + " dependents collapsed");
                // Every piece of a wave must fall no earlier than the last piece of the wave before.
                for (int index = 1; index < waves.Length; index++)
                    if (waves[index].Ids.Min(id => removed[id]) < waves[index - 1].Ids.Max(id => removed[id]))
                        throw new InvalidOperationException("Support wave " + waves[index].Wave + " collapsed before wave " + waves[index - 1].Wave);
                // Destroyed roots need a few frames to finish their breakup before the counts are read.
                yield return new WaitForSecondsRealtime(3f);
                var counts = particles.LabCounts;
                var cold = particles.LabColdEmitters;
                // A profile is saved only for a headless run that has a report directory.
                string saved = profile != null && report != null ? "\n" + profile.Save(report, "mass-collapse-" + material.ToString().ToLowerInvariant()) : "";
                _result = "PASS native mass collapse: " + Dependents + " " + material + " dependents in " + waves.Length
                    + " support waves over " + removed.Values.Max().ToString("F2") + "s; particles small-close/small/medium/large "
                    + counts.SmallClose + "/" + counts.Small + "/" + counts.Medium + "/" + counts.Large + " (" + counts.Particles
                    + " particles), cold emitters " + cold.Count + " in " + cold.Milliseconds.ToString("F1") + "ms; first burst "
                    + burstPixels + " pixels" + (material == BuildMaterial.Brick ? ", rocks " + rockPixels : "") + "." + captures + saved;
            }
            finally
            {
                _ready = false;
                particles.LabCounting = false;
                profile?.Dispose();
                // Restoration runs on every exit, including failures thrown before the structure
                // is built.
                controller.StowTools();
                camera.fieldOfView = fieldOfView;
                camera.transform.SetPositionAndRotation(cameraPose.position, cameraPose.rotation);
                // Skipped while a warp is still in progress, because a second warp would race it.
                if (warped && !scout.warping) scout.photonView.RPC("WarpPlayerRPC", RpcTarget.All, oldCenter, false);
                // The original build goes back only into the world it was taken from.
                if (world == session.World)
                {
                    // Keeps the live clock when the empty original world is put back.
                    original.Now = world.Now;
                    if (world.ApplySnapshot(original, out var restoreError)) session.Reconcile();
                    else Debug.LogWarning("Mass collapse could not restore the world: " + restoreError);
                }
            }
        }

        /// <summary>
        /// Turns a local (x, y, z) offset by quarter turns about the corner, with y unchanged. For
        /// example, with rotation 1, x = 2 and z = 1 from (0, 0, 0), the result is (1, 0, -2).
        /// </summary>
        private static GridCell Offset(
            GridCell corner, int x, int y, int z, int rotation)
        {
            switch (rotation)
            {
                case 1:
                    return new GridCell(corner.X + z, corner.Y + y, corner.Z - x);
                case 2:
                    return new GridCell(corner.X - x, corner.Y + y, corner.Z - z);
                case 3:
                    return new GridCell(corner.X - z, corner.Y + y, corner.Z + x);
                default:
                    return new GridCell(corner.X + x, corner.Y + y, corner.Z + z);
            }
        }

        /// <summary>
        /// Yields each level's wall first and then that level's floors, row by row. Each deck sits
        /// one cell above its level's wall, so the walls form a column and each deck hangs off it.
        /// The last level skips 9 floors of its last row. That gives 10 walls + 9 × 100 + 91 floors
        /// = 1001 pieces, matching Dependents + 1.
        /// </summary>
        private static IEnumerable<PieceSpec> Structure(
            GridCell corner, int rotation, int side, BuildMaterial material)
        {
            for (int level = 0; level < DeckSize; level++)
            {
                yield return new PieceSpec(
                    new GridCell(corner.X, corner.Y + level, corner.Z),
                    PieceKind.Wall, rotation, material, -1, false);
                for (int z = 0; z < DeckSize; z++)
                {
                    for (int x = 0; x < DeckSize; x++)
                    {
                        // In the final row of the top deck, only x = 0 is kept. This trims the
                        // count to exactly 1001.
                        if (level == DeckSize - 1 && z == DeckSize - 1 && x > 0)
                        {
                            continue;
                        }
                        yield return new PieceSpec(
                            Offset(corner, x * side, level + 1, z, rotation),
                            PieceKind.Floor, 0, material, -1, false);
                    }
                }
            }
        }

        /// <summary>
        /// Searches for a camera pose and leaves the camera there. It tries three view directions,
        /// turned by the wall's rotation and mirrored by Side, and radii from 38 to 110 in steps of
        /// 2. That is 37 radii per direction and 111 poses at most. The first pose that passes
        /// every check wins. If none passes, it throws.
        /// </summary>
        private static void FrameCamera(
            Camera camera, LabMassCollapse.Site site, Vector3 support, Vector3 size)
        {
            camera.fieldOfView = 86f;
            Vector3 basis = site.Basis;
            // Despite its name, this is the box's center: basis plus half the size. The camera
            // orbits and aims at it.
            Vector3 far = basis + size * 0.5f;
            Quaternion rotation = Quaternion.Euler(0f, site.Wall.Rotation * 90f, 0f);
            Vector3[] directions =
            {
                rotation * new Vector3(-0.85f * site.Side, -0.12f, -1f).normalized,
                rotation * new Vector3(-1.00f * site.Side, 0.20f, -0.7f).normalized,
                rotation * new Vector3(-1.00f * site.Side, -0.05f, 0.5f).normalized,
            };
            foreach (var direction in directions)
            {
                for (float radius = 38f; radius <= 110f; radius += 2f)
                {
                    Vector3 position = far + direction * radius;
                    camera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(-direction));
                    bool visible = true;
                    // Corner bits choose which extents to add. For example, corner 5 has bits 1
                    // and 4 set, giving basis + (size.x, 0, size.z).
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 point = basis + new Vector3((corner & 1) != 0
                            ? size.x : 0f, (corner & 2) != 0
                            ? size.y : 0f, (corner & 4) != 0 ? size.z : 0f);
                        Vector3 viewport = camera.WorldToViewportPoint(point);
                        // Viewport z is the distance in front of the camera, checked against the
                        // clip planes. x and y must stay inside 4.5 % and 6.5 % margins.
                        visible &= viewport.z > camera.nearClipPlane
                            && viewport.z < camera.farClipPlane && viewport.x > 0.045f
                            && viewport.x < 0.955f && viewport.y > 0.065f && viewport.y < 0.935f;
                    }
                    // The pose must also be within 57 units of the support, with no terrain
                    // between the camera and either the support or the box's center.
                    if (visible && Vector3.Distance(position, support) < 57f
                        && !Physics.Linecast(position, support, BuildSession.TerrainMask,
                            QueryTriggerInteraction.Ignore)
                        && !Physics.Linecast(position, far, BuildSession.TerrainMask,
                            QueryTriggerInteraction.Ignore))
                    {
                        return;
                    }
                }
            }
            throw new InvalidOperationException(
                "The native camera could not frame the full connected structure");
        }

        /// <summary>
        /// Renders only the particle burst from the view pose into an offscreen texture. It returns
        /// how many pixels differ from an empty background after 80 ms of simulation. With
        /// measureRocks, it also counts reddish pixels from the brick-rock systems alone. With a
        /// capture label, it saves 80 ms (and rocks-only) frames, then a 450 ms frame.
        /// </summary>
        private static int RenderParticleBurst(Camera view, GameObject burst, float distance,
            string captureLabel, bool measureRocks, out int rockPixels, out string captures)
        {
            bool captureRequested = measureRocks || captureLabel != null;
            int burstWidth = captureRequested ? 1280 : 640;
            int burstHeight = captureRequested ? 720 : 360;
            captures = "";
            rockPixels = 0;
            var probe = new GameObject("Private destruction particle capture camera");
            var target = RenderTexture.GetTemporary(burstWidth, burstHeight, 24,
                RenderTextureFormat.ARGB32);
            var priorTarget = RenderTexture.active;
            var pixels = new Texture2D(burstWidth, burstHeight, TextureFormat.RGB24, false);
            try
            {
                var camera = probe.AddComponent<Camera>();
                // Kept disabled so it renders only when a render request is submitted.
                camera.enabled = false;
                camera.transform.SetPositionAndRotation(
                    view.transform.position, view.transform.rotation);
                camera.aspect = (float)burstWidth / burstHeight;
                camera.fieldOfView = view.fieldOfView;
                camera.farClipPlane = Mathf.Max(20f, distance + 15f);
                // int.MinValue has only bit 31 set, so the probe renders layer 31 and nothing
                // else.
                camera.cullingMask = int.MinValue;
                camera.backgroundColor = Color.black;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.allowHDR = false;
                camera.allowMSAA = false;
                var request = new RenderPipeline.StandardRequest { destination = target };
                if (!RenderPipeline.SupportsRenderRequest(camera, request))
                {
                    throw new InvalidOperationException(
                        "Cannot capture private destruction particles");
                }
                // The background is read before any system is moved to layer 31. ChangedPixels
                // compares every later frame against it.
                Color32[] background = Read();
                // Renders one frame, copies it into the pixels texture and returns its colours.
                // The texture then holds that frame for SavePixels.
                Color32[] Read()
                {
                    RenderPipeline.SubmitRenderRequest(camera, request);
                    RenderTexture.active = target;
                    pixels.ReadPixels(new Rect(0, 0, burstWidth, burstHeight), 0, 0, false);
                    pixels.Apply(false);
                    return pixels.GetPixels32();
                }
                int ChangedPixels(Color32[] frame)
                {
                    int changed = 0;
                    for (int i = 0; i < frame.Length; i++)
                    {
                        // A pixel counts as changed when its summed RGB difference exceeds 16. For
                        // example, black to (10, 5, 3) gives 18 and counts.
                        if (Math.Abs(frame[i].r - background[i].r)
                            + Math.Abs(frame[i].g - background[i].g)
                            + Math.Abs(frame[i].b - background[i].b) > 16)
                        {
                            changed++;
                        }
                    }
                    return changed;
                }
                var systems = burst.GetComponentsInChildren<ParticleSystem>();
                foreach (var system in systems)
                {
                    system.gameObject.layer = 31;
                    // Moves each system 80 ms forward without restarting it and without its
                    // children.
                    system.Simulate(0.08f, false, false);
                }
                int burstPixels = ChangedPixels(Read());
                if (measureRocks)
                {
                    foreach (var system in systems)
                    {
                        if (!system.name.StartsWith("Brick rocks ", StringComparison.Ordinal))
                        {
                            // Systems whose name does not start with "Brick rocks " are moved to
                            // layer 0, so only the rock systems are rendered.
                            system.gameObject.layer = 0;
                        }
                    }
                    var isolated = Read();
                    for (int i = 0; i < isolated.Length; i++)
                    {
                        // A rock pixel needs red at least 8 above its own blue and at least 8
                        // above the background's red at that pixel.
                        if (isolated[i].r >= isolated[i].b + 8
                            && isolated[i].r >= background[i].r + 8)
                        {
                            rockPixels++;
                        }
                    }
                    if (captureLabel != null)
                    {
                        LabSceneCapture.SavePixels(pixels, captureLabel + "-rocks-only-80ms");
                    }
                    foreach (var system in systems)
                    {
                        system.gameObject.layer = 31;
                    }
                    if (captureLabel != null)
                    {
                        // Re-renders the full burst so the 80 ms capture below shows every system,
                        // not the rocks-only frame left in the texture.
                        Read();
                    }
                }
                if (captureLabel != null)
                {
                    string first = LabSceneCapture.SavePixels(pixels, captureLabel + "-80ms");
                    foreach (var system in systems)
                    {
                        // Adding 0.37 s to the earlier 0.08 s puts the burst at 450 ms for the
                        // second capture.
                        system.Simulate(0.37f, false, false);
                    }
                    Read();
                    string second = LabSceneCapture.SavePixels(pixels, captureLabel + "-450ms");
                    captures = " Captures: " + first + " and " + second + ".";
                }
                return burstPixels;
            }
            finally
            {
                // Puts the previous render target back before freeing the temporary one.
                RenderTexture.active = priorTarget;
                UnityEngine.Object.Destroy(pixels);
                UnityEngine.Object.Destroy(probe);
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// Checks how matching floor visuals share breakup animation meshes. Three floors of the
        /// test material are created far from the level. The third disposes immediately, which
        /// gives an independent reference. The first two must share one animation mesh that
        /// outlives either floor's deactivation alone, matches the reference frame for frame and is
        /// destroyed once both are inactive. A wrong result throws.
        /// </summary>
        private static IEnumerator<object> VerifySharedBreakPose(BuildMaterial material)
        {
            var roots = new GameObject[3];
            var filters = new MeshFilter[roots.Length];
            try
            {
                for (int index = 0; index < roots.Length; index++)
                {
                    var spec = new PieceSpec(new GridCell(index, 0, 0), PieceKind.Floor, 0, material);
                    if (!SourceBuildingAssets.TryResolve(spec, out var definition))
                    {
                        throw new InvalidOperationException(
                            "Shared breakup test could not find the requested source floor");
                    }
                    float maxHealth = BuildRules.MaxHealth(spec);
                    // IDs from 900000 upward and a position far from the level keep these probe
                    // visuals away from the live structure.
                    roots[index] = PieceVisuals.Create(new BuildPiece
                    {
                        Id = 900000 + index,
                        Spec = spec,
                        Health = maxHealth,
                        MaxHealth = maxHealth,
                    }, new Vector3(100000f, 200000f, 100000f), false, true);
                    filters[index] = roots[index].GetComponent<MeshFilter>();
                    var owner = SourceSectionVisuals.Attach(roots[index], spec, definition);
                    if (owner == null)
                    {
                        throw new InvalidOperationException(
                            "Shared breakup test could not attach the floor sections");
                    }
                    if (index == roots.Length - 1)
                    {
                        owner.ImmediateDisposalForValidation = true;
                    }
                }
                var original = filters[0].sharedMesh;
                var first = roots[0].GetComponent<SourceSectionVisuals>();
                var second = roots[1].GetComponent<SourceSectionVisuals>();

                // Puts floor 0 in a forming pose and records its uploaded data. Then floor 1's
                // health pose is changed, and floor 0's recorded data must be unchanged.
                first.SetConstruction(0.25f);
                var formingMesh = filters[0].sharedMesh;
                var formingVertices = formingMesh.vertices;
                var formingTriangles = formingMesh.triangles;
                second.SetHealth(0.5f, false);
                if (!(formingMesh != original && filters[1].sharedMesh != original
                    && formingVertices.SequenceEqual(formingMesh.vertices)
                    && formingTriangles.SequenceEqual(formingMesh.triangles)))
                {
                    throw new InvalidOperationException(
                        "Updating a different mesh changed an uploaded forming pose");
                }

                first.SetConstruction(1f);
                second.SetHealth(1f, false);
                foreach (var root in roots)
                {
                    // An argument of -1 is passed to every floor. Floors 0 and 1 are then expected
                    // to show one shared mesh, and floor 2 its own.
                    root.GetComponent<SourceSectionVisuals>().BeginDestroy(-1f);
                }
                var shared = filters[0].sharedMesh;
                var independent = filters[2].sharedMesh;
                if (!(shared != original && shared == filters[1].sharedMesh
                    && independent != shared && independent != original))
                {
                    throw new InvalidOperationException(
                        "Matching floors did not share a separate animation mesh");
                }

                yield return new WaitForSecondsRealtime(0.15f);
                // After 0.15 s, deactivating floor 0 must return its filter to the original mesh
                // while floor 1 keeps the shared one.
                roots[0].SetActive(false);
                if (!(filters[0].sharedMesh == original && filters[1].sharedMesh == shared
                    && shared != null))
                {
                    throw new InvalidOperationException(
                        "Disabling one floor retired its peer’s animation");
                }
                yield return new WaitForSecondsRealtime(0.15f);
                // Another 0.15 s later, the shared mesh must equal the independent one in
                // vertices, normals, tangents, triangles and bounds.
                if (!(shared != null && shared.vertices.SequenceEqual(independent.vertices)
                    && shared.normals.SequenceEqual(independent.normals)
                    && shared.tangents.SequenceEqual(independent.tangents)
                    && shared.triangles.SequenceEqual(independent.triangles)
                    && shared.bounds.Equals(independent.bounds)))
                {
                    throw new InvalidOperationException(
                        "The surviving shared floor diverged from an independent source animation");
                }

                roots[1].SetActive(false);
                yield return null;
                // One frame after floor 1 is deactivated, the shared mesh must be destroyed
                // (Unity's == null) and the original must still exist.
                if (!(shared == null && filters[1].sharedMesh == original && original != null))
                {
                    throw new InvalidOperationException(
                        "The shared mesh or original had the wrong lifetime");
                }
            }
            finally
            {
                foreach (var root in roots)
                {
                    if (root != null)
                    {
                        UnityEngine.Object.Destroy(root);
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first search from the support. A piece's wave is its hop count, so direct
        /// neighbours of the support are wave 1. The result excludes the support, is sorted by
        /// wave, and omits unreachable pieces. Each dequeued piece scans every piece, so 1001
        /// pieces take about a million candidate checks.
        /// </summary>
        private static (int Wave, int[] Ids)[] ExpectedWaves(IEnumerable<BuildPiece> pieces, int supportId)
        {
            var all = pieces.ToArray();
            var edges = all.ToDictionary(piece => piece.Id, piece => SupportGeometry.Edges(piece.Spec));
            var depth = new Dictionary<int, int> { [supportId] = 0 };
            var queue = new Queue<BuildPiece>();
            queue.Enqueue(all.First(piece => piece.Id == supportId));
            while (queue.Count != 0)
            {
                var current = queue.Dequeue();
                var cell = current.Spec.Cell;
                foreach (var candidate in all)
                {
                    var other = candidate.Spec.Cell;
                    // Candidates must lie within one cell on each axis. They must also connect by
                    // support-edge geometry or by source topology centres. A piece gets the depth
                    // of the first piece that reaches it.
                    if (Math.Abs(other.X - cell.X) <= 1 && Math.Abs(other.Y - cell.Y) <= 1
                        && Math.Abs(other.Z - cell.Z) <= 1 && !depth.ContainsKey(candidate.Id)
                        && (SupportGeometry.Connected(edges[current.Id], edges[candidate.Id])
                            || SourceTopologyCentres.Connected(current.Spec, candidate.Spec)))
                    {
                        depth.Add(candidate.Id, depth[current.Id] + 1);
                        queue.Enqueue(candidate);
                    }
                }
            }
            return depth.Where(entry => entry.Value != 0)
                .GroupBy(entry => entry.Value)
                .OrderBy(group => group.Key)
                .Select(group => (group.Key, group.Select(entry => entry.Key).ToArray()))
                .ToArray();
        }

        /// <summary>
        /// Tests the centroid of each collider triangle until one validates from the head within
        /// reach clamped to 2–12 m. It must also hit a collider whose parent tag carries the
        /// support's ID. The reported impact is that hit point, not the centroid.
        /// </summary>
        private static bool TryWallContact(MeshCollider collider, Vector3 head, int supportId,
            out Vector3 impact)
        {
            var vertices = collider.sharedMesh.vertices;
            var triangles = collider.sharedMesh.triangles;
            float reach = Mathf.Clamp(PickaxeTool.Reach, 2f, 12f);
            for (int index = 0; index < triangles.Length; index += 3)
            {
                var point = collider.transform.TransformPoint((vertices[triangles[index]]
                    + vertices[triangles[index + 1]] + vertices[triangles[index + 2]]) / 3f);
                if (HarvestTargets.ValidatePoint(head, point, reach, out var hit)
                    && hit.collider != null
                    && hit.collider.GetComponentInParent<BuildPieceTag>()?.PieceId == supportId)
                {
                    impact = hit.point;
                    return true;
                }
            }
            impact = default;
            return false;
        }

        /// <summary>
        /// For rotation 0, the offset from the cell position is (2.56, 1.5, 0), since Vector3.back
        /// is (0, 0, -1). For rotation 1, the back vector turns to (-1, 0, 0), giving (0, 1.5,
        /// 2.56).
        /// </summary>
        private static Vector3 WallCentre(BuildSession session, PieceSpec spec)
        {
            float halfSpacing = 2.56f;
            return session.Origin + PieceVisuals.CellPosition(spec.Cell) + new Vector3(
                halfSpacing, 1.5f, halfSpacing)
                + Quaternion.Euler(0f, spec.Rotation * 90f, 0f) * (Vector3.back * halfSpacing);
        }

        /// <summary>
        /// Returns the first site that passes, with the chosen Site stored in result by
        /// ValidateMaterial. It tries the level's preferred cell first, then
        /// LabBuildLifecycle.FindWall, then rings of cells around the character. Returns null if no
        /// site passes.
        /// </summary>
        private static Site FindSite(BuildSession session, Vector3 oldHead, BuildMaterial material)
        {
            const float structureSpacing = 5.12f;
            float height = 3.84f;
            var size = new Vector3(structureSpacing * DeckSize, height * DeckSize, structureSpacing * DeckSize);
            int mask = BuildSession.TerrainMask;
            float reach = Mathf.Clamp(PickaxeTool.Reach, 2f, 12f);
            Site result = null;
            string referenceCheck = null;

            // Accepts a wall that has native ground contact, a side whose hanging structure avoids
            // terrain, and a head position that can strike the wall. A requiredSide also turns on
            // diagnostics stored in referenceCheck.
            bool ValidateMaterial(PieceSpec wall, int? requiredSide = null)
            {
                if (wall.Material != material)
                {
                    // A copy with the test material is rechecked for placement, so the caller's
                    // spec is not changed.
                    wall = wall.Copy();
                    wall.Material = material;
                    if (!session.PlacementClear(wall, session.Network.LocalActor, 0))
                    {
                        return false;
                    }
                }
                bool requireSide = requiredSide.HasValue;
                if (!BuildGrounding.TryGroundContact(wall, session.Origin, out var reference))
                {
                    if (requireSide)
                    {
                        referenceCheck = "no native ground contact";
                    }
                    return false;
                }
                var center = WallCentre(session, wall);
                var rotation = Quaternion.Euler(0f, wall.Rotation * 90f, 0f);
                var facing = rotation * Vector3.forward;
                var lateral = rotation * Vector3.right;
                // Sample both outboard edges of the structure from this wall's cell.
                var supportCell = session.Origin + PieceVisuals.CellPosition(wall.Cell);
                foreach (int side in new[] { 1, -1 })
                {
                    if (requireSide && side != requiredSide.Value)
                    {
                        continue;
                    }
                    // The cell at the far corner of the decks, (side × 9, 0, 9) turned by the
                    // wall's rotation. With the support cell, it gives the span of the structure.
                    var edgeCell = Offset(wall.Cell, side * (DeckSize - 1), 0,
                        DeckSize - 1, wall.Rotation);
                    var edgeSupport = session.Origin + PieceVisuals.CellPosition(edgeCell);
                    var span = Vector3.Min(supportCell, edgeSupport);
                    // The box starts 0.42 below one wall height above the span and ends 0.42 above
                    // its top. It covers the hanging decks rather than the ground under the
                    // support.
                    var bottom = span + Vector3.up * (height - 0.42f);
                    var top = span + size + Vector3.up * 0.42f;
                    var shell = new Bounds((bottom + top) / 2f, top - bottom);
                    // Padding of 0.22 in x and z only keeps the decks off nearby terrain sideways.
                    var outside = shell.extents + new Vector3(0.22f, 0f, 0.22f);
                    if (Physics.CheckBox(shell.center, outside, Quaternion.identity,
                        mask, QueryTriggerInteraction.Ignore))
                    {
                        if (requireSide)
                        {
                            var collider = Physics.OverlapBox(shell.center, outside,
                                Quaternion.identity, mask, QueryTriggerInteraction.Ignore)
                                .FirstOrDefault();
                            referenceCheck = "overhang intersects " + (collider != null
                                ? collider.name : "terrain");
                        }
                        continue;
                    }
                    var reasons = requireSide ? new List<string>() : null;
                    // Tries the character's current head, points 2.7 m in front of and behind the
                    // wall centre, and a diagonal at 2.3 m. The constructed points are raised 0.4
                    // m.
                    foreach (var head in new[] { oldHead,
                        center + facing * 2.7f + Vector3.up * 0.4f,
                        center - facing * 2.7f + Vector3.up * 0.4f,
                        center + (facing + lateral * 0.65f) * 2.3f + Vector3.up * 0.4f })
                    {
                        float distance = Vector3.Distance(head, center);
                        // The head must stay at least 1.25 m from the centre and at least 0.15 m
                        // inside the clamped pickaxe reach.
                        if (distance < 1.25f
                            || distance > reach - 0.15f)
                        {
                            reasons?.Add($"range {distance:F2} m");
                            continue;
                        }
                        var lower = head - Vector3.up * 1.25f;
                        var upper = head - Vector3.up * 0.24f;
                        // A capsule of radius 0.23 from 1.25 m to 0.24 m below the head must be
                        // free of terrain, leaving room for the body.
                        if (Physics.CheckCapsule(lower, upper, 0.23f, mask,
                            QueryTriggerInteraction.Ignore))
                        {
                            if (requireSide)
                            {
                                var blocker = Physics.OverlapCapsule(lower, upper, 0.23f, mask,
                                    QueryTriggerInteraction.Ignore).FirstOrDefault();
                                reasons.Add("approach intersects " + (blocker != null
                                    ? blocker.name : "terrain"));
                            }
                            continue;
                        }
                        if (Physics.Linecast(head, center, out var hit,
                            mask, QueryTriggerInteraction.Ignore))
                        {
                            reasons?.Add("strike blocked by " + hit.collider.name);
                            continue;
                        }
                        result = new Site
                        {
                            Wall = wall,
                            StrikeHead = head,
                            Side = side,
                            Basis = span,
                            Reference = referenceCheck ?? string.Empty,
                            Footing = reference.collider.name + " at " + reference.point.ToString("F2"),
                        };
                        return true;
                    }
                    if (requireSide)
                    {
                        referenceCheck = "no clear strike approach (" + string.Join(", ", reasons) + ")";
                    }
                }
                return false;
            }

            // Without a required side, both sides are tried and no diagnostics are recorded.
            bool Validate(PieceSpec candidate) => ValidateMaterial(candidate);

            // Known level cells are tried first, before the wider searches.
            PieceSpec preferred;
            switch (SceneManager.GetActiveScene().name)
            {
                case "Level_104":
                    preferred = new PieceSpec(new GridCell(3, 0, -74),
                        PieceKind.Wall, 2, material);
                    break;
                case "Level_107":
                    preferred = new PieceSpec(new GridCell(11, 1, -76),
                        PieceKind.Wall, 3, material);
                    break;
                default:
                    preferred = null;
                    break;
            }
            if (preferred != null)
            {
                bool clear = session.PlacementClear(preferred, session.Network.LocalActor, 0);
                // The preferred cell must place clear and pass with side -1. On success, the
                // Reference text is replaced with the origin.
                if (clear && ValidateMaterial(preferred, -1))
                {
                    result.Reference = $"Preferred cell passed at origin {session.Origin:F2}.";
                    return result;
                }
                // The reason is the placement rejection if the cell is blocked, or else the last
                // diagnostic from ValidateMaterial.
                string rejection = !clear
                    ? session.PlacementRejection
                    : referenceCheck ?? "unknown footing condition";
                referenceCheck = $"Preferred cell {preferred.Cell} rejected ({rejection}). "
                    + $"Origin {session.Origin:F2}, Scout head {oldHead:F2}.";
            }
            // On success, result holds whatever the most recent passing Validate call stored.
            if (LabBuildLifecycle.FindWall(session, true, Validate) != null)
            {
                return result;
            }
            var anchor = oldHead - session.Origin;
            // The character's position relative to the origin, divided by the 5.12 spacing, gives
            // the centre of the ring search.
            int centerX = Mathf.FloorToInt(anchor.x / structureSpacing);
            int centerZ = Mathf.FloorToInt(anchor.z / structureSpacing);
            for (int radius = 0; radius <= 24; radius++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        // Only cells on the ring's border are tried: one cell at radius 0 and 8 ×
                        // radius cells after that. Up to radius 24 this covers 2401 cells, each
                        // with 4 rotations and 3 offsets.
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != radius)
                        {
                            continue;
                        }
                        for (int rotation = 0; rotation < 4; rotation++)
                        {
                            var wall = new PieceSpec(
                                new GridCell(centerX + dx, 0, centerZ + dz),
                                PieceKind.Wall, rotation, material);
                            var center = WallCentre(session, wall);
                            var normal = Quaternion.Euler(0f, rotation * 90f, 0f) * Vector3.right;
                            foreach (float side in new[] { -1f, 0f, 1f })
                            {
                                var candidateCenter = center + normal * side * 1.65f;
                                candidateCenter.y = oldHead.y + 24f;
                                // Casts down from 24 m above the head for up to 78 m. A surface
                                // more than 6 m above the head is skipped.
                                if (!Physics.Raycast(
                                    candidateCenter, Vector3.down, out var exactTop, 78f,
                                    mask, QueryTriggerInteraction.Ignore)
                                    || exactTop.point.y > oldHead.y + 6f)
                                {
                                    continue;
                                }
                                // Snaps the hit height to a level. For example, a hit at y = 10.0
                                // with origin y = 2.32 gives 7.68 / 3.84 = 2.
                                wall.Cell.Y = Mathf.RoundToInt(
                                    (exactTop.point.y - session.Origin.y) / height);
                                if (Validate(wall))
                                {
                                    return result;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
