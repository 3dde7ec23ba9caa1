/*
 * Decides whether a wall, floor, ramp or roof piece placed at a given origin rests on static
 * footing, and checks that decision against live physics fixtures. The piece's collision mesh is
 * borrowed from PieceVisuals, its ground samples are moved to world space, and each sample is
 * probed with a short downward ray against the terrain mask. BuildGroundingValidation builds cubes
 * and a floor mesh in the scene, toggles them in a fixed order, and checks each result. It also
 * checks that neither the source collision data nor the built mesh is changed by the queries.
 */
using System;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using PeakFortnite.Core;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Stateless apart from the shared hit buffer; every query offsets the spec's cell position by
    /// the caller's origin before sampling.
    /// </summary>
    internal static class BuildGrounding
    {
        /// <summary>
        /// Largest vertical gap allowed between a ground sample and a hit point for the hit to
        /// count as contact.
        /// </summary>
        internal const float ContactDistance = 0.35f;
        /// <summary>
        /// Each probe starts this far above the sample and runs ProbeLength down, so it ends 0.35
        /// below the sample. For a sample at y=10 the ray spans 10.40 to 9.65, and only hits from
        /// 10.35 to 9.65 pass the ContactDistance check.
        /// </summary>
        internal const float ProbeHeight = 0.40f;
        internal const float ProbeLength = 0.75f;

        /// <summary>
        /// One buffer is reused by every call, so its contents are only valid until the next
        /// raycast.
        /// </summary>
        static readonly RaycastHit[] Contacts = new RaycastHit[32];

        /// <summary>
        /// Convenience wrapper that discards the hit and keeps only whether a footing was found.
        /// </summary>
        internal static bool Grounded(PieceSpec spec, Vector3 origin)
        {
            RaycastHit contact;
            return TryGroundContact(spec, origin, out contact);
        }

        /// <summary>
        /// Unlike TryGroundContact, this casts no rays. It passes the whole collision mesh at its
        /// world position to BuildTerrainContact.Touches.
        /// </summary>
        internal static bool TryTerrainFaceContact(PieceSpec spec, Vector3 origin)
        {
            // The kind check depends on enum order: only kinds whose values lie from Wall to Roof
            // inclusive are accepted.
            if (spec == null || spec.Kind < PieceKind.Wall || spec.Kind > PieceKind.Roof ||
                !Finite(origin)) return false;
            Vector3 worldOrigin = origin + PieceVisuals.CellPosition(spec.Cell);
            if (!Finite(worldOrigin)) return false;
            bool owned;
            // The mesh may be shared or freshly made; owned says which, and only an owned mesh is
            // destroyed, even when Touches throws.
            Mesh collision = PieceVisuals.BorrowCollision(spec, out owned);
            try { return BuildTerrainContact.Touches(collision, worldOrigin); }
            finally { if (owned && collision != null) UnityEngine.Object.Destroy(collision); }
        }

        /// <summary>
        /// Returns true with the first qualifying hit, or false with a default hit for null specs,
        /// out-of-range kinds, non-finite origins, or when no sample finds footing.
        /// </summary>
        internal static bool TryGroundContact(PieceSpec spec, Vector3 origin, out RaycastHit contact)
        {
            contact = default(RaycastHit);
            if (spec == null || spec.Kind < PieceKind.Wall || spec.Kind > PieceKind.Roof ||
                !Finite(origin)) return false;
            Vector3 worldOrigin = origin + PieceVisuals.CellPosition(spec.Cell);
            if (!Finite(worldOrigin)) return false;
            Mesh collision = null;
            bool ownCollision = false;
            try
            {
                collision = PieceVisuals.BorrowCollision(spec, out ownCollision);
                int terrainMask = BuildSession.TerrainMask;
                // Samples come from geometry read out of the collision mesh and are offsets added
                // to worldOrigin. A piece whose mesh yields no samples is never grounded.
                foreach (Vector3 sample in SourceBuildingAssets.ReadGeometry(collision).GroundSamples())
                {
                    Vector3 point = worldOrigin + sample;
                    if (!Finite(point)) continue;
                    Vector3 probe = point + Vector3.up * ProbeHeight;
                    // Only colliders on the terrain mask are hit; trigger colliders are skipped.
                    int count = Physics.RaycastNonAlloc(probe, Vector3.down, Contacts, ProbeLength,
                        terrainMask, QueryTriggerInteraction.Ignore);
                    RaycastHit[] hits = Contacts;
                    // A full buffer may mean hits were dropped, so the probe is repeated with
                    // RaycastAll to see every hit.
                    if (count == Contacts.Length)
                    {
                        hits = Physics.RaycastAll(probe, Vector3.down, ProbeLength, terrainMask,
                            QueryTriggerInteraction.Ignore);
                        count = hits.Length;
                    }
                    // Hits are checked in the order returned, not sorted by distance. A rejected
                    // hit does not stop the loop, so a tree or kinematic collider above real
                    // footing cannot hide it.
                    for (int i = 0; i < count; i++)
                    {
                        RaycastHit candidate = hits[i];
                        if (Mathf.Abs(candidate.point.y - point.y) <= ContactDistance &&
                            BuildTerrainContact.IsStaticFooting(candidate.collider))
                        { contact = candidate; return true; }
                    }
                }
                return false;
            }
            finally
            {
                if (ownCollision && collision != null) UnityEngine.Object.Destroy(collision);
            }
        }

        /// <summary>
        /// Guards against NaN or infinite coordinates, which would otherwise reach the raycasts.
        /// </summary>
        static bool Finite(Vector3 value)
        { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    /// <summary>
    /// Scene-level check of BuildGrounding against real colliders. It must run where physics
    /// objects can be created and destroyed immediately.
    /// </summary>
    internal static class BuildGroundingValidation
    {
        /// <summary>
        /// Returns a summary on success. The first failed check throws InvalidOperationException,
        /// and the finally block still removes every fixture.
        /// </summary>
        internal static string Run()
        {
            int checks = 0, distinctShapes = 0, distinctRamps = 0;
            // Every call increments checks, including passing ones, so the reported count is the
            // total number of assertions made.
            Action<bool, string> verify = delegate(bool value, string message)
            { checks++; if (!value) throw new InvalidOperationException("Build grounding regression: " + message); };
            // Fixtures go on the Map layer, or Terrain if Map is missing, and the first check
            // confirms that layer is in the terrain mask the probes use.
            int layer = LayerMask.NameToLayer("Map");
            if (layer < 0) layer = LayerMask.NameToLayer("Terrain");
            verify(layer >= 0 && (BuildSession.TerrainMask & (1 << layer)) != 0,
                "ground fixture needs a terrain layer");
            float surfaceY = 2880f;
            Vector3 probeAnchor = new Vector3(81f, BuildAimQuery.GroundOrigin(surfaceY), -61f);
            GameObject ground = null, pieceParent = null, overlay = null, tree = null;
            Mesh mesh = null;
            try
            {
                ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
                ground.name = "Grounding fixture native ground";
                ground.layer = layer;
                // The cube is 0.5 thick and centred 0.25 below surfaceY, so its top face lies
                // exactly at surfaceY.
                ground.transform.position = new Vector3(probeAnchor.x + 2.56f, surfaceY - .25f, probeAnchor.z + 2.56f);
                ground.transform.localScale = new Vector3(20f, .5f, 20f);
                Physics.SyncTransforms();
                // 4 kinds × 3 materials × 4 rotations gives 48 specs, so a full pass reports 48
                // shapes and 12 ramps.
                foreach (PieceKind kind in new[] { PieceKind.Wall, PieceKind.Floor, PieceKind.Ramp, PieceKind.Roof })
                foreach (BuildMaterial material in new[] { BuildMaterial.Wood, BuildMaterial.Brick, BuildMaterial.Metal })
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    PieceSpec spec = new PieceSpec(new GridCell(), kind, rotation, material);
                    SourceBuildDefinition definition;
                    verify(SourceBuildingAssets.TryResolve(spec, out definition),
                        "missing full source definition " + kind + "/" + material);
                    SourceModel sourceCollision;
                    verify(FortniteModelLoader.TryData(definition.Collision, out sourceCollision),
                        "missing source collision data " + definition.Collision);
                    // Copies taken before grounding and placement are compared afterwards to prove
                    // the queries never write into the source collision arrays.
                    float[] vertices = (float[])sourceCollision.Vertices.Clone();
                    int[] indices = (int[])sourceCollision.Indices.Clone();
                    bool grounded = BuildGrounding.Grounded(spec, probeAnchor);
                    string label = kind + "/" + material + "/rotation=" + rotation;
                    verify(grounded, "lowered-origin first piece must contact native ground: " + label);
                    // Raising the origin by 1 puts the surface 1 below each sample, beyond the
                    // 0.35 reach of the probe, so no piece may ground.
                    verify(!BuildGrounding.Grounded(spec, probeAnchor + Vector3.up), "floating source piece must not root: " + label);
                    if (kind == PieceKind.Ramp)
                    {
                        verify(SourceSupportProfiles.Count > 0, "source support profiles must be loaded");
                        var world = new BuildWorld(new WorldOptions { InitialResources = 300, PlacementCost = 10, RequireSupport = true });
                        // The ramp is placed in a fresh world that requires support, with Grounded
                        // taken from the probe result, and must yield exactly one piece.
                        PieceSpec grounded_ramp = spec.Copy(); grounded_ramp.Grounded = grounded;
                        BuildPiece materialized; string materializationError;
                        verify(world.TryPlace(1, grounded_ramp, out materialized, out materializationError) &&
                            materialized != null && world.Pieces.Count == 1,
                            "first full ramp core placement must succeed: " + label + " " + materializationError);
                        distinctRamps++;
                    }
                    verify(sourceCollision.Vertices.Length == vertices.Length &&
                        sourceCollision.Indices.Length == indices.Length,
                        "source topology changed: " + label);
                    for (int i = 0; i < vertices.Length; i++) verify(sourceCollision.Vertices[i] == vertices[i],
                        "source vertex changed: " + label);
                    for (int i = 0; i < indices.Length; i++) verify(sourceCollision.Indices[i] == indices[i],
                        "source index changed: " + label);
                    distinctShapes++;
                }
                // The extra constructor argument changes the wall's geometry, and the test expects
                // no sample to find ground with that spec.
                verify(!BuildGrounding.Grounded(new PieceSpec(new GridCell(), PieceKind.Wall, 0,
                    BuildMaterial.Wood, 448), probeAnchor),
                    "a removed wall foot must not sample the missing bottom");
                verify(!BuildGrounding.Grounded(null, probeAnchor), "null source selection rejected");
                verify(!BuildGrounding.Grounded(new PieceSpec(),
                    new Vector3(float.NaN, 0f, 0f)), "nonfinite origin rejected");
                // The ground is hidden so only the fixture under test can be hit.
                ground.SetActive(false);
                mesh = PieceVisuals.BuildMesh(new PieceSpec(new GridCell(), PieceKind.Floor, 0, BuildMaterial.Wood));
                Vector3[] meshVertices = mesh.vertices;
                int[] meshTriangles = mesh.triangles;
                pieceParent = new GameObject("Grounding fixture source floor");
                pieceParent.layer = layer;
                // Raising the floor by its bounds max puts its top at surfaceY, where a wall would
                // contact it if it were accepted.
                pieceParent.transform.position = new Vector3(probeAnchor.x, surfaceY - mesh.bounds.max.y,
                    probeAnchor.z);
                BuildPieceTag supportTag = pieceParent.AddComponent<BuildPieceTag>();
                supportTag.PieceId = 845000;
                MeshCollider supportCollider = pieceParent.AddComponent<MeshCollider>();
                supportCollider.sharedMesh = mesh;
                supportCollider.convex = false;
                PieceSpec wall = new PieceSpec(new GridCell(), PieceKind.Wall, 0, BuildMaterial.Wood);
                Physics.SyncTransforms();
                // The floor carries a BuildPieceTag and is on the terrain layer, yet must be
                // rejected as footing. A second check repeats this with Preview set.
                verify(!BuildGrounding.Grounded(wall, probeAnchor),
                    "a source floor is structural support, not native terrain");
                supportTag.Preview = true;
                Physics.SyncTransforms();
                verify(!BuildGrounding.Grounded(wall, probeAnchor),
                    "preview source collision must not count as terrain");
                pieceParent.SetActive(false);
                overlay = GameObject.CreatePrimitive(PrimitiveType.Cube);
                overlay.name = "Grounding fixture out-of-band foreground";
                overlay.layer = layer;
                overlay.transform.localScale = new Vector3(20f, .01f, 20f);
                // A 0.01 thick slab with its top 0.375 above the anchor height, placed to be hit
                // but outside the accepted band.
                overlay.transform.position = new Vector3(
                    probeAnchor.x + 2.56f, probeAnchor.y + .375f - .005f, probeAnchor.z + 2.56f);
                Physics.SyncTransforms();
                verify(!BuildGrounding.Grounded(wall, probeAnchor),
                    "out-of-band upper foreground must not root the wall");
                // With the real ground back, the rejected upper hit must not stop the loop from
                // finding the lower one.
                ground.SetActive(true);
                Physics.SyncTransforms();
                verify(BuildGrounding.Grounded(wall, probeAnchor),
                    "out-of-band foreground must not hide a valid lower native ground hit");
                ground.SetActive(false);
                overlay.transform.position = new Vector3(
                    probeAnchor.x + 2.56f, surfaceY + .01f, probeAnchor.z + 2.56f);
                // Moved to 0.01 above surfaceY, the slab is inside the band, and its own
                // BoxCollider must be the returned contact.
                BoxCollider expectedSlab = overlay.GetComponent<BoxCollider>();
                Physics.SyncTransforms();
                RaycastHit slabContact;
                verify(BuildGrounding.TryGroundContact(wall, probeAnchor, out slabContact) &&
                    ReferenceEquals(slabContact.collider, expectedSlab),
                    "static primitive slab must give the wall footing");
                tree = new GameObject("Grounding fixture tree");
                // Re-parenting under a "tree" object keeps the world position but must make the
                // same collider unacceptable.
                overlay.transform.SetParent(tree.transform, true);
                Physics.SyncTransforms();
                verify(!BuildGrounding.Grounded(wall, probeAnchor),
                    "static collider below the wall must not give footing when part of a tree");
                ground.SetActive(true);
                Physics.SyncTransforms();
                verify(BuildGrounding.TryGroundContact(wall, probeAnchor, out slabContact) &&
                    ReferenceEquals(slabContact.collider, ground.GetComponent<BoxCollider>()),
                    "a rejected tree collider must not obscure the static footing below it");
                ground.SetActive(false);
                overlay.transform.SetParent(null, true);
                // After unparenting, the slab is renamed and must again be accepted as footing.
                overlay.name = "Grounding fixture Street platform";
                Physics.SyncTransforms();
                verify(BuildGrounding.TryGroundContact(wall, probeAnchor, out slabContact) &&
                    ReferenceEquals(slabContact.collider, expectedSlab),
                    "a static street slab must not be rejected as a tree");
                // A kinematic Rigidbody on the slab must make it unacceptable as footing, even
                // though it does not move.
                overlay.AddComponent<Rigidbody>().isKinematic = true;
                Physics.SyncTransforms();
                verify(!BuildGrounding.Grounded(wall, probeAnchor),
                    "kinematic slab alone must not give the wall permanent footing");
                ground.SetActive(true);
                Physics.SyncTransforms();
                verify(BuildGrounding.TryGroundContact(wall, probeAnchor, out slabContact) &&
                    ReferenceEquals(slabContact.collider, ground.GetComponent<BoxCollider>()),
                    "a rejected kinematic slab must not obscure the static footing below it");
                // The floor mesh is compared after all queries to confirm the support collider
                // left it unchanged.
                Vector3[] postVertices = mesh.vertices;
                int[] postTriangles = mesh.triangles;
                verify(postVertices.Length == meshVertices.Length &&
                    postTriangles.Length == meshTriangles.Length,
                    "support mesh topology changed");
                for (int i = 0; i < postVertices.Length; i++) verify(postVertices[i] == meshVertices[i],
                    "support mesh vertex changed");
                for (int i = 0; i < postTriangles.Length; i++) verify(postTriangles[i] == meshTriangles[i],
                    "support mesh index changed");
            }
            finally
            {
                if (pieceParent != null)
                {
                    MeshCollider supportCollider = pieceParent.GetComponent<MeshCollider>();
                    // The collider lets go of the mesh before its object is destroyed; the mesh is
                    // destroyed separately just below.
                    if (supportCollider != null) supportCollider.sharedMesh = null;
                    UnityEngine.Object.DestroyImmediate(pieceParent);
                }
                if (mesh != null) UnityEngine.Object.DestroyImmediate(mesh);
                if (overlay != null) UnityEngine.Object.DestroyImmediate(overlay);
                if (tree != null) UnityEngine.Object.DestroyImmediate(tree);
                if (ground != null) UnityEngine.Object.DestroyImmediate(ground);
                // Physics is synced after teardown so later queries do not see the removed
                // fixtures.
                Physics.SyncTransforms();
            }
            // The counts are reached only when every check passed, since any failure throws before
            // this line.
            return "PASS grounding: " + distinctShapes + " original full shapes/materials/rotations; " +
                distinctRamps + " first-ramp core placements; " + checks +
                " checks; native source geometry unchanged";
        }
    }
}
