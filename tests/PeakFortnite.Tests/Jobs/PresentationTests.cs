/*
 * Checks that the plug-in's Harmony patches cover exactly the listed game methods, and that
 * chests, the respawn van, fruit and dynamite either attach their presentations or keep the native
 * look when art is missing. Every test uses the one shared PluginHost, so the engine's static
 * state and the mailbox carry over between tests. Each test builds its GameObjects, runs frames
 * with LabHost.Step, asks the mailbox through host.Send, and reads only the log written after an
 * offset it records. It then destroys its objects in finally blocks so later tests start from the
 * same scene.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PeakFortnite.Example;
using PeakFortnite.Runtime;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakFortnite.Tests.Jobs
{
    /// <summary>
    /// Joining the "Plugin" collection gives this class the shared PluginHost instance, and xUnit
    /// runs it one after another with the other job tests that touch the same static engine state.
    /// </summary>
    [Collection("Plugin")]
    public class PresentationTests(PluginHost host)
    {
        /// <summary>
        /// Harmony owner id that filters patches down to this plug-in's own; it is the same id as
        /// the config file name PluginHost writes.
        /// </summary>
        const string Owner = "vellavan.peak.fortnitebuilding";

        /// <summary>The 93 game methods of shared/survey/patch-targets.txt (the compiler-made coroutine by its name up to '|').</summary>
        static readonly string[] Targets = (
            "<<OnItemThrown>g__CheckVelocityForTrailRoutiine.MoveNext AchievementManager.AddToRunBasedInt AchievementManager.LocalCharacterHitByTrap " +
            "AchievementManager.SetSteamStatInternal AchievementManager.TestLuggageOpened AchievementManager.ThrowAchievement Action_Balloon.RunAction " +
            "Action_ReduceUses.ReduceUsesRPC Action_ReduceUses.RunAction Backpack.Start BackpackData.AddItem Campfire.Awake Character.PlayPoofVFX " +
            "Character.RPCA_ReviveAtPosition Character.WarpPlayer CharacterAnimations.ConfigureIK CharacterAnimations.HandleIK CharacterBalloons.RemoveBalloon " +
            "CharacterInput.HotbarKeyIsPressed CharacterInput.HotbarKeyWasPressed CharacterInput.Sample CharacterItems.DoDropping CharacterItems.DoSwitching " +
            "CharacterItems.DoUsing CharacterItems.DropItemFromSlotRPC CharacterItems.DropItemRpc CharacterItems.EquipSlot CharacterItems.GetItemHoldForward " +
            "CharacterItems.GetItemHoldUp CharacterItems.OnPickupAccepted CharacterItems.UpdateClimbingSpikeUse CharacterMovement.JetpackRPC " +
            "CharacterRagdoll.RotateCharacter Constructable.TryUpdatePreview Dynamite.EnableFlareVisuals Dynamite.RPC_Explode Flare.LightFlare Flare.Update " +
            "HideTheBody.Update Interaction.DoInteractableRaycasts Interaction.DoInteraction Item.AddPhysics Item.Awake Item.FinishCastPrimary " +
            "Item.OnPlayerEnteredRoom Item.SetItemInstanceDataRPC Item.SetKinematic Item.SetState ItemCooking.CookVisually ItemCooking.CookingExplodeImpl " +
            "ItemCooking.UpdateCookedBehavior ItemImpactSFX.OnCollisionEnter Lantern.LightLantern Lantern.OnPhotonSerializeView Luggage.Awake Luggage.Center " +
            "Luggage.GetInteractTime Luggage.OnCharacterRegistered Luggage.OpenLuggageRPC LuggageCursed.Interact_CastFinished MainCamera.Update " +
            "MainCameraMovement.LateUpdate MountainProgressHandler.MarkBiomeSkipped PauseMenuControlsPage.BackClicked PauseMenuControlsPage.GetFirstSelectedGameObject " +
            "PauseMenuControlsPage.OnDeviceChange PauseMenuControlsPage.OnEnable PauseMenuControlsPage.OnResetClicked PauseMenuHandler.Update " +
            "PauseMenuRebindButton.OnRebindClicked PauseMenuRebindButton.UpdateBindingVisuals PauseMenuRebindKeyPage.OnPageEnter Player.RPCRemoveItemFromSlot " +
            "Quicksave.get_SavePath Rebinding.LoadRebindingsFromFile ReconnectData.CreateFromCharacter RescueHook.Fire RescueHook.RPCA_RescueCharacter " +
            "RescueHook.RPCA_RescueWall RespawnChest.RespawnAllPlayersHere RespawnChest.SpawnItems RespawnChest.get_RandomRevivePoint RocketFX.RocketExtinguish " +
            "RocketFX.RocketFire RocketFX.RocketLight SFX_PlayOneShot.PlayOneShot Spawner.InitializePhysics TiedBalloon.FixedUpdate TiedBalloon.RPC_Init " +
            "TiedBalloonCollision.OnCollisionEnter ToolCameraRig.Tick WarpOnThrow.OnCollisionEnter WindChillZone.ApplyStatus").Split(' ');

        /// <summary>
        /// Builds "Type.Method" keys in the form used by Targets, cutting a declaring type's name
        /// at its first '|'. For example, a type "A|1" with method MoveNext gives "A.MoveNext", and
        /// a name with no '|' is kept whole.
        /// </summary>
        static string Key(MethodBase method) => method.DeclaringType.Name.Split('|')[0] + "." + method.Name;

        [Fact]
        public void Every_patch_target_is_patched_by_the_plugin()
        {
            // For each patched method in the process, gathers the distinct patch classes this
            // owner applied across prefixes, postfixes, transpilers and finalizers. Distinct
            // counts a class with several patch kinds on one method once. Methods patched only by
            // other owners end up with no classes and are dropped.
            var owned = Harmony.GetAllPatchedMethods()
                .Select(method => (method, patches: Harmony.GetPatchInfo(method)))
                .Select(p => (p.method, classes: p.patches.Prefixes.Concat(p.patches.Postfixes).Concat(p.patches.Transpilers).Concat(p.patches.Finalizers)
                    .Where(patch => patch.owner == Owner).Select(patch => patch.PatchMethod.DeclaringType).Distinct().ToArray()))
                .Where(p => p.classes.Length > 0).ToArray();
            // Both sides are sorted before the sequences are compared, so the check fails on any
            // target left unpatched, any extra patched method, or a method counted twice.
            Assert.Equal(Targets.OrderBy(t => t), owned.Select(p => Key(p.method)).OrderBy(t => t));
            // Each patch class on each of its targets: 143 bindings (three classes serve two targets each).
            Assert.Equal(143, owned.Sum(p => p.classes.Length));
        }

        [Fact]
        public void Chests_keep_the_native_luggage_without_their_art_and_the_reboot_van_attaches()
        {
            // Gold (and Blue) are not ready in assets/chests (their glow needs the chest material bundle): the luggage stays native.
            const string unattached = "source chests=0 catalog=3 ready source variants; incomplete variants retain native luggage";
            // The reply is compared word for word here and again after the chest opens, so opening
            // must not change the catalog or attach a source chest.
            Assert.Equal(unattached, host.Send("chestprobe"));

            var luggage = new GameObject("Luggage");
            luggage.transform.position = new Vector3(40f, 0.5f, 40f);
            luggage.AddComponent<BoxCollider>();
            var native = luggage.AddComponent<Luggage>(); // Awake and its patch run here
            var van = new GameObject("Respawn statue");
            van.transform.position = new Vector3(-40f, 0f, -40f);
            van.AddComponent<RespawnChest>();
            // The log length is taken after the van has woken, so the warning checked below must
            // come from the van's fit during the later frames.
            int logStart = host.Log.Length;
            try
            {
                // A kind is chosen for this luggage even though no ChestPresentation attaches to
                // it.
                Assert.Equal("Gold", ChestReplacement.KindFor(native));
                Assert.Null(luggage.GetComponent<ChestPresentation>());
                // Center and GetInteractTime are patch targets; with no presentation attached they
                // still give the native position and interactTime.
                Assert.Equal(native.transform.position, native.Center());
                Assert.Equal(native.interactTime, native.GetInteractTime(null));
                native.Interact_CastFinished(null); // the opening RPC and its patch
                Assert.True(native.IsOpen);
                Assert.Null(luggage.GetComponent<ChestPresentation>());
                Assert.Equal(unattached, host.Send("chestprobe"));

                // The respawn chest gets its van presentation on Awake; its fit then finds no art and keeps the statue.
                var presentation = van.GetComponent<RebootVanPresentation>();
                Assert.NotNull(presentation);
                // A few frames let the van run its fit before FitResult is read.
                LabHost.Step(5);
                Assert.StartsWith("native statue retained: ", presentation.FitResult);
                Assert.Null(presentation.Surface);
                Assert.Contains("[Warning] Original Reboot Van unavailable: ", host.Log.Substring(logStart));

                // The lab's chest check needs a native luggage prefab; given one, its clone stays native, which the check refuses.
                var prefab = new GameObject("Luggage prefab");
                prefab.AddComponent<Luggage>();
                // With a native luggage prefab registered, chestcheck gets as far as its fixture
                // and refuses there. The inner finally destroys the prefab even when that
                // assertion fails.
                Resources.Register("j6/Luggage", prefab);
                try
                {
                    Assert.Contains("Chest regression: Gold fixture starts closed behind its source presentation", host.Send("chestcheck"));
                }
                finally { Object.DestroyImmediate(prefab); }
            }
            finally
            {
                // DestroyImmediate removes the objects at once, without waiting for a frame to
                // end, so no later test sees them.
                Object.DestroyImmediate(luggage);
                Object.DestroyImmediate(van);
            }
        }

        [Fact]
        public void Items_attach_their_presentations_as_they_wake_or_keep_the_stock_look_without_art()
        {
            // The offset is taken before either item wakes, so the dynamite warning below can only
            // come from this test's bomb.
            int logStart = host.Log.Length;
            // A foraged fruit gets its eating audio from Item.Awake's patch: no art needed to attach.
            var fruit = new GameObject("Apple Berry Red");
            // Components are added while the object is inactive, so Item.Awake and its patch run
            // only at SetActive(true). By then the PhotonView has a view ID and itemID is set.
            fruit.SetActive(false);
            PhotonNetwork.AllocateViewID(fruit.AddComponent<PhotonView>()); // game items are networked
            var berry = fruit.AddComponent<Item>();
            berry.itemID = 4;
            fruit.SetActive(true);

            // Dynamite fits its Fortnite meshes to the native wick and grip anchors; without them the patch keeps the stock bomb.
            var bomb = new GameObject("Dynamite");
            bomb.SetActive(false);
            var body = new GameObject("Body");
            body.transform.SetParent(bomb.transform, false);
            // This renderer stands for the stock bomb mesh; its forceRenderingOff staying false
            // shows the refused presentation did not hide it.
            var stock = body.AddComponent<MeshRenderer>();
            PhotonNetwork.AllocateViewID(bomb.AddComponent<PhotonView>());
            bomb.AddComponent<Item>();
            bomb.AddComponent<Dynamite>();
            bomb.SetActive(true);
            try
            {
                var eating = fruit.GetComponent<ForagedFruitEatingAudio>();
                Assert.NotNull(eating);
                // Biting it in hand plays the placeholder eating cue.
                berry.itemState = ItemState.Held;
                berry.OnPrimaryStarted();
                Assert.NotNull(eating.Playback);

                LabHost.Step(); // the refused presentation is destroyed at the end of the frame
                Assert.Null(bomb.GetComponent<DynamitePresentation>());
                Assert.False(stock.forceRenderingOff);
                // Reading from logStart keeps warnings from earlier tests out of this check.
                Assert.Contains("[Warning] Original Dynamite unavailable: Native Dynamite wick or grip anchors are unavailable", host.Log.Substring(logStart));

                // The lab's item survey is gated on the author's muted lab and refuses here.
                Assert.Contains("Private batch audio output mute is not active", host.Send("itemrecon"));
            }
            finally
            {
                // Both objects are destroyed at once, so the shared scene holds no extra Item or
                // Dynamite once the test ends.
                Object.DestroyImmediate(fruit);
                Object.DestroyImmediate(bomb);
            }
        }
    }
}
