/*
 * Searches around the scout's head for wooden tree parts and picks a point on one that the pickaxe
 * can reach and that a predicted over-the-shoulder camera can also see. Candidates yields tree
 * parts lazily, first from physics colliders and then from readable renderer meshes. TryFind takes
 * the first candidate whose tree root has the requested name prefix, and TryConfirm rebuilds a
 * candidate from an earlier Site's hit so it can be checked again. Both then go through TryAt,
 * which sweeps sample points across the part and accepts the first aim that hits the same tree
 * from the head and from the rear camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime;

internal static class LabPickaxeTree
{
    /// <summary>
    /// Radius around the head, used for the overlap sphere and, squared to 1600, as the distance
    /// limit for renderer bounds.
    /// </summary>
    private const float SearchRadius = 40f;
    /// <summary>
    /// Fractions of the part's bounds height, tried in this order; TryAt clamps each resulting
    /// height to within one unit of the head.
    /// </summary>
    private static readonly float[] Heights =
    [
        0.22f, 0.12f, 0.34f, 0.46f
    ];
    /// <summary>
    /// Fractions of the part's width across the line of sight: the centre first, then alternating
    /// sides further out.
    /// </summary>
    private static readonly float[] SideOffsets =
    [
        0f, 0.18f, -0.18f, 0.32f, -0.32f
    ];
    private static readonly float[] ApproachAngles =
    [
        0f, 30f, -30f, 60f, -60f, 90f, -90f, 180f
    ];
    /// <summary>
    /// Result of a search: the accepted hit, the head as an offset from the scout's head (zero for
    /// both callers here, since they pass scout.Head), the predicted rear camera pose, and a
    /// display name for the tree and the hit part.
    /// </summary>
    internal readonly struct Site
    {
        internal Site(HarvestHit hit, Vector3 headOffset, Pose rearCamera, string treeName)
        {
            Hit = hit;
            HeadOffset = headOffset;
            RearCamera = rearCamera;
            TreeName = treeName;
        }
        internal readonly HarvestHit Hit;
        internal readonly Vector3 HeadOffset;
        internal readonly Pose RearCamera;
        internal readonly string TreeName;
    }
    /// <summary>
    /// A tree part under test: the hit that identified it, the world bounds to sample, and the tree
    /// root that later hits must belong to.
    /// </summary>
    private readonly struct Candidate
    {
        internal Candidate(HarvestHit hit, Bounds bounds, Transform tree)
        {
            Hit = hit;
            Bounds = bounds;
            Tree = tree;
        }
        internal readonly HarvestHit Hit;
        internal readonly Bounds Bounds;
        internal readonly Transform Tree;
    }

    internal static bool TryConfirm(Character scout, Site site, out Site confirmed)
    {
        confirmed = default;
        if (scout == null || !HarvestTreePresentation.TryIdentify(site.Hit, out HarvestTreePresentation.Target target))
        {
            return false;
        }
        // A HarvestHit carries either a collider or a renderer; the bounds come from whichever is
        // set, and the collider wins when both are.
        Component part = (Component)site.Hit.collider ?? site.Hit.renderer;
        Bounds bounds = part is Collider collider ? collider.bounds : ((Renderer)part).bounds;
        // Reach is clamped to 2..12 here and in TryFind, so both searches use the same limit.
        return TryAt(
            scout,
            scout.Head,
            new Candidate(site.Hit, bounds, target.Root),
            Mathf.Clamp(PickaxeTool.Reach, 2f, 12f),
            out confirmed);
    }

    /// <summary>
    /// Finds the first reachable chop spot on a willow or a palm from where the scout stands.
    /// </summary>
    internal static bool TryFind(Character scout, bool willow, out Site site)
    {
        site = default;
        string prefix = willow ? "Jungle_Willow_" : "Jungle_PalmTree_";
        float reach = Mathf.Clamp(PickaxeTool.Reach, 2f, 12f);
        // Candidates is lazy, so both scans stop as soon as one candidate yields a site; a tree
        // can appear several times, once for each matching part.
        foreach (Candidate candidate in Candidates(scout.Head))
        {
            if (candidate.Tree.name.StartsWith(prefix, StringComparison.Ordinal) &&
                TryAt(scout, scout.Head, candidate, reach, out site))
            {
                return true;
            }
        }
        return false;
    }

    private static IEnumerable<Candidate> Candidates(Vector3 head)
    {
        float radiusSquared = SearchRadius * SearchRadius;
        // Covers all layers and ignores triggers. Only a MeshCollider passes a mesh name to
        // TryTree; other collider shapes pass null.
        foreach (Collider collider in Physics.OverlapSphere(
            head,
            SearchRadius,
            ~0,
            QueryTriggerInteraction.Ignore))
        {
            if (!collider.enabled)
            {
                continue;
            }
            if (TryTree(collider, (collider as MeshCollider)?.sharedMesh, out Transform tree))
            {
                yield return new Candidate(new HarvestHit
                {
                    collider = collider,
                    material = BuildMaterial.Wood
                }, collider.bounds, tree);
            }
        }
        // Renderers are found scene-wide and kept only if their bounds come within SearchRadius,
        // so a part with both a collider and a renderer can be yielded twice.
        Renderer[] renderers = UnityEngine.Object.FindObjectsByType<Renderer>(
            FindObjectsInactive.Exclude,
            FindObjectsSortMode.None);
        foreach (Renderer renderer in renderers)
        {
            if (!renderer.enabled || renderer.bounds.SqrDistance(head) > radiusSquared)
            {
                continue;
            }
            Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh != null &&
                mesh.isReadable &&
                TryTree(renderer, mesh, out Transform tree))
            {
                yield return new Candidate(new HarvestHit
                {
                    renderer = renderer,
                    material = BuildMaterial.Wood
                }, renderer.bounds, tree);
            }
        }
    }

    private static bool TryTree(Component part, Mesh mesh, out Transform tree)
    {
        tree = null;
        // Only parts whose material resolves to Wood count as tree candidates.
        if (!HarvestTargets.TryMaterial(part, out BuildMaterial material) || material != BuildMaterial.Wood)
        {
            return false;
        }
        if (!HarvestTreePresentation.TryIdentify(new HarvestHit
        {
            collider = part as Collider,
            renderer = part as Renderer,
            material = material
        }, out HarvestTreePresentation.Target target))
        {
            return false;
        }
        // Joins the part and mesh names into one normalized string. A foliage word rejects the
        // part unless a trunk or bark word is also present, and a name with neither kind of word
        // is accepted.
        string text = SceneryMaterialRules.NormalizeName(
            part.name + " " + (mesh == null ? "" : mesh.name));
        if (!Contains(text, " trunk", " bark") &&
            Contains(text, " leaf", " leaves", " branch", " frond", " canopy"))
        {
            return false;
        }
        tree = target.Root;
        return true;
    }

    private static bool Contains(string value, params string[] terms) =>
        terms.Any(term => value.IndexOf(term, StringComparison.Ordinal) >= 0);

    private static bool TryAt(
        Character scout,
        Vector3 head,
        Candidate candidate,
        float reach,
        out Site site)
    {
        site = default;
        Bounds bounds = candidate.Bounds;
        // Parts shorter than one unit are rejected.
        if (bounds.size.y < 1f)
        {
            return false;
        }
        // across is the horizontal direction perpendicular to the line from the head to the bounds
        // centre, and diameter is the bounds' extent along it. Example: with the head due south of
        // the centre, across = (1,0,0); for size 2 x 10 x 1 the diameter is 2, so the sample
        // points sit at offsets 0, ±0.36 and ±0.64.
        Vector3 across = Vector3.Cross(Vector3.up, bounds.center - head).normalized;
        float diameter = Mathf.Abs(across.x) * bounds.size.x + Mathf.Abs(across.z) * bounds.size.z;
        // Height is the outer loop, so every side offset at 22% height is tried before any at 12%.
        // Example: for bounds y 0..10 with the head at 1.6, ratio 0.22 gives 2.2, while 0.46 gives
        // 4.6, which is clamped to 2.6.
        foreach (float heightRatio in Heights)
        {
        foreach (float sideRatio in SideOffsets)
        {
            Vector3 point = bounds.center + across * (sideRatio * diameter);
            point.y = Mathf.Clamp(
                Mathf.Lerp(bounds.min.y, bounds.max.y, heightRatio),
                head.y - 1f,
                head.y + 1f);
            Vector3 direction = point - head;
            // A sample is rejected if it lies within about 0.32 units of the head, the aim misses
            // or hits another object, the hit face is nearly horizontal, the hit falls in the last
            // 0.25 of reach, or no rear camera view confirms it.
            if (direction.sqrMagnitude < .1f ||
                !HarvestTargets.TryAim(
                    new Ray(head, direction.normalized),
                    reach,
                    out HarvestHit hit,
                    head) ||
                !Matches(candidate, hit) ||
                Mathf.Abs(hit.normal.y) > .85f ||
                Vector3.Distance(head, hit.point) > reach - .25f ||
                !TryRearView(scout, head, candidate, hit, reach, out Pose rearCamera))
            {
                continue;
            }
            Component hitPart = (Component)hit.collider ?? hit.renderer;
            // Names the hit by the part alone when the part is the tree root, otherwise as the
            // root and the part joined by a slash.
            string relative = candidate.Tree == hitPart.transform
                ? hitPart.name
                : candidate.Tree.name + " / " + hitPart.name;
            site = new Site(hit, head - scout.Head, rearCamera, relative);
            return true;
        }
        }
        return false;
    }

    private static bool Matches(Candidate candidate, HarvestHit hit)
    {
        // Approximate hits and hits inside a container are refused even when they are wooden.
        if (hit.material != BuildMaterial.Wood || hit.approximate || hit.Container != null)
        {
            return false;
        }
        Component hitPart = (Component)hit.collider ?? hit.renderer;
        Mesh mesh = hit.collider is MeshCollider collider
            ? collider.sharedMesh
            : hit.renderer?.GetComponent<MeshFilter>()?.sharedMesh;
        // The hit part must itself pass TryTree, and it must share the candidate's tree root or
        // count as the same target as the candidate's original hit.
        return hitPart != null &&
            TryTree(hitPart, mesh, out Transform tree) &&
            (tree == candidate.Tree || HarvestTargets.SameTarget(candidate.Hit, hit));
    }

    private static bool TryRearView(
        Character scout,
        Vector3 head,
        Candidate candidate,
        HarvestHit hit,
        float reach,
        out Pose camera)
    {
        Camera sourceCamera = MainCamera.instance == null
            ? null
            : MainCamera.instance.GetComponent<Camera>();
        camera = ToolCameraRig.PredictShoulderAim(scout, head, hit.point, sourceCamera);
        // The camera must be at least 1.8 units from the head and the hit at least 2.8, the scout
        // must not block the view, and the camera's forward ray must land on the same tree.
        // Together with the 0.25 margin in TryAt, this means a reach below 3.05 leaves no accepted
        // distance.
        return Vector3.Distance(camera.position, head) >= 1.8f &&
            Vector3.Distance(hit.point, head) >= 2.8f &&
            !ToolCameraRig.ScoutOccludes(scout, camera.position, hit.point, head) &&
            PickaxeTool.TryAimFromView(
                new Ray(camera.position, camera.rotation * Vector3.forward),
                head,
                reach,
                out HarvestHit rearHit) &&
            Matches(candidate, rearHit);
    }

    /// <summary>
    /// Accepts a standing spot only if the ground below is footing and the ground 0.55 units away
    /// in each of the four horizontal directions is footing within 0.16 units of that height. A
    /// capsule of radius 0.29 from 0.55 to 1.6 above the ground must also hold no collider that
    /// SceneObstruction reports as solid for the scout. The head is then placed 1.6 above the
    /// ground.
    /// </summary>
    private static bool TryStandingHead(
        Character scout,
        Vector3 position,
        out Vector3 head)
    {
        head = default;
        if (!Footing(position, out Vector3 footing))
        {
            return false;
        }
        foreach (Vector3 side in new[]
        {
            Vector3.right,
            Vector3.left,
            Vector3.forward,
            Vector3.back
        })
        {
            if (!Footing(footing + side * .55f, out Vector3 sample) ||
                Mathf.Abs(sample.y - footing.y) > .16f)
            {
                return false;
            }
        }
        foreach (Collider collider in Physics.OverlapCapsule(
            footing + Vector3.up * .55f,
            footing + Vector3.up * 1.6f,
            .29f,
            ~0,
            QueryTriggerInteraction.Ignore))
        {
            if (SceneObstruction.IsSolid(collider, scout))
            {
                return false;
            }
        }
        head = footing + Vector3.up * 1.6f;
        return true;
    }

    /// <summary>
    /// Casts down 7 units from 2 above position, so it finds terrain up to 5 units below. The
    /// surface must face mostly upward (a slope under about 30 degrees) and must not belong to a
    /// rigidbody, to luggage, or to wood.
    /// </summary>
    private static bool Footing(Vector3 position, out Vector3 ground)
    {
        ground = default;
        if (!Physics.Raycast(
            position + Vector3.up * 2f,
            Vector3.down,
            out RaycastHit hit,
            7f,
            BuildSession.TerrainMask,
            QueryTriggerInteraction.Ignore) ||
            hit.normal.y < .87f ||
            hit.collider.attachedRigidbody != null ||
            hit.collider.GetComponentInParent<Luggage>() != null ||
            (HarvestTargets.TryMaterial(hit.collider, out BuildMaterial material) &&
             material == BuildMaterial.Wood))
        {
            return false;
        }
        ground = hit.point;
        return true;
    }
}
