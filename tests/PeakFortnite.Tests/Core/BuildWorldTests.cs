/*
 * Exercises BuildWorld through its Try methods, with a fresh world per test, checking both the
 * return value and, on refusal, the exact reason text. Pieces come from two helpers: a grounded
 * wall on layer 0, and a floor one layer up in the same column that stands only through that wall.
 * Wood and health are checked as absolute numbers, so these tests depend on the world's default
 * costs and starting resources. Several tests also check that refused calls leave the pieces as
 * they were.
 */
using System.Linq;
using PeakFortnite.Core;
using Xunit;

namespace PeakFortnite.Tests.Core
{
    public class BuildWorldTests
    {
        /// <summary>
        /// Marked grounded so it needs no other support; x shifts it along the row so several walls
        /// can sit side by side.
        /// </summary>
        static PieceSpec GroundWall(int x = 0, BuildMaterial material = BuildMaterial.Wood) =>
            new PieceSpec(new GridCell(x, 0, 0), PieceKind.Wall, 0, material, -1, grounded: true);
        /// <summary>
        /// Not grounded: it stands only if something holds it, here the GroundWall at the same x.
        /// </summary>
        static PieceSpec FloorAbove(int x = 0) =>
            new PieceSpec(new GridCell(x, 1, 0), PieceKind.Floor, 0, BuildMaterial.Wood);

        [Fact]
        public void Placing_charges_the_cost_and_needs_support()
        {
            var world = new BuildWorld();
            Assert.True(world.TryPlace(1, GroundWall(), out var wall, out _));
            // With default options one wood wall leaves 989 wood; the snapshot test reads 979 once
            // a floor is added, so a floor costs 10.
            Assert.Equal(989, world.EnsurePlayer(1).Wood);
            // 150 is a fresh wood wall's full health, the value the repair test expects back.
            Assert.Equal(150, wall.Health);
            // A floor on the wall's top edge is supported through it.
            Assert.True(world.TryPlace(1, FloorAbove(), out _, out _));
            // A floor at (5, 3, 5) touches nothing placed and is not grounded, so it is refused.
            Assert.False(world.TryPlace(1, new PieceSpec(new GridCell(5, 3, 5), PieceKind.Floor, 0, BuildMaterial.Wood), out _, out var unsupported));
            Assert.Equal("Piece needs terrain or a connected supported structure.", unsupported);
        }

        [Fact]
        public void Placing_refuses_an_occupied_slot_missing_material_and_a_bad_spec()
        {
            // Starting resources are cut to 10, so the first wall is affordable and a second one
            // is not.
            var world = new BuildWorld(new WorldOptions { InitialResources = 10 });
            Assert.True(world.TryPlace(1, GroundWall(), out _, out _));
            Assert.False(world.TryPlace(1, GroundWall(), out _, out var occupied));
            Assert.Equal("A piece already occupies this slot.", occupied);
            Assert.False(world.TryPlace(1, GroundWall(1), out _, out var poor));
            Assert.Equal("Not enough wood.", poor);
            // Brick plus rotation 4; the reason given is the invalid-piece one, not a resource
            // shortage.
            var bad = GroundWall(2, BuildMaterial.Brick); bad.Rotation = 4;
            Assert.False(world.TryPlace(1, bad, out _, out var invalid));
            Assert.Equal("Invalid building piece.", invalid);
            // Only the first wall remains; none of the refused calls left a piece behind.
            Assert.Single(world.Pieces);
        }

        [Fact]
        public void Removing_the_support_collapses_what_rests_on_it()
        {
            var world = new BuildWorld();
            world.TryPlace(1, GroundWall(), out var wall, out _);
            world.TryPlace(1, FloorAbove(), out var floor, out _);
            // Default options collapse at once, so removing the wall also removes the floor it
            // held.
            Assert.True(world.TryRemove(1, wall.Id, out _));
            Assert.Empty(world.Pieces);
            // DrainRemovedIds reports both the removed and the collapsed piece; sorting keeps the
            // check independent of their order.
            Assert.Equal(new[] { wall.Id, floor.Id }, world.DrainRemovedIds().OrderBy(id => id));
        }

        [Fact]
        public void Deferred_collapse_waits_for_its_step()
        {
            // With deferred collapse, unsupported pieces are only marked at first and removed on a
            // later step, 0.5 apart here.
            var world = new BuildWorld(new WorldOptions { DeferredSupportCollapse = true, CollapseStepInterval = 0.5f });
            world.TryPlace(1, GroundWall(), out var wall, out _);
            world.TryPlace(1, FloorAbove(), out var floor, out _);
            world.TryRemove(1, wall.Id, out _);
            // Right after the removal the floor still exists, flagged as pending.
            Assert.True(world.Pieces[floor.Id].IsCollapsePending);
            // 0.4 is short of the 0.5 interval, so the floor stays.
            world.AdvanceTime(0.4);
            Assert.True(world.Pieces.ContainsKey(floor.Id));
            // By this call the interval has passed and the floor is gone.
            world.AdvanceTime(0.6);
            Assert.False(world.Pieces.ContainsKey(floor.Id));
            // With nothing left pending, the overload with an out value returns false.
            Assert.False(world.AdvanceTime(0.1, out _));
        }

        [Fact]
        public void Damage_and_repair()
        {
            var world = new BuildWorld();
            world.TryPlace(1, GroundWall(), out var wall, out _);
            // NaN damage is refused, so health is not touched.
            Assert.False(world.TryDamage(1, wall.Id, float.NaN, out _));
            Assert.True(world.TryDamage(1, wall.Id, 25, out _));
            // After 25 of 150 health is lost, the quote is 3 wood, which TryRepair then charges:
            // 989 - 3 = 986.
            Assert.Equal(3, world.RepairQuote(1, wall.Id));
            Assert.True(world.TryRepair(1, wall.Id, out _));
            Assert.Equal(150, world.Pieces[wall.Id].Health);
            Assert.Equal(986, world.EnsurePlayer(1).Wood);
            // Repairing a piece already at full health is refused with this reason.
            Assert.False(world.TryRepair(1, wall.Id, out var full));
            Assert.Equal("Piece is already fully repaired.", full);
            // Health reaching zero destroys the piece.
            Assert.True(world.TryDamage(1, wall.Id, 1000, out _));
            Assert.Empty(world.Pieces);
            // Acting on the destroyed piece's id afterwards fails with this reason.
            Assert.False(world.TryDamage(1, wall.Id, 1, out var gone));
            Assert.Equal("Piece no longer exists.", gone);
        }

        [Fact]
        public void Doors_open_on_walls_only()
        {
            var world = new BuildWorld();
            world.TryPlace(1, GroundWall(), out var wall, out _);
            world.TryPlace(1, FloorAbove(), out var floor, out _);
            // A wall takes a door with a direction; -1 is accepted and stored as given.
            Assert.True(world.TrySetDoor(1, wall.Id, true, -1, out _));
            Assert.True(world.Pieces[wall.Id].DoorOpen);
            Assert.Equal(-1, world.Pieces[wall.Id].DoorDirection);
            // A floor cannot hold a door.
            Assert.False(world.TrySetDoor(1, floor.Id, true, 1, out var reason));
            Assert.Equal("Invalid door state.", reason);
            // Direction 0 is refused even on a wall.
            Assert.False(world.TrySetDoor(1, wall.Id, true, 0, out _));
        }

        [Fact]
        public void Snapshot_restores_and_a_bad_snapshot_leaves_the_world_alone()
        {
            var world = new BuildWorld();
            world.TryPlace(1, GroundWall(), out _, out _);
            world.TryPlace(1, FloorAbove(), out _, out _);
            var snapshot = world.Snapshot();
            // A second world receives the snapshot: both pieces and the builder's inventory come
            // across, 979 wood after the wall and the floor.
            var copy = new BuildWorld();
            Assert.True(copy.ApplySnapshot(snapshot, out _));
            Assert.Equal(2, copy.Pieces.Count);
            Assert.Equal(979, copy.Inventories[1].Wood);

            var twice = world.Snapshot();
            // Listing the same piece twice makes the whole snapshot refused.
            twice.Pieces = new[] { twice.Pieces[0], twice.Pieces[0] };
            Assert.False(copy.ApplySnapshot(twice, out var duplicate));
            Assert.Equal("Duplicate piece in snapshot.", duplicate);
            // Version 2 is refused as a bad header.
            var future = world.Snapshot(); future.Version = 2;
            Assert.False(copy.ApplySnapshot(future, out var header));
            Assert.Equal("Invalid building snapshot header.", header);
            // A door opened directly in the snapshot data, without going through TrySetDoor, is
            // caught when the snapshot is applied.
            var door = world.Snapshot(); door.Pieces[1].DoorOpen = true;
            Assert.False(copy.ApplySnapshot(door, out var doorReason));
            Assert.Equal("Invalid snapshot door state.", doorReason);
            // None of the three refused snapshots changed the copy; it still holds the two pieces
            // from the first apply.
            Assert.Equal(2, copy.Pieces.Count);
        }
    }
}
