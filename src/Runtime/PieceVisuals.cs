using System;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

/// <summary>
/// Identity of a piece root: the world piece id (negative for previews), whether it is a placement
/// preview, and the kind and material it shows.
/// </summary>
public sealed class BuildPieceTag : MonoBehaviour
{
    public int PieceId;
    public bool Preview;
    public PieceKind Kind;
    public BuildMaterial Material;
}

/// <summary>
/// Owns meshes made for one piece root that are not in the shared asset cache, and destroys them
/// with the root. The collision mesh may be the display mesh; it is then destroyed once.
/// </summary>
internal sealed class PieceMeshLifetime : MonoBehaviour
{
    internal Mesh DisplayMesh;
    internal Mesh CollisionMesh;

    private void OnDestroy()
    {
        if (DisplayMesh != null) Destroy(DisplayMesh);
        if (CollisionMesh != null && CollisionMesh != DisplayMesh) Destroy(CollisionMesh);
        DisplayMesh = CollisionMesh = null;
    }
}

/// <summary>
/// Builds the scene object of a piece from the source building catalog: the shared render mesh and
/// materials, the shared source collision on the climbable map layer, and the source door leaf
/// when the edit has one. Previews get the same mesh with a translucent tint and no collision.
/// </summary>
public static class PieceVisuals
{
    private static Material _validPreview;
    private static Material _invalidPreview;

    /// <summary>
    /// World offset of a cell's corner from the grid origin: 5.12 per cell on x and z and 3.84
    /// per level on y, e.g. cell (1, 2, -1) gives (5.12, 7.68, -5.12).
    /// </summary>
    public static Vector3 CellPosition(GridCell cell)
        => new Vector3(cell.X * PlacementMath.CellSize, cell.Y * PlacementMath.WallHeight,
            cell.Z * PlacementMath.CellSize);

    /// <summary>
    /// Layer of piece collision: PEAK's climbable Map layer, or Terrain when Map is absent, so
    /// pieces stay inside BuildSession.TerrainMask.
    /// </summary>
    public static int CollisionLayer()
    {
        int layer = LayerMask.NameToLayer("Map");
        return layer >= 0 ? layer : LayerMask.NameToLayer("Terrain");
    }

    /// <summary>
    /// Creates the root at origin plus the cell's corner. The render mesh is the cached shared
    /// mesh, so destroying the root never destroys catalog geometry.
    /// </summary>
    public static GameObject Create(BuildPiece piece, Vector3 origin, bool preview, bool valid)
    {
        var spec = piece.Spec;
        var root = new GameObject(preview ? "Build preview " + spec.Kind : "Build piece " + piece.Id)
        { layer = CollisionLayer() };
        root.transform.position = origin + CellPosition(spec.Cell);
        var tag = root.AddComponent<BuildPieceTag>();
        tag.PieceId = piece.Id;
        tag.Preview = preview;
        tag.Kind = spec.Kind;
        tag.Material = spec.Material;
        SourceBuildingAssets.TrySharedRender(spec, out var mesh, out var materials);
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = root.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials ?? Array.Empty<Material>();
        if (preview)
        {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            SetPreviewTint(root, valid);
            return root;
        }
        var collision = BorrowCollision(spec, out bool owned);
        // A mesh built only for this root is handed to the root, which destroys it with itself.
        if (owned) root.AddComponent<PieceMeshLifetime>().CollisionMesh = collision;
        root.AddComponent<MeshCollider>().sharedMesh = collision;
        BuildDoor.Attach(root, piece);
        return root;
    }

    /// <summary>
    /// A new source collision mesh for the spec, or null when the catalog has none. The caller
    /// owns it and must destroy it.
    /// </summary>
    public static Mesh BuildMesh(PieceSpec spec)
        => SourceBuildingAssets.TryCollision(spec, out var mesh) ? mesh : null;

    /// <summary>
    /// The cached, baked source collision when it is available; otherwise a new mesh, reported
    /// through owned, which the caller must destroy.
    /// </summary>
    public static Mesh BorrowCollision(PieceSpec spec, out bool owned)
    {
        owned = !SourceBuildingAssets.TrySharedCollision(spec, out var mesh);
        return owned ? BuildMesh(spec) : mesh;
    }

    /// <summary>
    /// Makes the two shared translucent preview materials once: blue for a valid placement, red for
    /// a refused one.
    /// </summary>
    public static void PreparePreviewMaterial()
    {
        if (_validPreview == null) _validPreview = PreviewMaterial("Build preview", new Color(.25f, .6f, 1f, .35f));
        if (_invalidPreview == null) _invalidPreview = PreviewMaterial("Build preview refused", new Color(1f, .25f, .2f, .35f));
    }

    private static Material PreviewMaterial(string name, Color color)
    {
        var material = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")) { name = name };
        material.SetColor("_BaseColor", color); material.SetColor("_Color", color);
        // The same URP Lit settings as the source glass: alpha blended without depth writes.
        material.SetFloat("_Surface", 1); material.SetFloat("_SrcBlend", 5); material.SetFloat("_DstBlend", 10); material.SetFloat("_ZWrite", 0);
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); material.SetOverrideTag("RenderType", "Transparent");
        material.renderQueue = (int)RenderQueue.Transparent;
        return material;
    }

    /// <summary>
    /// Puts the valid or refused preview material on every material slot of the root's renderer.
    /// </summary>
    public static void SetPreviewTint(GameObject root, bool valid)
    {
        PreparePreviewMaterial();
        var renderer = root.GetComponent<MeshRenderer>();
        var slots = new Material[Math.Max(1, renderer.sharedMaterials.Length)];
        Array.Fill(slots, valid ? _validPreview : _invalidPreview);
        renderer.sharedMaterials = slots;
    }

    /// <summary>
    /// Previews take the valid or refused tint; built pieces get their source materials back.
    /// </summary>
    public static void UpdateTint(GameObject root, BuildPiece piece, bool preview, bool valid)
    {
        if (preview) { SetPreviewTint(root, valid); return; }
        if (SourceBuildingAssets.TrySharedRender(piece.Spec, out _, out var materials))
            root.GetComponent<MeshRenderer>().sharedMaterials = materials;
    }
}
