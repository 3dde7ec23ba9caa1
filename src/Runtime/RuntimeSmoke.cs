/*
 * Checks generated build pieces end to end at runtime and returns a one-line PASS summary. Run
 * first builds every kind, material, two rotations and each edit mask as a bare mesh and validates
 * its geometry. It then spawns real pieces and ray-casts their colliders for tops and walls,
 * spawns placement previews, and finally exercises a BuildWorld through placement, editing,
 * damage, repair, a JSON round trip and collapse. Every check goes through Assert, which counts it
 * and throws on the first failure, while each spawned mesh or object is destroyed in a finally
 * block so an aborted run leaves nothing behind.
 */
using UnityEngine;
using System.Diagnostics;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime;

/// <summary>Runtime self-test of generated build meshes, colliders, placement previews and the build world.</summary>
public static class RuntimeSmoke
{
    /// <summary>Runs the mesh, collision, preview and world checks and returns a summary; throws on the first failure.</summary>
    public static string Run(Vector3 origin)
    {
        Stopwatch timer = Stopwatch.StartNew();
        // The three counters feed only the summary string: checks counts every Assert call,
        // including later failing ones, meshes counts validated bare meshes, and physicsCases
        // counts spawned pieces that passed collider ray tests.
        int checks = 0, meshes = 0, physicsCases = 0;
        Assert(Finite(origin), "Test origin is finite", ref checks);

        // Loops over kind values 0 to 3, material values 0 to 2, rotations 0 and 1, and every mask
        // from 1 up to the kind's full mask inclusive, so a kind with full mask 15 contributes 3 ×
        // 2 × 15 = 90 meshes.
        for (int kindValue = 0; kindValue < 4; kindValue++)
            for (int materialValue = 0; materialValue < 3; materialValue++)
                for (int rotation = 0; rotation < 2; rotation++)
                    for (int mask = 1; mask <= BuildRules.FullMask((PieceKind)kindValue); mask++)
                    {
                        // The mesh is declared outside try so that the finally block can free it
                        // even when CheckMesh throws partway.
                        Mesh mesh = null;
                        try
                        {
                            var spec = new PieceSpec(new GridCell(), (PieceKind)kindValue, rotation, (BuildMaterial)materialValue, mask);
                            mesh = PieceVisuals.BuildMesh(spec);
                            CheckMesh(mesh, spec, ref checks);
                            meshes++;
                        }
                        finally { if (mesh != null) Object.DestroyImmediate(mesh); }
                    }

        // Collider queries must hit the described surface: standable tops and outward solid walls
        for (int kindValue = 0; kindValue < 4; kindValue++)
            for (int materialValue = 0; materialValue < 3; materialValue++)
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    GameObject root = null;
                    try
                    {
                        // Gives each piece in this loop a distinct ID from 1 to 48. For example,
                        // kind 2, material 1 and rotation 3 give 1 + 24 + 4 + 3 = 32, placed 256
                        // units along x from the origin.
                        int id = 1 + kindValue * 12 + materialValue * 4 + rotation;
                        var piece = NewPiece(id, (PieceKind)kindValue, (BuildMaterial)materialValue, rotation);
                        // Anchors are 8 units apart on x, wider than the 5.64-unit bounds
                        // CheckMesh allows, so no two test pieces overlap.
                        Vector3 anchor = origin + new Vector3(id * 8f, 0f, 0f);
                        root = PieceVisuals.Create(piece, anchor, false, true);
                        var collider = root.GetComponent<MeshCollider>();
                        var tag = root.GetComponent<BuildPieceTag>();
                        Assert(tag != null && tag.PieceId == id && !tag.Preview, "Structure identity", ref checks);
                        Assert(collider != null && !collider.isTrigger && !collider.convex, "Structure has static non-convex solid collision", ref checks);
                        Assert(root.GetComponent<Rigidbody>() == null, "Structure is static", ref checks);
                        Assert(root.layer == LayerMask.NameToLayer("Map") || root.layer == LayerMask.NameToLayer("Terrain"), "Structure uses PEAK climb layer", ref checks);
                        var filter = root.GetComponent<MeshFilter>();
                        Assert(filter != null && filter.sharedMesh != null, "Structure display mesh", ref checks);
                        CheckMesh(filter.sharedMesh, piece.Spec, ref checks);
                        var renderer = root.GetComponent<MeshRenderer>();
                        Assert(renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null, "Structure material and shader", ref checks);
                        // Pushes the newly created transform into the physics scene so that the
                        // Raycast calls below see the collider where the piece was placed, without
                        // waiting for a simulation step.
                        Physics.SyncTransforms();
                        // Kind value 0 is tested as a wall from the side; every other kind is
                        // tested from above for a standable top.
                        if (kindValue == 0) CheckWall(collider, anchor, rotation, false, ref checks);
                        else CheckTop(collider, anchor, piece.Spec, ref checks);
                        physicsCases++;
                    }
                    finally { DestroyTestRoot(root); }
                }

        // Repeats the wall test with edit mask 495 on wood, where the center ray must pass through
        // an opening while a tile nearer the corner still blocks. IDs 200 to 203 and x offsets
        // from 500 keep these pieces apart from the earlier ones.
        for (int rotation = 0; rotation < 4; rotation++)
        {
            GameObject root = null;
            try
            {
                var piece = NewPiece(200 + rotation, PieceKind.Wall, BuildMaterial.Wood, rotation);
                piece.Spec.EditMask = 495;
                Vector3 anchor = origin + new Vector3(500f + rotation * 8f, 0f, 0f);
                root = PieceVisuals.Create(piece, anchor, false, true);
                Physics.SyncTransforms();
                CheckWall(root.GetComponent<MeshCollider>(), anchor, rotation, true, ref checks);
                physicsCases++;
            }
            finally { DestroyTestRoot(root); }
        }
        // Here the loop variable does not rotate the piece; it only flips the last boolean passed
        // to Create and UpdateTint, so both values of each are covered for a metal ramp preview.
        for (int rotation = 0; rotation < 2; rotation++)
        {
            GameObject root = null;
            try
            {
                var piece = NewPiece(300 + rotation, PieceKind.Ramp, BuildMaterial.Metal, 0);
                // With the third argument true the object is expected to be a preview, and the
                // asserts below require no Collider component and the preview flag on its tag.
                root = PieceVisuals.Create(piece, origin + new Vector3(600f + rotation * 8f, 0f, 0f), true, rotation == 1);
                Assert(root.GetComponent<Collider>() == null, "Placement preview has no collision", ref checks);
                Assert(root.GetComponent<BuildPieceTag>().Preview, "Placement preview identity", ref checks);
                PieceVisuals.UpdateTint(root, piece, true, rotation == 0);
                // A render queue of 3000 or more is Unity's transparent range, which the tinted
                // preview material has to reach.
                Assert(root.GetComponent<MeshRenderer>().sharedMaterial.renderQueue >= 3000, "Placement preview transparent queue", ref checks);
            }
            finally { DestroyTestRoot(root); }
        }
        // The world checks run last and spawn no GameObjects, so they need no cleanup.
        CheckWorld(ref checks);
        timer.Stop();
        return "PASS RuntimeSmoke: " + checks + " checks; " + meshes + " collision meshes; " + physicsCases + " physics cases; preview, JSON, support and collapse; " + timer.ElapsedMilliseconds + " ms.";
    }

    /// <summary>
    /// Builds a piece at the default grid cell with owner 1 and full health for its material;
    /// callers pass their own ID so that tags and logs tell pieces apart.
    /// </summary>
    private static BuildPiece NewPiece(int id, PieceKind kind, BuildMaterial material, int rotation)
        => new BuildPiece
        {
            Id = id,
            OwnerId = 1,
            Spec = new PieceSpec(new GridCell(), kind, rotation, material),
            MaxHealth = BuildRules.MaxHealth(material),
            Health = BuildRules.MaxHealth(material)
        };

    private static void CheckMesh(Mesh mesh, PieceSpec spec, ref int checks)
    {
        // The label names kind, material, rotation and mask so that a failure message identifies
        // the exact combination that broke.
        string label = spec.Kind + " " + spec.Material + " r" + spec.Rotation + " mask" + spec.EditMask;
        Assert(mesh != null && mesh.vertexCount > 0, "Nonempty mesh " + label, ref checks);
        var vertices = mesh.vertices;
        var triangles = mesh.triangles;
        var normals = mesh.normals;
        Assert(triangles.Length > 0 && triangles.Length % 3 == 0, "Triangle count " + label, ref checks);
        Assert(normals.Length == vertices.Length, "Vertex normals " + label, ref checks);
        bool ok = true;
        // Also rejects normals whose squared length is below 0.5, so zero or badly shrunk normals
        // fail along with NaN and infinity.
        for (int index = 0; index < vertices.Length; index++)
            if (!Finite(vertices[index]) || !Finite(normals[index]) || normals[index].sqrMagnitude < 0.5f) { ok = false; break; }
        Assert(ok, "Finite vertices and normals " + label, ref checks);
        ok = true;
        for (int index = 0; index < triangles.Length; index += 3)
        {
            int a = triangles[index], b = triangles[index + 1], c = triangles[index + 2];
            // Each index must fall inside the vertex array, and the cross product of two edges has
            // squared length below 1e-9 only when the triangle is nearly zero-area or its points
            // are collinear.
            if (a < 0 || a >= vertices.Length || b < 0 || b >= vertices.Length || c < 0 || c >= vertices.Length ||
                Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).sqrMagnitude < 1e-9f)
            { ok = false; break; }
        }
        Assert(ok, "Nondegenerate indexed triangles " + label, ref checks);
        Bounds bounds = mesh.bounds;
        // Allows a box from -0.26 to 5.38 on x and z, which is symmetric around the 2.56 pivot
        // that Rotate uses, and a height from -0.26 up to 4.1.
        Assert(Finite(bounds.min) && Finite(bounds.max) && bounds.min.x >= -0.26f && bounds.min.y >= -0.26f &&
               bounds.min.z >= -0.26f && bounds.max.x <= 5.38f &&
               bounds.max.y <= 4.1f && bounds.max.z <= 5.38f,
               "Core cell bounds " + label, ref checks);
    }

    /// <summary>
    /// Aims at a point 1.28 in from the cell corner, turned with the piece, and expects floors at
    /// 0, and ramps and roofs (halfway up to the cone's 1.92 apex) at 0.96, within 0.025.
    /// </summary>
    private static void CheckTop(MeshCollider collider, Vector3 origin, PieceSpec spec, ref int checks)
    {
        var yaw = Quaternion.Euler(0f, spec.Rotation * 90f, 0f);
        Vector3 local = Rotate(new Vector3(1.28f, 0f, 1.28f), yaw);
        float expected = spec.Kind == PieceKind.Floor ? 0f : 0.96f;

        // Casts down from 8 units above the anchor with a 10-unit reach, so a hit anywhere from y
        // = 8 down to y = -2 counts.
        var ray = new Ray(origin + new Vector3(local.x, 8f, local.z), Vector3.down);
        Assert(collider.Raycast(ray, out var hit, 10f), "Standable top " + spec.Kind + " r" + spec.Rotation, ref checks);
        Assert(Mathf.Abs(hit.point.y - origin.y - expected) < 0.025f, "Top collision height " + spec.Kind + " r" + spec.Rotation, ref checks);
        // Roofs only need an upward normal component above 0.35 because their slope is steeper,
        // while floors and ramps need above 0.65.
        Assert(hit.normal.y > (spec.Kind == PieceKind.Roof ? 0.35f : 0.65f), "Outward top normal " + spec.Kind + " r" + spec.Rotation, ref checks);
    }

    /// <summary>
    /// Turns a cell-local point around the vertical axis through (2.56, 0, 2.56). With a 90-degree
    /// yaw, (1.28, 0, 1.28) is offset by (-1.28, 0, -1.28), turns to (-1.28, 0, 1.28), and lands at
    /// (1.28, 0, 3.84). Height is unchanged.
    /// </summary>
    private static Vector3 Rotate(Vector3 local, Quaternion yaw)
    {
        Vector3 center = new Vector3(2.56f, 0f, 2.56f);
        return center + yaw * (local - center);
    }

    private static void CheckWall(MeshCollider collider, Vector3 origin, int rotation, bool window, ref int checks)
    {
        var yaw = Quaternion.Euler(0f, rotation * 90f, 0f);
        Vector3 normal = yaw * Vector3.forward;
        // Starts 2 units outside the cell on its local -z side, at mid-span and height 1.92, and
        // shoots along the wall's forward direction with a 4-unit reach, so it crosses the wall
        // plane only if that plane lies between z = -2 and z = 2.
        var front = new Ray(origin + Rotate(new Vector3(2.56f, 1.92f, -2f), yaw), normal);
        bool blocked = collider.Raycast(front, out var hit, 4f);
        // A plain wall must block the center ray and a windowed wall must let it through, so one
        // assert covers both cases.
        Assert(blocked == !window, window ? "Window opening r" + rotation : "Climb wall face r" + rotation, ref checks);
        // The hit normal must point back toward the shooter within a dot product of 0.95, so an
        // inward-facing or tilted face fails.
        if (blocked) Assert(Vector3.Dot(hit.normal, -normal) > 0.95f, "Wall outward normal r" + rotation, ref checks);
        var neighbor = new Ray(origin + Rotate(new Vector3(0.8533333f, 1.92f, -2f), yaw), normal);
        Assert(collider.Raycast(neighbor, out _, 4f), "Wall neighboring tile stays solid r" + rotation, ref checks);
        if (window)
        {
            // Tests the opening from the opposite side as well, since an opening that is open from
            // only one side would still block.
            var reverse = new Ray(origin + Rotate(new Vector3(2.56f, 1.92f, +2f), yaw), -normal);
            Assert(!collider.Raycast(reverse, out _, 4f), "Window is open from reverse side r" + rotation, ref checks);
        }
    }

    private static void CheckWorld(ref int checks)
    {
        var world = new BuildWorld();
        // The foundation is placed with the extra -1 and true arguments that the label calls
        // grounded, and every later piece rests on it directly or indirectly.
        Assert(world.TryPlace(1, new PieceSpec(new GridCell(), PieceKind.Floor, 0, BuildMaterial.Wood, -1, true), out var foundation, out string why), "Place grounded foundation: " + why, ref checks);
        Assert(world.TryPlace(1, new PieceSpec(new GridCell(), PieceKind.Wall, 0, BuildMaterial.Brick), out var wall, out why), "Place supported wall: " + why, ref checks);
        Assert(world.TryPlace(1, new PieceSpec(new GridCell(0, 1, 0), PieceKind.Floor, 0, BuildMaterial.Metal), out var upper, out why), "Place upper floor: " + why, ref checks);
        // The floor at (1, 1, 0) is held up only through its neighbor at (0, 1, 0), and the
        // collapse check later depends on that chain.
        Assert(world.TryPlace(1, new PieceSpec(new GridCell(1, 1, 0), PieceKind.Floor, 0, BuildMaterial.Wood), out var cantilever, out why), "Place cantilever: " + why, ref checks);
        Assert(!world.CanPlace(1, new PieceSpec(new GridCell(8, 8, 8), PieceKind.Floor, 0, BuildMaterial.Wood), out why), "Reject floating structure", ref checks);

        // Applies the same mask 495 as the window test and requires that all four pieces survive
        // the edit.
        Assert(world.TryEdit(1, wall.Id, 495, out why) && world.Pieces.Count == 4, "Window edit preserves connected support: " + why, ref checks);
        // Exact float equality works here because subtracting 30 from the stored maximum is
        // repeated identically in the expected value.
        Assert(world.TryDamage(1, wall.Id, 30f, out why) && wall.Health == wall.MaxHealth - 30f, "Structure damage: " + why, ref checks);
        Assert(world.TryRepair(1, wall.Id, out why) && wall.Health == wall.MaxHealth, "Structure repair: " + why, ref checks);

        // Everything after this point works on a deserialized copy, so the original world can
        // serve as the untouched reference in the last assert.
        string json = BuildSerializer.Serialize(world.Snapshot());
        var loadedSnapshot = BuildSerializer.Deserialize<WorldSnapshot>(json);
        var loaded = new BuildWorld();
        Assert(loaded.ApplySnapshot(loadedSnapshot, out why), "JSON snapshot import: " + why, ref checks);
        Assert(loaded.Pieces.Count == 4, "JSON piece count actual=" + loaded.Pieces.Count + " expected=4 json=" + json, ref checks);
        Assert(loaded.Revision == world.Revision, "JSON revision actual=" + loaded.Revision + " expected=" + world.Revision + " json=" + json, ref checks);
        Assert(loaded.Pieces.ContainsKey(wall.Id), "JSON preserves wall ID " + wall.Id + " json=" + json, ref checks);
        Assert(loaded.Pieces[wall.Id].Spec.EditMask == 495, "JSON wall mask actual=" + loaded.Pieces[wall.Id].Spec.EditMask + " expected=" + 495 + " json=" + json, ref checks);
        Assert(loaded.Inventories.ContainsKey(1), "JSON preserves player 1 inventory json=" + json, ref checks);
        Assert(loaded.Inventories[1].Brick == world.Inventories[1].Brick,
                "JSON brick inventory actual=" + loaded.Inventories[1].Brick + " expected=" + world.Inventories[1].Brick + " json=" + json, ref checks);

        // 10000 damage destroys the wall outright. The upper floor and the cantilever hanging from
        // it lose support, so only the foundation should remain, with three removal IDs queued.
        Assert(loaded.TryDamage(1, wall.Id, 10000f, out why), "Destroy support: " + why, ref checks);
        Assert(loaded.Pieces.Count == 1 && loaded.Pieces.ContainsKey(foundation.Id), "Unsupported upper floor and extension collapse", ref checks);
        // DrainRemovedIds is called only once here, after the collapse; the removal count covers
        // the wall, the upper floor and the cantilever.
        Assert(loaded.DrainRemovedIds().Length == 3, "Collapse reports exactly three removals", ref checks);
        Assert(world.Pieces.Count == 4, "Snapshot is independent from source world", ref checks);
    }
    private static void DestroyTestRoot(GameObject root)
    {
        if (root == null) return;
        Object.DestroyImmediate(root);
    }
    private static bool Finite(Vector3 value) => !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    /// <summary>
    /// Increments the counter before testing, so a thrown failure has already counted itself; the
    /// exception message carries only the context string.
    /// </summary>
    private static void Assert(bool condition, string context, ref int checks)
    {
        checks++;
        if (!condition) throw new System.InvalidOperationException("RuntimeSmoke FAIL: " + context);
    }
}
