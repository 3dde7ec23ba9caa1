/*
 * Checks the plug-in's tool HUD and its building keybindings inside the running game that the
 * shared PluginHost fixture drives. The HUD helpers find the HUD root by its fixed child name
 * under the game's HUD canvas and read its TextMeshPro labels by object name. The tests act
 * through host.Send commands, key presses and the game's own static flags, and they check the
 * reply prefixes and the values on screen. Each test puts the state back in a finally block, so
 * later tests in the collection start from the default bindings, no demo world, no loading flag
 * and a closed pause menu.
 */
using System;
using System.Globalization;
using System.Linq;
using PeakFortnite.Core;
using PeakFortnite.Example;
using PeakFortnite.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace PeakFortnite.Tests.Jobs
{
    /// <summary>
    /// Every test class in the "Plugin" collection shares one PluginHost and none of them run in
    /// parallel, because they all change the same live game.
    /// </summary>
    [Collection("Plugin")]
    public class HudAndBindingsTests(PluginHost host)
    {
        /// <summary>The plug-in's tool HUD, built on the game's HUD canvas.</summary>
        static GameObject HudRoot() => GUIManager.instance.hudCanvas.transform.Cast<Transform>()
            .Single(child => child.name == "Fortnite tools - native PEAK HUD").gameObject;

        /// <summary>
        /// Inactive labels are searched too; Single throws when a name matches no label or more
        /// than one, so a missing or duplicated label fails the test.
        /// </summary>
        static string HudText(string name) => HudRoot().GetComponentsInChildren<TextMeshProUGUI>(true).Single(text => text.name == name).text;

        /// <summary>
        /// Used by the rebinds test to read the toggle's effective path and to set and clear
        /// overrides on it.
        /// </summary>
        static InputAction Toggle() => BuildBindings.GetAction(BuildBindings.ToggleBuilder);

        /// <summary>Leaves the pause menu as a player does: back out of the controls pages, then resume.</summary>
        static void ClosePauseMenu()
        {
            // Returning early lets this run from a finally block whether or not the menu was ever
            // opened.
            if (!GUIManager.InPauseMenu) return;
            // Because inactive objects are excluded, only a controls page that is on screen is
            // found; null means the main pause page is already showing.
            var page = UnityEngine.Object.FindObjectsByType<PauseMenuControlsPage>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();
            if (page != null) page.backButton.onClick.Invoke();
            // If the first back press still leaves the controls page active in the hierarchy, a
            // second press backs out once more before resume is pressed.
            if (page != null && page.gameObject.activeInHierarchy) page.backButton.onClick.Invoke();
            GUIManager.instance.pauseMenuMainPage.resumeButton.onClick.Invoke();
            // Two frames let the resume take effect before callers check GUIManager.InPauseMenu.
            LabHost.Step(2);
        }

        [Fact]
        public void The_HUD_shows_the_materials_and_the_aimed_piece()
        {
            // The plug-in's own target-HUD self-check must pass before the on-screen values are
            // compared.
            Assert.StartsWith("PASS native target HUD", host.Send("targethudcheck"));
            var controller = Plugin.Instance.Controller;
            var session = Plugin.Instance.Session;
            var inventory = session.World.Inventories[session.Network.LocalActor];
            // Both local functions list wood, brick and metal in the same order, so Assert.Equal
            // compares each HUD label with the matching inventory count.
            string[] Materials() => new[] { HudText("wood amount"), HudText("brick amount"), HudText("metal amount") };
            string[] Held() => new[] { BuildMaterial.Wood, BuildMaterial.Brick, BuildMaterial.Metal }.Select(m => inventory.Get(m).ToString()).ToArray();
            Assert.StartsWith("Original-material construction demo started", host.Send("demowalls"));
            try
            {
                // B toggles the builder, so it is pressed only when the builder is off.
                if (!controller.Active) PluginHost.Press(Key.B);
                Assert.True(controller.Active);
                Assert.Equal(Held(), Materials());
                Assert.DoesNotContain("300", Materials());

                var (id, _, edit) = controller.TargetHudState;
                Assert.True(session.World.Pieces.TryGetValue(id, out var piece));
                // Both numbers use the invariant "0.#" format, e.g. Health 87.5 and MaxHealth 150
                // give "87.5 / 150 HP".
                Assert.Equal(piece.Health.ToString("0.#", CultureInfo.InvariantCulture) + " / " + piece.MaxHealth.ToString("0.#", CultureInfo.InvariantCulture) + " HP", HudText("Target HP"));
                // The prompt is built from the Edit action's current label, so it changes when
                // that binding is rebound.
                Assert.Equal(BuildBindings.Label(BuildBindings.Edit) + "  Edit", edit);

                Assert.Equal("Original pre-demo world/resources restored", host.Send("demoreset"));
                // Two frames let the HUD refresh after the reset before its labels are read.
                LabHost.Step(2);
                Assert.Equal(new[] { "300", "300", "300" }, Materials());
                Assert.Equal(0, controller.TargetHudState.State);
            }
            finally
            {
                // Turns the builder off first, then resets the demo and stows, even when an
                // assertion above failed.
                if (controller.Active) PluginHost.Press(Key.B);
                host.Send("demoreset");
                host.Send("stow");
            }
        }

        [Fact]
        public void The_HUD_hides_during_a_loading_screen()
        {
            // Lets the HUD settle before its visible state is read.
            LabHost.Step(2);
            Assert.True(HudRoot().activeSelf);
            // Sets the game's static loading flag directly; the finally block clears it so a
            // failed assertion can't leave the game marked as loading.
            LoadingScreenHandler.loading = true;
            try
            {
                LabHost.Step(2);
                Assert.False(HudRoot().activeSelf);
            }
            finally { LoadingScreenHandler.loading = false; }
            LabHost.Step(2);
            // The HUD must come back once the flag is cleared and a few frames have run.
            Assert.True(HudRoot().activeSelf);
        }

        [Fact]
        public void A_building_binding_is_changed_saved_and_restored_in_the_pause_menu()
        {
            // The backend self-check runs before the menu flow.
            Assert.StartsWith("PASS native building keybind backend", host.Send("bindcheck"));
            string rebinds = PlayerPrefs.GetString("rebinds", "");
            try
            {
                Assert.StartsWith("Opened native pause menu", host.Send("bindui"));
                // Each bindui call moves one step deeper: the first opens the pause menu, the
                // second opens the Controls page.
                Assert.StartsWith("Opened native PEAK Controls page", host.Send("bindui"));
                Assert.StartsWith("PASS native Controls section", host.Send("binduiprobe"));
                Assert.StartsWith("Native own-row rebind capture opened", host.Send("binduicapture"));
                // The command queues T as the captured key, so the toggle's label becomes "T" and
                // the saved string gains a "<Keyboard>/t" path.
                Assert.StartsWith("Queued in-game keyboard T", host.Send("binduicomplete"));
                Assert.StartsWith("PASS native rebind flow", host.Send("binduiverify"));
                Assert.Equal("T", BuildBindings.Label(BuildBindings.ToggleBuilder));
                Assert.Contains("<Keyboard>/t", PlayerPrefs.GetString("rebinds", ""));
                Assert.StartsWith("Native building defaults confirmation opened", host.Send("binduidefaults"));
                Assert.StartsWith("PASS native building defaults confirmation/reset", host.Send("binduiconfirmdefaults"));
                // Confirming the building defaults puts the toggle back to B.
                Assert.Equal("B", BuildBindings.Label(BuildBindings.ToggleBuilder));
            }
            finally
            {
                // Restoring is asserted even after a failure; the pause menu is closed afterwards.
                Assert.Equal("Native keybind UI fixture restored original settings", host.Send("binduirestore"));
                ClosePauseMenu();
            }
            Assert.False(GUIManager.InPauseMenu);
            Assert.Equal(rebinds, PlayerPrefs.GetString("rebinds", ""));
        }

        [Fact]
        public void The_bindings_menu_steps_refuse_to_run_out_of_order()
        {
            // The menu must be closed, so every step below is called out of order.
            Assert.False(GUIManager.InPauseMenu);
            // Each step refuses with a reason instead of acting when the step before it has not
            // run.
            Assert.Contains("Native Controls page is not active", host.Send("binduiprobe"));
            Assert.Contains("Native capture not active for own toggle", host.Send("binduicomplete"));
            Assert.Contains("Capture fixture must snapshot settings first", host.Send("binduidefaults"));
            Assert.Equal("No native keybind UI fixture to restore", host.Send("binduirestore"));
            LoadingScreenHandler.loading = true;
            // Opening the menu is refused while the loading flag is set; the finally block clears
            // the flag again.
            try { Assert.Contains("Load offline Airport first", host.Send("bindui")); }
            finally { LoadingScreenHandler.loading = false; }
            // None of the refused calls may have opened the pause menu.
            Assert.False(GUIManager.InPauseMenu);
        }

        [Fact]
        public void Saved_rebinds_load_only_the_own_entries_and_a_damaged_save_keeps_the_defaults()
        {
            // Remembers whether the key existed so the finally block can delete it again instead
            // of leaving an empty string.
            bool had = PlayerPrefs.HasKey("rebinds");
            string saved = PlayerPrefs.GetString("rebinds", "");
            // A game-owned action whose binding id is put in the save to show that foreign entries
            // are not applied.
            InputAction jump = InputSystem.actions.FindAction("Jump");
            // Writes the save, then releases and re-initializes BuildBindings so the new string is
            // read; registration must succeed each time.
            static void Reload(string rebinds)
            {
                PlayerPrefs.SetString("rebinds", rebinds);
                BuildBindings.Release();
                BuildBindings.Initialize();
                Assert.True(BuildBindings.EnsureRegistered());
            }
            try
            {
                // Malformed JSON keeps the toggle on its default "<Keyboard>/b" and writes a
                // warning to the host log.
                Reload("{damaged");
                Assert.Equal("<Keyboard>/b", Toggle().bindings[0].effectivePath);
                Assert.Contains("Saved building keybinds unavailable", host.Log);

                // Ids match whatever their case; the game's own entries are left to the game.
                string toggleId = BuildBindingCatalog.StableId("binding", BuildBindings.ToggleBuilder).ToString().ToUpperInvariant();
                // The save holds the toggle entry with an upper-cased id set to K and a Jump entry
                // set to J; only the toggle changes.
                Reload("{\"bindings\":[{\"id\":\"" + toggleId + "\",\"path\":\"<Keyboard>/k\"},{\"id\":\"" + jump.bindings[0].id + "\",\"path\":\"<Keyboard>/j\"}]}");
                Assert.Equal("K", BuildBindings.Label(BuildBindings.ToggleBuilder));
                Assert.Null(jump.bindings[0].overridePath);

                // An empty override path leaves the toggle with no key, and its label reads
                // "Unbound".
                Toggle().ApplyBindingOverride(0, "");
                Assert.Equal("Unbound", BuildBindings.Label(BuildBindings.ToggleBuilder));
                // Mouse bindings get short labels: "LMB" for Place and "RMB" for SimpleWall.
                Assert.Equal("LMB", BuildBindings.Label(BuildBindings.Place));
                Assert.Equal("RMB", BuildBindings.Label(BuildBindings.SimpleWall));
            }
            finally
            {
                // The null-conditional lets cleanup continue if no toggle action is registered;
                // the saved prefs are then put back as they were.
                Toggle()?.RemoveAllBindingOverrides();
                if (had) PlayerPrefs.SetString("rebinds", saved); else PlayerPrefs.DeleteKey("rebinds");
            }
            // Once its override is cleared, the toggle's label is B again.
            Assert.Equal("B", BuildBindings.Label(BuildBindings.ToggleBuilder));
        }
    }
}
