/*
 * Checks the pure rule helpers of the building core with fixed inputs. The helpers cover
 * projecting a ray onto a piece's edit grid, picking rotations, cells and layers from positions,
 * rate-limiting commands, queueing them in batches, the melee swing timing and the binding
 * catalogue. Each test builds its own objects, so no state carries from one test to the next.
 * Times are passed in as plain numbers rather than read from a clock, so every timing case is
 * exact.
 */
using System.Collections.Generic;
using System.Numerics;
using PeakFortnite.Core;
using Xunit;

namespace PeakFortnite.Tests.Core
{
    public class RulesTests
    {
        [Fact]
        public void Edit_grid_projection_splits_a_wall_in_three_and_misses_outside()
        {
            // Looking down the -Z axis onto a wall's plane, 2 wide and 2 high.
            Assert.True(EditGridProjection.Intersect(PieceKind.Wall, 2, 2, new Vector3(1.9f, 1.9f, 5), new Vector3(0, 0, -1),
                out var point, out var distance, out var cell));
            // (1.9, 1.9) lies beyond 4/3 in both the 2-unit width and height, the last third each
            // way, and the cell expected for it is 8.
            Assert.Equal(8, cell);
            // The ray starts 5 units in front of the plane at z = 0 and has unit length, so the
            // distance is 5 and the hit point has z 0.
            Assert.Equal(5, distance, 3);
            Assert.Equal(0, point.Z, 3);
            Assert.True(EditGridProjection.Intersect(PieceKind.Floor, 2, 2, new Vector3(1.9f, 5, 1.9f), new Vector3(0, -1, 0),
                out _, out _, out var floorCell));
            // The same (1.9, 1.9) on a floor's plane, seen from above, gives cell 3, so floor
            // cells are numbered differently from wall cells.
            Assert.Equal(3, floorCell);
            // x = 3 is past the 2-unit width, so the ray misses.
            Assert.False(EditGridProjection.Intersect(PieceKind.Wall, 2, 2, new Vector3(3, 1, 5), new Vector3(0, 0, -1), out _, out _, out _));
            // A ray going +Z from z = 5 points away from the plane and never reaches it.
            Assert.False(EditGridProjection.Intersect(PieceKind.Wall, 2, 2, new Vector3(1, 1, 5), new Vector3(0, 0, 1), out _, out _, out _));
        }

        [Fact]
        public void Placement_math_turns_and_cells()
        {
            // Yaw 50 is past halfway to a quarter turn and gives 1; -30 is short of halfway back
            // and gives 0.
            Assert.Equal(1, PlacementMath.ViewRotation(50, 0));
            Assert.Equal(0, PlacementMath.ViewRotation(-30, 0));
            // A NaN yaw with -1 as the second argument gives 3.
            Assert.Equal(3, PlacementMath.ViewRotation(float.NaN, -1));
            // Facing +Z from inside the player's own cell picks the wall one step ahead.
            var player = new Vector3(1, 0, 1);
            Assert.True(PlacementMath.TryWallCell(player, Vector3.Zero, 5.12f, 3.84f, 0, out var ahead, player));
            Assert.Equal(new GridCell(0, 0, 1), ahead);
            // Without the player position, z = 7 in a 5.12 grid (7 / 5.12 ≈ 1.37) picks the wall
            // in cell z 1.
            Assert.True(PlacementMath.TryWallCell(new Vector3(1, 0, 7), Vector3.Zero, 5.12f, 3.84f, 0, out var nearest));
            Assert.Equal(new GridCell(0, 0, 1), nearest);
            // A 0 in place of 5.12 makes the call fail.
            Assert.False(PlacementMath.TryWallCell(new Vector3(1, 0, 7), Vector3.Zero, 0, 3.84f, 0, out _));
            // A floor aimed at a full wall takes the layer of the half it touches.
            var wall = new PieceSpec(new GridCell(0, 2, 0), PieceKind.Wall, 0, BuildMaterial.Wood);
            // With 3.84 per layer, layer 2 spans 7.68 to 11.52; the hit at 2.5 × 3.84 + 1 = 10.6
            // is in its upper half, so the floor goes to layer 3, the wall's top edge.
            Assert.True(PlacementMath.TryContactLayer(PieceKind.Floor, wall, new Vector3(1, 2.5f * 3.84f + 1, 0), Vector3.Zero, 3.84f, out var upper));
            Assert.Equal(3, upper);
            // Asked for a wall against a wall, the call fails.
            Assert.False(PlacementMath.TryContactLayer(PieceKind.Wall, wall, new Vector3(1, 9, 0), Vector3.Zero, 3.84f, out _));
        }

        [Fact]
        public void Admission_limits_placement_bursts_and_action_floods()
        {
            var admission = new BuildCommandAdmission();
            // An actor gets PlacementBurstCapacity placements at the same instant; the next one at
            // time 0 is refused.
            for (int i = 0; i < BuildCommandAdmission.PlacementBurstCapacity; i++)
                Assert.True(admission.TryAdmitAtIngress(1, "place", 0));
            Assert.False(admission.TryAdmitAtIngress(1, "place", 0));
            // The limit is per actor: actor 2 is not held back by actor 1's burst.
            Assert.True(admission.TryAdmitAtIngress(2, "place", 0));
            // Only 0.005 later actor 1 is admitted again, so the burst refills by at least one
            // within that time.
            Assert.True(admission.TryAdmitAtIngress(1, "place", 0.005));
            // Actor 0 is refused at ingress.
            Assert.False(admission.TryAdmitAtIngress(0, "edit", 0));
            Assert.True(admission.TryAdmitAtExecution(1, "edit", 1));
            // At execution one actor's actions need a gap even when their names differ: 0.05 after
            // the edit is too soon, and 0.07 is enough.
            Assert.False(admission.TryAdmitAtExecution(1, "damage", 1.05));
            Assert.True(admission.TryAdmitAtExecution(1, "damage", 1.07));
            // A NaN time is refused.
            Assert.False(admission.TryAdmitAtExecution(1, "edit", double.NaN));
        }

        [Fact]
        public void Command_queue_runs_one_batch_and_stops_on_clear()
        {
            // With capacity 2, the third enqueue is refused.
            var queue = new FixedCommandQueue(2);
            Assert.True(queue.TryEnqueue(1, "a"));
            Assert.True(queue.TryEnqueue(2, "b"));
            Assert.False(queue.TryEnqueue(3, "c"));
            // A payload one character over MaximumPayloadCharacters is refused even by a queue
            // with room.
            Assert.False(new FixedCommandQueue().TryEnqueue(1, new string('x', FixedCommandQueue.MaximumPayloadCharacters + 1)));
            var seen = new List<string>();
            // ProcessBatch runs only the commands present when it started. Each callback enqueues
            // a follow-up that waits for the next batch, and a nested ProcessBatch inside the
            // callback runs nothing and returns 0.
            Assert.Equal(2, queue.ProcessBatch((actor, json) => { seen.Add(json); queue.TryEnqueue(actor, json + "!"); Assert.Equal(0, queue.ProcessBatch((_, _) => { })); }));
            Assert.Equal(new[] { "a", "b" }, seen);
            // The two follow-ups, a! and b!, are what remains.
            Assert.Equal(2, queue.Count);
            // Clearing from inside the callback ends the batch after that one command and drops
            // the rest.
            Assert.Equal(1, queue.ProcessBatch((_, _) => queue.Clear()));
            Assert.Equal(0, queue.Count);
        }

        [Fact]
        public void Melee_clock_equips_swings_and_chains()
        {
            var clock = new MeleeComboClock();
            // Before Equip nothing starts.
            Assert.False(clock.Tick(0, true, true).Started);
            clock.Equip(0);
            // At 0.2, just after equipping, no swing starts yet; at 0.4 one starts with variant 1.
            Assert.False(clock.Tick(0.2, true, true).Started);
            var start = clock.Tick(0.4, true, false);
            Assert.True(start.Started);
            Assert.Equal(1, clock.Variant);
            var contact = clock.Tick(0.6, true, false);
            // 0.2 into the swing, both the contact and its sound are reported.
            Assert.True(contact.Sound && contact.Contact);
            // Holding through the end of the swing chains into the other variant.
            Assert.True(clock.Tick(1.0, true, false).Started);
            Assert.Equal(2, clock.Variant);
            // With both inputs released after the second swing, the clock goes into recovery.
            clock.Tick(1.7, false, false);
            Assert.True(clock.Recovering);
            // From recovery the second input alone starts a swing, and the variant is back to 1.
            Assert.True(clock.Tick(1.8, false, true).Started);
            Assert.Equal(1, clock.Variant);
        }

        [Fact]
        public void Bindings_catalogue_finds_contexts_and_overlaps()
        {
            // ToggleBuilder defaults to the keyboard B key.
            Assert.Equal("<Keyboard>/b", BuildBindingCatalog.Find(BuildBindingCatalog.ToggleBuilder).DefaultPath);
            Assert.Null(BuildBindingCatalog.Find("nothing"));
            // Edit shares input with Swing; Place does not.
            Assert.False(BuildBindingCatalog.Overlaps(BuildBindingCatalog.Place, BuildBindingCatalog.Swing));
            Assert.True(BuildBindingCatalog.Overlaps(BuildBindingCatalog.Edit, BuildBindingCatalog.Swing));
            var wall = BuildBindingCatalog.Find(BuildBindingCatalog.Wall);
            // The wall binding shows only when the flag is false, while Edit shows with it true.
            Assert.True(BuildBindingCatalog.IsVisible(wall, false));
            Assert.False(BuildBindingCatalog.IsVisible(wall, true));
            Assert.True(BuildBindingCatalog.IsVisible(BuildBindingCatalog.Find(BuildBindingCatalog.Edit), true));
            // StableId gives the same value for equal arguments and a different one when the first
            // argument changes.
            Assert.Equal(BuildBindingCatalog.StableId("action", "x"), BuildBindingCatalog.StableId("action", "x"));
            Assert.NotEqual(BuildBindingCatalog.StableId("action", "x"), BuildBindingCatalog.StableId("map", "x"));
        }
    }
}
