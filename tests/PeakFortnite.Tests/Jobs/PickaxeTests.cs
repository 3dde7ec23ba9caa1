/*
 * Tests of the pickaxe, driven through a shared plugin host: console commands go through
 * host.Send, keys and the left mouse button are simulated, and frames are stepped until a
 * condition holds or a frame cap runs out. Live state is read through static shortcuts to the
 * plugin's session and controller, the local character and the main camera. Tests that harvest
 * take a world snapshot first and restore it in finally. The others undo their changes with stow,
 * demoreset and by putting the character and camera back, so later tests in the "Plugin"
 * collection start from the same state.
 */
using System;
using System.Linq;
using PeakFortnite.Core;
using PeakFortnite.Example;
using PeakFortnite.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace PeakFortnite.Tests.Jobs
{
    /// <summary>The pickaxe: equip, swing, harvest scenery and damage a structure and its weak spot.</summary>
    [Collection("Plugin")]
    public class PickaxeTests(PluginHost host)
    {
        /// <summary>
        /// The exact notice expected after equipping by command, so any change to its wording fails
        /// the first test.
        /// </summary>
        const string Ready = "Pickaxe ready — hold LMB to swing; 5 / P to stow; B to build";
        static BuildSession Session => Plugin.Instance.Session;
        static BuilderController Controller => Plugin.Instance.Controller;
        static Character Scout => Character.localCharacter;
        static Transform View => MainCamera.instance.transform;
        /// <summary>
        /// Reads the local actor's count of one material from the session's world inventories;
        /// tests compare it before and after swings.
        /// </summary>
        static int Stock(BuildMaterial material) => Session.World.Inventories[Session.Network.LocalActor].Get(material);

        /// <summary>Scenery named as the game names it, a capsule on the view's line of sight within reach.</summary>
        static GameObject Scenery(string name)
        {
            var scenery = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            scenery.name = name;
            // Placed 4.5 m along the camera's forward so it lies on the line of sight.
            // Physics.SyncTransforms lets raycasts in the same frame see the new position instead
            // of waiting for the next simulation step.
            scenery.transform.position = View.position + View.forward * 4.5f;
            Physics.SyncTransforms();
            return scenery;
        }

        /// <summary>Puts back the world (inventories, harvest patches) as it was before a test harvested.</summary>
        static void Restore(WorldSnapshot before)
        {
            // The snapshot takes the world's current clock rather than the time it was taken. If
            // applying fails, ApplySnapshot's reason becomes the assertion message.
            before.Now = Session.World.Now;
            Assert.True(Session.World.ApplySnapshot(before, out string reason), reason);
            Session.Reconcile();
        }

        [Fact]
        public void Pickaxe_is_equipped_by_its_command_and_its_keys()
        {
            try
            {
                Assert.Equal("Pickaxe selected", host.Send("pickaxe"));
                Assert.True(Controller.PickaxeEquipped);
                Assert.Equal(Ready, Session.Notice);
                // P stows the pickaxe and 5 equips it again, so both keys are checked against the
                // command.
                PluginHost.Press(Key.P);
                Assert.False(Controller.PickaxeEquipped);
                PluginHost.Press(Key.Digit5);
                Assert.True(Controller.PickaxeEquipped);
                // From the builder, the pickaxe key closes it and hands the pickaxe back.
                PluginHost.Press(Key.B);
                Assert.True(Controller.Active);
                Assert.False(Controller.PickaxeEquipped);
                PluginHost.Press(Key.Digit5);
                Assert.False(Controller.Active);
                Assert.True(Controller.PickaxeEquipped);
            }
            finally { host.Send("stow"); }
            Assert.False(Controller.PickaxeEquipped);
        }

        [Fact]
        public void Pickaxe_swings_for_the_lab_and_while_the_swing_binding_is_held()
        {
            try
            {
                Assert.Equal("Four-second local swing validation started", host.Send("testswing"));
                Assert.True(Controller.PickaxeEquipped);
                // The sequence is captured first. The test waits for at least two further swings
                // within 240 frames, then for the phase to return to Equip within 360, which shows
                // the lab swing stops by itself.
                int sequence = Controller.PickaxeCombo.Sequence;
                Assert.True(PluginHost.StepUntil(() => Controller.PickaxeCombo.Sequence >= sequence + 2, 240));
                Assert.True(PluginHost.StepUntil(() => Controller.PickaxeCombo.Phase == MeleePhase.Equip, 360));

                // The player's own binding: the left mouse button held.
                PluginHost.HoldLeftButton(true);
                Assert.True(PluginHost.StepUntil(() => Controller.PickaxeCombo.Swinging, 60));
                PluginHost.HoldLeftButton(false);
                Assert.True(PluginHost.StepUntil(() => !Controller.PickaxeCombo.Swinging, 120));
            }
            finally
            {
                // The button is released again in case an assertion failed while it was held, so
                // later tests do not start swinging.
                PluginHost.HoldLeftButton(false);
                host.Send("stow");
            }
        }

        [Fact]
        public void Swinging_at_scenery_harvests_its_material()
        {
            // The built-in harvesting check must report with exactly this prefix.
            Assert.StartsWith("PASS harvesting: 58 ", host.Send("harvestsmoke"));
            var before = Session.World.Snapshot();
            GameObject palm = null, pipe = null;
            try
            {
                host.Send("pickaxe");
                LabHost.Step(2);
                // Baselines are taken after equipping and two frames, so only the swings below
                // change the counts.
                int wood = Stock(BuildMaterial.Wood), metal = Stock(BuildMaterial.Metal), brick = Stock(BuildMaterial.Brick);
                palm = Scenery("PalmTree");
                // The lab swing loop hits the palm. Wood must rise by exactly HarvestPerHit, and
                // the notice shows that as +10.
                host.Send("testswing");
                Assert.True(PluginHost.StepUntil(() => Stock(BuildMaterial.Wood) > wood, 120));
                Assert.Equal(wood + BuildWorld.HarvestPerHit, Stock(BuildMaterial.Wood));
                Assert.Equal("+10 Wood", Session.Notice);
                UnityEngine.Object.DestroyImmediate(palm);
                // The palm is replaced while the same swing loop keeps running. Metal rising and
                // brick staying put show the material follows the scenery's name.
                pipe = Scenery("SteelPipe");
                Assert.True(PluginHost.StepUntil(() => Stock(BuildMaterial.Metal) > metal, 120));
                Assert.Equal("+10 Metal", Session.Notice);
                Assert.Equal(brick, Stock(BuildMaterial.Brick));
            }
            finally
            {
                host.Send("stow");
                if (palm != null) UnityEngine.Object.DestroyImmediate(palm);
                if (pipe != null) UnityEngine.Object.DestroyImmediate(pipe);
                Restore(before);
            }
        }

        [Fact]
        public void Scenery_seen_only_by_its_mesh_is_hit_on_its_surface()
        {
            // Far from the scene, no collider: only the visual index can hit these.
            GameObject Visual(PrimitiveType type, Vector3 position, float scale)
            {
                var visual = GameObject.CreatePrimitive(type);
                visual.name = "SteelPipe";
                UnityEngine.Object.DestroyImmediate(visual.GetComponent<Collider>());
                visual.transform.position = position;
                visual.transform.localScale = Vector3.one * scale;
                return visual;
            }
            var cube = Visual(PrimitiveType.Cube, new Vector3(520f, 500f, 500f), 2f);
            var plane = Visual(PrimitiveType.Plane, new Vector3(500f, 500f, 500f), 1f);
            try
            {
                // Passing true discards the CPU copy of the plane's mesh, so it is no longer
                // readable.
                plane.GetComponent<MeshFilter>().mesh.UploadMeshData(true);
                // HarvestTargets is reset before aiming and again in finally, so this test starts
                // from a reset state and leaves one behind.
                HarvestTargets.Reset();
                // A scaled readable mesh: its top face is 1 m up, 4 m below the eye.
                Assert.True(HarvestTargets.TryAim(new Ray(new Vector3(520f, 505f, 500f), Vector3.down), 10f, out var hit));
                // The cube scaled by 2 has a half-size of 1, so its top is at y 500 + 1 = 501, and
                // 505 − 501 = 4 m from the ray's origin.
                Assert.Equal(4f, hit.distance, 3);
                Assert.Equal(501f, hit.point.y, 3);
                // A flat plane without a readable mesh has no ellipsoid to hit.
                Assert.False(HarvestTargets.TryAim(new Ray(new Vector3(500f, 502f, 500f), Vector3.down), 10f, out _));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(cube);
                UnityEngine.Object.DestroyImmediate(plane);
                HarvestTargets.Reset();
            }
        }

        [Fact]
        public void Swinging_at_a_wall_damages_it_and_its_weak_spot_doubles_the_damage()
        {
            // Position and camera mode are saved so finally can put them back.
            Vector3 feet = Scout.transform.position;
            bool third = ToolCameraRig.ThirdPersonEnabled;
            try
            {
                // demowalls: wood, brick and metal walls in a row 7.7 m ahead; step up to them.
                Assert.StartsWith("Original-material construction demo started", host.Send("demowalls"));
                // Waits until no piece is still under construction. The probe must not report
                // build=0.
                PluginHost.RunUntil(() => !Session.World.Pieces.Values.Any(piece => piece.IsConstructing), 30);
                Assert.DoesNotContain("build=0", host.Send("demoprobe"));
                // Moves to z 6.5, keeping x and y, to bring the walls at 7.7 m within reach.
                Scout.transform.position = new Vector3(feet.x, feet.y, 6.5f);
                LabHost.Step(2);
                // The aim's collider leads, through its BuildPieceTag, to the piece id and then to
                // the wall aimed at, which must be brick.
                Assert.True(PickaxeTool.TryAimFromView(new Ray(View.position, View.forward), Scout.Head, PickaxeTool.Reach, out var aim));
                int id = aim.collider.GetComponentInParent<BuildPieceTag>().PieceId;
                BuildPiece wall = Session.World.Pieces[id];
                Assert.Equal(BuildMaterial.Brick, wall.Spec.Material);

                PluginHost.HoldLeftButton(true);
                // The brick wall starts at 300. One ordinary hit leaves 225, so a normal hit does
                // 75.
                Assert.True(PluginHost.StepUntil(() => wall.Health < 300f, 120));
                Assert.Equal(225f, wall.Health);
                Assert.Equal("damage complete", Session.Notice);
                WeakSpotUpdate spot = Session.LocalWeakSpot;
                Assert.True(spot is { HasMarker: true, Critical: false } && spot.PieceId == id);
                // The weak spot marker must be on the face that was hit: its normal within about
                // 25° of the hit normal and its z within 5 cm of the hit point.
                Assert.True(Vector3.Dot(spot.Normal, aim.normal) > 0.9f && Mathf.Abs(spot.Point.z - aim.point.z) < 0.05f);

                // Aiming at the marker: the next hit is critical and takes 150.
                PluginHost.LookAt(spot.Point);
                // A critical hit does 150, twice 75, taking 225 down to 75.
                Assert.True(PluginHost.StepUntil(() => wall.Health < 225f, 120));
                Assert.Equal(75f, wall.Health);
                Assert.True(Session.LocalWeakSpot?.Critical);
                PluginHost.HoldLeftButton(false);

                // demodamage takes 45% of each wall's full health: the weakened brick wall breaks.
                string damaged = host.Send("demodamage");
                Assert.StartsWith("Source-section damage applied. ", damaged);
                Assert.Contains(id + ":removed", damaged);
                Assert.Contains("Wood Wall health=82.5/150", damaged);
                Assert.Contains("Metal Wall health=275.0/500", damaged);
            }
            finally
            {
                PluginHost.HoldLeftButton(false);
                // Zeroing the look values undoes LookAt.
                Scout.data.lookValues = Vector2.zero;
                Scout.transform.position = feet;
                host.Send("demoreset");
                host.Send("stow");
                ToolCameraRig.ThirdPersonEnabled = third;
            }
            // After demoreset no pieces may remain in the world.
            Assert.Empty(Session.World.Pieces);
        }

        [Fact]
        public void Host_refuses_harvests_out_of_reach_too_fast_or_from_a_spent_patch_and_off_target_damage()
        {
            // Stowing first keeps any swing from sending harvests of its own, so the counts below
            // are exact.
            host.Send("stow");
            var before = Session.World.Snapshot();
            GameObject palm = Scenery("PalmTree");
            try
            {
                Assert.True(PickaxeTool.TryAimFromView(new Ray(View.position, View.forward), Scout.Head, PickaxeTool.Reach, out var hit));
                int wood = Stock(BuildMaterial.Wood);
                // Request returning true only means the command was sent. Whether the host refused
                // it shows in the notice and the stock.
                void Harvest(Vector3 point) => Assert.True(Session.Request(new BuildCommand { Op = "harvest", Point = point }));

                // A point 10 m ahead is beyond reach, so it is refused and wood is unchanged.
                Harvest(Scout.Head + View.forward * 10f);
                LabHost.Step(2);
                Assert.Equal("Aim at nearby natural terrain to gather materials", Session.Notice);
                Assert.Equal(wood, Stock(BuildMaterial.Wood));

                // A second swing within 0.4 s is dropped; a patch gives 100 in all, then is spent.
                LabHost.Step(30);
                Harvest(hit.point); Harvest(hit.point);
                LabHost.Step(2);
                Assert.Equal(wood + 10, Stock(BuildMaterial.Wood));
                // Ten more spaced requests: together with the first accepted one, ten hits × 10
                // reach HarvestPatchCapacity, and the last request finds the patch spent.
                for (int i = 1; i < 11; i++) { LabHost.Step(30); Harvest(hit.point); }
                LabHost.Step(2);
                Assert.Equal(wood + BuildWorld.HarvestPatchCapacity, Stock(BuildMaterial.Wood));
                Assert.Equal("This patch is depleted", Session.Notice);

                // Damage must land on the piece it names.
                Assert.StartsWith("Original-material construction demo started", host.Send("demowalls"));
                // The lowest id among the pieces demowalls added, which the comment below takes as
                // the wood wall.
                int piece = Session.World.Pieces.Keys.Except(before.Pieces.Select(p => p.Id)).Min();
                // The wood wall stands after its 4 s build, on the world's clock.
                PluginHost.RunUntil(() => !Session.World.Pieces[piece].IsConstructing);
                Assert.False(Session.World.Pieces[piece].IsConstructing);
                // The request names the wall but its point is on the palm, so it is refused and
                // health stays at maximum.
                Assert.True(Session.Request(new BuildCommand { Op = "damage", PieceId = piece, Point = hit.point }));
                LabHost.Step(2);
                Assert.Equal("Aim directly at a visible structure within reach", Session.Notice);
                Assert.Equal(Session.World.Pieces[piece].MaxHealth, Session.World.Pieces[piece].Health);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(palm);
                // Walls are removed and the pickaxe stowed before the snapshot puts back
                // inventories and patches.
                host.Send("demoreset");
                host.Send("stow");
                Restore(before);
            }
        }
    }
}
