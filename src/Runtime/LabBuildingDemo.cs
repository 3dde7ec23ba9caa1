/*
 * Runs scripted building demos in an offline lab session. Walls or Tower snapshots the world and
 * places pieces in front of the local character, recording their ids in shared static state.
 * Damage and Collapse then act on those recorded pieces, and Probe reports their status. Only one
 * demo can run at a time. Reset restores the snapshot, rebased to the current clock, and clears
 * the state, while Clear drops the state without touching the world. Every entry point except
 * Probe and Clear first checks for an initialized, authoritative session outside an online room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeakFortnite.Core;
using Photon.Pun;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal static class LabBuildingDemo
{
    /// <summary>
    /// Ids of pieces placed by the current demo, in placement order; Probe and Damage look each one
    /// up again because pieces may have been removed since.
    /// </summary>
    private static readonly List<int> Ids = new();
    private static WorldSnapshot? _before;
    /// <summary>
    /// Id of the tower's first elevated floor; 0 means no tower is active, and Start, Reset and
    /// Clear all set it back to 0.
    /// </summary>
    private static int _floorToBreak;

    private static void Check(BuildSession session)
    {
        if (!session.Initialized || !session.Network.IsAuthority
            || Character.localCharacter == null
            || (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode))
            throw new InvalidOperationException("Offline initialized lab only");
    }

    private static void Start(BuildSession session, BuilderController controller)
    {
        Check(session);
        // Refusing a second start keeps the first pre-demo snapshot from being replaced by one
        // that already contains demo pieces.
        if (_before != null) throw new InvalidOperationException("Finish the current demo with demoreset first");
        _before = session.World.Snapshot();
        Ids.Clear();
        _floorToBreak = 0;
        controller.SelectPickaxe();
        ToolCameraRig.LabOrbitYaw = 0f;
        ToolCameraRig.ThirdPersonEnabled = true;
    }

    private static BuildPiece Add(BuildSession session, PieceSpec spec)
    {
        // A rejected placement throws with the world's message; Walls and Tower catch it and call
        // Reset to restore the pre-demo snapshot.
        if (!session.World.TryPlace(session.Network.LocalActor, spec,
            out BuildPiece piece, out string message))
            throw new InvalidOperationException(message);
        Ids.Add(piece.Id);
        FortniteConstructionAudio.PlayStart(piece.Id, spec.Material,
            session.Origin + PieceVisuals.CellPosition(spec.Cell) + new Vector3(2.56f, 1.92f, 2.56f), 0.5f);
        return piece;
    }

    /// <summary>
    /// Maps the character center to a level-0 cell at 5.12 units per cell, flooring x and rounding
    /// (z + 4) up. Example: x = 6, z = 3 gives X = floor(1.17) = 1 and Z = ceil(1.37) = 2.
    /// </summary>
    private static GridCell Cell(BuildSession session)
    {
        Vector3 c = Character.localCharacter.Center;
        return new GridCell(
            Mathf.FloorToInt(c.x / 5.12f),
            0,
            Mathf.CeilToInt((c.z + 4f) / 5.12f));
    }

    internal static string Walls(BuildSession session, BuilderController controller)
    {
        Start(session, controller);
        GridCell cell = Cell(session);
        try
        {
            // One wall per material in adjacent cells along X, so their construction runs side by
            // side for comparison.
            Add(session, new(new(cell.X - 1, 0, cell.Z), PieceKind.Wall, 0, BuildMaterial.Wood, -1, true));
            Add(session, new(new(cell.X, 0, cell.Z), PieceKind.Wall, 0, BuildMaterial.Brick, -1, true));
            Add(session, new(new(cell.X + 1, 0, cell.Z), PieceKind.Wall, 0, BuildMaterial.Metal, -1, true));
            session.Reconcile();
            return "Original-material construction demo started: wood4s, brick12s, metal25s; " + Probe(session);
        }
        catch
        {
            Reset(session);
            throw;
        }
    }

    internal static string Tower(BuildSession session, BuilderController controller)
    {
        Start(session, controller);
        GridCell cell = Cell(session);
        try
        {
            Add(session, new(cell, PieceKind.Wall, 0, BuildMaterial.Wood, -1, true));
            // Levels 1 to 3 each get a floor; levels 1 and 2 also get a wall whose third spec
            // value alternates, 2 on level 1 and 0 on level 2, and level 3 has only a floor.
            for (int level = 1; level <= 3; level++)
            {
                GridCell floorCell = new(cell.X, level, cell.Z);
                BuildPiece floor = Add(session, new(floorCell,
                    PieceKind.Floor, 0, BuildMaterial.Wood, -1, false));
                if (level == 1) _floorToBreak = floor.Id;
                if (level < 3) Add(session, new(floorCell, PieceKind.Wall,
                    level % 2 == 1 ? 2 : 0, BuildMaterial.Wood, -1, false));
            }
            session.Reconcile();
            return "Alternating-wall support demo started; breaking its first elevated floor removes the only tether for upper sections. " + Probe(session);
        }
        catch
        {
            // Start has already set _before, so Reset here rolls back any pieces placed before the
            // failure; the exception is then rethrown.
            Reset(session);
            throw;
        }
    }

    internal static string Damage(BuildSession session, bool destroy)
    {
        Check(session);
        if (_before == null) throw new InvalidOperationException("Start demowalls or demotower first");
        // Only recorded pieces still in the world are considered; removed ones are skipped.
        BuildPiece[] pieces = Ids.Where(session.World.Pieces.ContainsKey).Select(id => session.World.Pieces[id]).ToArray();
        if (pieces.Any(p => p.IsConstructing))
            throw new InvalidOperationException("Wait for construction to finish before damage comparison");
        foreach (BuildPiece piece in pieces)
            session.World.TryDamage(0, piece.Id, destroy ? piece.Health + 1f : piece.MaxHealth * 0.45f, out _);
        session.Reconcile();
        return (destroy ? "Source-section destruction started. " : "Source-section damage applied. ") + Probe(session);
    }

    internal static string Collapse(BuildSession session)
    {
        Check(session);
        if (_floorToBreak == 0 || !session.World.Pieces.TryGetValue(_floorToBreak, out BuildPiece floor))
            throw new InvalidOperationException("Start demotower first");
        if (Ids.Any(id => session.World.Pieces.TryGetValue(id, out BuildPiece piece) && piece.IsConstructing))
            throw new InvalidOperationException("Wait for construction to finish first");
        // Unlike Damage, a refused hit on the floor throws.
        if (!session.World.TryDamage(0, floor.Id, floor.Health + 1f, out string message))
            throw new InvalidOperationException(message);
        session.Reconcile();
        return "Supporting elevated floor broken; individual source-section deconstruction deadlines active. " + Probe(session);
    }

    /// <summary>
    /// Example entry: a piece half built with a collapse due 1.5 s from now shows build=0.500
    /// collapse=1.500; a piece no longer in the world shows its id followed by :removed.
    /// </summary>
    internal static string Probe(BuildSession session) => string.Join("; ",
        Ids.Select(id => session.World.Pieces.TryGetValue(id, out BuildPiece piece)
            ? $"{id}:{piece.Spec.Material} {piece.Spec.Kind} health={piece.Health:F1}/{piece.MaxHealth} build={piece.ConstructionProgress:F3} collapse={(piece.IsCollapsePending ? (piece.CollapseDueTime - session.World.Now).ToString("F3") : "none")}"
            : id + ":removed"));

    internal static string Reset(BuildSession session)
    {
        Check(session);
        if (_before == null) return "No lab demo to restore";
        // Rebases the snapshot onto the current clock. Snapshot at Now = 100 and Now now 130 gives
        // age 30, so a construction start of 95 becomes 125 and the piece is again 5 s into
        // building; collapse deadlines keep their remaining time the same way.
        double age = session.World.Now - _before.Now;
        foreach (BuildPiece piece in _before.Pieces)
        {
            if (piece.ConstructionDuration > 0f) piece.ConstructionStartedAt += age;
            if (piece.IsCollapsePending) piece.CollapseDueTime += age;
        }
        _before.Now = session.World.Now;
        // A rejected snapshot throws before _before is cleared, so the demo state stays and Reset
        // can be called again.
        if (!session.World.ApplySnapshot(_before, out string message))
            throw new InvalidOperationException(message);
        _before = null;
        Ids.Clear();
        _floorToBreak = 0;
        session.Reconcile();
        return "Original pre-demo world/resources restored";
    }

    internal static void Clear()
    {
        // Forgets the demo without Check and without restoring the world, so placed pieces stay
        // and a new demo can be started.
        _before = null;
        Ids.Clear();
        _floorToBreak = 0;
    }
}
