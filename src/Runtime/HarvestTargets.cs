/*
 * Finds what a player is aiming at for harvesting and decides whether two aims refer to the same
 * resource. TryAim first resolves the nearest physics collider along the ray, then checks a static
 * index of scenery renderers classified into build materials by object and material names, testing
 * each by exact mesh triangles or by a bounds ellipsoid. EnsureIndex builds that index across
 * frames, at most one 256-renderer batch per call per frame, and swaps it in only when the scan
 * finishes; a scene change resets it. TargetIdentity, PatchKey and SameTarget derive identities
 * from a hit's resource root. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime;

public static class HarvestTargets
{
    /// <summary>
    /// Reused by every TryAim call, so its contents are only meaningful until the next raycast.
    /// </summary>
    private static readonly RaycastHit[] AimHits = new RaycastHit[AimHitBufferCapacity];

    /// <summary>
    /// One indexed renderer, with the material and foliage flag worked out once at scan time so
    /// TryAim does not reclassify it.
    /// </summary>
    private readonly struct VisualTarget
    {
        internal readonly Renderer Renderer;
        internal readonly BuildMaterial Material;
        internal readonly bool Foliage;

        internal VisualTarget(Renderer renderer, BuildMaterial material, bool foliage)
        {
            Renderer = renderer;
            Material = material;
            Foliage = foliage;
        }
    }

    /// <summary>
    /// Visuals is the completed index that TryAim reads, and _pendingVisuals is filled by a scan in
    /// progress. They are swapped when a scan completes, which is why neither is readonly.
    /// </summary>
    private static List<VisualTarget> Visuals = new();
    private static List<VisualTarget> _pendingVisuals = new();
    /// <summary>
    /// Memoizes name classification while a scan runs; EnsureIndex clears it when a scan starts and
    /// when it ends.
    /// </summary>
    private static readonly SceneryScan Scan = new();
    /// <summary>
    /// Limits incremental scanning to one batch per frame unless a complete scan is requested or
    /// the scene changed.
    /// </summary>
    private static int _lastScanFrame = -1;
    /// <summary>
    /// Holds vertex and index copies of readable meshes keyed by shared mesh, so each mesh is read
    /// only once; destroyed meshes are pruned when a new scan starts.
    /// </summary>
    private static readonly Dictionary<Mesh, MeshData> Meshes = new();
    /// <summary>
    /// Meshes over the index limit, remembered so their submesh index counts are not summed again.
    /// </summary>
    private static readonly HashSet<Mesh> OversizeMeshes = new();
    /// <summary>
    /// Scratch list, because Meshes cannot have keys removed while its keys are being enumerated.
    /// </summary>
    private static readonly List<Mesh> DeadMeshes = new();
    /// <summary>
    /// The sentinel never equals a real handle, so the first EnsureIndex treats the scene as
    /// changed.
    /// </summary>
    private static int _sceneHandle = int.MinValue;
    /// <summary>
    /// A scene with 1000 active renderers therefore needs four frames of aiming (256, 512, 768,
    /// 1000) before a new index replaces the old one.
    /// </summary>
    private const int RenderersPerRefreshFrame = 256;
    /// <summary>
    /// Seconds both from a finished scan to the next one and after which a still-running scan is
    /// restarted from a fresh snapshot.
    /// </summary>
    private const float RefreshInterval = 8f;
    internal const int AimHitBufferCapacity = 32;

    /// <summary>
    /// Matched as substrings anywhere in the normalized name by Matches. Each starts with a space,
    /// so a match needs a space before the word in the normalized form.
    /// </summary>
    private static readonly string[] FoliagePrefixes =
    {
        " tree", " palm", " bush", " shrub", " fern", " foliage", " leaf", " leaves",
        " hedge", " vegetation"
    };

    /// <summary>
    /// Names containing these mark container nodes at which ResourceRoot stops climbing.
    /// </summary>
    private static readonly string[] GroupPrefixes =
    {
        " group", " cluster", " instances", " container", " environment", " forest",
        " chunk", " island", " scene"
    };
    /// <summary>
    /// Unscaled time before which no new scan starts once the previous one has finished.
    /// </summary>
    private static float _nextIndex;
    /// <summary>
    /// Renderer snapshot for the scan in progress, or null when no scan is running; _scanCursor is
    /// the next index to classify and _scanStarted is when the snapshot was taken.
    /// </summary>
    private static Renderer[] _scanRenderers;
    private static int _scanCursor;
    private static float _scanStarted;

    private sealed class MeshData
    {
        public Vector3[] Vertices;
        public int[] Triangles;
    }

    /// <summary>
    /// Caches classification for one scan. String-keyed results survive between frames of the scan,
    /// while Transform-keyed results and the scratch list are dropped every frame by ClearFrame.
    /// </summary>
    private sealed class SceneryScan
    {
        private readonly Dictionary<string, BuildMaterial?> _materialNames = new(StringComparer.Ordinal);
        private readonly Dictionary<Transform, BuildMaterial?> _parentMaterials = new();
        private readonly Dictionary<string, bool> _foliageNames = new(StringComparer.Ordinal);
        private readonly Dictionary<Transform, bool> _foliageTransforms = new();
        private readonly List<Material> _materials = new();

        internal void ClearFrame()
        {
            _parentMaterials.Clear();
            _foliageTransforms.Clear();
            _materials.Clear();
        }

        internal void Clear()
        {
            ClearFrame();
            _materialNames.Clear();
            _foliageNames.Clear();
        }

        /// <summary>
        /// Null or empty names return null without being cached. Otherwise the result is cached
        /// even when it is null, so a name that never classifies is resolved only once.
        /// </summary>
        internal BuildMaterial? MaterialName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (!_materialNames.TryGetValue(name, out BuildMaterial? material))
                _materialNames.Add(name, material = ResolveMaterialName(name));
            return material;
        }

        /// <summary>
        /// Ancestors are shared by many renderers, so their LocalMaterial result is cached per
        /// transform for the current frame.
        /// </summary>
        internal BuildMaterial? ParentMaterial(Transform transform)
        {
            if (!_parentMaterials.TryGetValue(transform, out BuildMaterial? material))
                _parentMaterials.Add(transform, material = LocalMaterial(transform, null, this));
            return material;
        }

        /// <summary>
        /// The first non-null shared material whose name classifies wins, in material-slot order.
        /// </summary>
        internal BuildMaterial? RendererMaterial(Renderer renderer)
        {
            _materials.Clear();
            renderer.GetSharedMaterials(_materials);
            foreach (Material material in _materials)
                if (material != null && MaterialName(material.name) is BuildMaterial result)
                    return result;
            return null;
        }

        /// <summary>
        /// A renderer counts as foliage if it or any ancestor up to the root has a foliage name.
        /// Failing that, any of its shared materials having a foliage name is enough.
        /// </summary>
        internal bool IsFoliage(Renderer renderer)
        {
            for (Transform transform = renderer.transform; transform != null; transform = transform.parent)
            {
                if (!_foliageTransforms.TryGetValue(transform, out bool named))
                    _foliageTransforms.Add(transform, named = FoliageName(transform.name));
                if (named)
                    return true;
            }
            _materials.Clear();
            renderer.GetSharedMaterials(_materials);
            foreach (Material material in _materials)
                if (material != null && FoliageName(material.name))
                    return true;
            return false;
        }

        private bool FoliageName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            if (!_foliageNames.TryGetValue(name, out bool foliage))
                _foliageNames.Add(name,
                    foliage = Matches(Normalize(name), FoliagePrefixes));
            return foliage;
        }
    }

    /// <summary>
    /// Anything that does not classify falls back to Brick.
    /// </summary>
    public static BuildMaterial GetMaterial(UnityEngine.Object source)
        => TryMaterial(source, out BuildMaterial material)
            ? material : BuildMaterial.Brick;

    public static bool TryMaterial(UnityEngine.Object source,
            out BuildMaterial material)
        => TryMaterial(source, null, out material);

    /// <summary>
    /// Checks the source's own transform and then climbs at most six ancestors (depth 0 to 6). When
    /// the source is itself a Renderer, depth 0 uses it directly instead of looking one up. During
    /// a scan, ancestors go through the cached ParentMaterial, while depth 0 still calls
    /// LocalMaterial with the scan's caches. The first level that resolves wins, so a child's own
    /// classification takes precedence over its parent's.
    /// </summary>
    private static bool TryMaterial(UnityEngine.Object source,
        SceneryScan scan, out BuildMaterial material)
    {
        Transform transform = source switch
        {
            Component component => component.transform,
            GameObject gameObject => gameObject.transform,
            _ => null
        };
        for (int depth = 0; transform != null && depth < 7;
                depth++, transform = transform.parent)
        {
            Renderer direct = depth == 0 ? source as Renderer : null;
            BuildMaterial? resolved = scan != null && depth > 0
                ? scan.ParentMaterial(transform)
                : LocalMaterial(transform, direct, scan);
            if (resolved is BuildMaterial result)
            {
                material = result;
                return true;
            }
        }

        // This is the same fallback as GetMaterial, but the false result lets callers distinguish
        // it from a real Brick match.
        material = BuildMaterial.Brick;
        return false;
    }

    /// <summary>
    /// The transform's own name takes precedence. Only when that fails are the renderer's shared
    /// material names tried, either the given renderer or one found on the same transform.
    /// </summary>
    private static BuildMaterial? LocalMaterial(Transform transform, Renderer direct,
        SceneryScan scan)
    {
        string name = transform.name;
        BuildMaterial? material = scan == null
            ? ResolveMaterialName(name) : scan.MaterialName(name);
        if (material.HasValue)
            return material;

        Renderer renderer = direct != null ? direct : transform.GetComponent<Renderer>();
        if (renderer == null)
            return null;
        if (scan != null)
            return scan.RendererMaterial(renderer);
        foreach (Material sharedMaterial in renderer.sharedMaterials)
            if (sharedMaterial != null && ClassifyName(sharedMaterial.name, out BuildMaterial result))
                return result;
        return null;
    }

    private static BuildMaterial? ResolveMaterialName(string name)
        => ClassifyName(name, out BuildMaterial result) ? result : null;

    public static bool ClassifyName(string name, out BuildMaterial material)
        => SceneryMaterialRules.TryClassifyName(name, out material);
    private static string Normalize(string value)
        => SceneryMaterialRules.NormalizeName(value);

    /// <summary>
    /// True when any entry occurs as an ordinal substring of the normalized name.
    /// </summary>
    private static bool Matches(string normalized, string[] prefixes)
    {
        foreach (string prefix in prefixes)
            if (normalized.IndexOf(prefix, StringComparison.Ordinal) >= 0)
                return true;
        return false;
    }

    /// <summary>
    /// Null components and anything under a Character or an Item are never harvest targets.
    /// </summary>
    private static bool Excluded(Component component)
        => component == null || component.GetComponentInParent<Character>() != null
            || component.GetComponentInParent<Item>() != null;

    /// <summary>
    /// Instance ID of the resource root, or 0 when the hit has neither collider nor renderer.
    /// </summary>
    internal static int TargetIdentity(HarvestHit hit)
    {
        Transform root = ResourceRoot(hit);
        return root == null ? 0 : root.GetInstanceID();
    }

    /// <summary>
    /// Regrowing scenery has no gameplay identity; a spatial patch key suffices.
    /// </summary>
    internal static string PatchKey(HarvestHit hit)
    {
        // Returns null when there is no root or a position is NaN or infinite.
        Transform root = ResourceRoot(hit);
        if (root == null || !Finite(hit.point) || !Finite(root.position))
            return null;
        // Keying by scene name keeps identical layouts in different scenes apart.
        var basis = new System.Text.StringBuilder(root.gameObject.scene.name);
        PhotonView view = root.GetComponentInParent<PhotonView>();
        // A networked view ID identifies the object directly. Without one, the hierarchy path and
        // position stand in for it.
        if (view != null && view.ViewID > 0)
            basis.Append("|view:").Append(view.ViewID
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
        else
        {
            // Each name is written as length:name with "(Clone)" removed, for example "|5:Stone",
            // so a name containing '|' cannot be read as two entries.
            for (Transform node = root; node != null; node = node.parent)
            {
                string name = node.name.Replace("(Clone)", "");
                basis.Append('|').Append(name.Length
                    .ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(name);
            }
            // Root position is written in rounded millimetres, so for example x = 1.23456 becomes
            // 1235.
            foreach (float c in new[] { root.position.x, root.position.y, root.position.z })
                basis.Append('|').Append(Math.Round(c * 1000.0)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // The hit point is floored into 3-unit cells: x = 7.4 gives 2 and x = -0.5 gives -1.
        // Different hits on one root share a key only within the same cell.
        foreach (float c in new[] { hit.point.x, hit.point.y, hit.point.z })
            basis.Append('|').Append(Math.Floor(c / 3.0)
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
        // SHA-256 of the UTF-8 basis, written as 64 lowercase hex characters.
        using var hash = System.Security.Cryptography.SHA256.Create();
        var result = new System.Text.StringBuilder(64);
        foreach (byte part in hash.ComputeHash(System.Text.Encoding.UTF8
            .GetBytes(basis.ToString())))
            result.Append(part.ToString("x2",
                System.Globalization.CultureInfo.InvariantCulture));
        return result.ToString();
    }

    /// <summary>
    /// Chooses the object that owns a hit, in priority order: chest container, build piece,
    /// rigidbody, then a climb through scenery names.
    /// </summary>
    private static Transform ResourceRoot(HarvestHit hit)
    {
        Component component = hit.collider ?? (Component)hit.renderer;
        if (component == null)
            return null;
        ChestPresentation container = hit.Container;
        if (container is not null)
            return container.transform;
        BuildPieceTag buildPiece = component.GetComponentInParent<BuildPieceTag>();
        if (buildPiece != null)
            return buildPiece.transform;
        // For collider hits, only the collider's attached rigidbody is considered, not one found
        // by searching parents.
        Rigidbody owner = hit.collider != null
            ? hit.collider.attachedRigidbody
            : component.GetComponentInParent<Rigidbody>();
        if (owner != null)
            return owner.transform;
        LODGroup lods = component.GetComponentInParent<LODGroup>();
        // The climb starts at the LOD group when there is one, so all LOD renderers share a root.
        Transform start = lods != null ? lods.transform : component.transform;
        Transform result = start;
        for (Transform node = start; node != null; node = node.parent)
        {
            // Stops below the scene root, whose parentless node is never chosen unless it is the
            // start. It also stops at a group-named ancestor, though the start itself is exempt
            // from that check.
            if (node.parent == null || (node != start
                    && Matches(Normalize(node.name), GroupPrefixes)))
                break;
            // The highest node whose name classifies to the hit's material becomes the root;
            // otherwise the start is kept.
            if (ClassifyName(node.name, out BuildMaterial material) && material == hit.material)
                result = node;
        }
        return result;
    }

    /// <summary>
    /// The checks run in order, and the first category that applies decides the answer.
    /// </summary>
    public static bool SameTarget(HarvestHit expected, HarvestHit accepted)
    {
        Component a = expected.collider ?? (Component)expected.renderer;
        Component b = accepted.collider ?? (Component)accepted.renderer;
        if (a == null || b == null)
            return false;
        ChestPresentation expectedChest = expected.Container;
        ChestPresentation acceptedChest = accepted.Container;
        // If either hit is on a chest, both must be on the same chest.
        if (expectedChest != null || acceptedChest != null)
            return expectedChest == acceptedChest;

        BuildPieceTag expectedPiece = a.GetComponentInParent<BuildPieceTag>();
        BuildPieceTag acceptedPiece = b.GetComponentInParent<BuildPieceTag>();
        // If either hit is on a build piece, both must be on pieces with equal PieceId.
        if (expectedPiece != null || acceptedPiece != null)
            return expectedPiece != null && acceptedPiece != null
                && expectedPiece.PieceId == acceptedPiece.PieceId;

        if (expected.material != accepted.material)
            return false;
        // When the expected hit is an identifiable tree, only tree keys are compared.
        if (HarvestTreePresentation.TryIdentify(expected, out var expectedTree))
            return HarvestTreePresentation.TryIdentify(accepted, out var acceptedTree)
                && expectedTree.Key == acceptedTree.Key;
        // A shared transform, or one transform being the other's ancestor, counts as the same
        // target without computing roots.
        if (a.transform == b.transform || a.transform.IsChildOf(b.transform)
                || b.transform.IsChildOf(a.transform))
            return true;
        return ResourceRoot(expected) == ResourceRoot(accepted);
    }

    public static bool TryAim(Ray ray, float maxRange, out HarvestHit hit,
        Vector3? physicalOrigin = null)
    {
        // The ray is rejected when its origin or direction is not finite, when the direction is
        // nearly zero, or when the range is not positive.
        hit = default;
        if (!Finite(ray.origin) || !Finite(ray.direction)
            || ray.direction.sqrMagnitude < 0.001f || maxRange <= 0f)
            return false;
        ray.direction = ray.direction.normalized;
        // All layers are hit, triggers included; ResolvePhysicalAim decides which triggers count.
        int count = Physics.RaycastNonAlloc(ray, AimHits, maxRange, ~0,
            QueryTriggerInteraction.Collide);
        bool found = false;
        bool tied = false;
        // The default sits just past maxRange so visual hits at exactly maxRange remain eligible.
        float obstruction = maxRange + 0.001f;
        if (count < AimHits.Length)
            found = ResolvePhysicalAim(AimHits, count, maxRange,
                out hit, out obstruction, out tied);
        if (count == AimHits.Length || tied)
        {
            // A full native buffer may be truncated. Remain exact in that
            // dense scene by using the allocating query.
            RaycastHit[] exact = Physics.RaycastAll(ray, maxRange, ~0,
                QueryTriggerInteraction.Collide);
            found = ResolvePhysicalAim(exact, exact.Length, maxRange,
                out hit, out obstruction, out bool fallbackTied);
        }
        // Visuals reflects the last completed scan; this call only advances the current one.
        EnsureIndex();
        // Each accepted visual lowers obstruction, so after the loop the nearest visual in front
        // of every physical blocker wins over the physical hit.
        foreach (VisualTarget entry in Visuals)
        {
            Renderer renderer = entry.Renderer;
            if (renderer == null || !renderer.enabled || renderer.forceRenderingOff
                    || !renderer.gameObject.activeInHierarchy)
                continue;
            Bounds bounds = renderer.bounds;
            if (!bounds.IntersectRay(ray, out float entryDistance))
                continue;
            // A cheap bounds rejection before the mesh test; the 0.01 margin matches the later
            // distance check.
            if (entryDistance > obstruction + 0.01f)
                continue;
            // Chests are handled by the physical pass through ChestPresentation, so their
            // renderers are skipped here.
            if (renderer.GetComponentInParent<Luggage>() != null)
                continue;
            if (!VisualIntersection(renderer, ray, out Vector3 point,
                out Vector3 normal, out bool approximate, entry.Foliage))
                continue;
            // Projection onto the normalized direction gives the world distance along the ray.
            float distance = Vector3.Dot(point - ray.origin, ray.direction);
            if (distance < 0f || distance > maxRange || distance >= obstruction - 0.01f)
                continue;
            // When a physical origin is given, ellipsoid guesses more than 3.1 units from it are
            // rejected.
            if (approximate && physicalOrigin is Vector3 eye
                    && Vector3.Distance(eye, point) > 3.1f)
                continue;
            hit = new HarvestHit
            {
                renderer = renderer, point = point, normal = normal,
                distance = distance, material = entry.Material, approximate = approximate
            };
            obstruction = distance;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Raycast results arrive unordered, so this tracks the nearest non-ignored collider as the
    /// obstruction. found reflects only whether that nearest collider is authoritative, so a closer
    /// non-authoritative blocker clears an earlier hit.
    /// </summary>
    private static bool ResolvePhysicalAim(RaycastHit[] hits, int count, float maxRange,
        out HarvestHit hit, out float obstruction, out bool tied)
    {
        hit = default;
        obstruction = maxRange + 0.001f;
        tied = false;
        bool found = false;
        for (int index = 0; index < count; index++)
        {
            RaycastHit raw = hits[index];
            Collider collider = raw.collider;
            if (Excluded(collider) || raw.distance > obstruction)
                continue;
            Luggage luggage = collider.GetComponentInParent<Luggage>();
            bool authoritative;
            BuildMaterial material;
            if (luggage != null)
            {
                ChestPresentation container = luggage.GetComponent<ChestPresentation>();
                // On luggage, only the container's hit box is authoritative; other trigger
                // colliders on it are ignored, while its solid colliders still block.
                authoritative = container != null && container.IsHitBox(collider);
                if (!authoritative && collider.isTrigger)
                    continue;
                material = authoritative ? container.HitMaterial : BuildMaterial.Wood;
            }
            else
            {
                bool classified = TryMaterial(collider, out material);
                BuildPieceTag piece = collider.GetComponentInParent<BuildPieceTag>();
                // Preview build pieces and unclassified triggers are ignored entirely.
                // Unclassified solid colliders still block but yield no hit.
                if ((piece != null && piece.Preview) || (collider.isTrigger && !classified))
                    continue;
                // Terrain is detected by testing the collider's layer bit against the terrain
                // mask.
                bool terrain = ((1 << collider.gameObject.layer) & BuildSession.TerrainMask) != 0;
                authoritative = classified || terrain || piece != null;
            }
            // A collider at exactly the current nearest distance is flagged as a tie and skipped.
            // A later, strictly closer collider clears the flag.
            if (raw.distance == obstruction)
            {
                tied = true;
                continue;
            }
            obstruction = raw.distance;
            tied = false;
            found = authoritative;
            if (found)
                hit = new HarvestHit { collider = collider, point = raw.point,
                    normal = raw.normal, distance = raw.distance, material = material };
        }
        return found;
    }

    /// <summary>
    /// Rejects points closer than 0.1 or farther than reach + 0.25. For reach 3, a point 3.2 away
    /// passes, is aimed at with range 3.6, and succeeds if the hit lands within 0.65 of it. Passing
    /// head as the physical origin also caps ellipsoid hits at 3.1 from the head.
    /// </summary>
    public static bool ValidatePoint(Vector3 head, Vector3 requested, float reach,
        out HarvestHit hit)
    {
        hit = default;
        Vector3 offset = requested - head;
        if (!Finite(head) || !Finite(requested) || offset.magnitude < 0.1f
            || offset.magnitude > reach + 0.25f)
            return false;
        return TryAim(new Ray(head, offset.normalized), offset.magnitude + 0.4f,
            out hit, head) && Vector3.Distance(hit.point, requested) < 0.65f;
    }

    /// <summary>
    /// Also requires that the re-aimed hit be the same target as the expected one.
    /// </summary>
    public static bool ValidatePoint(Vector3 head, HarvestHit expected, float reach,
        out HarvestHit hit)
        => ValidatePoint(head, expected.point, reach, out hit) && SameTarget(expected, hit);

    /// <summary>
    /// Readable meshes are tested exactly in local space. Meshes flagged as oversize return false
    /// with no ellipsoid fallback. Renderers without a readable mesh fall back to the bounds
    /// ellipsoid and report approximate.
    /// </summary>
    private static bool VisualIntersection(Renderer renderer, Ray world,
        out Vector3 point, out Vector3 normal, out bool approximate, bool foliage)
    {
        normal = point = Vector3.zero;
        approximate = false;
        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        Mesh source = filter != null ? filter.sharedMesh : null;
        if (source != null && source.isReadable)
        {
            if (OversizeMeshes.Contains(source))
                return false;
            if (!Meshes.TryGetValue(source, out MeshData triangles))
            {
                // Index counts are summed across submeshes. More than 180000 indices (60000
                // triangles) marks the mesh oversize.
                ulong indices = 0;
                for (int sub = 0; sub < source.subMeshCount; sub++)
                    indices += source.GetIndexCount(sub);
                if (indices > 180000)
                {
                    OversizeMeshes.Add(source);
                    return false;
                }
                triangles = new MeshData
                {
                    Vertices = source.vertices, Triangles = source.triangles
                };
                Meshes[source] = triangles;
            }
            // Ray normalizes the local direction, so best is measured in local units. The point is
            // converted back to world space, and TryAim recomputes the world distance.
            Ray local = new(renderer.transform.InverseTransformPoint(world.origin),
                renderer.transform.InverseTransformVector(world.direction));
            float best = float.PositiveInfinity;
            Vector3 localNormal = Vector3.zero;
            // Möller–Trumbore ray–triangle test using the absolute determinant, so back faces hit
            // too. Near-parallel triangles are skipped, and the nearest hit with t > 0.001 is
            // kept.
            for (int tri = 0; tri < triangles.Triangles.Length; tri += 3)
            {
                Vector3 a = triangles.Vertices[triangles.Triangles[tri]];
                Vector3 b = triangles.Vertices[triangles.Triangles[tri + 1]];
                Vector3 c = triangles.Vertices[triangles.Triangles[tri + 2]];
                Vector3 edge1 = b - a;
                Vector3 edge2 = c - a;
                Vector3 p = Vector3.Cross(local.direction, edge2);
                float determinant = Vector3.Dot(edge1, p);
                if (Mathf.Abs(determinant) < 0.0000001f)
                    continue;
                float inverse = 1f / determinant;
                Vector3 t = local.origin - a;
                float u = Vector3.Dot(t, p) * inverse;
                if (u < 0f || u > 1f)
                    continue;
                Vector3 q = Vector3.Cross(t, edge1);
                float v = Vector3.Dot(local.direction, q) * inverse;
                if (v < 0f || u + v > 1f)
                    continue;
                float distance = Vector3.Dot(edge2, q) * inverse;
                if (distance > 0.001f && distance < best)
                {
                    best = distance;
                    // The normal comes from the winding order; it is flipped to face the ray
                    // below.
                    localNormal = Vector3.Cross(edge1, edge2).normalized;
                }
            }
            if (float.IsPositiveInfinity(best))
                return false;
            point = renderer.transform.TransformPoint(local.GetPoint(best));
            // Normals transform by the inverse-transpose, which stays perpendicular under
            // non-uniform scale.
            normal = renderer.transform.worldToLocalMatrix.transpose
                .MultiplyVector(localNormal).normalized;
            if (Vector3.Dot(normal, world.direction) > 0f)
                normal = -normal;
            return true;
        }

        Bounds bounds = renderer.bounds;
        // The fallback ellipsoid is shrunk to 80% of the bounds extents. A zero extent, such as
        // a flat plane's, has no ellipsoid to hit.
        Vector3 extents = bounds.extents * 0.8f;
        if (extents.x <= 0f || extents.y <= 0f || extents.z <= 0f)
            return false;
        // A foliage bounding sphere can be hundreds of metres wide around one
        // distant frond. If its exact mesh was rejected, never mine it as canopy.
        if (foliage && (bounds.size.magnitude > 8f || extents.x < 0.03f
            || extents.y < 0.03f || extents.z < 0.03f))
            return false;
        // Dividing by the extents maps the ellipsoid onto a unit sphere. The direction is left
        // unnormalized, so t remains the world parameter along the original ray.
        Vector3 rayOrigin = world.origin - bounds.center;
        Vector3 direction = world.direction;
        Vector3 scaledOrigin = new(rayOrigin.x / extents.x,
            rayOrigin.y / extents.y, rayOrigin.z / extents.z);
        Vector3 scaledDirection = new(direction.x / extents.x,
            direction.y / extents.y, direction.z / extents.z);
        float qa = Vector3.Dot(scaledDirection, scaledDirection);
        float qb = 2f * Vector3.Dot(scaledOrigin, scaledDirection);
        float qc = Vector3.Dot(scaledOrigin, scaledOrigin) - 1f;
        float discriminant = qb * qb - 4f * qa * qc;
        if (discriminant < 0f)
            return false;
        // The nearer root is tried first. From inside the ellipsoid it is negative, so the exit
        // root is used: with the origin at the centre, qc is -1 and only the far root is positive.
        float distanceValue = (-qb - Mathf.Sqrt(discriminant)) / (2f * qa);
        if (distanceValue < 0.001f)
            distanceValue = (-qb + Mathf.Sqrt(discriminant)) / (2f * qa);
        if (distanceValue < 0.001f)
            return false;
        point = world.GetPoint(distanceValue);
        Vector3 offset = point - bounds.center;
        // This is the ellipsoid's gradient at the point, which is its surface normal.
        normal = new Vector3(offset.x / (extents.x * extents.x),
            offset.y / (extents.y * extents.y), offset.z / (extents.z * extents.z)).normalized;
        approximate = true;
        return true;
    }

    /// <summary>
    /// Two gates come first. It returns early when the scene is unchanged, no scan is running and
    /// the next scan is not yet due, which complete does not bypass. It also returns when this
    /// frame already ran a batch, unless complete is set.
    /// </summary>
    private static void EnsureIndex(bool complete = false)
    {
        int sceneHandle = (int)UnityEngine.SceneManagement.SceneManager
            .GetActiveScene().handle;
        bool sceneChanged = sceneHandle != _sceneHandle;
        float now = Time.unscaledTime;
        int frame = Time.frameCount;
        if (!sceneChanged && _scanRenderers == null && now < _nextIndex)
            return;
        if (!sceneChanged && !complete && _lastScanFrame == frame)
            return;
        using var _ = new LabIslandProfile.Sample(
            LabIslandProfile.Active, LabIslandProfile.Work.HarvestIndex);
        // A scene change drops the old index entirely, and the new scan then runs to completion in
        // this call.
        if (sceneChanged)
        {
            Reset();
            _sceneHandle = sceneHandle;
        }
        // A new snapshot starts when no scan is running, and also when the running one is
        // RefreshInterval old, which discards its partial results.
        if (_scanRenderers == null || now - _scanStarted >= RefreshInterval)
        {
            DeadMeshes.Clear();
            // Destroyed meshes compare equal to null in Unity, so stale cache keys are found this
            // way.
            foreach (Mesh cached in Meshes.Keys)
                if (cached == null)
                    DeadMeshes.Add(cached);
            foreach (Mesh dead in DeadMeshes)
                Meshes.Remove(dead);
            DeadMeshes.Clear();
            OversizeMeshes.RemoveWhere(mesh => mesh == null);
            Scan.Clear();
            _pendingVisuals.Clear();
            _scanRenderers = UnityEngine.Object.FindObjectsByType<Renderer>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            _scanStarted = now;
            _scanCursor = 0;
        }
        _lastScanFrame = frame;
        Scan.ClearFrame();
        // With a scene change or complete, every remaining renderer is processed now; otherwise
        // one batch.
        int end = sceneChanged || complete ? _scanRenderers.Length
            : Math.Min(_scanCursor + RenderersPerRefreshFrame, _scanRenderers.Length);
        while (_scanCursor < end)
        {
            Renderer renderer = _scanRenderers[_scanCursor];
            // Build pieces and imported models are excluded from the visual index; only renderers
            // whose names or materials classify are added.
            if (!Excluded(renderer) && renderer.gameObject.activeInHierarchy
                && renderer.GetComponentInParent<BuildPieceTag>() == null
                && renderer.GetComponentInParent<ImportedModelLifetime>() == null
                && TryMaterial(renderer, Scan, out BuildMaterial material))
                _pendingVisuals.Add(new VisualTarget(renderer, material, Scan.IsFoliage(renderer)));
            _scanCursor++;
        }
        // An unfinished scan leaves the previous Visuals in use.
        if (_scanCursor != _scanRenderers.Length)
            return;
        (Visuals, _pendingVisuals) = (_pendingVisuals, Visuals);
        _pendingVisuals.Clear();
        _scanRenderers = null;
        Scan.Clear();
        _nextIndex = now + RefreshInterval;
    }

    private static bool Finite(Vector3 value)
        => !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z);

    /// <summary>
    /// Forces any running or due scan to finish first, then counts only wood and metal entries.
    /// </summary>
    public static string DescribeScene()
    {
        EnsureIndex(true);
        int wood = 0;
        int metal = 0;
        foreach (var entry in Visuals)
            if (entry.Material == BuildMaterial.Wood)
                wood++;
            else if (entry.Material == BuildMaterial.Metal)
                metal++;
        return "Indexed wood visuals=" + wood + " metal visuals=" + metal;
    }

    /// <summary>
    /// Restoring the handle sentinel makes the next EnsureIndex treat the scene as changed and scan
    /// it fully.
    /// </summary>
    public static void Reset()
    {
        Visuals.Clear();
        _pendingVisuals.Clear();
        Meshes.Clear();
        OversizeMeshes.Clear();
        DeadMeshes.Clear();
        Scan.Clear();
        _scanRenderers = null;
        _scanCursor = 0;
        _lastScanFrame = -1;
        _sceneHandle = int.MinValue;
        _nextIndex = 0f;
    }
}
