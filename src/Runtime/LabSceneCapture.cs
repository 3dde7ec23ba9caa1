/*
 * Renders the game camera into an offscreen 1280x720 texture and saves it as a timestamped PNG in
 * a captures folder under a fixed root, for lab inspection. Run picks the camera, submits a
 * standard request to the active render pipeline, reads the pixels back and passes them to
 * SavePixels. WithHud first switches root overlay canvases to camera space so they appear in that
 * render, then restores them. Run and SavePixels both call CheckEnvironment, which refuses to work
 * unless the assembly loads from the deployed lab plugin path, Unity runs in batch mode and a real
 * graphics device exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime
{
    /// <summary>Native-camera offscreen file capture for lab-only visual inspection.</summary>
    internal static class LabSceneCapture
    {
        /// <summary>
        /// Used both for the deployed-plugin check and as the base of the capture output folder.
        /// </summary>
        private const string Root = @"E:\Games\Modding\peak-fortnite-building";

        /// <summary>Set when the game was started with the show-changes lab switch.</summary>
        internal static readonly bool ShowChanges = Environment.GetCommandLineArgs()
            .Contains("--peak-lab-show-changes", StringComparer.Ordinal);

        /// <summary>
        /// A root overlay canvas draws after all cameras and would be missing from an offscreen
        /// render, so it is moved into camera space only for the duration of the capture.
        /// </summary>
        internal static string WithHud(string label = "native-ui")
        {
            // Render the overlay canvases through the native camera for this capture,
            // then restore their original settings.
            var native = MainCamera.instance.GetComponent<Camera>();
            var canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);
            var changed = new System.Collections.Generic.List<(Canvas Canvas, RenderMode Mode,
                Camera Camera, float PlaneDistance)>();
            try
            {
                foreach (var canvas in canvases)
                {
                    // Nested canvases follow their root, and canvases in other modes already
                    // render through a camera.
                    if (!canvas.isRootCanvas || canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                        continue;
                    // The original values are recorded before they change, so the finally block
                    // can restore exactly what was there.
                    changed.Add((canvas, canvas.renderMode, canvas.worldCamera, canvas.planeDistance));
                    canvas.renderMode = RenderMode.ScreenSpaceCamera;
                    canvas.worldCamera = native;
                    // Places the HUD plane just beyond the near clip: a near plane of 0.3 gives
                    // 0.5, so the HUD sits in front of the scene without being clipped.
                    canvas.planeDistance = native.nearClipPlane + .2f;
                }
                // Forces a rebuild so the new mode takes effect before the render request is
                // submitted.
                Canvas.ForceUpdateCanvases();
                return Run(null, label) + "; actual overlay canvases temporarily rendered through the camera for this capture";
            }
            finally
            {
                foreach (var item in changed)
                {
                    // A canvas destroyed during the capture is skipped through Unity's null check.
                    if (item.Canvas == null)
                        continue;
                    item.Canvas.renderMode = item.Mode;
                    item.Canvas.worldCamera = item.Camera;
                    item.Canvas.planeDistance = item.PlaneDistance;
                }
                Canvas.ForceUpdateCanvases();
            }
        }

        internal static string LastPath { get; private set; }

        internal static string SavePixels(Texture2D pixels, string label)
        {
            CheckEnvironment();
            // A null label becomes "scene". Any other label must be 1 to 90 letters, digits,
            // underscores or hyphens, which keeps path separators out of the file name.
            if (label != null && !Regex.IsMatch(label, @"^[A-Za-z0-9_-]{1,90}$"))
                throw new ArgumentException("Invalid private capture label");
            var directory = Path.Combine(Root, "private", "captures");
            Directory.CreateDirectory(directory);
            // The UTC timestamp includes milliseconds, so repeated captures with one label get
            // distinct names.
            var path = Path.Combine(directory,
                (label ?? "scene") + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".png");
            File.WriteAllBytes(path, pixels.EncodeToPNG());
            LastPath = path;
            return path;
        }

        private static void CheckEnvironment()
        {
            var deployed = Path.Combine(Root, @"lab\BepInEx\plugins\PeakFortnite.Building\PeakFortnite.Building.dll");
            // GetFullPath normalises the loaded assembly's location, and the comparison ignores
            // case as Windows paths do.
            if (!string.Equals(Path.GetFullPath(typeof(LabSceneCapture).Assembly.Location), deployed,
                    StringComparison.OrdinalIgnoreCase)
                || !Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                throw new InvalidOperationException("Scene capture requires the private graphics-capable batch lab");
            }
        }

        internal static string Run(Camera suppliedCamera = null, string label = null)
        {
            CheckEnvironment();
            // Falls back from the supplied camera to the game's main camera component, then to
            // Camera.main.
            var camera = suppliedCamera != null ? suppliedCamera
                : MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>()
                : null;
            if (camera == null)
                camera = Camera.main;
            if (camera == null)
                throw new InvalidOperationException("Native scene camera is not ready");
            // Because only a camera with no target gets past this check, the finally block resets
            // the camera's target to none.
            if (camera.targetTexture != null)
                throw new InvalidOperationException("Native camera already has a render target");

            var previousTarget = RenderTexture.active;
            var previousCameraTarget = camera.targetTexture;
            RenderTexture render = null;
            Texture2D pixels = null;
            try
            {
                const int width = 1280, height = 720;
                // A pooled texture with a 24-bit depth buffer, returned to the pool in the finally
                // block.
                render = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
                var request = new RenderPipeline.StandardRequest { destination = render };
                if (!RenderPipeline.SupportsRenderRequest(camera, request))
                    throw new InvalidOperationException("Native render pipeline does not support a StandardRequest in this mode");
                RenderPipeline.SubmitRenderRequest(camera, request);
                // ReadPixels copies from RenderTexture.active, so the render is made active first;
                // the previous active texture is restored in finally.
                RenderTexture.active = render;
                // RGB24 drops the alpha channel, so the PNG is opaque.
                pixels = new Texture2D(width, height, TextureFormat.RGB24, false);
                pixels.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                pixels.Apply(false);
                var path = SavePixels(pixels, label);
                return "PASS offscreen scene capture: " + path
                    + $"; native camera/pipeline, {width}x{height}; ScreenSpaceOverlay HUD excluded; no desktop/input/focus control";
            }
            finally
            {
                camera.targetTexture = previousCameraTarget;
                RenderTexture.active = previousTarget;
                // The readback texture is destroyed right away, because Unity objects are not
                // freed by garbage collection.
                if (pixels != null)
                    UnityEngine.Object.DestroyImmediate(pixels);
                if (render != null)
                    RenderTexture.ReleaseTemporary(render);
            }
        }
    }
}
