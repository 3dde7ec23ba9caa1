/*
 * Boots the building mod as a BepInEx plugin. Awake reads and clamps configuration, creates the
 * shared BuildSession and the BuilderController that drives it, and applies Harmony patches. When
 * a lab bridge folder is configured, it also opens a mailbox for text commands. Each frame, Update
 * ticks the session, controller, pose, door, HUD and camera helpers in a fixed order, then takes
 * at most one bridge command, which PollBridge maps to a lab check or tool action before writing
 * one response back. Shutdown goes through PrepareToQuit, which runs its cleanup once thanks to
 * the _quitting flag, and OnDestroy then disposes the session, controller and shared catalogs and
 * removes the patches.
 */
using System;
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// The very low execution order makes Unity run this behaviour's Awake and Update before
    /// scripts with the default order of zero, so the session and controller exist and have ticked
    /// before other mod behaviours read them in the same frame.
    /// </summary>
    [BepInPlugin("vellavan.peak.fortnitebuilding", "PEAK Fortnite Building", PluginVersion)]
    [DefaultExecutionOrder(-10000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Awake and cleared in OnDestroy only while it still points at this
        /// instance, so a newer plugin instance is never wiped by an older one being destroyed.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Shared by the BepInPlugin attribute and the startup log message, so both report the same
        /// version string.
        /// </summary>
        private const string PluginVersion = "1.1.0";

        /// <summary>
        /// Created once in Awake from the clamped config values and handed to the controller, the
        /// lab checks and the shutdown snapshot; Update and FixedUpdate tick it.
        /// </summary>
        internal BuildSession Session;
        /// <summary>
        /// Wraps Session, so it is always constructed after it; most bridge commands drive it
        /// directly.
        /// </summary>
        internal BuilderController Controller;
        /// <summary>
        /// Holds the Harmony instance whose patches are applied in Awake and removed with
        /// UnpatchSelf in OnDestroy.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Null or blank when neither the PEAK_BUILD_LAB variable nor the fallback bridge folder is
        /// available. In that case no mailbox is created and lab commands are never read.
        /// </summary>
        private string _bridgePath;
        /// <summary>
        /// Stays null outside lab runs. PollBridge returns at once and QuitAfterCleanup treats a
        /// null mailbox as having no pending response.
        /// </summary>
        private LabBridgeMailbox _bridgeMailbox;
        /// <summary>
        /// Once true, Update and FixedUpdate stop doing work and PrepareToQuit becomes a no-op, so
        /// cleanup runs a single time no matter how many quit paths fire.
        /// </summary>
        private bool _quitting;
        /// <summary>
        /// Guards RequestLabQuit so that repeated quit requests start only one QuitAfterCleanup
        /// coroutine.
        /// </summary>
        private bool _quitScheduled;
        /// <summary>
        /// Handle of the asset warmup coroutine. It stays null when cold lab assets skip the
        /// warmup, and PrepareToQuit stops it and nulls it.
        /// </summary>
        private Coroutine _warmup;
        /// <summary>
        /// Shared between the warmup coroutine started in Start and the assetcachecheck and
        /// firstuse commands, which read its validation and Finished state.
        /// </summary>
        private readonly SourceAssetWarmup _assetWarmup = new SourceAssetWarmup();
        /// <summary>
        /// True only in a silenced lab session launched with --peak-lab-cold-assets. It switches
        /// off both asset warmup and particle warmup so first-use checks can measure cold loading.
        /// </summary>
        private bool _coldLabAssets;

        /// <summary>
        /// Builds all runtime state before any frame runs. It reads config, creates Session and
        /// Controller, applies patches, initializes the binding and chest subsystems, and arms the
        /// lab guard with a snapshot callback and a quit callback.
        /// </summary>
        private void Awake()
        {
            // Assigned before anything else so patched code and helpers that look up
            // Plugin.Instance during the rest of Awake already find it.
            Instance = this;
            WindowsAccessibilityShutdown.Apply(Logger);
            LabAudioSilence.Arm(gameObject);
            int startingMaterials = Config.Bind(
                "Building", "StartingMaterials", 300,
                "Materials of each type granted by the host, capped at 500 or 999 in Creative Mode.").Value;
            bool creative = Config.Bind("Building", "CreativeMode", false,
                "Free placement and instant delete. Structural support is still required.").Value;
            // Clamped to 100..3000 when passed to BuildSession, so a configured 50 becomes 100 and
            // 5000 becomes 3000.
            int maximumStructures = Config.Bind(
                "Building", "MaximumStructures", 1500,
                "Host cap on simultaneous structures (100..3000).").Value;
            // Clamped to 4..20 metres when passed to BuildSession. For example, 2.5 becomes 4 and
            // 30 becomes 20.
            float buildReach = Config.Bind("Building", "BuildReach", 12f,
                "Maximum placement reach in metres (4..20).").Value;
            // Kept as text and parsed into an InputSystem Key further down, and the controller
            // keeps its own default when the name does not parse.
            string toggle = Config.Bind("Controls", "ToggleBuilder", "B",
                "Keyboard key for build mode, Unity InputSystem Key name.").Value;
            // Clamped into 0..0.45 metres, so any configured value above 0.45 is reduced to 0.45
            // and a negative value becomes 0, which turns the assist off.
            PlacementFootAssist.MaximumLift = Mathf.Clamp(Config.Bind(
                "Building", "FootPlacementAssist", 0.45f,
                "Maximum upward correction in metres for shallow placement contact on floors, ramps and locally placed full cones. Set to 0 to disable.").Value,
                0f, 0.45f);
            // Reach is limited to 2..12 metres. For example, 20 becomes 12 and 1 becomes 2.
            PickaxeTool.Reach = Mathf.Clamp(Config.Bind("Tools", "PickaxeReach", 6f,
                "Pickaxe contact reach measured from the character, in metres. Host enforces its value.").Value, 2f, 12f);
            // The held tool scales are each limited to 0.5..3 before being stored in their static
            // fields.
            PickaxeTool.VisualScale = Mathf.Clamp(Config.Bind("Tools", "PickaxeScale", 1.65f,
                "Held pickaxe visual scale.").Value, .5f, 3f);
            BlueprintTool.VisualScale = Mathf.Clamp(Config.Bind("Tools", "BlueprintScale", 1.5f,
                "Held blueprint visual scale.").Value, .5f, 3f);
            // Every audio volume goes through Clamp01, so for example 1.5 becomes 1 and -0.2
            // becomes 0.
            FortniteAudio.MixVolume = Mathf.Clamp01(Config.Bind("Audio", "Volume", 0.35f,
                "Volume of source Fortnite tool/build cues. No generated sound fallback.").Value);
            ChestReplacement.Volume = Mathf.Clamp01(Config.Bind(
                "Audio", "ChestVolume", 0.25f,
                "Relative volume of Fortnite chest proximity loops and opening cues (0–1).").Value);
            FortniteAudio.DoorVolume = Mathf.Clamp01(Config.Bind(
                "Audio", "DoorVolume", 0.6f,
                "Relative volume of door opening and closing sounds.").Value);
            FortniteDestructionAudio.Volume = Mathf.Clamp01(Config.Bind(
                "Audio", "DestructionVolume", 0.25f,
                "Relative volume of source structure destruction cues.").Value);
            // The session receives the clamped materials, structure cap and reach together with
            // the unclamped creative flag.
            Session = new BuildSession(Logger, Mathf.Clamp(startingMaterials, 0, 999), creative,
                Mathf.Clamp(maximumStructures, 100, 3000), Mathf.Clamp(buildReach, 4f, 20f));
            // A static switch that the poseon and poseoff bridge commands can flip later at
            // runtime.
            ToolPoseRig.Enabled = Config.Bind("Tools", "SourceArmAnimations", true,
                "Use original tool animation tracks and a shared two-hand pickaxe grip through the PEAK rig.").Value;
            // Must follow the Session construction because the controller is built around that
            // session.
            Controller = new BuilderController(Session);
            // This older setting only feeds the default of AutoConfirmEdits the first time that
            // entry is created. Once AutoConfirmEdits exists in the config file, its stored value
            // wins regardless of this flag.
            bool legacyConfirm = Config.Bind("Controls", "ConfirmEditOnRelease", true,
                "Legacy default for AutoConfirmEdits when that setting is first created.").Value;
            Controller.EditConfirmation = Config.Bind("Controls", "AutoConfirmEdits",
                legacyConfirm ? AutoConfirmEdits.Edit : AutoConfirmEdits.None,
                "None, Edit (select release), Reset (reset press), or Both. Manual confirmation is always available.").Value;
            // The parse ignores case, so "b" and "B" both give Key.B; a name that does not parse
            // leaves Controller.ToggleKey at whatever the controller set.
            if (Enum.TryParse<Key>(toggle, true, out Key key))
                Controller.ToggleKey = key;

            // The same identifier is used as the plugin GUID, so OnDestroy's UnpatchSelf removes
            // exactly the patches applied here.
            _harmony = new Harmony("vellavan.peak.fortnitebuilding");
            // Patches every Harmony-annotated type in this assembly in one call.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            BuildBindings.Initialize();
            ChestReplacement.Initialize();
            ChestLootSpill.Initialize();
            // An explicit path from the environment takes priority over the fallback folder.
            _bridgePath = Environment.GetEnvironmentVariable("PEAK_BUILD_LAB");
            // Resolves to a "bridge" folder beside the BepInEx root, one directory up from it and
            // then into bridge.
            string fallbackBridge = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                BepInEx.Paths.BepInExRootPath, "..", "bridge"));
            // The fallback is used only when no environment path was given and a command.txt
            // already exists there, so normal installs without that file never open a mailbox.
            if (string.IsNullOrWhiteSpace(_bridgePath) && System.IO.File.Exists(System.IO.Path.Combine(fallbackBridge, "command.txt")))
                _bridgePath = fallbackBridge;
            if (!string.IsNullOrWhiteSpace(_bridgePath))
            {
                // Created when missing because an environment-supplied path may point at a folder
                // that does not exist yet.
                System.IO.Directory.CreateDirectory(_bridgePath);
                _bridgeMailbox = new LabBridgeMailbox(_bridgePath);
            }
            // The first callback tears the tools down, clears the foot and physics lab checks, and
            // returns the active scene name, session origin and serialized world snapshot as text.
            // The second callback is the orderly quit path. _bridgePath may be null here outside
            // lab runs.
            LabSessionGuard.Arm(gameObject, _bridgePath, () =>
            {
                LabBindingsUiCheck.Restore();
                // Runs before the snapshot is serialized, so _quitting is already set and Update
                // has stopped mutating the world when the snapshot is taken.
                PrepareToQuit();
                LabFootPlayerCheck.Clear();
                LabPhysicsCommandCheck.Clear(Session);
                return "scene=" + SceneManager.GetActiveScene().name +
                    " origin=" + Session.Origin + "\n" +
                    BuildSerializer.Serialize(Session.World.Snapshot());
            }, RequestLabQuit);

            Logger.LogInfo("PEAK Fortnite Building " + PluginVersion + " ready. B opens builder.");
        }

        /// <summary>
        /// Runs after every Awake, once the controller exists. It decides whether this run warms
        /// assets up ahead of time or leaves them cold for lab first-use measurement.
        /// </summary>
        private void Start()
        {
            // Both conditions must hold: lab audio silence must be active and the exact argument
            // --peak-lab-cold-assets must be on the command line.
            _coldLabAssets = LabAudioSilence.Active &&
                Array.Exists(Environment.GetCommandLineArgs(), argument => argument == "--peak-lab-cold-assets");
            // Particle warmup also stays off when Unity runs with the Null graphics device, as it
            // does without a renderer, since there is nothing to warm on the GPU.
            Session.DestructionParticles.WarmupEnabled =
                !_coldLabAssets && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            // With cold assets _warmup stays null, and the firstuse commands are told so through
            // _coldLabAssets and _assetWarmup.Finished.
            if (!_coldLabAssets)
                _warmup = StartCoroutine(_assetWarmup.Run(Controller));
        }

        /// <summary>
        /// Runs one frame of the mod in a fixed order: session, loot spill, controller input, pose,
        /// doors, HUD, camera, then the lab bridge. Later steps therefore see the state that
        /// earlier steps produced in the same frame.
        /// </summary>
        private void Update()
        {
            // After shutdown starts, nothing else may tick, because subsystems released by
            // PrepareToQuit would otherwise be touched again.
            if (_quitting)
                return;
            try
            {
                // Profile is null except during an island profiling run. The Sample scopes are
                // still constructed with that null value and simply wrap the ticks.
                LabIslandProfile profile = LabIslandProfile.Active;
                profile?.Update();
                using (new LabIslandProfile.Sample(profile, LabIslandProfile.Work.Session))
                    Session?.Tick();
                ChestLootSpill.Tick();
                BuilderController controller = Controller;
                // The before values are recorded only while profiling. When profile is null both
                // stay false and the tool-change comparison below is skipped.
                bool toolsBefore = profile != null && (controller?.Active ?? false);
                bool pickaxeBefore = profile != null && (controller?.PickaxeEquipped ?? false);
                using (new LabIslandProfile.Sample(profile, LabIslandProfile.Work.ToolTick))
                    controller?.Tick();
                // A change in builder activity or pickaxe state during this frame's controller
                // tick is reported to the profiler, so it can tell tool switches apart from
                // steady-state frames.
                if (profile != null && controller != null &&
                    (toolsBefore != controller.Active || pickaxeBefore != controller.PickaxeEquipped))
                    profile.MarkToolChange();
                using (new LabIslandProfile.Sample(profile, LabIslandProfile.Work.Pose))
                    controller?.UpdatePose();
                // Receives Controller even when it is null, so null handling is left to
                // ToolDoorInteraction.
                ToolDoorInteraction.Tick(Controller);
                using (new LabIslandProfile.Sample(profile, LabIslandProfile.Work.Hud))
                    Controller?.UpdateHud();
                // Both flags fall back to false when there is no controller, so the camera rig
                // sees neither input ownership nor editing.
                ToolCameraRig.Tick(Controller != null && Controller.OwnsInput, Controller != null && Controller.Editing);
                // Runs last so a lab command observes the world, tools and camera as this frame
                // left them.
                PollBridge();
            }
            catch (Exception ex)
            {
                // Any exception in the frame is logged with its stack trace, and then the builder
                // is closed and the camera released so the player is not left stuck in tool mode.
                // Update keeps running on later frames.
                Logger.LogError(ex);
                Controller?.SetActive(false);
                ToolCameraRig.Release();
            }
        }

        /// <summary>
        /// Steps the session's physics at Unity's fixed rate, with the same _quitting guard as
        /// Update.
        /// </summary>
        private void FixedUpdate()
        {
            if (_quitting)
                return;
            try
            {
                using (new LabIslandProfile.Sample(LabIslandProfile.Active, LabIslandProfile.Work.Fixed))
                    Session?.FixedTick();
            }
            catch (Exception ex)
            {
                // A failed physics step only logs the exception message as a warning and does not
                // close the builder, so the next fixed step simply tries again.
                Logger.LogWarning("Building physics step failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Releases tools, effects, audio, input and UI hooks before the process exits. It may be
        /// called from the lab guard, RequestLabQuit, OnApplicationQuit and OnDestroy, and only the
        /// first call does any work.
        /// </summary>
        private void PrepareToQuit()
        {
            if (_quitting)
                return;
            // Set before any release step, so the Update and FixedUpdate guards take effect
            // immediately and a re-entrant call returns early.
            _quitting = true;
            // End loading first so nothing yields back into the warmup coroutine.
            if (_warmup != null)
            {
                StopCoroutine(_warmup);
                _warmup = null;
            }
            // Tools are stowed first, before the camera, input and bindings they depend on are
            // released. Each step goes through ReleaseOnQuit so a throwing step does not skip the
            // ones after it.
            ReleaseOnQuit("inventory", () => Controller?.StowTools());
            ReleaseOnQuit("Med Mist clouds", MedMistCloud.Release);
            ReleaseOnQuit("building destruction particles", () =>
            {
                // The session's live particles are cleared before the shared particle assets are
                // released.
                Session?.DestructionParticles.Clear();
                BuildingDestructionParticles.ReleaseAssets();
            });
            ReleaseOnQuit("source chests", ChestReplacement.Release);
            ReleaseOnQuit("chest loot spill", ChestLootSpill.Release);
            ReleaseOnQuit("source pose", ToolPoseRig.Release);
            ReleaseOnQuit("door interaction", ToolDoorInteraction.Release);
            ReleaseOnQuit("camera", ToolCameraRig.Release);
            ReleaseOnQuit("input", InputIsolation.Release);
            ReleaseOnQuit("binding UI", NativeBuildBindingsMenu.Release);
            ReleaseOnQuit("binding actions", BuildBindings.Release);
            ReleaseOnQuit("construction audio", FortniteConstructionAudio.StopAll);
            ReleaseOnQuit("destruction audio", FortniteDestructionAudio.StopAll);
            Logger.LogInfo("Building tools released before shutdown");
        }

        /// <summary>
        /// Runs one cleanup action and turns any exception into a warning naming the subsystem, so
        /// shutdown always reaches the next step.
        /// </summary>
        private void ReleaseOnQuit(string name, Action release)
        {
            try { release(); }
            catch (Exception ex) { Logger.LogWarning("Shutdown " + name + " cleanup: " + ex.Message); }
        }

        /// <summary>
        /// Runs cleanup at once, then schedules the actual application quit a single time, even if
        /// several quit requests arrive.
        /// </summary>
        private void RequestLabQuit()
        {
            PrepareToQuit();
            if (_quitScheduled)
                return;
            _quitScheduled = true;
            StartCoroutine(QuitAfterCleanup());
        }

        /// <summary>
        /// Waits two frames so cleanup effects settle. It then waits up to five seconds of real
        /// time for a pending bridge response before quitting. For example, with a response still
        /// pending at 100 s of runtime, Application.Quit runs as soon as the mailbox clears, or at
        /// about 105 s at the latest.
        /// </summary>
        private IEnumerator QuitAfterCleanup()
        {
            yield return null;
            yield return null;
            // Do not drop a bridge prepare/response that has not crossed the mailbox.
            float replyDeadline = Time.realtimeSinceStartup + 5f;
            // Real time is used so that a paused or time-scaled game cannot stretch the deadline.
            // A null mailbox counts as nothing pending.
            while ((_bridgeMailbox?.ResponsePending ?? false) && Time.realtimeSinceStartup < replyDeadline)
                yield return null;
            Logger.LogInfo("Orderly lab quit after tool cleanup");
            Application.Quit();
        }

        /// <summary>
        /// Covers a normal application exit that did not go through the lab quit path.
        /// </summary>
        private void OnApplicationQuit() => PrepareToQuit();

        /// <summary>
        /// Final teardown. It repeats PrepareToQuit, which does nothing if cleanup already ran,
        /// then disposes the mailbox, controller and session, releases the static catalogs and
        /// audio, and removes the Harmony patches.
        /// </summary>
        private void OnDestroy()
        {
            PrepareToQuit();
            _bridgeMailbox?.Dispose();
            Controller?.Dispose();
            Session?.Dispose();
            WeakSpotPresentation.Release();
            ToolPoseRig.Release();
            ToolDoorInteraction.Release();
            BuildDoor.ReleaseCatalog();
            ToolCameraRig.Release();
            InputIsolation.Release();
            FortniteCuePlayer.Release();
            FortniteConstructionAudio.Release();
            FortniteDestructionAudio.Release();
            FortniteAudio.Release();
            SourceSectionVisuals.ReleaseCatalog();
            SourceBuildingAssets.Release();
            // Patches are removed only after every subsystem is released, so patched game code
            // stops calling into this mod last.
            _harmony?.UnpatchSelf();
            // Cleared only when this object is still the registered instance.
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Handles at most one lab command per frame. When a command was taken, it always writes
        /// exactly one response, even for unknown or failing commands. The mailbox exists only when
        /// _bridgePath is set, so handlers given _bridgePath always receive a real folder.
        /// </summary>
        private void PollBridge()
        {
            if (_bridgeMailbox == null || !_bridgeMailbox.TryTakeCommand(out string command))
                return;
            // The whole command, including its response write, is timed under the Bridge profiler
            // category when a profiling run is active.
            using (new LabIslandProfile.Sample(LabIslandProfile.Active, LabIslandProfile.Work.Bridge))
            {
            string response;
            // Only the quit command sets this, so the quit starts after its response has been
            // handed to the mailbox.
            bool scheduleQuit = false;
            try
            {
                // Commands are matched by exact ordinal comparison, and the first match wins.
                // Several probe names share one handler, and islandcoconutstart, for example,
                // calls StartIsland(105, Tropics) while islandtropicsstart passes 102. The
                // masscollapseprepare branch matches by prefix and then maps the full text to a
                // material. Anything unmatched answers with "Unknown lab command".
                if (command == "offlinestart") response = LabOfflineSession.Run();
                else if (command == "islandstart") response = LabOfflineSession.StartIsland();
                else if (command == "islandcoconutstart") response = LabOfflineSession.StartIsland(105, Biome.BiomeType.Tropics);
                else if (command == "islandtropicsstart") response = LabOfflineSession.StartIsland(102, Biome.BiomeType.Tropics);
                else if (command == "islandalpinestart") response = LabOfflineSession.StartIsland(105, Biome.BiomeType.Alpine);
                else if (command == "runcyclestart") response = LabRunCycle.Start(this, Session, Controller, false);
                else if (command == "runsoakstart") response = LabRunCycle.Start(this, Session, Controller, true);
                else if (command == "runcycleprobe") response = LabRunCycle.Probe();
                else if (command == "gameplayprofilestart") response = LabGameplayProfile.Start(this, Session, Controller, _bridgePath);
                else if (command == "gameplayprofileprobe") response = LabGameplayProfile.Probe();
                else if (command == "islandprofilestart") response = LabIslandProfile.Start(this, Session, Controller, _bridgePath, false);
                else if (command == "islandidleprofilestart") response = LabIslandProfile.Start(this, Session, Controller, _bridgePath, true);
                else if (command == "islandidleprofilelongstart") response = LabIslandProfile.Start(this, Session, Controller, _bridgePath, true, 300);
                else if (command == "islandprofileprobe") response = LabIslandProfile.Probe();
                else if (command == "audiooverlapstart") response = LabAudioOverlapCheck.Start(this, Session);
                else if (command == "audiooverlapprobe") response = LabAudioOverlapCheck.Probe();
                else if (command == "tooltransitionsstart") response = LabToolTransitions.Start(this, Session, Controller);
                else if (command == "tooltransitionsprobe") response = LabToolTransitions.Probe();
                else if (command == "pickaxecomparisonstart") response = LabPickaxeComparison.Start(this, Session, Controller, false, false);
                else if (command == "pickaxewillowstart") response = LabPickaxeComparison.Start(this, Session, Controller, true, false);
                else if (command == "coconutswapstart") response = LabPickaxeComparison.Start(this, Session, Controller, false, true);
                else if (command == "coconutswapprobe") response = LabPickaxeComparison.Probe();
                else if (command == "balloonembercheck") response = LabBalloonEmbers.Run(_bridgePath);
                else if (command == "balloonswapstart") response = LabBalloonCheck.Start(this);
                else if (command == "balloonswapprobe") response = LabBalloonCheck.Probe();
                else if (command == "pickaxecomparisonprobe") response = LabPickaxeComparison.Probe();
                else if (command == "pickaxewillowprobe") response = LabPickaxeComparison.Probe();
                else if (command == "pickaxerecoverystart") response = LabPickaxeRecovery.Start(this, Session, Controller);
                else if (command == "pickaxeclearancecontrolstart") response = LabPickaxeRecovery.Start(this, Session, Controller, true);
                else if (command == "pickaxeclearanceexamplestart") response = LabPickaxeRecovery.Start(this, Session, Controller, true, true);
                else if (command == "pickaxeclearancecontrolprobe" || command == "pickaxeclearanceexampleprobe") response = LabPickaxeRecovery.Probe();
                else if (command == "pickaxestrikesidestart") response = LabPickaxeRecovery.Start(this, Session, Controller, true, false, side: true);
                else if (command == "pickaxestrikesideprobe") response = LabPickaxeRecovery.Probe();
                else if (command == "pickaxeaviatorstart") response = LabPickaxeRecovery.Start(this, Session, Controller, true, false, "Aviator");
                else if (command == "pickaxegothicstart") response = LabPickaxeRecovery.Start(this, Session, Controller, true, false, "Gothic");
                else if (command == "pickaxeaviatorprobe" || command == "pickaxegothicprobe") response = LabPickaxeRecovery.Probe();
                else if (command == "pickaxerecoveryprobe") response = LabPickaxeRecovery.Probe();
                else if (command == "pickaxeobserverstart") response = LabPickaxeObserver.Start(this, Session, Controller);
                else if (command == "pickaxeobserverprobe") response = LabPickaxeObserver.Probe();
                else if (command == "wooddoorconstructionstart") response = LabWoodDoorConstruction.Start(this, Session);
                else if (command == "wooddoorconstructionprobe") response = LabWoodDoorConstruction.Probe();
                else if (command == "smoke") response = RuntimeSmoke.Run(new Vector3(0f, 2000f, 0f));
                else if (command == "inputsmoke") response = LabValidation.InputCheck(Controller);
                else if (command == "cameracheck") response = LabValidation.CameraCheck();
                else if (command == "aimcheck") response = BuildAimValidation.Run();
                else if (command == "editoverlapcheck") response = BuildAimValidation.RunOverlaps(Session);
                else if (command == "placementsweep") response = PlacementSweepValidation.Run();
                else if (command == "airportwallcheck") response = LabAirportWallCheck.Run(Session, Controller);
                else if (command == "stairwallcheck") response = LabStairWallCheck.Run(Session, Controller);
                else if (command == "airportwallcommit") response = LabAirportWallCheck.VerifyCommit(Session);
                else if (command == "placementcontactcheck") response = PlacementContactValidation.Run();
                else if (command == "simplebuildstart") response = LabSimpleBuildCheck.Start(this, Session, Controller);
                else if (command == "simplebuildprobe") response = LabSimpleBuildCheck.Probe();
                else if (command == "chestcheck") response = ChestValidation.Run();
                else if (command == "containeropenstart") response = LabContainerOpenCheck.Start(this, Session);
                else if (command == "containeropenprobe") response = LabContainerOpenCheck.Probe();
                else if (command == "grapplerinspect") response = LabGrapplerCheck.Inspect();
                else if (command == "grapplercheck") response = LabGrapplerCheck.Verify();
                else if (command == "medmistinspect") response = LabMedMistCheck.Inspect();
                else if (command == "itemrecon") response = LabItemRecon.Run();
                else if (command == "worlditemrecon") response = LabItemRecon.World();
                else if (command == "alpinewindcheck") response = LabAlpineWindShelter.Run();
                else if (command == "alpinewindlivestart") response = LabAlpineWindLive.Start(this);
                else if (command == "alpinewindliveprobe") response = LabAlpineWindLive.Probe();
                else if (command == "campfirestart") response = LabCampfireCheck.Start(this);
                else if (command == "campfireprobe") response = LabCampfireCheck.Probe();
                else if (command == "rebootvanstart") response = LabRebootVanCheck.Start(this);
                else if (command == "rebootvanprobe") response = LabRebootVanCheck.Probe();
                else if (command == "rebootcardstart") response = LabRebootCardCheck.Start(this);
                else if (command == "rebootcardprobe") response = LabRebootCardCheck.Probe();
                else if (command == "itemswapstart") response = LabItemSwapCheck.Start(this);
                else if (command == "itemswapprobe") response = LabItemSwapCheck.Probe();
                else if (command == "dynamitestart") response = LabDynamiteCheck.Start(this);
                else if (command == "dynamiteprobe") response = LabDynamiteCheck.Probe();
                else if (command == "torchstart") response = LabTorchCheck.Start(this);
                else if (command == "torchprobe") response = LabTorchCheck.Probe();
                else if (command == "jetpackstart") response = LabJetpackCheck.Start(this, Controller);
                else if (command == "jetpackprobe") response = LabJetpackCheck.Probe();
                else if (command == "rocketpackstart") response = LabRocketpackCheck.Start(this, Controller);
                else if (command == "rocketpackprobe") response = LabRocketpackCheck.Probe();
                else if (command == "warpfungusstart") response = LabWarpFungusCheck.Start(this);
                else if (command == "warpfungusprobe") response = LabWarpFungusCheck.Probe();
                else if (command == "applestart") response = LabAppleCheck.Start(this);
                else if (command == "appleprobe") response = LabAppleCheck.Probe();
                else if (command == "slapberrystart") response = LabSlapBerryCheck.Start(this);
                else if (command == "slapberryprobe") response = LabSlapBerryCheck.Probe();
                else if (command == "bandagesstart") response = LabBandagesCheck.Start(this);
                else if (command == "bandagesprobe") response = LabBandagesCheck.Probe();
                else if (command == "heldviewstart") response = LabHeldViewAudit.Start(this, Session, Controller, false);
                else if (command == "healingheldstart") response = LabHeldViewAudit.StartHealing(this, Session, Controller);
                else if (command == "heldtoolstart") response = LabHeldViewAudit.Start(this, Session, Controller, true);
                else if (command == "medmistheldstart") response = LabHeldViewAudit.Start(this, Session, Controller, false, 90);
                else if (command == "grapplerheldstart") response = LabHeldViewAudit.Start(this, Session, Controller, false, 100, 167);
                else if (command == "readabilityheldstart") response = LabHeldViewAudit.StartReadability(this, Session, Controller);
                else if (command == "hotbarstart") response = LabHotbarInventoryCheck.Start(this, Session, Controller);
                else if (command == "hotbarprobe") response = LabHotbarInventoryCheck.Probe();
                else if (command == "heldviewprobe") response = LabHeldViewAudit.Probe();
                else if (command == "passportmaterialsstart") response = LabPassportMaterialCheck.Start(this, Controller);
                else if (command == "passportmaterialsprobe") response = LabPassportMaterialCheck.Probe();
                else if (command == "systemdiagnostics") response = LabSystemDiagnostics.Read(Session);
                else if (command == "buildstressstart") response = LabSystemDiagnostics.StartBuildStress(this, Session, false);
                else if (command == "buildsoakstart") response = LabSystemDiagnostics.StartBuildStress(this, Session, true);
                else if (command == "buildstressprobe") response = LabSystemDiagnostics.ProbeBuildStress();
                else if (command == "labunpause") response = LabSystemDiagnostics.Unpause();
                else if (command == "capturehud") response = LabSceneCapture.WithHud("native-ui");
                else if (command == "medmiststart") response = LabMedMistCheck.Start(this);
                else if (command == "medmistprobe") response = LabMedMistCheck.Probe();
                else if (command == "assetcachecheck") response = _assetWarmup.Validate();
                else if (command == "firstusestart") response = LabFirstUse.Start(this, Session,
                    _coldLabAssets, _assetWarmup.Finished);
                else if (command == "firstusedrawstart") response = LabFirstUse.Start(this, Session,
                    _coldLabAssets, _assetWarmup.Finished, true);
                else if (command == "firstuseprobe") response = LabFirstUse.Probe();
                else if (command == "chestmaterialscheck") response = ChestValidation.RunMaterials();
                else if (command == "chestaudiostart") response = ChestAudioValidation.Start(this);
                else if (command == "chestaudioprobe") response = ChestAudioValidation.Probe();
                else if (command == "chestprobe") response = ChestReplacement.Describe();
                else if (command == "groundcheck") response = BuildGroundingValidation.Run();
                else if (command == "terrainfacecheck") response = LabTerrainFaceCheck.Run();
                else if (command == "bindcheck") response = BuildBindingsValidation.Run();
                else if (command == "bindui") response = LabBindingsUiCheck.Open();
                else if (command == "binduiprobe") response = LabBindingsUiCheck.Probe();
                else if (command == "binduicapture") response = LabBindingsUiCheck.Capture();
                else if (command == "binduicomplete") response = LabBindingsUiCheck.Complete();
                else if (command == "binduiverify") response = LabBindingsUiCheck.Verify();
                else if (command == "binduidefaults") response = LabBindingsUiCheck.Defaults();
                else if (command == "binduiconfirmdefaults") response = LabBindingsUiCheck.ConfirmDefaults();
                else if (command == "binduirestore") response = LabBindingsUiCheck.Restore();
                else if (command == "placementcheck") response = PlacementTimingValidation.Run();
                else if (command == "footcheck") response = PlacementFootValidation.Run();
                else if (command == "footplayer") response = LabFootPlayerCheck.Begin(Session, Controller);
                else if (command == "footplayerprobe") response = LabFootPlayerCheck.Probe();
                else if (command == "coneplacement") response = LabConePlacementCheck.Start(this, Session, Controller);
                else if (command == "coneegress") response = LabConePlacementCheck.StartEgress(this, Session, Controller);
                else if (command == "coneplacementprobe") response = LabConePlacementCheck.Probe();
                else if (command == "footbatch") response = LabFootPlayerCheck.BeginBatch(Session, Controller);
                else if (command == "footbatchprobe") response = LabFootPlayerCheck.ProbeBatch();
                else if (command == "footbatchsafe") response = LabFootPlayerCheck.ProbeBatch(true);
                else if (command == "footplayerclear") response = LabFootPlayerCheck.Clear();
                else if (command == "traversalstart") response = LabBuildTraversal.Start(this, Session, Controller);
                else if (command == "traversalprobe") response = LabBuildTraversal.Probe();
                else if (command == "build-ramp-floor-start") response = LabRampFloorPlacement.Start(this, Session, Controller);
                else if (command == "build-ramp-floor-probe") response = LabRampFloorPlacement.Probe();
                else if (command == "lifecyclestart" || command == "lifecyclecapturestart")
                    response = LabBuildLifecycle.Start(this, Session, command == "lifecyclecapturestart");
                else if (command == "lifecycleprobe") response = LabBuildLifecycle.Probe();
                else if (command == "structuralsupportstart") response = LabStructuralSupportCheck.Start(this, Session);
                else if (command == "structuralsupportprobe") response = LabStructuralSupportCheck.Probe();
                else if (command == "mountainsidesupportstart") response = LabMountainsideSupportCheck.Start(this, Session);
                else if (command == "mountainsidesupportprobe") response = LabMountainsideSupportCheck.Probe();
                else if (command == "wallrecordstart") response = LabWallRecording.Start(this, Session);
                else if (command == "wallrepairrecordstart") response = LabWallRecording.Start(this, Session, true);
                else if (command == "wallflashrecordstart") response = LabWallRecording.Start(this, Session, false, true);
                else if (command == "wooddoorrecordstart")
                    response = LabWallRecording.Start(this, Session, false, false, true);
                else if (command == "weakspotstart") response = LabWeakSpotCheck.Start(this, Session);
                else if (command == "weakspotprobe") response = LabWeakSpotCheck.Probe();
                else if (command == "heldweakspotstart") response = LabHeldWeakSpotCheck.Start(this, Session);
                else if (command == "heldweakspotprobe") response = LabHeldWeakSpotCheck.Probe();
                else if (command == "wallrecordprobe") response = LabWallRecording.Probe();
                else if (command == "fifocheck") response = LabPlacementFifoCheck.Begin(Session);
                else if (command == "fifoprobe") response = LabPlacementFifoCheck.Probe(Session);
                else if (command == "fifoclear") response = LabPlacementFifoCheck.Clear(Session);
                else if (command == "queuecheck") response = LabPhysicsCommandCheck.Begin(Session);
                else if (command == "queueprobe") response = LabPhysicsCommandCheck.Probe(Session);
                else if (command == "queueclear") response = LabPhysicsCommandCheck.Clear(Session);
                else if (command == "quit")
                {
                    // Restores the bindings UI, stows tools and clears the physics and foot checks
                    // while the session is still live, before the quit is scheduled.
                    LabBindingsUiCheck.Restore();
                    Controller.StowTools();
                    LabPhysicsCommandCheck.Clear(Session);
                    LabFootPlayerCheck.Clear();
                    response = "Closing the isolated PEAK test session";
                    // The quit itself is deferred to after Respond below, so the closing message
                    // reaches the mailbox first.
                    scheduleQuit = true;
                }
                else if (command == "targethudcheck") response = NativeBuildHud.ValidateTargetPanel(Session);
                else if (command == "floorcheck") response = LabValidation.FloorMaterialCheck();
                else if (command == "swingaudiocheck") response = SwingAudioValidation.Run();
                else if (command == "audioroutingcheck") response = AudioRoutingValidation.Run();
                else if (command == "audiostackcheck") response = AudioStackValidation.Run();
                else if (command == "editmaterialcheck") response = SourceEditMaterial.ValidateAssets();
                else if (command == "editrgbcheck") response = SourceEditMaterial.ValidateRenderedRgb();
                else if (command == "editdepthcheck") response = LabEditDepthValidation.Run();
                else if (command == "wallmaskcheck") response = LabWallConstructionMask.Run(_bridgePath);
                else if (command == "editcuecheck") response = EditAudioValidation.Run(Session);
                else if (command == "editconstructioncheck") response = EditConstructionValidation.Run(Session);
                else if (command == "edittoolcheck") response = LabEditToolCheck.Run(Session, Controller);
                else if (command == "directstructurestart") response = LabDirectStructureCheck.Start(this, Session, Controller);
                else if (command == "directstructureprobe") response = LabDirectStructureCheck.Probe();
                else if (command == "editconfirmationstart") response = LabEditConfirmation.Start(this, Session, Controller);
                else if (command == "editconfirmationprobe") response = LabEditConfirmation.Probe();
                else if (command == "editsmoke") response = LabValidation.EditCheck(Session);
                else if (command == "editinteractioncheck") response = EditInteractionValidation.Run(Session);
                else if (command == "cuecheck") response = FortniteCuePlayer.ValidateCatalog();
                else if (command == "destructioncheck") response = FortniteDestructionAudio.Validate();
                else if (command == "constructioncheck") response = FortniteConstructionAudio.Validate();
                else if (command == "audiosmoke") response = LabValidation.AudioCheck();
                else if (command == "sectionlifecycle") response = SourceSectionValidation.Run();
                else if (command == "buildinglodcheck") response = SourceBuildingLodValidation.Run();
                else if (command == "sectioncheck") response = SourceSectionVisuals.ValidateCatalog();
                else if (command == "sourcecheck") response = LabValidation.SourceCheck();
                else if (command == "poseon") { ToolPoseRig.Enabled = true; response = ToolPoseRig.Describe(); }
                else if (command == "poseoff")
                {
                    // Disabling the rig alone leaves the current pose applied, so it is also
                    // released, and the response then describes the resulting state.
                    ToolPoseRig.Enabled = false;
                    ToolPoseRig.Release();
                    response = ToolPoseRig.Describe();
                }
                else if (command == "poseprobe") response = ToolPoseRig.Describe();
                else if (command == "posecheck") response = ToolPoseRig.ValidateSourceData();
                else if (command == "labaudiocheck") response = LabAudioSilence.Validate();
                else if (command.StartsWith("masscollapseprepare", StringComparison.Ordinal)) response = LabMassCollapse.Prepare(
                    this, Session, Controller, _bridgePath, command switch
                    {
                        "masscollapseprepare" => PeakFortnite.Core.BuildMaterial.Wood,
                        "masscollapseprepare brick" => PeakFortnite.Core.BuildMaterial.Brick,
                        "masscollapseprepare metal" => PeakFortnite.Core.BuildMaterial.Metal,
                        _ => throw new InvalidOperationException("Unknown mass collapse material"),
                    });
                else if (command == "masscollapsebreak") response = LabMassCollapse.Break();
                else if (command == "masscollapseprobe") response = LabMassCollapse.Probe();
                else if (command == "fingercheck") response = SourceFingerPoses.ValidateLoaded();
                else if (command == "fingergripcheck") response = LabFingerGripValidation.Run();
                else if (command == "doorsmoke") response = DoorValidation.Run();
                else if (command == "harvestsmoke") response = LabValidation.HarvestCheck(Session);
                else if (command == "restoreworld") response = LabValidation.RestoreLabWorld(Session, System.IO.Path.Combine(_bridgePath, "world-backup.json"));
                else if (command == "probe")
                {
                    // A one-line status with scene, character presence, grid initialization, piece
                    // count, network authority, focus, batch and graphics mode, loading and
                    // notice, followed by the serialized world snapshot.
                    response =
                        "scene=" + SceneManager.GetActiveScene().name +
                        " character=" + (Character.localCharacter != null) +
                        " grid=" + Session.Initialized +
                        " pieces=" + Session.World.Pieces.Count +
                        " authority=" + Session.Network.IsAuthority +
                        " focused=" + Application.isFocused +
                        " batch=" + Application.isBatchMode +
                        " graphics=" + SystemInfo.graphicsDeviceType +
                        " loading=" + LoadingScreenHandler.loading +
                        " notice=" + Session.Notice +
                        "\n" + BuildSerializer.Serialize(Session.World.Snapshot());
                }
                else if (command == "handprobe")
                    response = LabHandPoseSource.Run();
                else if (command == "handskincheck")
                    response = LabHandSkinInfluence.Run();
                else if (command == "capturescene")
                    response = LabSceneCapture.Run();
                else if (command == "fogcomparison")
                    response = LabFogComparison.Run();
                else if (command == "labedit")
                {
                    // Starts an edit through the controller's lab entry point and reports whether
                    // editing actually became active.
                    Controller.LabBeginEdit();
                    response = "Automatic lab edit: active=" + Controller.Editing;
                }
                else if (command == "builder")
                {
                    // Opens the builder the same way the toggle key would, through
                    // SetActive(true).
                    Controller.SetActive(true);
                    response = "Builder opened";
                }
                else if (command == "pickaxe")
                {
                    // Equips the pickaxe through the controller, replacing whatever tool was
                    // selected.
                    Controller.SelectPickaxe();
                    response = "Pickaxe selected";
                }
                else if (command == "stow")
                {
                    // Puts every build tool away, as the quit and openarea commands also do.
                    Controller.StowTools();
                    response = "Tools stowed";
                }
                else if (command == "inspectfront")
                {
                    // A yaw of 180 orbits the tool camera to face the character's front, and
                    // inspectrear sets it back to 0 for the normal rear view.
                    ToolCameraRig.LabOrbitYaw = 180f;
                    response = "Offline tool front inspection camera";
                }
                else if (command == "inspectrear")
                {
                    ToolCameraRig.LabOrbitYaw = 0f;
                    response = "Normal tool rear camera restored";
                }
                else if (command == "demowalls")
                    response = LabBuildingDemo.Walls(Session, Controller);
                else if (command == "demotower")
                    response = LabBuildingDemo.Tower(Session, Controller);
                else if (command == "demoprobe")
                    response = LabBuildingDemo.Probe(Session);
                else if (command == "demodamage")
                    response = LabBuildingDemo.Damage(Session, false);
                else if (command == "demodestroy")
                    response = LabBuildingDemo.Damage(Session, true);
                else if (command == "democollapse")
                    response = LabBuildingDemo.Collapse(Session);
                else if (command == "demoreset")
                    response = LabBuildingDemo.Reset(Session);
                else if (command == "testswing")
                {
                    // Starts the controller's scripted swing. The response text gives its duration
                    // as four seconds.
                    Controller.LabSwing();
                    response = "Four-second local swing validation started";
                }
                else if (command == "thirdperson")
                {
                    // Switches the tool camera to its shoulder view; firstperson below turns it
                    // off again.
                    ToolCameraRig.ThirdPersonEnabled = true;
                    response = "Tool shoulder camera enabled";
                }
                else if (command == "firstperson")
                {
                    ToolCameraRig.ThirdPersonEnabled = false;
                    response = "Tool first-person camera enabled";
                }
                else if (command == "openarea")
                {
                    // Refuses to run in a networked room unless Photon is in offline mode. The
                    // thrown exception becomes a "FAIL" response like any other handler failure.
                    if (Session.Network.InRoom && !Photon.Pun.PhotonNetwork.OfflineMode)
                        throw new InvalidOperationException("Offline lab only");
                    // Needs a loaded local character; without one the command fails with a hint to
                    // load the Airport scene.
                    Character local = Character.localCharacter;
                    if (local == null)
                        throw new InvalidOperationException("Load Airport first");
                    // Tools are stowed before the character is moved, so no held tool is carried
                    // along mid-action.
                    Controller.StowTools();
                    // Shifts every ragdoll rig 12 metres along world forward, which is the world Z
                    // axis and not the character's facing.
                    local.refs.ragdoll.MoveAllRigsInDirection(Vector3.forward * 12f);
                    // Resets the look angles so the view starts level and straight ahead after the
                    // move.
                    local.data.lookValues = Vector2.zero;
                    response = "Moved local offline test character into the forward viewing area";
                }
                else if (command == "labkeyboard")
                    response = LabInputDevice.Start();
                else if (command == "labkeyboardclear")
                    response = LabInputDevice.Clear();
                else if (command == "toolprobe")
                    response = "build=" + Controller.Active + " pickaxe=" + Controller.PickaxeEquipped +
                        " held=" + (Character.localCharacter?.data?.currentItem != null
                            ? Character.localCharacter.data.currentItem.name : "none") +
                        " camera=" + ToolCameraRig.Describe();
                else response = "Unknown lab command";
            }
            catch (Exception ex)
            {
                // Any handler exception is turned into "FAIL " followed by the full exception
                // text, including its stack trace. For example, "masscollapseprepare wood" hits
                // the switch's default arm and replies with the InvalidOperationException for an
                // unknown mass collapse material.
                response = "FAIL " + ex;
            }

            // Called exactly once for every command taken this frame, whether the handler
            // succeeded, failed or was unknown.
            _bridgeMailbox.Respond(response);
            // Starts the quit only after the response is queued. QuitAfterCleanup then waits for
            // the mailbox to finish sending it, for up to five seconds.
            if (scheduleQuit)
                RequestLabQuit();
            }
        }
    }
}
