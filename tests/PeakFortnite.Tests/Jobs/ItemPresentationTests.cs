/*
 * Builds small item prefabs and level objects in code, registers them where the game resolves
 * items, spawns them through Photon room instantiation, and then drives each one through the
 * game's own methods and the local character. Prefab, Asset and the test's campfire are built
 * while inactive and activated last, so every component and field is in place before Unity runs
 * Awake. Each item family is checked by asserting that a presentation component was attached and
 * that one use produced its cue playback or model change. Objects the test creates are collected
 * in _made and the spent list, and the finally block destroys them and clears the character's held
 * item and look angles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PeakFortnite.Example;
using PeakFortnite.Runtime;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace PeakFortnite.Tests.Jobs
{
    /// <summary>
    /// Items made as the game makes them (a networked prefab under "0_Items/", in the item database) get their
    /// presentations from the placeholder data, and one use of each family runs the presentation's own code.
    /// </summary>
    [Collection("Plugin")]
    public class ItemPresentationTests(PluginHost host)
    {
        /// <summary>
        /// Holds the prefab roots, the campfire and the effigy preview object for destruction in
        /// the finally block; objects built by Asset are not added here.
        /// </summary>
        readonly List<Object> _made = new();
        /// <summary>
        /// The local player's character, which every item in this test is held, used or worn by.
        /// </summary>
        static Character Me => Character.localCharacter;

        /// <summary>A game item prefab: built inactive, registered as the item resource and database entry, then left active.</summary>
        GameObject Prefab(string name, ushort id, Action<GameObject> build, Func<GameObject, Item> item = null)
        {
            // The object stays inactive until the end, so itemID and the build callback's
            // components are set before any Awake runs.
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            // The optional factory lets a test make a subclass such as Backpack instead of a plain
            // Item; the returned component is the one that gets the id.
            var made = item != null ? item(go) : go.AddComponent<Item>();
            made.itemID = id;
            build(go);
            // Registered under "0_Items/" plus the name, and by index in the item lookup under its
            // id, so Spawn and AddItem can find it.
            Resources.Register("0_Items/" + name, go);
            ItemDatabase.itemLookup[id] = made;
            go.SetActive(true);
            _made.Add(go);
            return go;
        }

        /// <summary>A stock mesh part; a solid one keeps its box collider or gets a mesh collider.</summary>
        static GameObject Part(string name, GameObject parent, Vector3 position, Vector3 size, bool solid = false, bool mesh = false)
        {
            // CreatePrimitive gives a cube with a box collider: solid keeps the box, solid plus
            // mesh swaps it for a mesh collider, mesh alone also ends with a mesh collider, and
            // neither flag leaves no collider.
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = position;
            part.transform.localScale = size;
            // DestroyImmediate removes the box at once, so the mesh collider added next is the
            // part's only collider.
            if (!solid || mesh) Object.DestroyImmediate(part.GetComponent<Collider>());
            if (mesh) part.AddComponent<MeshCollider>().sharedMesh = part.GetComponent<MeshFilter>().sharedMesh;
            return part;
        }

        /// <summary>The native grip anchors, each with its palm marker.</summary>
        static void Hands(GameObject item)
        {
            // The left anchor sits at x −0.15 and the right at +0.15, each with a 0.05 palm cube
            // that has no collider.
            foreach (var (side, x) in new[] { ("Hand_L", -0.15f), ("Hand_R", 0.15f) })
            {
                var hand = new GameObject(side);
                hand.transform.SetParent(item.transform, false);
                hand.transform.localPosition = new Vector3(x, 0f, 0f);
                Part("Palm", hand, Vector3.zero, Vector3.one * 0.05f);
            }
        }

        /// <summary>
        /// Like Prefab but registered under "Assets/" with no item id, and not tracked in _made.
        /// </summary>
        static GameObject Asset(string name, Action<GameObject> build)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            build(go);
            Resources.Register("Assets/" + name, go);
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Spawns by prefab name, so the name must match one registered by Prefab.
        /// </summary>
        static Item Spawn(string name, Vector3 at) => PhotonNetwork.InstantiateItemRoom(name, at, Quaternion.identity, false).GetComponent<Item>();

        static void Hold(Item item)
        {
            // SetState is not public, so it is called by reflection with the Held state and the
            // character, and then the character's current item is set to match.
            AccessTools.Method(typeof(Item), "SetState").Invoke(item, new object[] { ItemState.Held, Me });
            Me.data.currentItem = item;
        }

        /// <summary>
        /// True when any cue runner in the scene has at least one source playing the named action.
        /// </summary>
        static bool Sounding(string action) => Object.FindObjectsByType<FortniteCuePlayer.CueRunner>(FindObjectsSortMode.None)
            .Any(runner => runner.ActionSources(action).Length > 0);

        /// <summary>
        /// An SFX instance whose only clip is the "silent" clip, used where an item needs a stock
        /// sound to replace.
        /// </summary>
        static SFX_Instance Sound(string name) => new SFX_Instance { name = name, clips = new[] { FortniteAudio.Find("silent") } };

        [Fact]
        public void Listed_items_attach_their_presentations_and_one_use_of_each_family_runs_their_own_code()
        {
            // Only log text written after this point is checked for exceptions at the end.
            int logStart = host.Log.Length;
            var spent = new List<Item>();
            try
            {
                // Dynamite: held and pickup bundles; lit in hand, its fuse and explosion cues replace the stock sounds.
                var smoke = Asset("VFX_DynamiteSmoke", go => { go.AddComponent<TrackNetworkedObject>(); go.AddComponent<SFX_PlayOneShot>(); go.AddComponent<AudioLoop>(); go.AddComponent<AudioSource>(); });
                var blast = Asset("VFX_DynamiteExplosion", go => { go.AddComponent<SFX_PlayOneShot>(); go.AddComponent<AudioSource>(); });
                smoke.transform.position = new Vector3(0f, 0.3f, 0f);
                Prefab("Dynamite", 210, go =>
                {
                    go.AddComponent<TrackableNetworkObject>();
                    var native = go.AddComponent<Dynamite>();
                    // A 1.5-second fuse keeps the wait for the explosion short; the sparks and
                    // explosion come from the two assets built above.
                    native.startingFuseTime = 1.5f; native.sparks = smoke.GetComponent<TrackNetworkedObject>(); native.explosionPrefab = blast;
                    Part("Bomb", go, new Vector3(0f, 0.15f, 0f), new Vector3(0.1f, 0.3f, 0.1f), solid: true);
                    Hands(go);
                });
                var dynamite = Spawn("Dynamite", Vector3.zero);
                Assert.NotNull(dynamite.GetComponent<DynamitePresentation>());
                Hold(dynamite);
                dynamite.GetComponent<Dynamite>().LightFlare();
                // Steps frames until some fuse audio has started its warning playback; exactly one
                // must exist, playing the held-fuse cue.
                PluginHost.StepUntil(() => Object.FindObjectsByType<DynamiteFuseAudio>(FindObjectsSortMode.None).Any(fuse => fuse.WarningPlayback != null));
                Assert.Equal("DynamiteHeldFuse", Object.FindObjectsByType<DynamiteFuseAudio>(FindObjectsSortMode.None).Single().Cue);
                // A destroyed Unity object compares equal to null, so this waits for the dynamite
                // to explode.
                PluginHost.StepUntil(() => dynamite == null);
                var explosion = Object.FindObjectsByType<DynamiteExplosionAudioProof>(FindObjectsSortMode.None).Single();
                Assert.True(explosion.Playback.Active);
                // Removes the explosion so it is not left in the scene.
                Object.Destroy(explosion.gameObject);

                // Flare gun: fired in hand it launches a stock flare from its muzzle and spends its one round.
                Prefab("Flare", 211, go =>
                {
                    go.AddComponent<Flare>(); go.AddComponent<Action_ReduceUses>();
                    Part("Flare", go, Vector3.zero, new Vector3(0.05f, 0.2f, 0.05f), solid: true, mesh: true);
                    Hands(go);
                });
                var gunItem = Spawn("Flare", new Vector3(6f, 0.5f, 0f));
                LabHost.Step(2); // Start: AddPhysics, where the gun attaches
                var gun = gunItem.GetComponent<FireworkFlarePresentation>();
                Assert.NotNull(gun);
                Hold(gunItem);
                gunItem.GetComponent<Flare>().LightFlare();
                // One LightFlare spends the gun and starts its fire playback.
                Assert.True(gun.Spent);
                Assert.NotNull(gun.FirePlayback);
                // The launched flare is the other "Flare(Clone)" item in the scene, and it must
                // not get the gun's presentation.
                var shot = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Single(i => i.name == "Flare(Clone)" && i != gunItem);
                Assert.Null(shot.GetComponent<FireworkFlarePresentation>());
                spent.Add(shot); spent.Add(gunItem);

                // Med Kit and Chug Jug: a use plays the apply cue, and finishing it the finish cue.
                foreach (var (name, id) in new[] { (FortniteHealingPresentation.FirstAidKit, (ushort)212), (FortniteHealingPresentation.CureAll, (ushort)213) })
                {
                    Prefab(name, id, go => { Part("Body", go, new Vector3(0f, 0.1f, 0f), new Vector3(0.2f, 0.2f, 0.1f), solid: true); Hands(go); });
                    var healing = Spawn(name, new Vector3(8f, 0.5f, 0f));
                    var presentation = healing.GetComponent<FortniteHealingPresentation>();
                    Assert.NotNull(presentation);
                    LabHost.Step(2); // Start: the presentation follows the item's use
                    Hold(healing);
                    // A half-second cast makes finishedCast come true within a few frames, so the
                    // finish playback can be checked.
                    healing.usingTimePrimary = 0.5f;
                    healing.StartUsePrimary();
                    Assert.NotNull(presentation.UsePlayback);
                    PluginHost.StepUntil(() => healing.finishedCast);
                    Assert.NotNull(presentation.FinishPlayback);
                    spent.Add(healing);
                }

                // Bandages: applying plays its cue while the roll animates.
                Prefab(BandagePresentation.Prefab, 214, go => { Part("Roll", go, Vector3.zero, Vector3.one * 0.08f, solid: true); Hands(go); });
                var bandages = Spawn(BandagePresentation.Prefab, new Vector3(10f, 0.5f, 0f));
                var bandage = bandages.GetComponent<BandagePresentation>();
                Assert.NotNull(bandage);
                Hold(bandages);
                // A one-second cast leaves the use in progress during the five frames the roll
                // animates.
                bandages.usingTimePrimary = 1f;
                bandages.StartUsePrimary();
                Assert.NotNull(bandage.UsePlayback);
                LabHost.Step(5);
                spent.Add(bandages);

                // Campfire: the level's fire gets the cozy model; lit and burnt out, it swaps to the spent model and hull.
                var fire = new GameObject("Campfire");
                fire.transform.position = new Vector3(12f, 0f, 0f);
                fire.SetActive(false);
                var campfire = fire.AddComponent<Campfire>();
                Part("Logs", fire, new Vector3(0f, 0.2f, 0f), new Vector3(1f, 0.4f, 1f), solid: true);
                fire.SetActive(true);
                _made.Add(fire);
                var cozy = fire.GetComponent<CozyCampfirePresentation>();
                Assert.NotNull(cozy);
                campfire.Interact_CastFinished(Me);
                Assert.True(campfire.Lit);
                // Keeps the lit mesh so the burnt-out swap after Extinguish_Rpc can be detected by
                // reference.
                var litHull = cozy.Body.sharedMesh;
                campfire.Extinguish_Rpc();
                LabHost.Step();
                Assert.NotSame(litHull, cozy.Body.sharedMesh);

                // Grappler: the shot draws the rope and flies the plunger off the body.
                Prefab("RescueHook", 215, go =>
                {
                    var hook = go.AddComponent<RescueHook>();
                    Part("Body", go, Vector3.zero, new Vector3(0.1f, 0.1f, 0.3f), solid: true, mesh: true);
                    hook.claw = Part("Claw", go, new Vector3(0f, 0f, 0.2f), Vector3.one * 0.05f);
                    hook.firePoint = new GameObject("FirePoint").transform;
                    hook.firePoint.SetParent(go.transform, false);
                    hook.firePoint.localPosition = new Vector3(0f, 0f, 0.2f);
                    hook.line = new GameObject("Line").AddComponent<LineRenderer>();
                    hook.line.transform.SetParent(go.transform, false);
                    hook.line.positionCount = 2;
                    Hands(go);
                });
                var grappler = Spawn("RescueHook", new Vector3(14f, 0.5f, 0f));
                LabHost.Step(2);
                var grapple = grappler.GetComponent<GrapplerPresentation>();
                Assert.NotNull(grapple);
                // The projectile surface stays hidden until the grappler fires.
                Assert.False(grapple.ProjectileSurface.gameObject.activeSelf);
                Hold(grappler);
                // The look pitch is set before firing and reset to zero after the shot.
                Me.data.lookValues = new Vector2(0f, -60f);
                LabHost.Step();
                // Fire is not public, so it is invoked by reflection on the hook component.
                AccessTools.Method(typeof(RescueHook), "Fire").Invoke(grappler.GetComponent<RescueHook>(), null);
                LabHost.Step();
                Assert.True(grapple.ProjectileSurface.gameObject.activeSelf);
                Me.data.lookValues = Vector2.zero;
                spent.Add(grappler);

                // Balloons: the pickup model on the ground; inflating ties the rigged balloon, which pops with its own cue.
                var pop = Asset("VFX_BalloonPop", go => { go.AddComponent<SFX_PlayOneShot>(); go.AddComponent<AudioSource>(); });
                var tiedPrefab = Asset("TiedBalloon", go =>
                {
                    go.AddComponent<PhotonView>();
                    var tied = go.AddComponent<TiedBalloon>();
                    tied.lifetime = 0.3f;
                    tied.balloonRenderer = Part("Balloon", go, Vector3.up, Vector3.one * 0.3f).GetComponent<Renderer>();
                    tied.lr = go.AddComponent<LineRenderer>();
                    tied.start = tied.balloonRenderer.transform;
                    tied.end = go.transform;
                });
                Prefab("Balloon", 216, go =>
                {
                    var balloon = go.AddComponent<Balloon>();
                    var action = go.AddComponent<Action_Balloon>();
                    action.OnCastFinished = true; action.balloon = balloon; action.balloonPrefab = tiedPrefab.GetComponent<TiedBalloon>();
                    Part("Balloon", go, Vector3.zero, Vector3.one * 0.2f, solid: true);
                });
                var balloonItem = Spawn("Balloon", new Vector3(16f, 0.5f, 0f));
                var pickup = balloonItem.GetComponent<BalloonPresentation>();
                Assert.NotNull(pickup);
                // The pickup model must be the surface the item treats as its main renderer.
                Assert.Same(pickup.PickupSurface, balloonItem.mainRenderer);
                LabHost.Step(2);
                Hold(balloonItem);
                Me.refs.balloons.popParticle = pop;
                balloonItem.StartUsePrimary();
                LabHost.Step();
                Assert.NotNull(pickup.AttachPlayback);
                var tiedView = Object.FindObjectsByType<TiedBalloonPresentation>(FindObjectsSortMode.None).Single();
                // The tied balloon's rope is built with 14 joints.
                Assert.Equal(14, tiedView.RopeJoints);
                PluginHost.StepUntil(() => tiedView == null);
                Assert.Equal(BalloonPopPresentation.ExpiryCue, Object.FindObjectsByType<BalloonPopPresentation>(FindObjectsSortMode.None).Single().Cue);
                Me.refs.balloons.popParticle = null;
                spent.Add(balloonItem);

                // Med Mist canister and Reboot Card: the source model and hull replace the stock ones as they get their physics.
                Prefab(MedMistPresentation.RemedyPrefab, 90, go => { go.AddComponent<ShelfShroom>(); Part("Shroom", go, Vector3.zero, Vector3.one * 0.1f, solid: true, mesh: true); Hands(go); });
                var remedy = Spawn(MedMistPresentation.RemedyPrefab, new Vector3(18f, 0.5f, 0f));
                LabHost.Step(2);
                Assert.NotNull(remedy.GetComponent<MedMistPresentation>());
                // After the swap only one collider is left, the source hull named "Source item
                // collision".
                Assert.Equal("Source item collision", remedy.colliders.Single().name);
                spent.Add(remedy);
                var previewPrefab = Asset("EffigyPreview", go =>
                {
                    var preview = go.AddComponent<ConstructablePreview>();
                    // The preview toggles a solid Valid part and a collider-less Invalid part.
                    preview.enableIfValid = Part("Valid", go, Vector3.zero, Vector3.one * 0.1f, solid: true);
                    preview.enableIfInvalid = Part("Invalid", go, Vector3.zero, Vector3.one * 0.1f);
                });
                Prefab("ScoutEffigy", 217, go => { go.AddComponent<ScoutEffigy>().previewPrefab = previewPrefab; Part("Effigy", go, Vector3.zero, Vector3.one * 0.1f, solid: true); });
                var card = Spawn("ScoutEffigy", new Vector3(20f, 0.5f, 0f));
                LabHost.Step(2);
                Assert.NotNull(card.GetComponent<RebootCardPresentation>());
                Hold(card);
                Me.data.lookValues = new Vector2(0f, -60f);
                LabHost.Step(3); // the placement preview follows the aim and shows the card
                var effigy = card.GetComponent<ScoutEffigy>();
                Assert.NotNull(effigy.currentPreview.GetComponent<RebootCardPreview>());
                Me.data.lookValues = Vector2.zero;
                // The preview is itself an item, so its Item goes on the spent list and its object
                // on _made.
                spent.Add(card); spent.Add(effigy.currentPreview.GetComponent<Item>());
                _made.Add(effigy.currentPreview.gameObject);

                // Fruit: picking it up plays the inventory cue, biting it in hand the eating cue.
                Prefab(ForagedFruitEatingAudio.RedCrispberryPrefab, ForagedFruitEatingAudio.RedCrispberryId, go => Part("Berry", go, Vector3.zero, Vector3.one * 0.1f, solid: true));
                var berry = Spawn(ForagedFruitEatingAudio.RedCrispberryPrefab, new Vector3(3f, 0.5f, 3f));
                Assert.NotNull(berry.GetComponent<ForagedFruitEatingAudio>());
                // Clearing the hand first means the pickup equips the berry, as the comment below
                // relies on.
                Me.data.currentItem = null;
                berry.RequestPickup(Me.refs.view); // an empty hand equips it
                Assert.NotNull(ForagedFruitEatingAudio.LastInventoryPickup);
                var bitten = Me.data.currentItem;
                // Starting the primary use on the equipped berry bites it and starts the eating
                // playback.
                bitten.OnPrimaryStarted();
                Assert.NotNull(bitten.GetComponent<ForagedFruitEatingAudio>().Playback);

                // Warp Fungus: a full throw plays the throw cue in place of the stock one.
                var throwSound = Sound("SFXI Warp Throw");
                Prefab("Warp Fungus", 181, go =>
                {
                    var warp = go.AddComponent<Peak.WarpOnThrow>();
                    warp.throwSFX = throwSound; warp.minVelocity = 1f;
                    Part("Cap", go, Vector3.zero, Vector3.one * 0.1f, solid: true);
                });
                // The selected slot is emptied and unequipped, the fungus is added by id 181, and
                // its slot is equipped so it becomes the held item.
                Me.player.EmptySlot(Me.refs.items.currentSelectedSlot, true);
                Me.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
                Assert.True(Me.player.AddItem(181, new ItemInstanceData(Guid.NewGuid()), out var fungusSlot));
                Me.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(fungusSlot.itemSlotID));
                var thrower = Me.data.currentItem;
                // The drop goes through the items view's DropItemRpc sent to all clients, from one
                // unit forward of the head, as the game issues it.
                Me.refs.items.photonView.RPC("DropItemRpc", RpcTarget.All, 1f, fungusSlot.itemSlotID, Me.Head + Vector3.forward, Vector3.zero, Quaternion.identity, fungusSlot.data, false);
                LabHost.Step(2);
                Assert.True(Sounding(WarpFungusAudio.ThrowCue));
                // Every thrown fungus found in the scene is queued for destruction.
                spent.AddRange(Object.FindObjectsByType<Peak.WarpOnThrow>(FindObjectsSortMode.None).Select(w => w.GetComponent<Item>()));

                // Jetpack: worn on the back, holding jump fires it and its boost start cue plays on the wearer.
                var handler = Me.gameObject.AddComponent<CharacterBackpackHandler>();
                handler.jetpack = new GameObject("Jetpack on back").AddComponent<Peak.Jetpack>();
                handler.jetpack.transform.SetParent(Me.transform, false);
                Me.refs.backpackHandler = handler;
                Prefab("Jetpack", 218, go => { go.AddComponent<JetpackItem>(); Part("Pack", go, Vector3.zero, Vector3.one * 0.3f, solid: true); },
                    go => { var pack = go.AddComponent<Backpack>(); pack.backpackType = BackpackSlot.BackpackType.Jetpack; return pack; });
                var jetpack = (Backpack)Spawn("Jetpack", new Vector3(4f, 0.5f, 4f));
                // The worn pack needs a fuel entry; 100 is registered so holding jump can fire it.
                jetpack.data.RegisterNewEntry<FloatItemData>(DataEntryKey.FuelInventory).Value = 100f;
                jetpack.Wear(Me);
                PluginHost.Hold(Key.Space);
                LabHost.Step(3);
                var boost = handler.jetpack.GetComponent<JetpackAudio>();
                Assert.NotNull(boost?.BoostStart);
                // Called with no key after the boost check, then 30 frames run before the pack is
                // taken off and the handler removed.
                PluginHost.Hold();
                LabHost.Step(30);
                Me.player.backpackSlot.EmptyOut();
                Object.Destroy(handler.jetpack.gameObject); Object.Destroy(handler); Me.refs.backpackHandler = null;

                // Rocketpack: lit on the ground its six-voice charge plays, then its launch and flight cues as it fires.
                Prefab("Rocketpack", 219, go =>
                {
                    // The rocket effect child has fire and lit sound objects, both inactive; fuse
                    // and flight are 0.5 seconds each to keep the test short.
                    var fx = new GameObject("RocketFX");
                    fx.transform.SetParent(go.transform, false);
                    var rocket = fx.AddComponent<Peak.RocketFX>();
                    rocket.fireSFX = new GameObject("Fire SFX"); rocket.litSFX = new GameObject("Lit SFX");
                    rocket.fireSFX.transform.SetParent(fx.transform, false); rocket.litSFX.transform.SetParent(fx.transform, false);
                    rocket.fireSFX.SetActive(false); rocket.litSFX.SetActive(false);
                    var pack = go.AddComponent<Rocketpack>();
                    pack.rocketFX = rocket; pack.fuseTime = 0.5f; pack.flightTime = 0.5f;
                    Part("Pack", go, Vector3.zero, Vector3.one * 0.3f, solid: true);
                }, go => { var pack = go.AddComponent<Backpack>(); pack.backpackType = BackpackSlot.BackpackType.Rocketpack; return pack; });
                var rocketpack = Spawn("Rocketpack", new Vector3(22f, 0.5f, 0f)).GetComponent<Rocketpack>();
                // Ten frames pass before lighting so the spawned pack is set up.
                LabHost.Step(10);
                rocketpack.Light();
                var charge = rocketpack.rocketFX.GetComponent<RocketpackChargeAudio>();
                Assert.NotNull(charge?.Charge);
                // During the charge the stock lit sound object stays inactive.
                Assert.False(rocketpack.rocketFX.litSFX.activeSelf);
                PluginHost.StepUntil(() => rocketpack.flying);
                var flight = rocketpack.rocketFX.GetComponent<RocketpackAudio>();
                Assert.NotNull(flight.Launch); Assert.NotNull(flight.Flight); Assert.NotNull(flight.FlightWind);
                // Waits for the rocketpack to destroy itself after its flight.
                PluginHost.StepUntil(() => rocketpack == null);

                // Umbrella: one source hull registered for pickup; opening swaps to the wider open canopy and back.
                Prefab("Parasol", 220, go => { go.AddComponent<Parasol>(); Part("Canopy", go, Vector3.zero, new Vector3(0.1f, 1f, 0.1f), solid: true); });
                var parasolItem = Spawn("Parasol", new Vector3(24f, 0.5f, 0f));
                var umbrella = parasolItem.GetComponent<UmbrellaPresentation>();
                Assert.NotNull(umbrella);
                // Exactly one collider, a mesh hull, is registered for pickup, and the game's
                // collider lookup must map it back to the parasol.
                var hull = Assert.IsType<MeshCollider>(parasolItem.colliders.Single());
                Assert.Same(umbrella.Surface, parasolItem.mainRenderer);
                Assert.True(Item.TryGetItemFromCollider(hull, out var found) && found == parasolItem);
                LabHost.Step();
                var closedWidth = hull.bounds.size.x;
                var toggle = AccessTools.Method(typeof(Parasol), "ToggleOpen");
                toggle.Invoke(parasolItem.GetComponent<Parasol>(), null);
                LabHost.Step();
                // Opening must more than triple the hull's width, e.g. a closed width of 0.1 needs
                // an open width above 0.3.
                Assert.True(hull.bounds.size.x > closedWidth * 3f);
                toggle.Invoke(parasolItem.GetComponent<Parasol>(), null);
                LabHost.Step();
                // Closing again returns the width to the closed value, compared to three decimal
                // places.
                Assert.Equal(closedWidth, hull.bounds.size.x, 3);
                // The parasol handed out on a reboot keeps its slot in hand: it and no slot may be chosen, another slot not.
                var items = Me.refs.items;
                items.EquipSlot(Optionable<byte>.None);
                // While the reboot parasol holds slot 0, choosing slot 1 leaves nothing selected,
                // while slot 0 and no slot can be chosen; releasing it empties slot 0.
                Assert.True(RebootParasolSlot.TryOccupy(Me, parasolItem));
                items.EquipSlot(Optionable<byte>.Some(1));
                Assert.True(items.currentSelectedSlot.IsNone);
                items.EquipSlot(Optionable<byte>.Some(0));
                Assert.Equal(0, items.currentSelectedSlot.Value);
                items.EquipSlot(Optionable<byte>.None);
                RebootParasolSlot.Release(Me);
                Assert.True(Me.player.itemSlots[0].IsEmpty());
                spent.Add(parasolItem);

                // Only this test's log output is searched, starting at the length recorded at the
                // start.
                string log = host.Log.Substring(logStart);
                Assert.DoesNotContain("Exception", log);
                Assert.DoesNotContain("Original Reboot Card unavailable", log);
            }
            finally
            {
                // Spent items are destroyed first, then the test-made objects; null checks skip
                // anything already destroyed during the test.
                foreach (var item in spent) if (item != null) Object.DestroyImmediate(item.gameObject);
                foreach (var made in _made) if (made != null) Object.DestroyImmediate(made);
                Me.data.currentItem = null;
                Me.data.lookValues = Vector2.zero;
            }
        }
    }
}
