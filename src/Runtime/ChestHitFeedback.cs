/*
 * Plays the sound and debris burst for a hit on a chest. Play chooses a named cue for Gold and
 * Blue chests and otherwise falls back to a generic impact or destroy action based on the hit
 * material. It then calls Emit, which spawns a short-lived particle system under the container
 * that throws mesh fragments away from the hit point. Debris materials and the fragment mesh are
 * cached statically until Release destroys them.
 */
using System.Collections.Generic;
using PeakFortnite.Core;
using UnityEngine;
namespace PeakFortnite.Runtime;
internal static class ChestHitFeedback
{
    /// <summary>
    /// One unlit material per surface, created on the first Emit for that surface.
    /// </summary>
    private static readonly Dictionary<BuildMaterial, Material> Materials = new();
    private static Mesh _fragment;

    internal static void Play(ChestPresentation container, Vector3 point, Vector3 normal)
    {
        var broken = container.Broken;
        // Hit sounds play at 35% of the mix volume.
        var total = FortniteAudio.MixVolume * 0.35f;
        var cue = container.Kind == "Gold"
            ? broken ? "ChestBreakWood" : "ChestImpactWood"
            : container.Kind == "Blue"
                ? broken ? "ChestBreakMetal" : "ChestImpactMetal"
                : null;
        // A broken Ancient chest plays no sound but still emits debris.
        if (!broken || container.Kind != "Ancient")
        {
            // Falls back when the kind has no cue or the cue fails to play. For example, a Blue
            // chest that is not broken tries ChestImpactMetal, then PickaxeImpactMetal if its
            // HitMaterial is Metal.
            if (cue == null || !FortniteCuePlayer.Play(cue, point, total))
            {
                var action = container.Kind == "Llama"
                    ? "PickaxeImpactWood"
                    : ImpactAction(container.HitMaterial, broken);
                FortniteCuePlayer.Play(action, point, total);
            }
        }
        Emit(container.transform, container.HitMaterial, point, normal, broken);
    }

    /// <summary>
    /// Any material other than Wood or Metal uses the brick or rock sounds.
    /// </summary>
    private static string ImpactAction(BuildMaterial material, bool broken) => material switch
    {
        BuildMaterial.Wood => broken ? "BuildDestroyWood" : "PickaxeImpactWood",
        BuildMaterial.Metal => broken ? "BuildDestroyMetal" : "PickaxeImpactMetal",
        _ => broken ? "BuildDestroyBrick" : "PickaxeImpactRock",
    };

    private static void Emit(Transform container, BuildMaterial surface, Vector3 point,
        Vector3 normal, bool broken)
    {
        if (!Materials.TryGetValue(surface, out var material))
        {
            var unlit = Shader.Find("Universal Render Pipeline/Unlit");
            // Without the shader there is no debris, and nothing is cached, so the lookup runs
            // again on the next hit.
            if (unlit == null) return;
            material = new(unlit) { name = $"Container {surface} debris" };
            var materialColor = surface == BuildMaterial.Wood ? new Color(0.67f, 0.39f, 0.19f)
                : surface == BuildMaterial.Metal ? new Color(0.98f, 0.78f, 0.3f)
                : new Color(0.46f, 0.54f, 0.51f);
            material.SetColor("_BaseColor", materialColor);
            // Culling is turned off for wood so its chips show from both sides.
            if (surface == BuildMaterial.Wood) material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            Materials.Add(surface, material);
        }
        // Wood uses the pooled chip mesh; other surfaces use the generated fragment.
        var mesh = surface == BuildMaterial.Wood
            ? ChestModelPool.Prepare("S_Wood_Chip_01", null).GetComponent<MeshFilter>().sharedMesh
            : FragmentMesh();
        var debris = new GameObject("Container impact debris");
        debris.transform.SetParent(container, false);
        debris.transform.position = point;
        var particles = debris.AddComponent<ParticleSystem>();
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Shape;
        main.gravityModifier = 0.55f;
        main.maxParticles = 18;
        var emission = particles.emission;
        // With emission and shape off, only the explicit Emit calls below create particles, all at
        // the hit point.
        emission.enabled = false;
        var shape = particles.shape;
        shape.enabled = false;
        var renderer = debris.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Mesh;
        renderer.mesh = mesh;
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // A near-zero normal falls back to straight up.
        normal = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
        var emitters = broken ? 18 : 7;
        // Sizes are divided by the mesh's bounds diagonal so the chosen size becomes the
        // fragment's world diagonal. For example, a diagonal of 0.5 doubles a size of 0.1 to 0.2.
        var normalise = 1f / mesh.bounds.size.magnitude;
        var minimum = surface == BuildMaterial.Wood ? 0.055f : 0.035f;
        // Wood ranges from 0.055 to 0.11 and other surfaces from 0.035 to 0.078, while a break
        // raises the maximum to 0.15.
        var maximum = broken ? 0.15f : surface == BuildMaterial.Wood ? 0.11f : 0.078f;
        particles.Play();
        // A break emits 18 particles, which fills maxParticles, and a plain hit emits 7.
        for (var index = 0; index < emitters; index++)
            particles.Emit(new ParticleSystem.EmitParams
            {
                position = point + normal * 0.035f,
                velocity = normal * (broken ? 3.2f : 1.8f) + Vector3.up + Random.insideUnitSphere * (broken ? 2.8f : 1.3f),
                startSize = Random.Range(minimum, maximum) * normalise,
                startLifetime = Random.Range(0.2f, broken ? 0.7f : 0.38f),
                rotation3D = Random.insideUnitSphere * 180f,
                angularVelocity3D = Random.insideUnitSphere * 420f,
            }, 1);
        // The lifetime is the longest particle lifetime plus 0.05 s: 0.7 s becomes 0.75 s for a
        // break, and 0.38 s becomes 0.43 s for a hit.
        Object.Destroy(debris, broken ? 0.75f : 0.43f);
    }

    /// <summary>
    /// Built once and shared: a four-vertex, four-triangle tetrahedron.
    /// </summary>
    private static Mesh FragmentMesh()
    {
        if (_fragment != null) return _fragment;
        _fragment = new() { name = "Container impact fragment" };
        _fragment.vertices = new[]
        {
            new Vector3(-0.5f, -0.22f, 0f), new Vector3(0.48f, -0.1f, 0.03f),
            new Vector3(-0.17f, 0.51f, -0.09f), new Vector3(0.04f, -0.03f, 0.21f),
        };
        _fragment.triangles = new[] { 0, 2, 1, 0, 1, 3, 1, 2, 3, 2, 0, 3 };
        _fragment.RecalculateNormals();
        _fragment.RecalculateBounds();
        return _fragment;
    }

    internal static void Release()
    {
        foreach (var value in Materials.Values) Object.Destroy(value);
        Materials.Clear();
        if (_fragment != null) Object.Destroy(_fragment);
        _fragment = null;
    }
}
