/*
 * Renders one still image of a subject GameObject in batch mode, checks it, and saves it as a PNG.
 * Run frames the subject's enabled renderers (or given bounds) and builds a temporary camera
 * through StudioCamera plus a point light. It swaps global render settings for a flat studio look
 * and switches off matching eye-blink renderer features through DisableEyeBlink. It then submits a
 * single render request through the active pipeline, reads the pixels back, counts magenta-like
 * and bright pixels, and throws when either check fails. Settings changed and objects created
 * inside the try are restored or destroyed in the finally block, even when a check throws.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime;

internal static class ChestValidationCapture {
    /// <summary>
    /// Resolves a path six directories above the model root into a private captures folder, with
    /// the label in the file name; for example, label "open" gives chest-open.png. GetFullPath
    /// collapses the ".." segments into an absolute path.
    /// </summary>
    internal static string CapturePath(string label)
        => Path.GetFullPath(Path.Combine(FortniteModelLoader.ModelRoot, "../../../../../../private/captures/chest-" + label + ".png"));
    /// <summary>
    /// Returns the number of bright pixels in the saved capture. It returns 0 without rendering
    /// when not in batch mode or when there is no graphics device. It throws on an unsupported
    /// render request, on magenta content, or on too few visible pixels, and the finally block runs
    /// first in each case.
    /// </summary>
    internal static int Run(GameObject subject, string label, Vector3? viewDirection = null, float keyIntensity = 6, int resolution = 640,
        int minimumVisible = 1500, float minimumDistance = 1.8f, int? cullingMask = null, Bounds? framingBounds = null)
    {
        // Only deterministic batch validation captures this scene;
        // normal gameplay/title rendering remains untouched.
        if (!Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return 0;
        GameObject cameraObject = new GameObject("Private chest studio camera");
        GameObject lightObject = new GameObject("Private chest studio light");
        // The camera comes back disabled, so it draws only through the explicit render request
        // below and not every frame.
        Camera camera = StudioCamera(cameraObject);
        camera.nearClipPlane = 0.01f;
        camera.farClipPlane = 10;
        camera.fieldOfView = 50;
        camera.orthographic = false;
        // An aspect of 1 matches the square target, which is resolution by resolution pixels.
        camera.aspect = 1;
        camera.useOcclusionCulling = false;
        if (cullingMask != null) camera.cullingMask = cullingMask.Value;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0.035f, 0.045f, 0.06f, 1);
        // Only enabled renderers that are not forced off count toward framing, so hidden parts do
        // not enlarge the bounds.
        Renderer[] renderers = subject.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !r.forceRenderingOff).ToArray();
        // Seeding with the first renderer's bounds keeps a default box from being merged in. With
        // no renderers, a one-unit box at the subject's position is used instead.
        Bounds bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds(subject.transform.position, Vector3.one);
        foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
        // Explicit framing bounds override the renderer bounds.
        if (framingBounds is Bounds fixedBounds) bounds = fixedBounds;
        // Keep a fixed three-quarter view angle unless a direction is given.
        camera.transform.position = bounds.center + (viewDirection ?? new Vector3(.48f, .29f, -1)).normalized
            * Mathf.Max(Mathf.Clamp(minimumDistance, 0.05f, 20f), bounds.extents.magnitude * 2.8f);
        // The camera distance is the larger of the clamped minimumDistance and 2.8 times the
        // bounds' half-diagonal. For example, extents (0.5, 0.5, 0.5) have a magnitude of about
        // 0.87, giving about 2.42, which beats the default 1.8. The far plane then grows to reach
        // past the far side of the bounds.
        camera.farClipPlane = Mathf.Max(camera.farClipPlane, Vector3.Distance(camera.transform.position, bounds.center) + bounds.extents.magnitude);
        camera.transform.LookAt(bounds.center);
        Light light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 7;
        light.intensity = keyIntensity;
        // The key light is offset in world space, up and on the same -z side as the default view
        // direction, whatever direction is passed in.
        lightObject.transform.position = bounds.center + new Vector3(-1, 1.5f, -1);
        // Uses a 24-bit depth buffer. The texture comes from Unity's temporary pool and has to be
        // released, which the finally block does.
        RenderTexture target = RenderTexture.GetTemporary(resolution, resolution, 24, RenderTextureFormat.ARGB32);
        // The previous values are captured before the try so that the finally block can put them
        // back.
        RenderTexture oldTarget = RenderTexture.active;
        Texture2D png = null;
        bool oldFog = RenderSettings.fog;
        UnityEngine.Rendering.AmbientMode oldAmbient = RenderSettings.ambientMode;
        Color oldAmbientColor = RenderSettings.ambientLight;
        UnityEngine.Rendering.DefaultReflectionMode oldReflections = RenderSettings.defaultReflectionMode;
        Texture oldReflectionTexture = RenderSettings.customReflectionTexture;
        Cubemap studioReflections = null;
        // This is called before the try, so its restore action exists whenever the finally block
        // runs.
        Action restoreEyeBlink = DisableEyeBlink();
        try {
            RenderSettings.fog = false;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(.2f, .2f, .2f, 1);
            // A 16x16 face holds 256 pixels, which matches the gray array's length. A uniform
            // mid-gray cubemap gives every reflective surface the same neutral environment.
            studioReflections = new Cubemap(16, TextureFormat.RGBAHalf, true);
            Color[] gray = Enumerable.Repeat(new Color(.5f, .5f, .5f, 1), 256).ToArray();
            for (int face = 0; face < 6; face++) studioReflections.SetPixels(gray, (CubemapFace)face);
            studioReflections.Apply(true);
            RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Custom;
            RenderSettings.customReflectionTexture = studioReflections;
            // Render through the active pipeline into a private GPU-only target.
            UnityEngine.Rendering.RenderPipeline.StandardRequest request = new UnityEngine.Rendering.RenderPipeline.StandardRequest { destination = target };
            if (!UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(camera, request)) throw new Exception("Chest studio render request unsupported");
            UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(camera, request);
            // ReadPixels reads from RenderTexture.active, so the target has to be made active
            // first.
            RenderTexture.active = target;
            png = new Texture2D(resolution, resolution, TextureFormat.RGB24, false);
            png.ReadPixels(new Rect(0, 0, resolution, resolution), 0, 0);
            png.Apply();
            // Chest product actors must not paint any magenta.
            int magenta = 0, visible = 0;
            // A pixel counts as magenta when red and blue exceed 200 and green is below 40. It
            // counts as visible when its brightest channel exceeds 70. One pixel can count as
            // both.
            foreach (Color32 pixel in png.GetPixels32())
                { if (pixel.r > 200 && pixel.b > 200 && pixel.g < 40) magenta++; if (Mathf.Max(pixel.r, pixel.g, pixel.b) > 70) visible++; }
            // Up to 1000 magenta pixels are tolerated; more fail the capture.
            if (magenta > 1000) throw new Exception("Chest render contains unsupported magenta material");
            if (visible < minimumVisible) throw new Exception($"Chest render '{label}' is blank/dark ({visible} visible pixels, {renderers.Length} renderers, bounds {bounds.size})");
            string output = CapturePath(label);
            // Creates the captures folder if it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            File.WriteAllBytes(output, png.EncodeToPNG());
            return visible;
        }
        finally {
            // Restores in the reverse order of setup, so global state is back before the temporary
            // objects are destroyed.
            restoreEyeBlink();
            RenderSettings.fog = oldFog;
            RenderSettings.ambientMode = oldAmbient;
            RenderSettings.ambientLight = oldAmbientColor;
            RenderSettings.defaultReflectionMode = oldReflections;
            RenderSettings.customReflectionTexture = oldReflectionTexture;
            RenderTexture.active = oldTarget;
            if (png != null) UnityEngine.Object.DestroyImmediate(png);
            if (studioReflections != null) UnityEngine.Object.DestroyImmediate(studioReflections);
            RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.DestroyImmediate(cameraObject);
            UnityEngine.Object.DestroyImmediate(lightObject);
        }
    }
    // Copies the main camera's settings and its URP renderer selection
    // into a disabled capture camera on the given object.
    internal static Camera StudioCamera(GameObject root) {
        // Prefers the MainCamera component and falls back to Camera.main. With neither available,
        // the capture camera keeps Unity's default camera settings.
        Camera source = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : Camera.main;
        Camera camera = root.AddComponent<Camera>();
        if (source != null) camera.CopyFrom(source);
        camera.enabled = false;
        // The URP camera data is matched by its full type name and then handled through
        // reflection, so no compile-time URP type is referenced here.
        Component urp = source == null ? null : source.GetComponents<Component>().FirstOrDefault(c => c != null && c.GetType().FullName == "UnityEngine.Rendering.Universal.UniversalAdditionalCameraData");
        if (urp != null) {
            System.Type type = urp.GetType();
            FieldInfo renderer = type.GetField("m_RendererIndex", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo setRenderer = type.GetMethod("SetRenderer", new[] { typeof(int) });
            // Throws instead of rendering with a default renderer when the private field or the
            // SetRenderer method cannot be found.
            if (renderer == null || setRenderer == null) throw new InvalidOperationException("Native URP renderer selection unavailable for capture");
            Component studio = root.AddComponent(type);
            // Copies the source camera's renderer index onto the new component so both cameras use
            // the same URP renderer.
            setRenderer.Invoke(studio, new[] { renderer.GetValue(urp) });
            // Depth texture use is requested only if that property exists.
            type.GetProperty("requiresDepthTexture")?.SetValue(studio, true);
        }
        return camera;
    }

    // Deactivates active "Eye Blink" renderer features of the current pipeline
    // and returns an action that reactivates them.
    internal static Action DisableEyeBlink() {
        UnityEngine.Rendering.RenderPipelineAsset asset = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
        var restore = new System.Collections.Generic.List<Action>();
        // Without a pipeline asset there is nothing to disable, so a no-op restore is returned.
        if (asset == null) return () => { };
        System.Reflection.FieldInfo rendererList = asset.GetType().GetField("m_RendererDataList", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        if (rendererList?.GetValue(asset) is System.Collections.IEnumerable renderers) {
            foreach (object renderer in renderers) {
                System.Reflection.PropertyInfo featuresProperty = renderer?.GetType().GetProperty("rendererFeatures", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (featuresProperty?.GetValue(renderer) is not System.Collections.IEnumerable features) continue;
                foreach (object feature in features) {
                    // Only features whose object name is exactly "Eye Blink" qualify.
                    if (feature is not UnityEngine.Object unityFeature || unityFeature.name != "Eye Blink") continue;
                    object active = unityFeature.GetType().GetProperty("isActive", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(unityFeature);
                    // Features that are already inactive are skipped, so the restore never turns
                    // on something that was off before.
                    if (active is not bool on || !on) continue;
                    System.Reflection.MethodInfo setActive = unityFeature.GetType().GetMethod("SetActive", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (setActive == null) continue;
                    setActive.Invoke(unityFeature, new object[] { false });
                    // Each closure captures its own feature and method, so undoing reactivates
                    // exactly the features switched off here.
                    restore.Add(() => setActive.Invoke(unityFeature, new object[] { true }));
                }
            }
        }
        return () => { foreach (Action undo in restore) undo(); };
    }
}
