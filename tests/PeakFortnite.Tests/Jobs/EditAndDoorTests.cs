using System;
using PeakFortnite.Core;
using PeakFortnite.Example;
using PeakFortnite.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace PeakFortnite.Tests.Jobs
{
    /// <summary>
    /// Edits of a placed wall and its door, as a player gives them: F opens the edit grid on the
    /// aimed wall, the left mouse button paints cells, releasing it confirms, R resets, F confirms; E opens and closes a door.
    /// </summary>
    [Collection("Plugin")]
    public class EditAndDoorTests(PluginHost host)
    {
        static void Look(float yaw, float pitch)
        {
            Character.localCharacter.data.lookValues = new Vector2(yaw, pitch);
            LabHost.Step(3);
        }

        /// <summary>Turns the view until the camera (wherever the tool camera puts it) looks at target.</summary>
        static void AimAt(Vector3 target)
        {
            for (int i = 0; i < 8; i++)
            {
                var camera = MainCamera.instance.transform;
                Vector3 want = (target - camera.position).normalized, have = camera.forward;
                Vector2 error = new Vector2(
                    Mathf.Atan2(want.x, want.z) - Mathf.Atan2(have.x, have.z),
                    Mathf.Asin(want.y) - Mathf.Asin(have.y)) * Mathf.Rad2Deg;
                Look(Character.localCharacter.data.lookValues.x + error.x, Character.localCharacter.data.lookValues.y + error.y);
            }
        }

        /// <summary>
        /// A wood wall (or the kind given) placed through the host one cell ahead of the character
        /// (its face 2.56 in front of the head); Dispose puts the world, keys, tools, view and
        /// character back.
        /// </summary>
        sealed class PlacedWall : IDisposable
        {
            public readonly BuildSession Session = Plugin.Instance.Session;
            public readonly BuilderController Controller = Plugin.Instance.Controller;
            public readonly BuildPiece Piece;
            readonly WorldSnapshot _before;
            Vector3 _moved;

            public PlacedWall(PieceKind kind = PieceKind.Wall)
            {
                _before = Session.World.Snapshot();
                var spec = new PieceSpec(new GridCell(0, 0, 1), kind, 0, BuildMaterial.Wood, -1, true);
                Assert.True(Session.Request(Session.CreatePlacementRequest(spec)));
                LabHost.Step(3);
                Assert.True(Session.World.TryGetPieceInSlot(spec, out Piece), Session.Notice);
                Look(0f, 0f);
            }

            public int WorldMask => Session.World.Pieces[Piece.Id].Spec.EditMask;
            public BuildDoor Door => Session.Visuals[Piece.Id].GetComponent<BuildDoor>();

            public void MoveForward(float metres) => Move(Vector3.forward * metres);

            public void Move(Vector3 by)
            {
                Character.localCharacter.refs.ragdoll.MoveAllRigsInDirection(by);
                _moved += by;
                LabHost.Step(3);
            }

            /// <summary>F aimed at the first point (from the grid origin), select held along the rest, released.</summary>
            public void Drag(params Vector3[] path)
            {
                AimAt(Session.Origin + path[0]);
                PluginHost.Press(Key.F);
                Assert.True(Controller.Editing, Session.Notice);
                PluginHost.HoldLeftButton(true);
                foreach (var point in path[1..]) AimAt(Session.Origin + point);
                PluginHost.HoldLeftButton(false);
                LabHost.Step(3);
            }

            /// <summary>F on the wall, select held on the middle cell and dragged down to the bottom middle one, released: the centre door (mask 493).</summary>
            public void EditToDoor()
            {
                Look(0f, 0f);
                PluginHost.Press(Key.F);
                Assert.True(Controller.Editing, Session.Notice);
                Assert.Equal(4, Controller.EditHoverCell);
                PluginHost.HoldLeftButton(true);
                Look(0f, -20f);
                Assert.Equal(1, Controller.EditHoverCell);
                PluginHost.HoldLeftButton(false);
                LabHost.Step(3);
            }

            public void Dispose()
            {
                PluginHost.Hold();
                PluginHost.HoldLeftButton(false);
                if (Controller.Editing) Controller.CancelEdit();
                Controller.StowTools();
                if (_moved != Vector3.zero) Move(-_moved);
                Look(0f, 0f);
                _before.Now = Session.World.Now;
                Assert.True(Session.World.ApplySnapshot(_before, out _));
                Session.Reconcile();
                LabHost.Step(2);
            }
        }

        [Fact]
        public void A_placed_wall_is_edited_confirmed_and_reset_by_keys()
        {
            using var wall = new PlacedWall();
            wall.EditToDoor();
            Assert.False(wall.Controller.Editing);
            Assert.Equal("Edit confirmed", wall.Session.Notice);
            Assert.Equal(493, wall.WorldMask);

            PluginHost.Press(Key.F);
            Assert.True(wall.Controller.Editing);
            Assert.Equal(493, wall.Controller.EditedMask);
            PluginHost.Press(Key.R);
            Assert.Equal(511, wall.Controller.EditedMask);
            Assert.Equal(493, wall.WorldMask);
            PluginHost.Press(Key.F);
            LabHost.Step(3);
            Assert.False(wall.Controller.Editing);
            Assert.Equal("Edit confirmed", wall.Session.Notice);
            Assert.Equal(511, wall.WorldMask);
            Assert.Null(wall.Door);
        }

        [Fact]
        public void A_door_edit_opens_and_closes_with_the_interact_key()
        {
            using var wall = new PlacedWall();
            wall.EditToDoor();
            BuildDoor door = wall.Door;
            Assert.NotNull(door);
            PluginHost.Press(Key.Digit5);
            Assert.True(wall.Controller.PickaxeEquipped);
            wall.MoveForward(1.5f);

            AimAt(door.HandleWorldPosition);
            PluginHost.Press(Key.E);
            LabHost.Step(30);
            Assert.Equal("door complete", wall.Session.Notice);
            Assert.True(wall.Session.World.Pieces[wall.Piece.Id].DoorOpen);
            Assert.True(door.IsOpen);
            // Opened away from the player: the leaf now stands in the room beyond the wall, off the doorway.
            Assert.True(door.HandleWorldPosition.z > door.HingeWorldPosition.z + 0.5f);

            AimAt(door.HandleWorldPosition);
            PluginHost.Press(Key.E);
            LabHost.Step(30);
            Assert.False(wall.Session.World.Pieces[wall.Piece.Id].DoorOpen);
            Assert.False(door.IsOpen);
            Assert.True(Mathf.Abs(door.HandleWorldPosition.z - door.HingeWorldPosition.z) < 0.01f);
        }

        /// <summary>
        /// Each kind takes the edits its grid makes: a wall window, a floor and a roof with a
        /// quarter off, a stair path dragged over a ramp, and a side door that E opens and closes.
        /// </summary>
        [Fact]
        public void Windows_floors_roofs_ramps_and_side_doors_are_confirmed()
        {
            foreach (var (kind, mask, path) in new (PieceKind, int, Vector3[])[]
            {
                (PieceKind.Wall, 495, [new(2.56f, 1.92f, 5.12f)]),
                (PieceKind.Floor, 14, [new(1.28f, 0f, 6.4f)]),
                (PieceKind.Roof, 14, [new(1.28f, .26f, 6.4f)]),
                (PieceKind.Ramp, 0, [new(1.28f, .26f, 6.4f), new(3.84f, .26f, 6.4f)]),
                (PieceKind.Wall, 502, [new(.853f, 1.92f, 5.12f), new(.853f, .64f, 5.12f)]),
            })
            {
                using var piece = new PlacedWall(kind);
                piece.Drag(path);
                Assert.Equal("Edit confirmed", piece.Session.Notice);
                Assert.False(piece.Controller.Editing);
                if (kind == PieceKind.Ramp) Assert.NotEqual(0, piece.Session.World.Pieces[piece.Piece.Id].Spec.EditCode);
                else Assert.Equal(mask, piece.WorldMask);
                // The edited piece is open where its cell was removed, from either side, and solid beside it.
                var collider = piece.Session.Visuals[piece.Piece.Id].GetComponent<MeshCollider>();
                bool Hits(Vector3 from, Vector3 direction) => collider.Raycast(new Ray(piece.Session.Origin + from, direction), out _, 2f);
                if (mask == 495)
                {
                    Assert.False(Hits(new(2.56f, 1.92f, 4.12f), Vector3.forward));
                    Assert.False(Hits(new(2.56f, 1.92f, 6.12f), Vector3.back));
                    Assert.True(Hits(new(.853f, 1.92f, 4.12f), Vector3.forward));
                }
                if (kind == PieceKind.Floor)
                {
                    Assert.False(Hits(new(1.28f, 1f, 6.4f), Vector3.down));
                    Assert.True(Hits(new(3.84f, 1f, 6.4f), Vector3.down));
                }
                if (mask != 502) continue;

                BuildDoor door = piece.Door;
                PluginHost.Press(Key.Digit5);
                piece.Move(new Vector3(door.HandleWorldPosition.x - 2.56f, 0f, 1.5f));
                AimAt(door.HandleWorldPosition);
                PluginHost.Press(Key.E);
                LabHost.Step(30);
                Assert.True(door.IsOpen, piece.Session.Notice);
                Assert.True(door.HandleWorldPosition.z > door.HingeWorldPosition.z + 0.5f);
                AimAt(door.HandleWorldPosition);
                PluginHost.Press(Key.E);
                LabHost.Step(30);
                Assert.False(door.IsOpen);
            }
        }

        [Fact]
        public void Edits_that_keep_no_tile_stay_open_and_a_wall_changed_by_the_host_closes_its_grid()
        {
            using var wall = new PlacedWall();
            // Every cell cleared in one drag along the rows.
            wall.Drag(Array.ConvertAll(new[] { 6, 8, 5, 3, 0, 2 }, cell => new Vector3(.853f + 1.7067f * (cell % 3), .64f + 1.28f * (cell / 3), 5.12f)));
            Assert.True(wall.Controller.Editing);
            Assert.Equal("Keep at least one tile", wall.Controller.EditStatus);
            Assert.Equal(0, wall.Controller.EditedMask);
            Assert.Equal(511, wall.WorldMask);

            Assert.True(wall.Session.World.TryEdit(1, wall.Piece.Id, 509, out _));
            wall.Session.Reconcile();
            LabHost.Step(2);
            Assert.False(wall.Controller.Editing);
            Assert.Equal("The structure changed; reopen its edit grid", wall.Session.Notice);
        }

        [Fact]
        public void Doors_need_a_door_edit_and_a_leaf_within_reach()
        {
            using var wall = new PlacedWall();
            wall.Session.Request(new BuildCommand { Op = "door", PieceId = wall.Piece.Id, DoorOpen = true, Point = wall.Session.Origin + new Vector3(2.56f, 1.2f, 5.12f) });
            LabHost.Step(3);
            Assert.Equal("This edit has no door", wall.Session.Notice);

            wall.EditToDoor();
            PluginHost.Press(Key.Digit5);
            AimAt(wall.Door.HandleWorldPosition);
            PluginHost.Press(Key.E);
            LabHost.Step(10);
            Assert.False(wall.Door.IsOpen);
            Assert.False(wall.Session.World.Pieces[wall.Piece.Id].DoorOpen);
        }

        [Fact]
        public void The_edit_lab_commands_answer_here()
        {
            using var wall = new PlacedWall();
            Assert.StartsWith("PASS in-world edit perspective: 168 front/back cell mappings", host.Send("editsmoke"));
            Assert.StartsWith("PASS active edit grid interaction", host.Send("editinteractioncheck"));
            // The tool check starts from a held pocketable item: one in the first slot, in hand.
            var character = Character.localCharacter;
            var prefab = new GameObject("Lab item"); prefab.SetActive(false);
            var item = prefab.AddComponent<Item>(); item.itemID = 4242;
            ItemDatabase.itemLookup[item.itemID] = item;
            Assert.True(character.player.AddItem(item.itemID, null, out var slot));
            character.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID));
            try { Assert.StartsWith("PASS native edit tool entry: 22 checks", host.Send("edittoolcheck")); }
            finally
            {
                character.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
                character.player.EmptySlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID), true);
                ItemDatabase.itemLookup.Remove(item.itemID); UnityEngine.Object.DestroyImmediate(prefab);
            }
            // Behind the lab's audio silence (the author's batch lab path): refused here.
            Assert.Contains("Private batch audio output mute is not active", host.Send("editconfirmationstart"));
            Assert.Equal("FAIL wall edit confirmation was not started", host.Send("editconfirmationprobe"));
            Look(0f, 0f);
            Assert.Equal("Automatic lab edit: active=True", host.Send("labedit"));
            wall.Controller.CancelEdit();
            Look(180f, 0f);
            Assert.Equal("Automatic lab edit: active=False", host.Send("labedit"));
            Assert.Equal("Aim at a structure, then press F", wall.Session.Notice);
        }

        /// <summary>The plug-in's own checks of every edit's shape: meshes, collision, aim, overlaps, terrain contact and footing.</summary>
        [Fact]
        public void The_shape_lab_checks_pass()
        {
            foreach (var command in new[] { "smoke", "editoverlapcheck", "aimcheck", "terrainfacecheck", "groundcheck" })
                Assert.StartsWith("PASS", host.Send(command, 120));
        }
    }
}
