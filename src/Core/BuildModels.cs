/*
 * Defines the serializable data of the building world: grid cells, piece specs, and live pieces
 * with construction, repair and collapse timing. It also holds per-owner resource counts, world
 * options, harvest patches and a snapshot that aggregates them, plus BuildRules for masks, health
 * and ground contact. The classes carry state with little behaviour, and their Copy methods make
 * field-by-field duplicates; BuildPiece.Copy also copies its PieceSpec, so a cloned piece does not
 * share its spec. BuildRules consults the lifecycle and support profile lookups first, then falls
 * back to material and edit-mask rules.
 */
using System;
namespace PeakFortnite.Core { [Serializable] public struct GridCell : IEquatable<GridCell> { public int X, Y, Z;
        public GridCell(int x,int y,int z) { X=x; Y=y; Z=z; }
        public bool Equals(GridCell other) { return X==other.X&&Y==other.Y&&Z==other.Z; }
        public override bool Equals(object value) { return value is GridCell && Equals((GridCell)value); }
        public override int GetHashCode() { return ((X*397)^Y)*397^Z; }
        public override string ToString() { return X+","+Y+","+Z; }
        public static bool operator==(GridCell a,GridCell b) { return a.Equals(b); }
        public static bool operator!=(GridCell a,GridCell b) { return !a.Equals(b); }}
    [Serializable] public sealed class PieceSpec { public GridCell Cell; public PieceKind Kind; public int Rotation; public BuildMaterial Material; public int EditMask; public bool Grounded; public bool TerrainFaceContact; public int EditCode;
        /// <summary>
        /// The parameterless constructor sets the full wall mask 511, whatever Kind is later
        /// assigned.
        /// </summary>
        public PieceSpec() { EditMask = 511; }
        /// <summary>
        /// Passing -1 as editMask selects the kind's full mask: 511 (nine bits) for walls and 15
        /// (four bits) for other kinds.
        /// </summary>
        public PieceSpec(GridCell cell,PieceKind kind,int rotation,BuildMaterial material,int editMask=-1,bool grounded=false)
        { Cell=cell; Kind=kind; Rotation=rotation; Material=material; EditMask=editMask==-1?BuildRules.FullMask(kind):editMask; Grounded=grounded; }
        /// <summary>
        /// The constructor does not take EditCode or TerrainFaceContact, so Copy sets them in the
        /// object initializer.
        /// </summary>
        public PieceSpec Copy() { return new PieceSpec(Cell,Kind,Rotation,Material,EditMask,Grounded) { EditCode=EditCode, TerrainFaceContact=TerrainFaceContact }; }}
    /// <summary>
    /// ConstructionProgress starts at 1 and CollapseDueTime at -1, so a new piece is neither
    /// constructing nor pending collapse until those fields are set.
    /// </summary>
    [Serializable] public sealed class BuildPiece { public int Id; public int OwnerId; public int GeometryVersion; public PieceSpec Spec; public float Health; public float MaxHealth; public bool DoorOpen; public int DoorDirection = 1; public double ConstructionStartedAt; public float ConstructionDuration; public float ConstructionProgress = 1f; public int ConstructionMask = -1; public float ConstructionHealthBudget; public float ConstructionHealthGranted; public double ConstructionHealthRemainder; public int ConstructionCode; public double RepairStartedAt; public double RepairDuration; public double RepairHealthBudget; public double RepairBaseHealth; public double CollapseDueTime = -1; public int CollapseOrder = -1;
        public bool IsConstructing { get { return ConstructionDuration>0f && ConstructionProgress<1f; } }
        public bool IsRepairing { get { return RepairDuration>0d; } }
        /// <summary>
        /// Progress is elapsed time over duration, clamped to 0..1. For example, a repair started
        /// at 10 with duration 4 is at 0.5 at time 12 and at 1 at time 20; the value is 0 when no
        /// repair runs.
        /// </summary>
        public double RepairProgress(double now) { return IsRepairing?Math.Min(1,Math.Max(0,(now-RepairStartedAt)/RepairDuration)):0; }
        public bool IsCollapsePending { get { return CollapseDueTime>=0; } }
        /// <summary>
        /// Spec is duplicated through PieceSpec.Copy, so the copy does not share its spec with the
        /// original.
        /// </summary>
        public BuildPiece Copy() { return new BuildPiece { Id=Id, OwnerId=OwnerId, GeometryVersion=GeometryVersion, Spec=Spec.Copy(), Health=Health, MaxHealth=MaxHealth, DoorOpen=DoorOpen, DoorDirection=DoorDirection, ConstructionStartedAt=ConstructionStartedAt, ConstructionDuration=ConstructionDuration, ConstructionHealthBudget=ConstructionHealthBudget, ConstructionHealthGranted=ConstructionHealthGranted, ConstructionHealthRemainder=ConstructionHealthRemainder, ConstructionProgress=ConstructionProgress, ConstructionMask=ConstructionMask, ConstructionCode=ConstructionCode, RepairStartedAt=RepairStartedAt, RepairDuration=RepairDuration, RepairHealthBudget=RepairHealthBudget, RepairBaseHealth=RepairBaseHealth, CollapseDueTime=CollapseDueTime, CollapseOrder=CollapseOrder }; }}
    [Serializable] public sealed class ResourceInventory { public int OwnerId, Wood, Brick, Metal;
        /// <summary>
        /// Any material other than Wood or Brick reads and writes the Metal count.
        /// </summary>
        public int Get(BuildMaterial material) { switch(material){case BuildMaterial.Brick: return Brick; case BuildMaterial.Wood: return Wood; default: return Metal; }}
        internal void Set(BuildMaterial material, int value) { if(material==BuildMaterial.Wood)Wood=value; else if(material==BuildMaterial.Brick)Brick=value; else Metal=value; }
        public ResourceInventory Copy() { return new ResourceInventory { OwnerId=OwnerId, Wood=Wood, Brick=Brick, Metal=Metal }; }}
    /// <summary>
    /// The defaults are a placement cost of 10, a resource cap and starting stock of 999, and at
    /// most 1500 pieces, with at most 750 per player.
    /// </summary>
    [Serializable] public sealed class WorldOptions { public int PlacementCost=10, ResourceCap=999, InitialResources=999, MaxPieces=1500, MaxPiecesPerPlayer=750, MaxSupportDistance=128; public bool RequireSupport=true,AllowTeamEditing=true,AllowTeamDamage=true,ProportionalRepairCost,RefundOnRemove,TimedConstruction,TimedRepair,DeferredSupportCollapse; public int RepairHealthPerResource=10; public float CollapseStepInterval=0.4f; }
    [Serializable] public sealed class HarvestPatch { public string Key; public BuildMaterial Material; public int Used; public string TreeLocator; public int TreeDamage;
        public HarvestPatch Copy() { return new HarvestPatch { Key=Key, Material=Material, Used=Used, TreeLocator=TreeLocator, TreeDamage=TreeDamage }; }}
    /// <summary>
    /// The arrays start empty rather than null, so a fresh snapshot can be iterated at once.
    /// </summary>
    [Serializable] public sealed class WorldSnapshot { public int Version=1, NextId=1, Revision; public double Now; public BuildPiece[] Pieces=Array.Empty<BuildPiece>(); public ResourceInventory[] Inventories=Array.Empty<ResourceInventory>(); public HarvestPatch[] HarvestPatches=Array.Empty<HarvestPatch>(); }
    /// <summary>
    /// FullMask gives 511 for walls and 15 for other kinds. ValidMask requires a kind from Wall
    /// through Roof, a non-zero mask and no bits outside the full mask, so a floor mask of 16
    /// fails. Without a lifecycle profile, health falls back to 150, 300 or 500 by material.
    /// Without a support profile, ground contact needs one of the lowest three bits on a wall, one
    /// of the lowest two on a ramp, or any bit otherwise.
    /// </summary>
    public static class BuildRules { public static int FullMask(PieceKind kind) { return kind==PieceKind.Wall ? 511 : 15; } public static float MaxHealth(PieceSpec spec) { SourceLifecycleProfile profile; return SourceLifecycleProfiles.TryGet(spec, out profile) ? profile.MaxHealth : MaxHealth(spec.Material); } public static float MaxHealth(BuildMaterial material) { switch(material){case BuildMaterial.Wood: return 150; case BuildMaterial.Brick: return 300; default: return 500; }} public static bool ValidMask(PieceKind kind,int mask) { return ((int)kind>=(int)PieceKind.Wall && (int)kind<=(int)PieceKind.Roof) && mask>0 && (mask&~FullMask(kind))==0; } public static bool ValidMaterial(BuildMaterial material) { return material>=BuildMaterial.Wood && material<=BuildMaterial.Metal; } public static bool HasGroundContact(PieceSpec spec) { bool value; if(SourceSupportProfiles.TryHasGroundContact(spec,out value)) return value; if(spec.Kind==PieceKind.Wall) return (spec.EditMask&7)!=0; if(spec.Kind==PieceKind.Ramp) return (spec.EditMask&3)!=0; return spec.EditMask!=0; }
    }
}
