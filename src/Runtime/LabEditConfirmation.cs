using System;
using System.Collections;
using System.Linq;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Opens, selects and confirms a real wall edit through the lab keyboard and the native frame,
    /// then resets it the same way, checking that the host applies each confirmation.
    /// </summary>
    internal static class LabEditConfirmation
    {
        const int ProfiledCycles = 6;
        static string _result;

        internal static string Start(Plugin owner, BuildSession session, BuilderController controller)
        {
            LabAudioSilence.Validate();
            // The run places and edits a real wall and rolls the world back afterwards, so it
            // needs an empty private world, a ready player, stowed tools and the lab keyboard.
            if (_result == "PENDING" || !Application.isBatchMode
                || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Airport"
                || !BuilderController.PlayerReady() || !session.Initialized || !session.Network.IsAuthority
                || controller.OwnsInput || Keyboard.current == null || MainCamera.instance == null
                || session.World.Pieces.Count != 0 || session.Network.InRoom && !Photon.Pun.PhotonNetwork.OfflineMode)
                throw new InvalidOperationException("A fresh private offline Airport with a ready player and lab keyboard is required");
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run(session, controller)));
            return "STARTED native wall edit confirmation";
        }

        internal static string Probe() => _result ?? "FAIL wall edit confirmation was not started";

        static IEnumerator Observe(IEnumerator run)
        {
            // Disposing the run executes its finally, which restores the world, input and camera.
            using ((IDisposable)run)
                while (true)
                {
                    try { if (!run.MoveNext()) break; }
                    catch (Exception exception) { _result = "FAIL native wall edit confirmation: " + exception.Message; break; }
                    yield return run.Current;
                }
        }

        internal static IEnumerator RunGameplayProfile(BuildSession session, BuilderController controller, LabIslandProfile profile)
        {
            LabAudioSilence.Validate();
            if (profile == null || !Application.isBatchMode || !BuilderController.PlayerReady() || !session.Initialized
                || !session.Network.IsAuthority || controller.OwnsInput || Keyboard.current == null
                || MainCamera.instance == null || session.World.Pieces.Count != 0)
                throw new InvalidOperationException("Edit profiling requires an empty private building session with stowed tools and a lab keyboard");
            return Run(session, controller, profile);
        }

        static IEnumerator Run(BuildSession session, BuilderController controller, LabIslandProfile profile = null)
        {
            var keyboard = Keyboard.current;
            var neutral = new KeyboardState(keyboard.allKeys.Where((KeyControl key) => key.isPressed)
                .Select((KeyControl key) => key.keyCode).ToArray());
            var map = InputSystem.actions.FindActionMap("FortniteBuilding", true);
            string bindings = map.SaveBindingOverridesAsJson();
            var camera = MainCamera.instance.transform;
            var cameraPose = new Pose(camera.position, camera.rotation);
            var movement = camera.GetComponent<MainCameraMovement>();
            bool movementEnabled = movement != null && movement.enabled, thirdPerson = ToolCameraRig.ThirdPersonEnabled;
            var confirmation = controller.EditConfirmation;
            var world = session.World;
            var before = world.Snapshot();
            int actor = session.Network.LocalActor, checks = 0, cycles = profile == null ? 2 : ProfiledCycles;
            void Require(bool condition, string detail)
            {
                checks++;
                if (!condition) throw new InvalidOperationException(detail + "; editing=" + controller.Editing
                    + ", status=" + controller.EditStatus + ", host=" + session.Notice);
            }
            IEnumerator Keys(params Key[] keys)
            {
                // One native frame samples each key state, as the game's own input would.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys));
                yield return null;
            }
            try
            {
                BuildBindings.GetAction("Fortnite_Edit").ApplyBindingOverride("<Keyboard>/f6");
                BuildBindings.GetAction("Fortnite_EditSelect").ApplyBindingOverride("<Keyboard>/f5");
                BuildBindings.GetAction("Fortnite_ConfirmEdit").ApplyBindingOverride("<Keyboard>/f4");
                BuildBindings.GetAction("Fortnite_ResetEdit").ApplyBindingOverride("<Keyboard>/f3");
                // Confirmation comes only from the explicit key, so every step is its own press.
                controller.EditConfirmation = AutoConfirmEdits.None;
                ToolCameraRig.ThirdPersonEnabled = false;
                ToolCameraRig.Release();
                if (movement != null) movement.enabled = false;
                var spec = LabBuildLifecycle.FindWall(session, true);
                Require(spec != null, "No clear wall slot within edit reach of the Scout");
                bool timed = world.Options.TimedConstruction;
                world.Options.TimedConstruction = false;
                BuildPiece piece;
                string reason;
                try { Require(world.TryPlace(actor, spec, out piece, out reason), "The edit wall was rejected: " + reason); }
                finally { world.Options.TimedConstruction = timed; }
                session.Reconcile();
                Require(session.Visuals.ContainsKey(piece.Id), "The edit wall has no visual");
                int full = BuildRules.FullMask(PieceKind.Wall);
                // The bottom-centre tile of the wall face, which the first cycle removes.
                var tile = session.Origin + PieceVisuals.CellPosition(spec.Cell) + new Vector3(2.56f, 0f, 2.56f)
                    + Quaternion.Euler(0f, spec.Rotation * 90f, 0f) * new Vector3(0f, .64f, -2.56f);
                for (int cycle = 0; cycle < cycles; cycle++)
                {
                    bool reset = cycle % 2 == 1;
                    int maskBefore = world.Pieces[piece.Id].Spec.EditMask;
                    profile?.Begin("wall-edit");
                    try
                    {
                        camera.SetPositionAndRotation(Character.localCharacter.Head,
                            Quaternion.LookRotation(tile - Character.localCharacter.Head));
                        profile?.MarkGameplayAction(GameplayAction.WallEditEnter);
                        yield return Keys(Key.F6);
                        yield return Keys();
                        yield return new WaitUntil(() => controller.Editing, TimeSpan.FromSeconds(3), () => { });
                        Require(controller.Editing, "The native Edit action did not open the wall");
                        profile?.MarkGameplayAction(GameplayAction.WallEditSelect);
                        yield return Keys(reset ? Key.F3 : Key.F5);
                        yield return Keys();
                        profile?.MarkGameplayAction(GameplayAction.WallEditConfirm);
                        yield return Keys(Key.F4);
                        yield return Keys();
                        yield return new WaitUntil(() => world.Pieces[piece.Id].Spec.EditMask != maskBefore,
                            TimeSpan.FromSeconds(3), () => { });
                        int mask = world.Pieces[piece.Id].Spec.EditMask;
                        Require(reset ? mask == full : mask != full && BuildRules.ValidMask(PieceKind.Wall, mask),
                            (reset ? "The reset" : "The tile selection") + " was not applied by the host (mask " + mask + ")");
                        profile?.MarkGameplayAction(GameplayAction.WallEditApplied);
                        yield return new WaitUntil(() => !controller.Editing, TimeSpan.FromSeconds(3), () => { });
                        Require(!controller.Editing, "The confirmed edit did not close");
                    }
                    finally
                    {
                        profile?.End();
                    }
                }
                controller.StowTools();
                yield return null;
                Require(!controller.OwnsInput, "The edit cycles left the builder holding input");
                if (profile == null)
                    _result = "PASS native wall edit confirmation: " + checks + " checks; " + cycles
                        + " opened, selected or reset, confirmed and applied through the host";
            }
            finally
            {
                controller.StowTools();
                controller.EditConfirmation = confirmation;
                map.Disable();
                InputActionRebindingExtensions.LoadBindingOverridesFromJson(map, bindings);
                map.Enable();
                InputSystem.QueueStateEvent(keyboard, neutral);
                InputSystem.Update();
                ToolCameraRig.ThirdPersonEnabled = thirdPerson;
                if (movement != null) movement.enabled = movementEnabled;
                camera.SetPositionAndRotation(cameraPose.position, cameraPose.rotation);
                foreach (int id in world.Pieces.Keys) FortniteConstructionAudio.End(id);
                before.Now = world.Now;
                if (world.ApplySnapshot(before, out string restoreError)) session.Reconcile();
                else Debug.LogWarning("Wall edit confirmation could not restore the world: " + restoreError);
            }
        }
    }
}
