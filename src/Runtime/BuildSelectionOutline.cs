/*
 * Draws an outline around one selected mesh renderer as a URP render-graph pass. Enqueue stores
 * the renderer, submesh count and lock flag, then queues the pass on the camera's renderer.
 * RecordRenderGraph first draws every submesh with shader pass 0 into a cleared single-channel
 * float texture that has its own depth buffer, and publishes that texture globally. A second pass
 * reads the mask and the camera depth and draws shader pass 2 as a three-vertex procedural draw
 * onto the active color target. The edge color depends on the lock flag and is scaled to offset
 * post exposure, and its fourth component pulses over time.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace PeakFortnite.Runtime
{
    internal sealed class BuildSelectionOutline : ScriptableRenderPass
    {
        internal const string BundleName = "build-selection-outline.bundle";
        /// <summary>
        /// Multiplies the edge color before the exposure correction in SelectionEmission.
        /// </summary>
        const float EmissivePrescale = 1.68f;

        readonly static int MaskTexture = Shader.PropertyToID("_PeakBuildSelectionMask");
        readonly static int TexelSize = Shader.PropertyToID("_PeakBuildSelectionTexelSize");
        readonly static int OutlineColor = Shader.PropertyToID("_PeakBuildSelectionColor");
        readonly static Vector3 ValidEdge = Vector3.one;
        /// <summary>
        /// Used in place of ValidEdge when the selection is locked.
        /// </summary>
        readonly static Vector3 InvalidEdge = new Vector3(6, .02f, 0);
        static Material _material;
        /// <summary>
        /// Set after the first real attempt, so a failed load is not retried and the outline simply
        /// stays off.
        /// </summary>
        static bool _attemptedLoad;
        MeshRenderer _renderer;
        int _submeshes;
        bool _locked;

        internal BuildSelectionOutline()
        {
            // Depth input is requested so that cameraDepthTexture is valid for the composite pass.
            renderPassEvent = RenderPassEvent.BeforeRenderingTransparents;
            ConfigureInput(ScriptableRenderPassInput.Depth);
            profilingSampler = new ProfilingSampler("Scout Building selection outline");
        }

        internal static void PrepareAssets()
        {
            // With no graphics device the method returns without marking the attempt, so a later
            // call can still load.
            if (_attemptedLoad || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            _attemptedLoad = true;
            // The bundle is looked up in the directory that contains ModelRoot.
            string path = Path.Combine(Path.GetDirectoryName(FortniteModelLoader.ModelRoot), BundleName);
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle != null)
            {
                Shader shader = bundle.LoadAsset<Shader>("build_selection_outline");
                if (shader != null && shader.isSupported)
                    _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                // Unloading with false frees the bundle but keeps the loaded shader and the
                // material made from it.
                bundle.Unload(false);
            }
            if (_material == null)
            {
                UnityEngine.Debug.LogWarning("Scout Building could not load the selection outline shader at " + path);
            }
        }

        internal void Enqueue(Camera camera, MeshRenderer renderer, int submeshes, bool locked)
        {
            if (submeshes <= 0 || !camera.TryGetComponent(out UniversalAdditionalCameraData cameraData)) return;
            PrepareAssets();
            if (_material == null || cameraData.scriptableRenderer == null) return;
            // One pass instance holds one selection, so the last Enqueue before rendering wins.
            _renderer = renderer;
            _submeshes = submeshes;
            _locked = locked;
            cameraData.scriptableRenderer.EnqueuePass(this);
        }

        public override void RecordRenderGraph(RenderGraph graph, ContextContainer frameData)
        {
            UniversalResourceData resources = frameData.Get<UniversalResourceData>();
            if (_renderer == null || !resources.cameraDepthTexture.IsValid()) return;
            UniversalCameraData camera = frameData.Get<UniversalCameraData>();
            RenderTextureDescriptor descriptor = camera.cameraTargetDescriptor;
            int width = descriptor.width;
            int height = descriptor.height;
            // Cleared to zero, so pixels the selection does not cover read as 0 in the composite
            // shader.
            TextureHandle mask = graph.CreateTexture(new TextureDesc(width, height, false, false)
            {
                name = "Scout selection linear depth",
                colorFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R32_SFloat,
                clearBuffer = true,
                clearColor = Color.clear
            });
            // A private depth buffer lets the selected submeshes depth-test only against each
            // other.
            TextureHandle depthAttachment = graph.CreateTexture(new TextureDesc(width, height, false, false)
            {
                name = "Scout selection depth attachment",
                depthBufferBits = DepthBits.Depth32,
                clearBuffer = true
            });

            using (IRasterRenderGraphBuilder builder = graph.AddRasterRenderPass("Scout selection depth", out MaskPass data))
            {
                data.Renderer = _renderer;
                data.Submeshes = _submeshes;
                builder.SetRenderAttachment(mask, 0, AccessFlags.Write);
                builder.SetRenderAttachmentDepth(depthAttachment, AccessFlags.Write);
                builder.SetGlobalTextureAfterPass(mask, MaskTexture);
                builder.SetRenderFunc((MaskPass pass, RasterGraphContext context) =>
                {
                    // Each submesh index is drawn with material pass 0.
                    for (int index = 0; index < pass.Submeshes; index++)
                        context.cmd.DrawRenderer(pass.Renderer, _material, index, 0);
                });
            }

            using (IRasterRenderGraphBuilder builder = graph.AddRasterRenderPass("Scout selection outline", out CompositePass data))
            {
                // Runs from 0 to 1 with a period of 4/3 s. For example, t = 0 gives 0.5 and t =
                // 1/3 gives sin(π/2) = 1, so 1.
                float pulse = (float)((Math.Sin(Math.PI * 1.5 * Time.timeAsDouble) + 1) * .5);
                data.Texels = new Vector4(1f / width, 1f / height, width, height);
                data.Edge = SelectionEmission(camera, _locked ? InvalidEdge : ValidEdge, pulse);
                builder.UseTexture(mask);
                builder.UseTexture(resources.cameraDepthTexture);
                // ReadWrite so the composite draws over the existing camera color.
                builder.SetRenderAttachment(resources.activeColorTexture, 0, AccessFlags.ReadWrite);
                // Needed because the render function sets global vectors.
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((CompositePass pass, RasterGraphContext context) =>
                {
                    context.cmd.SetGlobalVector(TexelSize, pass.Texels);
                    context.cmd.SetGlobalVector(OutlineColor, pass.Edge);
                    context.cmd.DrawProcedural(Matrix4x4.identity, _material, 2, MeshTopology.Triangles, 3, 1);
                });
            }
        }

        static Vector4 SelectionEmission(UniversalCameraData camera, Vector3 color, float pulse)
        {
            // Reads post exposure only when post-processing is on and the stack has
            // ColorAdjustments, otherwise 0. For example, exposure 1 gives 1.68 × 2^-1 = 0.84 per
            // channel, so a valid edge is (0.84, 0.84, 0.84). W goes from .005 to .02 as pulse
            // goes from 0 to 1.
            float exposure = camera.postProcessEnabled &&
                VolumeManager.instance.stack.GetComponent<ColorAdjustments>() is ColorAdjustments adjustments ?
                adjustments.postExposure.value : 0;
            float emissive = EmissivePrescale * Mathf.Pow(2f, -exposure);
            return new Vector4(color.x * emissive, color.y * emissive, color.z * emissive, .005f + .015f * pulse);
        }

        /// <summary>
        /// Per-frame copy of the selection, so the render function does not read the pass's fields.
        /// </summary>
        sealed class MaskPass
        {
            public MeshRenderer Renderer;
            public int Submeshes;
        }

        sealed class CompositePass
        {
            public Vector4 Edge;
            public Vector4 Texels;
        }
    }
}
