// Stand-in for the game engine's Camera, Light, RenderSettings and SystemInfo (UnityEngine): real projection math, nothing rendered; see README.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// <summary>
        /// This delegate is never invoked here because Render draws nothing; in Unity it runs
        /// before each camera renders.
        /// </summary>
        public static CameraCallback onPreRender;

        float? _aspect;
        /// <summary>First enabled camera tagged MainCamera, as the engine answers.</summary>
        public static Camera main
        {
            get
            {
                foreach (var camera in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public float depth { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        internal int pixelWidth => targetTexture != null ? targetTexture.width : Math.Max(1, (int)Math.Round(Screen.width * rect.width));
        internal int pixelHeight => targetTexture != null ? targetTexture.height : Math.Max(1, (int)Math.Round(Screen.height * rect.height));
        internal Rect pixelRect => targetTexture != null ? new Rect(0, 0, targetTexture.width, targetTexture.height) : new Rect(rect.x * Screen.width, rect.y * Screen.height, pixelWidth, pixelHeight);
        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }

        /// <summary>World to camera space (camera looks down -z, as in the engine).</summary>
        internal Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        /// <summary>
        /// This is internal and always rebuilt from fieldOfView or orthographicSize, aspect and the
        /// clip planes, whereas Unity's projectionMatrix and worldToCameraMatrix are public and
        /// accept a custom matrix, which this stub cannot hold.
        /// </summary>
        internal Matrix4x4 projectionMatrix => orthographic
            ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
            : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        public Matrix4x4 nonJitteredProjectionMatrix => projectionMatrix;

        /// <summary>x, y in 0..1 across the view, z the distance along the view direction.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Math.Abs(clip.w) < 1e-12f ? 1e-12f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position); var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }

        /// <summary>Point at distance z along the view direction through viewport point (x, y).</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position) => transform.position + transform.rotation * ViewportToCamera(position.x, position.y, position.z);

        /// <summary>Viewport point to a local offset (x right, y up, z forward) at forward distance z.</summary>
        Vector3 ViewportToCamera(float x, float y, float z)
        {
            float nx = x * 2f - 1f, ny = y * 2f - 1f;
            if (orthographic) return new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, z);
            float t = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(nx * t * aspect * z, ny * t * z, z);
        }

        /// <summary>Ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(pos.x, pos.y, farClipPlane));
            return new Ray(near, far - near);
        }

        /// <summary>Nothing is drawn: the target keeps what it holds.</summary>
        public void Render() { }

        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask;
            backgroundColor = other.backgroundColor; clearFlags = other.clearFlags; targetTexture = other.targetTexture;
            allowMSAA = other.allowMSAA; allowHDR = other.allowHDR; useOcclusionCulling = other.useOcclusionCulling;
            depth = other.depth; cameraType = other.cameraType; rect = other.rect; _aspect = other._aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static Texture customReflectionTexture { get; set; }
    }

    /// <summary>Batch mode runs with the null graphics device.</summary>
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static bool supportsAsyncGPUReadback => false;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Metal = 16, Vulkan = 21 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
}
