/*
 * Runs a synchronous self-check of the rigid-section lifecycle for each of three materials and
 * four piece kinds, twelve pieces in all, each built at one fixed point high above the map. For
 * each piece it resolves the source shape, builds the piece visual at full health and attaches
 * SourceSectionVisuals. It then drives construction, damage, disable, re-enable and destruction,
 * checking after each step which mesh the MeshFilter shows. The first failed check throws with a
 * message naming the piece. On success it returns a one-line PASS summary with the counts.
 */
using System;
using System.Collections.Generic;
using PeakFortnite.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Walks each full source piece through its section lifecycle far above the map: attach,
    /// staged construction, damage, disable, re-enable and destruction, checking which mesh the
    /// piece shows at each step and that animation meshes do not outlive their piece.
    /// </summary>
    internal static class SourceSectionValidation
    {
        internal static string Run()
        {
            // checks counts every Check call, passing ones included; sections sums SectionCount
            // over all pieces.
            int checks = 0, pieces = 0, sections = 0;
            // Throwing on the first failure means Run never returns a partial PASS; the finally
            // block still destroys the current piece.
            void Check(bool condition, string failure) { checks++; if (!condition) throw new Exception(failure); }
            var origin = new Vector3(-410, 2300, 310);
            foreach (var material in new[] { BuildMaterial.Wood, BuildMaterial.Brick, BuildMaterial.Metal })
            foreach (var kind in new[] { PieceKind.Wall, PieceKind.Floor, PieceKind.Ramp, PieceKind.Roof })
            {
                // pieces advances only after a piece passes, so it is both the grid x of the next
                // cell and the count of passed pieces.
                var spec = new PieceSpec(new GridCell(pieces, 0, 0), kind, 0, material);
                if (!SourceBuildingAssets.TryResolve(spec, out var definition))
                    throw new Exception("Section lifecycle requires the original source shape for " + material + " " + kind);
                float health = BuildRules.MaxHealth(spec);
                // The id is 2100000 plus the piece index, for example 2100003 for the fourth
                // piece.
                var root = PieceVisuals.Create(new BuildPiece { Id = 2100000 + pieces, OwnerId = 1, Spec = spec, Health = health, MaxHealth = health },
                    origin, false, true);
                // Collects every animation mesh the piece showed, so that the final check can
                // confirm each one was destroyed.
                var transient = new List<Mesh>();
                try
                {
                    string label = material + " " + kind;
                    var filter = root.GetComponent<MeshFilter>();
                    var original = filter.sharedMesh;
                    var visuals = SourceSectionVisuals.Attach(root, spec, definition);
                    Check(visuals != null && visuals.SectionCount > 0 && filter.sharedMesh == original,
                        label + " did not attach its source sections over the original mesh");
                    // A second Attach on the same root must return the existing owner rather than
                    // add another.
                    Check(SourceSectionVisuals.Attach(root, spec, definition) == visuals, label + " attached a second section owner");
                    sections += visuals.SectionCount;
                    // Immediate disposal lets this synchronous check see retired meshes as destroyed.
                    visuals.ImmediateDisposalForValidation = true;
                    // A quarter-built pose must swap in a separate mesh with the original's vertex
                    // count and report exactly 0.25 as progress.
                    visuals.SetConstruction(.25f);
                    var forming = filter.sharedMesh;
                    transient.Add(forming);
                    Check(forming != original && forming.vertexCount == original.vertexCount && visuals.ConstructionProgress == .25f,
                        label + " did not pose construction on its own mesh");
                    visuals.SetConstruction(1f);
                    visuals.SetHealth(.5f, false);
                    Check(filter.sharedMesh != original, label + " did not pose its damaged sections");
                    visuals.SetHealth(1f, false);
                    // Disabling retires the animation mesh and puts the original back.
                    root.SetActive(false);
                    // forming == null relies on Unity's equality, where a destroyed Mesh compares
                    // equal to null; immediate disposal makes this true already.
                    Check(filter.sharedMesh == original && forming == null, label + " kept its animation mesh while disabled");
                    root.SetActive(true);
                    visuals.BeginDestroy(-1f);
                    transient.Add(filter.sharedMesh);
                    Check(visuals.Destroying && !visuals.FinishedDestroying, label + " did not begin its breakup");
                    // root is cleared so that the finally block does not destroy it a second time.
                    Object.DestroyImmediate(root);
                    root = null;
                    // An entry may be the original itself if a step left it in the filter; the
                    // original must survive because other pieces share it.
                    Check(original != null && transient.TrueForAll(mesh => mesh == null || mesh == original),
                        label + " leaked an animation mesh or lost the shared original");
                    pieces++;
                }
                finally
                {
                    if (root != null) Object.DestroyImmediate(root);
                }
            }
            // After a full pass, pieces is 12.
            return "PASS source section lifecycle: " + pieces + " full pieces, " + sections + " rigid sections, " + checks + " checks";
        }
    }
}
