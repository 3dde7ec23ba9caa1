/*
 * Drives the plugin's build mode as a player would, with simulated key presses, mouse clicks and
 * look angles, and advances frames through PluginHost and LabHost. It then checks the session's
 * world, notices, inventory and piece visuals. Every test shares the one static Plugin.Instance
 * session and controller. Each test therefore snapshots the world first and restores it
 * afterwards, through WithBuildInput, an explicit Restore or the host's demoreset and stow
 * commands. The order in a test is to open build mode with B, choose a kind and material, aim with
 * Look and then Place. Each of those steps runs frames so the host's fixed step can answer before
 * the next assertion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using PeakFortnite.Core;
using PeakFortnite.Example;
using PeakFortnite.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace PeakFortnite.Tests.Jobs
{
    /// <summary>Build mode by the player's keys, the host's placement rules, and support collapse.</summary>
    [Collection("Plugin")]
    public class BuildModeTests(PluginHost host)
    {
        /// <summary>
        /// These properties read Plugin.Instance on every access, so they follow whatever session
        /// and controller the plugin currently holds.
        /// </summary>
        static BuildSession Session => Plugin.Instance.Session;
        static BuilderController Controller => Plugin.Instance.Controller;
        /// <summary>
        /// The inventory is the one the world keeps for the network's local actor, which is the
        /// player these tests act as.
        /// </summary>
        static ResourceInventory Inventory => Session.World.Inventories[Session.Network.LocalActor];


        /// <summary>Place (the left mouse button), then the frames for the host's fixed step to answer.</summary>
        static void Place()
        {
            // The button is pressed and released without frames in between, and the three frames
            // that follow carry the placement through to the host.
            PluginHost.HoldLeftButton(true);
            PluginHost.HoldLeftButton(false);
            LabHost.Step(3);
        }

        /// <summary>
        /// Sets the look angles directly on the local character instead of moving the mouse, then
        /// runs two frames so the preview and aim can follow.
        /// </summary>
        static void Look(float yaw, float pitch)
        {
            Character.localCharacter.data.lookValues = new Vector2(yaw, pitch);
            LabHost.Step(2);
        }

        /// <summary>Runs until no piece is under construction (on the world's clock, metal takes 25 s).</summary>
        static void RunBuilt()
        {
            // The assertion repeats the condition, so a run that stopped at its limit of 30 fails
            // here instead of silently continuing.
            PluginHost.RunUntil(() => !Session.World.Pieces.Values.Any(piece => piece.IsConstructing), 30);
            Assert.DoesNotContain(Session.World.Pieces.Values, piece => piece.IsConstructing);
        }

        /// <summary>Picks a piece by its key, then steps the material with M until it is the one asked for.</summary>
        static void Choose(PieceKind kind, BuildMaterial material)
        {
            // Any kind other than wall, floor or ramp falls to V, which is the roof key here.
            PluginHost.Press(kind switch { PieceKind.Wall => Key.Z, PieceKind.Floor => Key.X, PieceKind.Ramp => Key.C, _ => Key.V });
            // M is pressed at most three times, and only while the material is still wrong, so a
            // material already selected costs no press.
            for (int step = 0; step < 3 && Controller.SelectedMaterial != material; step++) PluginHost.Press(Key.M);
            // If three presses never reach the material, this assertion fails rather than looping.
            Assert.Equal((kind, material), (Controller.SelectedKind, Controller.SelectedMaterial));
        }

        /// <summary>
        /// Afterwards the world, the builder's choice and the look are put back and build mode is
        /// closed.
        /// </summary>
        static void WithBuildInput(Action body)
        {
            // Taken before the body runs so that the finally block can undo every piece placed and
            // every resource spent.
            WorldSnapshot before = Session.World.Snapshot();
            // The current selection is saved so later tests start from the same kind and material.
            var (kind, material) = (Controller.SelectedKind, Controller.SelectedMaterial);
            try { body(); }
            finally
            {
                // An empty keyboard state is queued so that no key the body left down stays held
                // into the next test.
                InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState());
                Restore(before);
                // B toggles build mode, so it is pressed only when build mode is closed; Choose's
                // keys need build mode open.
                if (!Controller.Active) PluginHost.Press(Key.B);
                Choose(kind, material);
                // Closes build mode again after the selection has been put back.
                Controller.StowTools();
                Look(0f, 0f);
            }
        }

        static void Restore(WorldSnapshot before)
        {
            // The snapshot's clock is moved to the present so applying it does not rewind world
            // time.
            before.Now = Session.World.Now;
            Assert.True(Session.World.ApplySnapshot(before, out string message), message);
            // Reconcile brings the visual objects in line with the restored pieces, and the two
            // frames let that take effect.
            Session.Reconcile();
            LabHost.Step(2);
        }

        /// <summary>
        /// The preview flag tells the ghost piece that follows the aim apart from pieces actually
        /// placed.
        /// </summary>
        static IEnumerable<BuildPieceTag> Tags(bool preview) =>
            UnityEngine.Object.FindObjectsByType<BuildPieceTag>(FindObjectsSortMode.None).Where(tag => tag.Preview == preview);

        [Fact]
        public void B_opens_build_mode_where_keys_choose_preview_and_place_wall_floor_ramp_and_roof_for_their_material()
        {
            WithBuildInput(() =>
            {
                PluginHost.Press(Key.B);
                Assert.True(Controller.Active);
                Assert.StartsWith("Builder ready", Session.Notice);

                // A wood wall, looking ahead and down: a preview, then the left mouse button places it.
                Choose(PieceKind.Wall, BuildMaterial.Wood);
                Look(0f, -20f);
                // Exactly one preview exists, and its kind matches the wall just chosen.
                Assert.Equal(PieceKind.Wall, Assert.Single(Tags(preview: true)).Kind);
                Assert.True(Controller.PlacementValid, Controller.PlacementReason);
                Place();
                // A brick floor underfoot, a metal ramp to the side, a metal roof overhead.
                Choose(PieceKind.Floor, BuildMaterial.Brick); Place();
                // Looking 90° to the side puts the ramp beside the player, away from the wall
                // ahead and the floor underfoot.
                Choose(PieceKind.Ramp, BuildMaterial.Metal); Look(90f, -10f); Place();
                Choose(PieceKind.Roof, BuildMaterial.Metal); Look(0f, 30f); Place();
                Assert.Equal("Placed Roof", Session.Notice);

                // Pieces are sorted by id, which here follows the order of placement.
                var placed = Session.World.Pieces.Values.OrderBy(piece => piece.Id)
                    .Select(piece => (piece.Spec.Kind, piece.Spec.Material)).ToArray();
                Assert.Equal(new[] { (PieceKind.Wall, BuildMaterial.Wood), (PieceKind.Floor, BuildMaterial.Brick),
                    (PieceKind.Ramp, BuildMaterial.Metal), (PieceKind.Roof, BuildMaterial.Metal) }, placed);
                // The stock starts at 300 of each material, and each piece costs 10: one wood
                // wall, one brick floor, and a metal ramp and roof, giving 290, 290 and 280.
                Assert.Equal((290, 290, 280), (Inventory.Wood, Inventory.Brick, Inventory.Metal));
                // Each piece stands in the world as a solid object carrying its id.
                foreach (var (id, root) in Session.Visuals)
                {
                    Assert.Equal(id, root.GetComponent<BuildPieceTag>().PieceId);
                    Assert.True(root.GetComponent<Collider>().enabled);
                }
                // Four visuals match the four placed pieces, so the preview is not counted among
                // the session's visuals.
                Assert.Equal(4, Session.Visuals.Count);

                PluginHost.Press(Key.B);
                Assert.False(Controller.Active);
                Assert.Empty(Tags(preview: true));
            });
        }

        [Fact]
        public void Build_mode_refuses_an_unsupported_an_unaffordable_and_an_occupied_piece_and_charges_nothing()
        {
            WithBuildInput(() =>
            {
                PluginHost.Press(Key.B);
                // A floor up in the air, with nothing under it.
                PluginHost.Press(Key.X); Look(0f, 40f); Place();
                Assert.Equal("Piece needs terrain or a connected supported structure.", Session.Notice);
                Assert.False(Controller.PlacementValid);

                // The builder turns to a material the player can pay for; with none, it refuses.
                PluginHost.Press(Key.Z); Look(0f, -20f);
                // With no wood and only 9 metal, below a piece's cost of 10, the builder switches
                // to brick, the one material still affordable.
                Inventory.Wood = 0; Inventory.Metal = 9;
                LabHost.Step(2);
                Assert.Equal(BuildMaterial.Brick, Controller.SelectedMaterial);
                // Brick is then cut to 5, under the cost, so the placement is refused and all
                // three counts stay as they were.
                Inventory.Brick = 5;
                Place();
                Assert.Equal("Not enough brick.", Session.Notice);
                Assert.Empty(Session.World.Pieces);
                Assert.Equal((0, 5, 9), (Inventory.Wood, Inventory.Brick, Inventory.Metal));

                // A second piece in a filled slot.
                Inventory.Brick = 300;
                Place();
                Assert.Equal("Placed Wall", Session.Notice);
                Place();
                Assert.Equal("A piece already occupies this slot.", Session.Notice);
                Assert.Single(Session.World.Pieces);
                // 300 minus 10 for the one wall; the refused second placement took nothing.
                Assert.Equal(290, Inventory.Brick);
            });
        }

        [Fact]
        public void The_host_places_a_request_once_and_refuses_it_out_of_reach_off_the_catalogue_or_on_a_player()
        {
            var replies = new List<BuildPlacementResult>();
            Action<BuildPlacementResult> received = replies.Add;
            // The handler collects every placement reply and is removed in finally, so it cannot
            // leak into later tests.
            Session.PlacementResultReceived += received;
            WorldSnapshot before = Session.World.Snapshot();
            try
            {
                // Notes how many replies came before, sends the request, waits up to 5 for a new
                // one, and insists on exactly one new reply.
                BuildPlacementResult Ask(BuildCommand command)
                {
                    int count = replies.Count;
                    Assert.True(Session.Request(command));
                    PluginHost.RunUntil(() => replies.Count > count, 5);
                    return Assert.Single(replies.Skip(count));
                }
                Vector3 at = Character.localCharacter.Center - Session.Origin;
                // The offset is divided by the cell size 5.12 and floored, so x 7.0 gives cell 1
                // and x -1.0 gives cell -1 rather than 0.
                int x = Mathf.FloorToInt(at.x / 5.12f), z = Mathf.FloorToInt(at.z / 5.12f);
                // This local Place shadows the static one and only builds a wood request dz cells
                // along z; mask -1 is its default.
                BuildCommand Place(int dz, PieceKind kind, int mask = -1) =>
                    Session.CreatePlacementRequest(new PieceSpec(new GridCell(x, 0, z + dz), kind, 0, BuildMaterial.Wood, mask));

                var wall = Place(1, PieceKind.Wall);
                int id = Ask(wall).PieceId;
                Assert.True(id > 0);
                // The same request again gets the same answer and places nothing more.
                Assert.Equal(id, Ask(wall).PieceId);
                Assert.Single(Session.World.Pieces);
                Assert.Equal(290, Inventory.Wood);

                // Six cells is about 30.7 along z, beyond the building range.
                Assert.Equal("Out of building range", Ask(Place(6, PieceKind.Wall)).Reason);
                Assert.Equal("That selection is not a Fortnite building pattern", Ask(Place(-1, PieceKind.Floor, mask: 16)).Reason);
                // dz 0 is the character's own cell, so the ramp would enclose the player.
                Assert.Equal("A player is inside this piece", Ask(Place(0, PieceKind.Ramp)).Reason);
                Assert.Single(Session.World.Pieces);
                Assert.Equal(290, Inventory.Wood);
            }
            finally
            {
                Session.PlacementResultReceived -= received;
                Restore(before);
            }
        }

        [Fact]
        public void Breaking_the_towers_first_floor_drops_what_it_held_step_by_step_and_their_pieces_leave_the_world()
        {
            try
            {
                Assert.StartsWith("Alternating-wall support demo started", host.Send("demotower"));
                // Ids are sorted ascending, so ids[0] is the ground piece, ids[1] the supporting
                // floor and ids[5] the top floor.
                int[] ids = Session.World.Pieces.Keys.OrderBy(id => id).ToArray();
                Assert.Equal(6, ids.Length);
                // The tower's wood pieces stand after their 4 s build.
                RunBuilt();
                // The roots are kept before the collapse because Visuals loses its entries while
                // the GameObjects are still being destroyed.
                var roots = ids.ToDictionary(id => id, id => Session.Visuals[id]);
                // Straight down through the tower's floors: the top floor is hit first.
                Bounds top = roots[ids[5]].GetComponent<Collider>().bounds;
                // The ray starts 10 above the top floor's centre and points down, so the first
                // collider it meets is the top floor's.
                var down = new Ray(top.center + Vector3.up * 10f, Vector3.down);
                Assert.True(Physics.Raycast(down, out RaycastHit hit, 40f));
                Assert.Equal(ids[5], hit.collider.GetComponentInParent<BuildPieceTag>().PieceId);

                Assert.StartsWith("Supporting elevated floor broken", host.Send("democollapse"));
                // The floor is gone at once; what rested on it is queued to fall one after another.
                Assert.False(Session.World.Pieces.ContainsKey(ids[1]));
                // Each remaining piece above the broken floor carries a due time, and times
                // ascending in id order mean they fall one after another.
                double[] due = ids.Skip(2).Select(id => Session.World.Pieces[id].CollapseDueTime).ToArray();
                Assert.Equal(due.OrderBy(time => time), due);
                Assert.True(due[0] > Session.World.Now);
                // The first piece stands on the ground, not on the broken floor, so it is not
                // queued.
                Assert.False(Session.World.Pieces[ids[0]].IsCollapsePending);

                PluginHost.RunUntil(() => Session.World.Pieces.Count == 1);
                Assert.Equal(ids[0], Assert.Single(Session.World.Pieces.Keys));
                Assert.Equal(ids[0], Assert.Single(Session.Visuals.Keys));
                // A destroyed Unity object compares equal to null through Unity's overloaded
                // equality, which is what this wait relies on.
                PluginHost.RunUntil(() => ids.Skip(1).All(id => roots[id] == null));
                Assert.All(ids.Skip(1), id => Assert.True(roots[id] == null));
                Assert.True(Physics.Raycast(down, out hit, 40f));
                // The ray now reaches a collider with no piece tag, since the tower above the
                // ground piece is gone.
                Assert.Null(hit.collider.GetComponentInParent<BuildPieceTag>());
            }
            finally
            {
                // Runs even after a failure, so the demo world and the resources are restored for
                // later tests.
                host.Send("demoreset");
                host.Send("stow");
            }
        }

        [Fact]
        public void A_placed_wall_builds_up_over_its_time_a_repair_with_H_takes_time_and_destroying_it_breaks_it_into_sections_with_its_cue()
        {
            WithBuildInput(() =>
            {
                PluginHost.Press(Key.B);
                Choose(PieceKind.Wall, BuildMaterial.Wood);
                Look(0f, -20f);
                Place();
                BuildPiece wall = Assert.Single(Session.World.Pieces.Values);
                GameObject root = Session.Visuals[wall.Id];
                var sections = root.GetComponent<SourceSectionVisuals>();
                var filter = root.GetComponent<MeshFilter>();
                Assert.True(SourceBuildingAssets.TrySharedRender(wall.Spec, out Mesh whole, out _));
                // Wood builds in 4 s (on the world's clock) from 60% of its 150 HP; its sections
                // form one after another.
                Assert.True(wall.IsConstructing);
                // Wood takes 4 s to build, and its visual has three sections.
                Assert.Equal((4f, 3), (wall.ConstructionDuration, sections.SectionCount));
                PluginHost.RunUntil(() => wall.ConstructionProgress >= 0.5f);
                Assert.InRange(wall.ConstructionProgress, 0.5f, 0.75f);
                // Health starts at 60% of 150, which is 90, and adds the remaining 60 in step with
                // progress; at progress 0.5 that is 120.
                Assert.Equal(90f + 60f * wall.ConstructionProgress, wall.Health, 0.5f);
                Assert.Equal(wall.ConstructionProgress, sections.ConstructionProgress, 0.1f);
                // Part-way through, the shown mesh is clearly smaller than the finished shared
                // mesh.
                Assert.True(filter.sharedMesh.bounds.size.magnitude < whole.bounds.size.magnitude - 0.5f);
                PluginHost.RunUntil(() => !wall.IsConstructing);
                // Measured on the world's clock, with up to one second allowed past the 4 s build
                // for frame stepping.
                Assert.InRange(Session.World.Now - wall.ConstructionStartedAt, 4d, 5d);
                Assert.Equal((150f, 1f), (wall.Health, sections.ConstructionProgress));
                Assert.Same(whole, filter.sharedMesh);

                // Half its health lost, H repairs it over 2 s back to full.
                Assert.True(Session.World.TryDamage(0, wall.Id, 75f, out _));
                Session.Reconcile();
                PluginHost.Press(Key.H);
                LabHost.Step(3);
                Assert.True(wall.IsRepairing);
                Assert.Equal(2d, wall.RepairDuration, 3);
                // Health is still under full after the press, which shows the repair takes time
                // rather than being applied at once.
                Assert.True(wall.Health < 150f);
                PluginHost.RunUntil(() => !wall.IsRepairing);
                Assert.Equal(150f, wall.Health);

                // Destroyed: its wood cue plays and its sections fly apart before the piece goes.
                var voices = UnityEngine.Object.FindObjectsByType<FortniteCuePlayer.CueRunner>(FindObjectsSortMode.None).Single();
                // 1000 is far above the wall's 150 HP, so the wall is destroyed.
                Assert.True(Session.World.TryDamage(0, wall.Id, 1000f, out _));
                Session.Reconcile();
                Assert.Equal(1, voices.CountAction("BuildDestroyWood"));
                Assert.True(sections.Destroying);
                // Thirty frames into the break, the mesh has been replaced by pieces flying apart.
                LabHost.Step(30);
                Assert.NotSame(whole, filter.sharedMesh);
                Assert.NotEqual(whole.vertices, filter.sharedMesh.vertices);
                PluginHost.RunUntil(() => root == null);
                Assert.True(root == null);
            });
        }

        [Fact]
        public void Demo_damage_and_destroy_act_on_the_demo_walls_and_the_demos_refuse_out_of_turn()
        {
            try
            {
                // Each demo command refuses while the demo it depends on has not been started.
                Assert.Contains("Start demotower first", host.Send("democollapse"));
                Assert.Contains("Start demowalls or demotower first", host.Send("demodamage"));
                Assert.Equal("No lab demo to restore", host.Send("demoreset"));

                Assert.StartsWith("Original-material construction demo started", host.Send("demowalls"));
                Assert.Contains("Finish the current demo with demoreset first", host.Send("demotower"));
                Assert.Contains("Start demotower first", host.Send("democollapse"));
                var walls = Session.World.Pieces.Values.OrderBy(piece => piece.Id).ToArray();
                Assert.Equal(new[] { BuildMaterial.Wood, BuildMaterial.Brick, BuildMaterial.Metal }, walls.Select(piece => piece.Spec.Material));
                // Building the three demo walls took 10 of each material.
                Assert.Equal((290, 290, 290), (Inventory.Wood, Inventory.Brick, Inventory.Metal));
                // Damage is refused while the walls are still under construction.
                Assert.Contains("Wait for construction to finish before damage comparison", host.Send("demodamage"));

                RunBuilt();
                Assert.StartsWith("Source-section damage applied", host.Send("demodamage"));
                // The demo damage leaves each wall at 55% of its maximum health.
                Assert.All(walls, wall => Assert.Equal(wall.MaxHealth * 0.55f, Session.World.Pieces[wall.Id].Health, 0.01f));
                Assert.Equal(3, Session.Visuals.Count);

                var roots = walls.Select(wall => Session.Visuals[wall.Id]).ToArray();
                Assert.StartsWith("Source-section destruction started", host.Send("demodestroy"));
                // Destroy removes the pieces and visuals at once, while the GameObjects stay a
                // little longer for their break-apart animation.
                Assert.Empty(Session.World.Pieces);
                Assert.Empty(Session.Visuals);
                PluginHost.RunUntil(() => roots.All(root => root == null));
                Assert.All(roots, root => Assert.True(root == null));

                Assert.Equal("Original pre-demo world/resources restored", host.Send("demoreset"));
                Assert.Empty(Session.World.Pieces);
                // The reset puts back the pre-demo stock of 300 of each material.
                Assert.Equal((300, 300, 300), (Inventory.Wood, Inventory.Brick, Inventory.Metal));
            }
            finally
            {
                host.Send("demoreset");
                host.Send("stow");
            }
        }
    }
}
