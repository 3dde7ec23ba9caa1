/*
 * Builds a translucent, shadowless, collider-free copy of a final mesh under a source transform,
 * and tears it down again. Create builds the material before the child object. If any step fails,
 * it disposes whatever was already built and rethrows, so a failed call leaves nothing behind.
 * Dispose destroys the child and the material it owns, either at once or deferred, and can be
 * called more than once.
 */
namespace PeakFortnite.Runtime;
using System;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

/// <summary>
/// Owns one non-physical, translucent preview of a piece's final mesh,
/// parented to its source part. An unavailable shader throws.
/// </summary>
internal sealed class ConstructionGhost
{
    /// <summary>
    /// Child object holding the MeshFilter and MeshRenderer. It is null before Create sets it and
    /// after Dispose.
    /// </summary>
    private GameObject _root;
    /// <summary>
    /// Material created for this ghost alone and owned by it, so Dispose destroys it along with the
    /// root.
    /// </summary>
    private Material _material;

    internal bool Visible => _root != null && _root.activeInHierarchy;
    internal GameObject Root => _root;

    internal static ConstructionGhost Create(Transform parent, Mesh finalMesh,
        bool immediateDisposal)
    {
        var ghost = new ConstructionGhost();
        try
        {
            ghost._material = CreateMaterial();
            ghost._root = new GameObject("Construction final-shape ghost (Unity approximation)");
            // Copying the parent's layer keeps the ghost under the same camera culling masks as
            // the source part.
            ghost._root.layer = parent.gameObject.layer;
            // worldPositionStays false puts the ghost at the parent's local origin, so it overlays
            // the source mesh in the parent's own space.
            ghost._root.transform.SetParent(parent, false);
            ghost._root.AddComponent<MeshFilter>().sharedMesh = finalMesh;
            MeshRenderer renderer = ghost._root.AddComponent<MeshRenderer>();
            Renderer original = parent.GetComponent<Renderer>();
            // Follow the source renderer's visibility.
            renderer.enabled = original == null || original.enabled;
            EditSourceVisibility.RegisterCreated(parent, renderer, original);
            // Every submesh slot gets the same ghost material, so each submesh of the final shape
            // is drawn.
            Material[] materials = new Material[finalMesh.subMeshCount];
            for (int index = 0; index < materials.Length; index++) materials[index] = ghost._material;
            renderer.sharedMaterials = materials;
            // Shadows, probes and motion vectors are switched off, so the preview neither shades
            // the scene nor picks up its lighting.
            renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = Rendering.ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return ghost;
        }
        catch
        {
            // Destroys whatever was built so far. Fields that are still null are skipped by
            // Dispose.
            ghost.Dispose(immediateDisposal);
            throw;
        }
    }

    private static Material CreateMaterial()
    {
        // Takes the first shader found, trying URP Unlit, then URP Lit, then the built-in Standard
        // shader.
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ??
            Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        if (shader == null) throw new InvalidOperationException("No transparent construction shader is available");
        var material = new Material(shader)
        {
            name = "Construction ghost (Unity approximation)",
            renderQueue = (int)Rendering.RenderQueue.Transparent
        };
        // Light blue at 18% alpha. It is written to both the URP (_BaseColor) and the built-in
        // (_Color) colour names, whichever the chosen shader defines.
        Color color = new(0.12f, 0.65f, 1.0f, 0.18f);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        // _Surface 1 selects URP's transparent surface, _Blend 0 its alpha blending, and _Mode 3
        // the Standard shader's Transparent mode. Each is set only if the shader has that
        // property.
        if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1.0f);
        if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 0.0f);
        if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 3.0f);
        if (material.HasProperty("_AlphaClip")) material.SetFloat("_AlphaClip", 0.0f);
        material.SetInt("_SrcBlend", (int)Rendering.BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)Rendering.BlendMode.OneMinusSrcAlpha);
        // With depth writes off, the ghost never hides geometry behind it. With culling off, back
        // faces show through the translucent shell.
        material.SetInt("_ZWrite", 0);
        material.SetInt("_ZTest", (int)Rendering.CompareFunction.LessEqual);
        material.SetInt("_Cull", (int)Rendering.CullMode.Off);
        material.SetOverrideTag("RenderType", "Transparent");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.EnableKeyword("_ALPHABLEND_ON");
        return material;
    }

    internal void Dispose(bool immediate)
    {
        if (_root != null)
        {
            // Deactivated first because a deferred Destroy only takes effect at the end of the
            // frame, and this hides the ghost at once.
            _root.SetActive(false);
            DestroyOwned(_root, immediate);
            _root = null;
        }
        if (_material != null)
        {
            DestroyOwned(_material, immediate);
            _material = null;
        }
    }

    private static void DestroyOwned(UnityEngine.Object owned, bool immediate)
    {
        if (immediate) UnityEngine.Object.DestroyImmediate(owned);
        else UnityEngine.Object.Destroy(owned);
    }
}
