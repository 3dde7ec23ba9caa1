// Stand-in for the game engine's scriptable render pipeline API (UnityEngine.Rendering, .Universal, .RenderGraphModule): callbacks and settings kept, nothing rendered; see README.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }

    /// <summary>Handle to the pipeline's per-camera context; nothing is submitted.</summary>
    public struct ScriptableRenderContext { }

    /// <summary>Camera rendering callbacks. The null graphics device renders no camera, so nothing raises them here.</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    public abstract class RenderPipeline
    {
        public class StandardRequest
        {
            public RenderTexture destination;
        }

        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => data is StandardRequest && camera != null;
        /// <summary>Renders nothing: the destination keeps its pixels.</summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>No pipeline asset is loaded in the stand-in.</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    public class ProfilingSampler
    {
        public ProfilingSampler(string name) { this.name = name; }
        public string name { get; }
    }

    /// <summary>Records draw calls into nothing; global values set through it land on the shader globals.</summary>
    public class RasterCommandBuffer
    {
        public void SetGlobalVector(int nameID, Vector4 value) => Shader.SetGlobalVector(nameID, value);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1) { }
    }

    public abstract class VolumeComponent : ScriptableObject { }

    /// <summary>
    /// Only a value is kept. Unity's VolumeParameter also carries an override state and an Override
    /// method.
    /// </summary>
    public class VolumeParameter<T>
    {
        public T value { get; set; }
    }

    public sealed class FloatParameter : VolumeParameter<float> { }

    public sealed class VolumeStack
    {
        readonly Dictionary<Type, VolumeComponent> _components = new();
        public T GetComponent<T>() where T : VolumeComponent
        {
            if (!_components.TryGetValue(typeof(T), out var c)) _components[typeof(T)] = c = ScriptableObject.CreateInstance<T>();
            return (T)c;
        }
    }

    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public VolumeStack stack { get; set; } = new VolumeStack();
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        BeforeRendering = 0, BeforeRenderingShadows = 50, AfterRenderingShadows = 100, BeforeRenderingPrePasses = 150, AfterRenderingPrePasses = 200,
        BeforeRenderingGbuffer = 210, AfterRenderingGbuffer = 220, BeforeRenderingDeferredLights = 230, AfterRenderingDeferredLights = 240,
        BeforeRenderingOpaques = 250, AfterRenderingOpaques = 300, BeforeRenderingSkybox = 350, AfterRenderingSkybox = 400,
        BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, BeforeRenderingPostProcessing = 550, AfterRenderingPostProcessing = 600, AfterRendering = 1000,
    }

    [Flags] public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }
        protected internal ProfilingSampler profilingSampler { get; set; }
        internal ScriptableRenderPassInput Input;
        public void ConfigureInput(ScriptableRenderPassInput passInput) => Input = passInput;
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    /// <summary>Keeps the passes enqueued for the camera's next frame; nothing renders them.</summary>
    public class ScriptableRenderer
    {
        internal readonly List<ScriptableRenderPass> ActivePasses = new();
        public void EnqueuePass(ScriptableRenderPass pass) => ActivePasses.Add(pass);
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        /// <summary>No pipeline is loaded in the stand-in, so cameras have no renderer.</summary>
        public ScriptableRenderer scriptableRenderer => null;
        public bool renderPostProcessing { get; set; }
    }

    public class UniversalResourceData : ContextItem
    {
        public TextureHandle cameraDepthTexture { get; internal set; }
        public TextureHandle activeColorTexture { get; internal set; }
    }

    public class UniversalCameraData : ContextItem
    {
        public RenderTextureDescriptor cameraTargetDescriptor { get; internal set; }
        public bool postProcessEnabled { get; internal set; }
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter();
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags] public enum AccessFlags { None = 0, Read = 1, Write = 2, ReadWrite = 3, Discard = 4, WriteAll = 6 }
    public enum DepthBits { None = 0, Depth8 = 8, Depth16 = 16, Depth24 = 24, Depth32 = 32 }

    public abstract class ContextItem { }

    public class ContextContainer
    {
        readonly Dictionary<Type, ContextItem> _items = new();
        public T Get<T>() where T : ContextItem, new()
        {
            // An item is created on first request. In Unity, Get throws for a type that was not
            // first made with Create.
            if (!_items.TryGetValue(typeof(T), out var item)) _items[typeof(T)] = item = new T();
            return (T)item;
        }
    }

    public struct TextureHandle
    {
        internal int Id;
        public bool IsValid() => Id != 0;
    }

    public struct TextureDesc
    {
        public TextureDesc(int width, int height, bool dynamicResolution = false, bool xrReady = false)
        { this.width = width; this.height = height; name = ""; colorFormat = GraphicsFormat.None; clearBuffer = false; clearColor = default; depthBufferBits = DepthBits.None; }
        public int width, height;
        public string name;
        public GraphicsFormat colorFormat;
        public bool clearBuffer;
        public Color clearColor;
        public DepthBits depthBufferBits;
    }

    public class RasterGraphContext
    {
        public RasterCommandBuffer cmd { get; internal set; } = new RasterCommandBuffer();
    }

    public interface IRasterRenderGraphBuilder : IDisposable
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write);
        void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId);
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void AllowGlobalStateModification(bool value);
        void SetRenderFunc<PassData>(Action<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    /// <summary>Records passes and hands out texture handles; nothing executes the passes.</summary>
    public class RenderGraph
    {
        int _nextHandle;
        /// <summary>
        /// Handles are numbered from 1, so a created handle passes IsValid while a default one does
        /// not. Unlike Unity, no texture is allocated behind it.
        /// </summary>
        public TextureHandle CreateTexture(in TextureDesc desc) => new TextureHandle { Id = ++_nextHandle };

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            return new Builder();
        }

        sealed class Builder : IRasterRenderGraphBuilder
        {
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
            public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write) { }
            public void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId) { }
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { }
            public void AllowGlobalStateModification(bool value) { }
            /// <summary>
            /// The render function is dropped, so it never runs. Unity's render graph calls it when
            /// the pass executes.
            /// </summary>
            public void SetRenderFunc<PassData>(Action<PassData, RasterGraphContext> renderFunc) where PassData : class, new() { }
            public void Dispose() { }
        }
    }
}
