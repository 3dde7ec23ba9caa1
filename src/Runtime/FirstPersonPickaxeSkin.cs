/*
 * Builds a second skinned renderer that shares the skin's bones and split mesh, shown in place of
 * the original while the held view is active. SplitArms reads the source's index and vertex
 * buffers through blocking GPU readback and sorts each triangle into the submesh for its source
 * slot or into a matching arm submesh. The arm submesh uses a copy of the same material with
 * _VertexGhost set to 0. Show and Hide swap visibility between the original and the copy. Dispose
 * restores the original and destroys the copy's object, mesh and copied materials.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime;

/// <summary>
/// Shows a copy of the character skin in the held view at the unchanged world transform. Its arm
/// triangles are appended as extra submeshes whose materials have vertex ghosting off, so the
/// arms stay visible in first person. The copy casts no shadows.
/// </summary>
internal sealed class FirstPersonPickaxeSkin : System.IDisposable
{
    static readonly int VertexGhost = Shader.PropertyToID("_VertexGhost");
    readonly SkinnedMeshRenderer _original;
    readonly SkinnedMeshRenderer _view;
    readonly Mesh _mesh;
    /// <summary>
    /// One copied material per source slot, null where the source material lacks the ghost
    /// property. Dispose destroys only the non-null entries.
    /// </summary>
    readonly Material[] _armMaterials;
    bool _showing;
    /// <summary>
    /// Hide restores this value. Show returns early when the original is already hidden, so the
    /// value it stores is always false.
    /// </summary>
    bool _previousHidden;

    FirstPersonPickaxeSkin(
        SkinnedMeshRenderer original,
        SkinnedMeshRenderer view,
        Mesh mesh,
        Material[] armMaterials
    )
    {
        _original = original;
        _view = view;
        _mesh = mesh;
        _armMaterials = armMaterials;
    }

    internal static FirstPersonPickaxeSkin Create(SkinnedMeshRenderer skin, bool[] armBones)
    {
        var source = skin.sharedMesh;
        var materials = skin.sharedMaterials;
        // Blend shapes, a slot and submesh count mismatch, or missing async readback support
        // (which Read needs) all give null.
        if (
            source == null
            || source.blendShapeCount != 0
            || materials.Length != source.subMeshCount
            || !SystemInfo.supportsAsyncGPUReadback
        )
            return null;
        Mesh mesh = null;
        GameObject host = null;
        var armMaterials = new Material[materials.Length];
        try
        {
            mesh = SplitArms(source, armBones);
            if (mesh == null)
                return null;

            // The view appends the arm triangles as a second submesh block whose materials have
            // vertex ghosting turned off.
            var viewMaterials = new Material[materials.Length * 2];
            // For example, two materials give four view slots. Slots 0 and 1 are the originals,
            // and slots 2 and 3 hold copies with ghosting off. A material without the property is
            // reused as it is.
            for (var i = 0; i < materials.Length; i++)
            {
                viewMaterials[i] = materials[i];
                if (materials[i] == null || !materials[i].HasProperty(VertexGhost))
                {
                    viewMaterials[i + materials.Length] = materials[i];
                    continue;
                }

                armMaterials[i] = new Material(materials[i]);
                armMaterials[i].SetFloat(VertexGhost, 0f);
                viewMaterials[i + materials.Length] = armMaterials[i];
            }

            host = new GameObject("Pickaxe first-person skin")
            {
                layer = skin.gameObject.layer,
            };
            // Parenting with an identity local pose leaves the copy at the skin's world transform.
            host.transform.SetParent(skin.transform, false);
            var view = host.AddComponent<SkinnedMeshRenderer>();
            view.enabled = false;
            view.sharedMesh = mesh;
            view.sharedMaterials = viewMaterials;
            view.bones = skin.bones;
            view.rootBone = skin.rootBone;
            view.quality = skin.quality;
            view.localBounds = skin.localBounds;
            view.updateWhenOffscreen = true;
            view.shadowCastingMode = ShadowCastingMode.Off;
            view.receiveShadows = skin.receiveShadows;
            view.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return new FirstPersonPickaxeSkin(skin, view, mesh, armMaterials);
        }
        catch (System.Exception e)
        {
            if (host != null)
                Object.Destroy(host);
            if (mesh != null)
                Object.Destroy(mesh);
            foreach (var material in armMaterials)
                if (material != null)
                    Object.Destroy(material);
            Debug.LogWarning("PEAK Building could not prepare the first-person pickaxe skin: " + e.Message);
            return null;
        }
    }

    static Unity.Collections.NativeArray<T> Read<T>(GraphicsBuffer buffer)
        where T : struct
    {
        var request = AsyncGPUReadback.Request(buffer);
        // WaitForCompletion stalls the calling thread until the GPU copy finishes.
        request.WaitForCompletion();
        if (request.hasError)
            throw new System.InvalidOperationException("Native mesh buffer readback failed");
        return request.GetData<T>();
    }

    static Mesh SplitArms(Mesh source, bool[] armBones)
    {
        var counts = source.GetBonesPerVertex();
        var weights = source.GetAllBoneWeights();
        if (counts.Length != source.vertexCount || weights.Length == 0)
            return null;

        var arm = new bool[counts.Length];
        var read = 0;
        // Bone weights are stored flat, in vertex order, so read walks them using each vertex's
        // count.
        for (var vertex = 0; vertex < counts.Length; vertex++)
        {
            var influence = 0f;
            for (var n = 0; n < counts[vertex]; n++)
            {
                var weight = weights[read++];
                if (weight.boneIndex >= 0 && weight.boneIndex < armBones.Length && armBones[weight.boneIndex])
                    influence += weight.weight;
            }
            // A vertex counts as arm when its weights on arm bones sum above 0.5; 0.4 on the
            // forearm plus 0.3 on the hand gives 0.7, so that vertex is arm. Bone indices outside
            // armBones are ignored.
            arm[vertex] = influence > 0.5f;
        }

        // Preserve triangle winding exactly. Mesh.triangles/SetTriangles would normalize it.
        using var indexBuffer = source.GetIndexBuffer();
        var shortIndices = source.indexFormat == IndexFormat.UInt16;
        var indices = shortIndices ? default(NativeArray<int>) : Read<int>(indexBuffer);
        var indices16 = shortIndices ? Read<ushort>(indexBuffer) : default;
        var subMeshes = source.subMeshCount;
        var lists = new System.Collections.Generic.List<int>[subMeshes * 2];
        var armIndices = 0;
        for (var sub = 0; sub < subMeshes; sub++)
        {
            var range = source.GetSubMesh(sub);
            // Adding baseVertex turns each index into an absolute vertex index, so every new
            // submesh can start from vertex 0.
            int Index(int item) => range.baseVertex + (shortIndices ? indices16[item] : indices[item]);
            if (range.topology != MeshTopology.Triangles)
                return null;

            var body = lists[sub] = new System.Collections.Generic.List<int>();
            var armList = lists[sub + subMeshes] = new System.Collections.Generic.List<int>();
            for (var item = range.indexStart; item < range.indexStart + range.indexCount; item += 3)
            {
                var a = Index(item);
                var b = Index(item + 1);
                var c = Index(item + 2);
                // A triangle goes to the arm list when at least two of its three vertices are arm.
                // Arm, arm, body goes to the arm list; arm, body, body stays with the body.
                var target = arm[a] && (arm[b] || arm[c]) || arm[b] && arm[c] ? armList : body;
                target.Add(a);
                target.Add(b);
                target.Add(c);
            }
            armIndices += armList.Count;
        }
        // With no arm triangles, Create returns null and no view is built.
        if (armIndices == 0)
            return null;

        var data = Mesh.AllocateWritableMeshData(1);
        Mesh mesh = null;
        var committed = false;
        try
        {
            var result = data[0];
            // Same vertex count and layout, so the raw bytes of each stream are copied unchanged.
            result.SetVertexBufferParams(source.vertexCount, source.GetVertexAttributes());
            for (var stream = 0; stream < source.vertexBufferCount; stream++)
            {
                using var vertexBuffer = source.GetVertexBuffer(stream);
                var vertexData = result.GetVertexData<byte>(stream);
                NativeArray<byte>.Copy(Read<byte>(vertexBuffer), vertexData, vertexData.Length);
            }
            var totalIndices = 0;
            foreach (var list in lists)
                totalIndices += list.Count;
            // Indices are written as absolute 32-bit values, matching what the Index function
            // produced.
            result.SetIndexBufferParams(totalIndices, IndexFormat.UInt32);
            var flat = result.GetIndexData<int>();
            result.subMeshCount = lists.Length;
            var written = 0;
            for (var sub = 0; sub < lists.Length; sub++)
            {
                var list = lists[sub];
                for (var i = 0; i < list.Count; i++)
                    flat[written + i] = list[i];
                // Submeshes follow the list order: the body blocks first, then the arm blocks at
                // the slots Create filled with the copied materials.
                result.SetSubMesh(sub, new SubMeshDescriptor(written, list.Count), MeshUpdateFlags.DontRecalculateBounds);
                // The skinned renderer passes its own material array, in source slot order.
                // Point each retained source submesh at the matching copied arm submesh.
                written += list.Count;
            }

            mesh = new Mesh { name = source.name + " pickaxe view" };
            // This call disposes the writable data, so committed stops the finally block from
            // disposing it again.
            Mesh.ApplyAndDisposeWritableMeshData(data, mesh, MeshUpdateFlags.DontRecalculateBounds);
            committed = true;
            mesh.bindposes = source.bindposes;
            mesh.SetBoneWeights(counts, weights);
            // Bounds are copied from the source because recalculation was disabled.
            mesh.bounds = source.bounds;
            return mesh;
        }
        catch
        {
            if (mesh != null)
                Object.Destroy(mesh);
            throw;
        }
        finally
        {
            if (!committed)
                data.Dispose();
        }
    }

    internal bool Show()
    {
        // Refuses when already showing, when the view is gone, or when the original isn't
        // rendering. Returns true only when the swap happens.
        if (
            _showing
            || _original == null
            || !_original.enabled
            || !_original.gameObject.activeInHierarchy
            || _original.forceRenderingOff
            || _view == null
        )
            return false;

        _previousHidden = _original.forceRenderingOff;
        _original.forceRenderingOff = true;
        _view.enabled = true;
        _showing = true;
        return true;
    }

    internal void Hide()
    {
        if (!_showing)
            return;
        if (_view != null)
            _view.enabled = false;
        if (_original != null)
            _original.forceRenderingOff = _previousHidden;
        _showing = false;
    }

    public void Dispose()
    {
        // Hide runs first so the original is visible again before the copy is destroyed.
        Hide();
        if (_view != null)
            Object.Destroy(_view.gameObject);
        if (_mesh != null)
            Object.Destroy(_mesh);
        foreach (var material in _armMaterials)
            if (material != null)
                Object.Destroy(material);
    }
}
