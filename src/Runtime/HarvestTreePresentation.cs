/*
 * Recognises native jungle trees in island scenes from wood harvest hits, and turns each one into
 * a text locator plus a SHA-256 key from which the same transform can be found again. A locator
 * holds the escaped scene path, an occurrence-indexed name path from the scene root down to the
 * tree, and the tree's position rounded to millimetres. TryIdentify builds these from a hit and
 * TryResolve parses them back. Hide returns a disposable lease that switches off the tree's native
 * renderers and colliders and restores them on dispose. ReleaseCoconuts frees kinematic coconut
 * items resting on a palm's spawn spots, and PlayBreak plays leaf, frond or wood-chip particles
 * through CreateBreakParticles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PeakFortnite.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime;

internal static class HarvestTreePresentation
{
    /// <summary>
    /// A default Target has a null Root, which every caller here treats as "not a tree"; Key is
    /// always the Hash of Locator.
    /// </summary>
    internal readonly struct Target(Transform root, string key, string locator)
    {
        internal readonly Transform Root = root;
        internal readonly string Key = key;
        internal readonly string Locator = locator;
    }

    /// <summary>
    /// Bit mask tested with a bitwise AND against both BerryBush.spawnPool and
    /// LootData.spawnLocations to pick out coconut spawners and coconut items.
    /// </summary>
    private const int CoconutSpawnPool = 64;
    /// <summary>
    /// Spawner mode that makes ReleaseCoconuts read weightedSpawnSpots instead of spawnSpots.
    /// </summary>
    private const Spawner.SpawnPointMode WeightedSpawnPointMode = (Spawner.SpawnPointMode)1;

    /// <summary>
    /// Results are cached per component, including failures stored as a default Target, and they
    /// stay until ClearIdentificationCache runs.
    /// </summary>
    private static readonly Dictionary<Component, Target> Identified = [];

    internal static void ClearIdentificationCache() => Identified.Clear();

    /// <summary>
    /// Forces the Wood material so that only the tree test in TryIdentify decides the result.
    /// </summary>
    internal static bool IsDestructibleCollider(Collider collider)
        => collider is MeshCollider && TryIdentify(new HarvestHit { collider = collider, material = BuildMaterial.Wood }, out _);

    internal static bool TryIdentify(HarvestHit hit, out Target target)
    {
        target = default;
        // The collider is preferred, and the renderer is used only when the hit has no collider.
        var part = hit.collider as Component ?? hit.renderer;
        if (hit.material != BuildMaterial.Wood || part == null) return false;

        if (!Identified.TryGetValue(part, out target))
        {
            // Only the nearest tree-root ancestor counts, and the part itself can be that root;
            // the loop stops there even if the part is rejected, so the cached result stays
            // default.
            for (var node = part.transform; node != null; node = node.parent)
            {
                if (!IsTreeRoot(node)) continue;
                // LocatorFor returns null when the scene has no path or the locator is longer than
                // 2048 characters, and either case also leaves the target unset.
                if (IsNativePart(part, node) && LocatorFor(node) is { } locator) target = new(node, Hash(locator), locator);
                break;
            }
            Identified.Add(part, target);
        }
        return target.Root != null;
    }

    internal static bool TryResolve(string locator, string key, out Target target)
    {
        target = default;
        // The key must be exactly the 64-character hex Hash of the locator before any parsing is
        // done, so a locator and key that disagree are rejected at once.
        if (string.IsNullOrEmpty(locator) || locator.Length > 2048 || key is not { Length: 64 }
            || !string.Equals(Hash(locator), key, StringComparison.Ordinal)) return false;
        // A locator has three '|' fields: the escaped scene path, the step path and the position
        // anchor. Names are escaped, so '|', '/' and ':' inside names cannot split fields.
        var parts = locator.Split('|');
        if (parts.Length != 3) return false;
        var scene = SceneManager.GetSceneByPath(Uri.UnescapeDataString(parts[0]));
        if (!scene.IsValid() || !scene.isLoaded) return false;

        Transform node = null;
        // Each step reads "occurrence:escapedName". For example, "0:Trees/2:Jungle_Willow_Big"
        // means the first scene root named Trees, and then the third child of it named
        // Jungle_Willow_Big.
        foreach (var step in parts[1].Split('/'))
        {
            var separator = step.IndexOf(':');
            // NumberStyles.None rejects signs, spaces and separators, so only plain digits are
            // accepted as an occurrence.
            if (separator < 0 || !int.TryParse(step.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out var occurrence)) return false;
            var name = Uri.UnescapeDataString(step[(separator + 1)..]);
            node = node == null ? FindRoot(scene, name, occurrence) : FindChild(node, name, occurrence);
            if (node == null) return false;
        }
        // The resolved node must still be a tree root whose position rounds to the same millimetre
        // anchor that was recorded.
        if (!IsTreeRoot(node) || !string.Equals(parts[2], Anchor(node), StringComparison.Ordinal)) return false;
        target = new(node, key, locator);
        return true;
    }

    internal static bool IsIslandScene(string scene) => scene.StartsWith("Level_", StringComparison.Ordinal);

    /// <summary>
    /// Roots must sit in a scene whose name starts with "Level_" and carry one of seven model
    /// names, after any "(Clone)" suffix is removed.
    /// </summary>
    private static bool IsTreeRoot(Transform node)
        => node != null
           && IsIslandScene(node.gameObject.scene.name)
           && TreeName(node.name) is "Jungle_PalmTree_Thin"
               or "Jungle_Willow_Medium" or "Jungle_PalmTree_Thick"
               or "Jungle_PalmTree_Crook" or "Jungle_Willow_Small"
               or "Jungle_Willow_Big" or "Jungle_Willow_Tall";

    private static string TreeName(string name)
        => name.EndsWith("(Clone)", StringComparison.Ordinal) ? name[..^"(Clone)".Length].TrimEnd() : name;

    private static bool IsNativePart(Component part, Transform root)
    {
        // Parts under build pieces, items, luggage, characters or any Rigidbody are excluded, and
        // inactive parents are searched as well.
        if (part is not (MeshRenderer or MeshCollider)
            || part.GetComponentInParent<BuildPieceTag>(true) != null
            || part.GetComponentInParent<Item>(true) != null
            || part.GetComponentInParent<Luggage>(true) != null
            || part.GetComponentInParent<Character>(true) != null
            || part.GetComponentInParent<Rigidbody>(true) != null) return false;

        // Walks up to the root's direct child on the part's path. A part on the root itself climbs
        // past the root to null and is rejected.
        var child = part.transform;
        while (child != null && child.parent != root) child = child.parent;
        if (child == null) return false;
        var childName = child.name;
        // Palm roots accept trunk and leaf children by name; every other root is treated as a
        // willow and accepts crown and mesh children.
        return root.name.StartsWith("Jungle_PalmTree_", StringComparison.Ordinal)
            ? childName == "THick" || childName == "PalmMesh" || childName.StartsWith("PalmTree_", StringComparison.Ordinal) || childName.StartsWith("Jungle_PalmLeaf", StringComparison.Ordinal)
            : childName.StartsWith("Jungle_TreeCrown", StringComparison.Ordinal) || childName.StartsWith("Mesh_Smillow_", StringComparison.Ordinal) || childName.StartsWith("Mesh_Tallow_", StringComparison.Ordinal);
    }

    private static string LocatorFor(Transform root)
    {
        var scene = root.gameObject.scene;
        if (string.IsNullOrEmpty(scene.path)) return null;
        // Steps are gathered from the tree upward, and the Stack makes string.Join list them from
        // the scene root down.
        var steps = new Stack<string>();
        for (var current = root; current != null; current = current.parent)
        {
            var occurrence = 0;
            // Scene roots have no parent, so the occurrence is counted among the earlier root
            // objects in GetRootGameObjects order.
            if (current.parent == null)
            {
                foreach (var sceneRoot in scene.GetRootGameObjects())
                {
                    if (sceneRoot.transform == current) break;
                    if (sceneRoot.name == current.name) occurrence++;
                }
            }
            else
            {
                var index = current.GetSiblingIndex();
                // Counts the same-named siblings before this one, so duplicates such as several
                // "Trees" objects map to 0, 1, 2 and so on, which FindChild undoes.
                for (var i = 0; i < index; i++) if (current.parent.GetChild(i).name == current.name) occurrence++;
            }
            steps.Push(occurrence.ToString(CultureInfo.InvariantCulture) + ":" + Uri.EscapeDataString(current.name));
        }
        var locator = Uri.EscapeDataString(scene.path) + "|" + string.Join("/", steps) + "|" + Anchor(root);
        // The length cap matches the 2048-character limit that TryResolve enforces.
        return locator.Length <= 2048 ? locator : null;
    }

    private static Transform FindRoot(Scene scene, string name, int occurrence)
    {
        foreach (var root in scene.GetRootGameObjects())
        {
            if (root.name != name) continue;
            // The post-decrement returns the match at index occurrence among the same-named roots,
            // so occurrence 0 returns the first one.
            if (occurrence-- == 0) return root.transform;
        }
        return null;
    }

    private static Transform FindChild(Transform parent, string name, int occurrence)
    {
        for (var i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            if (child.name != name) continue;
            // Same counting as FindRoot, applied to the direct children in sibling order.
            if (occurrence-- == 0) return child;
        }
        return null;
    }

    private static string Anchor(Transform root)
    {
        var position = root.position;
        // Metres are scaled to millimetres and rounded, with Math.Round's default midpoint-to-even
        // rule. For example, x = 12.3456 becomes 12346. Invariant formatting keeps the text the
        // same under every culture.
        return FormattableString.Invariant($"{Math.Round(position.x * 1000d)},{Math.Round(position.y * 1000d)},{Math.Round(position.z * 1000d)}");
    }

    private static string Hash(string locator)
    {
        using var sha = SHA256.Create();
        var builder = new StringBuilder(64);
        // Thirty-two digest bytes become 64 lowercase hex characters, which is the length
        // TryResolve requires.
        foreach (var value in sha.ComputeHash(Encoding.UTF8.GetBytes(locator))) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    internal static IDisposable Hide(Target target)
    {
        // Throws instead of returning false, so callers must pass a target that still names a
        // valid tree root.
        if (!IsTreeRoot(target.Root)) throw new ArgumentException("Invalid native tree target", nameof(target));
        var lease = new TreeLease(target.Root);
        // If hiding fails partway, disposing the lease restores whatever was already changed
        // before the exception is rethrown.
        try { lease.Hide(); return lease; }
        catch { lease.Dispose(); throw; }
    }

    private sealed class TreeLease : IDisposable
    {
        /// <summary>
        /// The original enabled and forceRenderingOff values are captured at construction, so
        /// Dispose puts back the state from before hiding, not simply "on".
        /// </summary>
        private readonly List<(Renderer Value, bool Enabled, bool ForceOff)> _renderers = [];
        private readonly List<(Collider Value, bool Enabled)> _colliders = [];
        private bool _disposed;

        internal TreeLease(Transform root)
        {
            // Inactive children are included, so parts that are currently disabled are also
            // recorded and restored.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                if (IsNativePart(renderer, root)) _renderers.Add((renderer, renderer.enabled, renderer.forceRenderingOff));
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
                if (IsNativePart(collider, root)) _colliders.Add((collider, collider.enabled));
        }

        internal void Hide()
        {
            // Both flags are set so the renderer stays hidden even if something enables it again.
            foreach (var item in _renderers) { item.Value.forceRenderingOff = true; item.Value.enabled = false; }
            foreach (var item in _colliders) item.Value.enabled = false;
        }

        public void Dispose()
        {
            // Dispose runs only once, and the null checks skip components destroyed since the
            // lease was taken.
            if (_disposed) return;
            _disposed = true;
            foreach (var item in _renderers)
                if (item.Value != null) { item.Value.enabled = item.Enabled; item.Value.forceRenderingOff = item.ForceOff; }
            foreach (var item in _colliders) if (item.Value != null) item.Value.enabled = item.Enabled;
        }
    }

    internal static void ReleaseCoconuts(Target tree)
    {
        // Only palms release coconuts. In a Photon room only the master client acts, and offline
        // play always proceeds.
        if (tree.Root == null || !tree.Root.name.StartsWith("Jungle_PalmTree_", StringComparison.Ordinal)
            || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)) return;
        var slots = new List<Vector3>();
        foreach (var spawner in tree.Root.GetComponentsInChildren<BerryBush>(true))
        {
            // Only spawners whose pool includes the coconut bit contribute spots.
            if (((int)spawner.spawnPool & CoconutSpawnPool) == 0) continue;
            if (spawner.spawnPointMode == WeightedSpawnPointMode)
            {
                // In weighted mode every weighted group's spots are collected, and null groups are
                // passed through as null and skipped.
                if (spawner.weightedSpawnSpots != null)
                    foreach (var weight in spawner.weightedSpawnSpots) AddCoconutSlots(slots, weight?.spawnSpots);
            }
            else AddCoconutSlots(slots, spawner.spawnSpots);
        }
        if (slots.Count == 0) return;

        foreach (var item in Item.ALL_ITEMS)
        {
            // Only active, unheld ground items with a kinematic rigidbody and coconut loot data
            // can be released.
            if (item == null || !item.gameObject.activeInHierarchy || item.itemState != ItemState.Ground
                || item.holderCharacter != null || item.rig == null || !item.rig.isKinematic
                || !item.TryGetComponent<LootData>(out var data) || ((int)data.spawnLocations & CoconutSpawnPool) == 0) continue;
            foreach (var slot in slots)
            {
                // Squared distances are compared, so an item counts when it lies within 0.08 units
                // of a spot.
                if ((slot - item.rig.position).sqrMagnitude > 0.08f * 0.08f) continue;
                // In a room the change goes through the networked setter, and offline it goes
                // through the local one.
                if (PhotonNetwork.InRoom) { item.SetKinematicNetworked(false); item.WasActive(); }
                else item.SetKinematic(false);
                // Stops at the first matching spot whether or not the item has a
                // CoconutPresentation, so each item is released only once.
                if (!item.TryGetComponent<CoconutPresentation>(out var presentation)) break;
                presentation.PlayFall();
                break;
            }
        }
    }

    private static void AddCoconutSlots(List<Vector3> slots, IEnumerable<Transform> spots)
    {
        if (spots == null) return;
        foreach (var spot in spots)
        {
            if (spot == null) continue;
            slots.Add(spot.position);
        }
    }

    internal static bool PlayBreak(Target target, Vector3 point, Vector3 normal)
    {
        if (!IsTreeRoot(target.Root)) return false;
        // Willows play leaves and fall back to wood chips when the leaf assets are unavailable.
        // Palms play fronds with no fallback, and false means nothing was played.
        return !target.Root.name.StartsWith("Jungle_PalmTree_", StringComparison.Ordinal)
            ? PlayWillowBreak(target) || PlayWoodChips(target, point, normal)
            : PlayPalmBreak(target, normal);
    }

    private static readonly string[] WillowLeafModels = ["FX_AlderTrees_LeafA", "FX_AlderTrees_LeafB", "FX_AlderTrees_LeafC", "FX_AlderTrees_LeafD"];

    private static bool PlayWillowBreak(Target target)
    {
        // All four leaf meshes must load or the method gives up, while the material is taken from
        // the first model only.
        var meshes = new Mesh[WillowLeafModels.Length];
        Material material = null;
        for (var i = 0; i < meshes.Length; i++)
        {
            var source = ChestModelPool.Prepare(WillowLeafModels[i]);
            if (source == null) return false;
            meshes[i] = source.GetComponent<MeshFilter>()?.sharedMesh;
            if (meshes[i] == null) return false;
            if (i == 0) material = source.GetComponent<MeshRenderer>()?.sharedMaterial;
        }
        var shader = Shader.Find("Universal Render Pipeline/Particles/Lit");
        if (material == null || shader == null) return false;
        // The shared material is changed in place, so the new shader and culling apply to every
        // renderer that uses that material.
        material.shader = shader;
        material.SetFloat("_Cull", (float)CullMode.Off);
        var root = target.Root;
        // The leaf cloud is centred 2.5 units up, offset by 1 on x and z, in the tree's local
        // space, so it follows the tree's scale and rotation.
        var leafPosition = root.TransformPoint(new Vector3(1f, 2.5f, 1f));
        var leaves = CreateBreakParticles(target, leafPosition, meshes[0], material, 750);
        try
        {
            const int count = 750;
            leaves.gameObject.name = "Willow break leaves";
            // SetMeshes lets each emitted meshIndex pick one of the four leaf shapes.
            leaves.GetComponent<ParticleSystemRenderer>().SetMeshes(meshes);
            var main = leaves.main;
            main.gravityModifier = 0.19f;
            var limitLifetime = leaves.limitVelocityOverLifetime;
            limitLifetime.enabled = true;
            limitLifetime.dampen = 0.3f;
            limitLifetime.limit = 2.5f;
            var shrink = leaves.sizeOverLifetime;
            shrink.enabled = true;
            // Particles keep full size for 80% of their lifetime and then shrink linearly to zero.
            shrink.size = new(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.8f, 1f), new Keyframe(1f, 0f)));
            var random = new System.Random();
            float Sample() => (float)random.NextDouble();
            var palette = new Color(0.17361f, 0.197917f, 0.009348f);
            var scale = Mathf.Abs(root.lossyScale.y);
            leaves.Play();
            for (var i = 0; i < count; i++)
            {
                var angle = Sample() * Mathf.PI * 2f;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // The square root of a uniform sample spreads points evenly over a disc of radius
                // 4, with a vertical spread of ±4 local units.
                var local = outward * (4f * Mathf.Sqrt(Sample())) + Vector3.up * (8f * (Sample() - 0.5f));
                leaves.Emit(new ParticleSystem.EmitParams
                {
                    meshIndex = random.Next(meshes.Length),
                    position = leafPosition + root.TransformVector(local),
                    velocity = root.TransformDirection(outward) * (0.7f + 1.2f * Sample()) + root.up * (0.25f + Sample()),
                    startColor = Color.Lerp(palette * 0.8f, palette * 1.2f, Sample()),
                    startSize = scale * (0.65f + 0.7f * Sample()),
                    startLifetime = 1.6f + 1.4f * Sample(),
                    rotation3D = new Vector3(Sample(), Sample(), Sample()) * 360f,
                    angularVelocity3D = new Vector3(Sample() - 0.5f, Sample(), Sample() - 0.5f) * 250f,
                }, 1);
            }
            // 3.15 s is longer than the largest lifetime of 1.6 + 1.4 = 3.0 s, so every leaf
            // finishes before the object is destroyed.
            UnityEngine.Object.Destroy(leaves.gameObject, 3.15f);
            return true;
        }
        catch { UnityEngine.Object.Destroy(leaves.gameObject); throw; }
    }

    private static bool PlayPalmBreak(Target target, Vector3 normal)
    {
        var frond = ChestModelPool.Prepare("Tree_06c_PalmFrond");
        if (frond == null) return false;
        var mesh = frond.GetComponent<MeshFilter>()?.sharedMesh;
        var renderer = frond.GetComponent<MeshRenderer>();
        if (mesh == null || renderer == null || renderer.sharedMaterial == null) return false;
        var material = renderer.sharedMaterial;
        // The Lit particle shader replaces the material's shader only when it is found and
        // differs, and the base and normal textures are carried over.
        if (Shader.Find("Universal Render Pipeline/Particles/Lit") is { } litShader && material.shader != litShader)
        {
            var baseMap = material.GetTexture("_BaseMap");
            var normalMap = material.GetTexture("_BumpMap");
            material.shader = litShader;
            material.SetTexture("_BaseMap", baseMap);
            if (normalMap != null) { material.SetTexture("_BumpMap", normalMap); material.EnableKeyword("_NORMALMAP"); }
        }
        // Makes the fronds two-sided and alpha-clipped at 0.16 and puts them in Unity's AlphaTest
        // render queue (2450).
        material.SetFloat("_Cull", (float)CullMode.Off);
        material.SetFloat("_AlphaClip", 1f);
        material.SetFloat("_Cutoff", 0.16f);
        material.EnableKeyword("_ALPHATEST_ON");
        material.SetOverrideTag("RenderType", "TransparentCutout");
        material.renderQueue = 2450;
        var root = target.Root;
        // Fronds start 11 units up the tree in local space.
        var position = root.TransformPoint(new Vector3(1.5f, 11f, 0f));
        var leaves = CreateBreakParticles(target, position, mesh, material, 7);
        var go = leaves.gameObject;
        try
        {
            var main = leaves.main;
            main.gravityModifier = 0.25f;
            var limitLifetime = leaves.limitVelocityOverLifetime;
            limitLifetime.enabled = true;
            limitLifetime.limit = 3f;
            limitLifetime.dampen = 0.3f;
            var shrink = leaves.sizeOverLifetime;
            shrink.enabled = true;
            shrink.size = new(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.8f, 1f), new Keyframe(1f, 0f)));
            // Keeps only the part of the hit normal that lies across the trunk. A normal parallel
            // to the tree's up axis becomes zero and adds no push.
            normal = Vector3.ProjectOnPlane(normal, root.up).normalized;
            var scale = Mathf.Abs(root.lossyScale.y);
            var random = new System.Random();
            float Sample() => (float)random.NextDouble();
            leaves.Play();
            for (var i = 0; i < 7; i++)
            {
                var angle = Sample() * Mathf.PI * 2f;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var local = outward * (2f * Mathf.Sqrt(Sample())) + Vector3.up * (Sample() - 0.5f);
                leaves.Emit(new ParticleSystem.EmitParams
                {
                    position = position + root.TransformVector(local),
                    velocity = root.TransformDirection(outward) * (1f + 0.6f * Sample()) + normal * 0.45f + root.up * 0.7f,
                    startSize = scale,
                    startLifetime = 2.4f,
                    rotation3D = new Vector3(40f + 95f * Sample(), angle * Mathf.Rad2Deg, 30f * (Sample() - 0.5f)),
                    angularVelocity3D = new Vector3(95f, 65f * (Sample() - 0.5f), 80f * (Sample() - 0.5f)),
                }, 1);
            }
            UnityEngine.Object.Destroy(go, 2.4f + 0.15f);
            return true;
        }
        catch { UnityEngine.Object.Destroy(go); throw; }
    }

    private static bool PlayWoodChips(Target target, Vector3 point, Vector3 normal)
    {
        var source = ChestModelPool.Prepare("S_Wood_Chip_01");
        // A missing source object gives a null mesh and material, and the method then returns
        // false.
        var mesh = source == null ? null : source.GetComponent<MeshFilter>()?.sharedMesh;
        var material = source == null ? null : source.GetComponent<MeshRenderer>()?.sharedMaterial;
        // Near-zero mesh bounds are rejected, which also keeps the division in modelScale away
        // from zero.
        if (mesh == null || material == null || mesh.bounds.size.sqrMagnitude < 0.0001f) return false;

        var ps = CreateBreakParticles(target, point, mesh, material, 18);
        var go = ps.gameObject;
        try
        {
            var main = ps.main;
            main.gravityModifier = 0.75f;
            // A near-zero normal falls back to world up, so chips still fly.
            normal = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            // Divides by the mesh diagonal so startSize works out in world units. For example, a
            // diagonal of 0.5 gives a factor of 2, and chips end up 0.07–0.3 units across.
            var modelScale = 1f / mesh.bounds.size.magnitude;
            ps.Play();
            for (var i = 0; i < 18; i++)
            {
                var sideways = UnityEngine.Random.insideUnitSphere;
                ps.Emit(new ParticleSystem.EmitParams
                {
                    position = point + normal * 0.035f + Vector3.up * (i * 0.035f),
                    velocity = normal * 2.6f + Vector3.up * 2f + sideways * 2.5f,
                    startSize = UnityEngine.Random.Range(0.07f, 0.3f) * modelScale,
                    startLifetime = UnityEngine.Random.Range(0.35f, 0.85f),
                    rotation3D = sideways * 180f,
                    angularVelocity3D = UnityEngine.Random.insideUnitSphere * 420f,
                },
                    1);
            }

            // One second is longer than the 0.85 s maximum chip lifetime.
            UnityEngine.Object.Destroy(go, 1f);
            return true;
        }
        catch { UnityEngine.Object.Destroy(go); throw; }
    }

    private static ParticleSystem CreateBreakParticles(Target target, Vector3 position, Mesh mesh, Material material, int count)
    {
        var go = new GameObject("Tree break debris");
        try
        {
            // Debris is moved into the tree's own scene, so it is unloaded with that scene.
            SceneManager.MoveGameObjectToScene(go, target.Root.gameObject.scene);
            go.transform.position = position;
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared so that it emits only through the callers'
            // Emit calls.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The particle cap equals the number each caller emits.
            main.maxParticles = count;
            // The system destroys its own object once it stops after its last particle, in
            // addition to the callers' timed Destroy.
            main.stopAction = ParticleSystemStopAction.Destroy;
            var emission = ps.emission;
            // Emission and shape are disabled because callers set every particle's position and
            // velocity themselves.
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Mesh;
            r.mesh = mesh;
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }
        catch { UnityEngine.Object.Destroy(go); throw; }
    }
}
