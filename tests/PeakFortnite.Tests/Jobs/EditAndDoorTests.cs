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
        /// A wood wall placed through the host one cell ahead of the character (its face 2.56 in
        /// front of the head) and G as the select key; Dispose puts the world, keys, tools, view
        /// and character back.
        /// </summary>
        sealed class PlacedWall : IDisposable
        {
            public readonly BuildSession Session = Plugin.Instance.Session;
            public readonly BuilderController Controller = Plugin.Instance.Controller;
            public readonly BuildPiece Piece;
            readonly WorldSnapshot _before;
            float _moved;

            public PlacedWall()
            {
                _before = Session.World.Snapshot();
                var spec = new PieceSpec(new GridCell(0, 0, 1), PieceKind.Wall, 0, BuildMaterial.Wood, -1, true);
                Assert.True(Session.Request(Session.CreatePlacementRequest(spec)));
                LabHost.Step(3);
                Assert.True(Session.World.TryGetPieceInSlot(spec, out Piece), Session.Notice);
                Look(0f, 0f);
            }

            public int WorldMask => Session.World.Pieces[Piece.Id].Spec.EditMask;
            public BuildDoor Door => Session.Visuals[Piece.Id].GetComponent<BuildDoor>();

            public void MoveForward(float metres)
            {
                Character.localCharacter.refs.ragdoll.MoveAllRigsInDirection(Vector3.forward * metres);
                _moved += metres;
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
                if (_moved != 0f) MoveForward(-_moved);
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

        [Fact]
        public void Edits_that_are_no_pattern_stay_open_and_a_wall_changed_by_the_host_closes_its_grid()
        {
            using var wall = new PlacedWall();
            PluginHost.Press(Key.F);
            PluginHost.HoldLeftButton(true);
            PluginHost.HoldLeftButton(false);
            LabHost.Step(2);
            Assert.True(wall.Controller.Editing);
            Assert.Equal("Invalid edit; reset the selection", wall.Controller.EditStatus);
            Assert.Equal(495, wall.Controller.EditedMask);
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
    }
}
