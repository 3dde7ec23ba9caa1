/*
 * Renders a fixed two-quad scene in a private batch-mode lab and checks the centre pixel to show
 * that the source edit material, when drawn with its native ZTest Always, stays visible behind a
 * depth-writing red quad. A depth-tested control run hides the tile, moving the tile in front
 * shows it again, and a LineRenderer checks that a per-renderer property block tint survives.
 * Every case goes through the local Check, which submits a render request into a 16x16 float
 * target and reads it back. The finally block restores the active render texture and destroys or
 * releases everything created.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime {
/// <summary>
/// Private batch GPU check for the source edit-overlay material. Two quads check
/// the native bDisableDepthTest state against a depth-writing foreground
/// material. A LineRenderer also exercises a per-line tint.
/// </summary>
internal static class LabEditDepthValidation {
    internal static string Run() {
        // Refuses to run outside batch mode, without a real graphics device, or unless this
        // assembly is loaded from the lab plugin path.
        if (!Application.isBatchMode ||
            SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
            !typeof(LabEditDepthValidation).Assembly.Location.Replace('\\', '/')
                .EndsWith("/peak-fortnite-building/lab/BepInEx/plugins/PeakFortnite.Building/PeakFortnite.Building.dll",
                    StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Edit depth check requires the private graphics batch lab");
        // The using declaration disposes the source only at the end of the method, after the
        // finally block has already destroyed both materials.
        using var source = new SourceEditMaterial();
        Material material = null, foreground = null;
        Mesh mesh = null;
        GameObject root = null;
        RenderTexture target = null;
        Texture2D pixels = null;
        Camera camera = null;
        // ReadPixels reads from RenderTexture.active, so the caller's active target is saved here
        // and put back in finally.
        RenderTexture priorActive = RenderTexture.active;
        try {
            // Queue 2000 draws in the opaque range before queue 3020, so the occluding quad has
            // already written depth when the tile draws.
            if (!source.TryCreateMaterial(2000, out material) ||
                !source.TryCreateMaterial(3020, out foreground))
                throw new InvalidOperationException("Source edit material unavailable");
            // A material that comes back from the source without ZTest Always fails here before
            // any rendering.
            if (foreground.GetInt("_ZTest") != (int)UnityEngine.Rendering.CompareFunction.Always)
                throw new InvalidOperationException(
                    "Native bDisableDepthTest binding missing");
            // `material` is the near red occluder and `foreground` is the far blue tile; the
            // variable names do not follow their roles.
            material.SetVector("_SelectionColor", new Vector4(1f, 0f, 0f, 1f));
            material.SetFloat("_OverlayOpacity", 1f);
            // Turns depth writing on for the red quad so that it can hide the tile once depth
            // testing is enabled.
            material.SetInt("_ZWrite", (int)UnityEngine.Rendering.BlendMode.One);
            foreground.SetVector("_SelectionColor", new Vector4(0f, 0f, 1f, 1f));
            foreground.SetFloat("_OverlayOpacity", 1f);
            root = new GameObject("Private GPU edit depth fixture");
            // The camera and quads are children of root, so only their local offsets from this
            // point matter.
            root.transform.position = new Vector3(5021f, 3042f, -5021f);
            var cameraObject = new GameObject("Private GPU edit depth camera");
            cameraObject.transform.SetParent(root.transform, false);
            camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false;
            // With orthographic size 1 and aspect 1 the view spans -1..1 on both axes; the ±0.9
            // quads therefore cover the centre pixel, and the far plane of 8 contains depths 1, 2
            // and 4.
            camera.orthographic = true;
            camera.orthographicSize = 1f;
            camera.aspect = 1f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.black;
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 8f;
            // Mask 1 selects layer 0, which the new fixture objects keep by default.
            camera.cullingMask = 1;
            camera.allowHDR = true;
            camera.allowMSAA = false;
            mesh = new Mesh { name = "Private depth-test quad" };
            mesh.vertices = new[] {
                new Vector3(-.9f, -.9f, 0), new Vector3(.9f, -.9f, 0),
                new Vector3(.9f, .9f, 0), new Vector3(-.9f, .9f, 0)
            };
            mesh.uv = new[] {
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1)
            };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            Transform Quad(string name, float distance, Material quadMaterial) {
                var quad = new GameObject(name);
                quad.transform.SetParent(root.transform, false);
                // With root unrotated the camera looks along +Z, so `distance` is the depth from
                // the camera: 2 for red, 4 for the tile.
                quad.transform.localPosition = Vector3.forward * distance;
                quad.AddComponent<MeshFilter>().sharedMesh = mesh;
                quad.AddComponent<MeshRenderer>().sharedMaterial = quadMaterial;
                return quad.transform;
            }
            Quad("Depth-writing foreground", 2f, material);
            Transform behind = Quad("Source edit tile", 4f, foreground);
            // The 24-bit depth buffer is needed for the control cases; the float linear target and
            // texture return colours without sRGB conversion.
            target = RenderTexture.GetTemporary(16, 16, 24,
                RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            pixels = new Texture2D(16, 16, TextureFormat.RGBAFloat, false, true);
            var request = new UnityEngine.Rendering.RenderPipeline.StandardRequest {
                destination = target
            };
            // Failing here means the active pipeline cannot render this camera into the target, so
            // no pixel result would mean anything.
            if (!UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(
                camera, request))
                throw new InvalidOperationException(
                    "Native render pipeline cannot run the edit depth oracle");
            int cases = 0;
            // Channel 0, 1 or 2 selects red, green or blue as the colour expected at the centre
            // pixel (8,8).
            void Check(int channel, string name) {
                UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(camera, request);
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0, 0, 16, 16), 0, 0, false);
                pixels.Apply(false);
                Color sample = pixels.GetPixel(8, 8);
                // The expected channel must be at least 0.8 and the other two at most 0.1, with no
                // NaN. For example (0,0,1) passes for channel 2, while (1,0,1) fails because red
                // is above 0.1.
                bool valid = !float.IsNaN(sample.r) && !float.IsNaN(sample.g)
                    && !float.IsNaN(sample.b) &&
                    !(channel == 0 ? sample.r < .8f || sample.g > .1f || sample.b > .1f
                     : channel == 1 ? sample.g < .8f || sample.r > .1f || sample.b > .1f
                     : sample.b < .8f || sample.r > .1f || sample.g > .1f);
                if (!valid) throw new InvalidOperationException(
                    "Edit GPU depth regression: " + name + " actual=" + sample);
                cases++;
            }
            // Tile at depth 4 with ZTest Always draws over the red quad at depth 2, so the pixel
            // is blue.
            Check(2, "source disabled depth test shows tile behind foreground");
            // LessEqual makes the tile at depth 4 lose to the depth 2 already written, so red
            // stays.
            foreground.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            Check(0, "enabled depth-test control rejects the same hidden tile");
            // At depth 1 the tile is nearer than the red quad and passes LessEqual, so blue
            // returns.
            behind.localPosition = Vector3.forward;
            Check(2, "enabled depth-test control shows an unobstructed near tile");
            behind.localPosition = Vector3.forward * 4f;
            foreground.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            Check(2, "restored source flag shows hidden tile again");
            // Hides the tile so that only the red quad and the line below can reach the centre
            // pixel.
            behind.GetComponent<MeshRenderer>().enabled = false;
            var lineObject = new GameObject("Generated outline depth oracle");
            lineObject.transform.SetParent(root.transform, false);
            var line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.positionCount = 2;
            // A horizontal line at depth 4, 0.4 wide (y -0.2..0.2), crosses pixel (8,8), whose
            // centre sits about y 0.06 in the 2-unit-wide view.
            line.SetPositions(new[] {
                new Vector3(-.8f, 0f, 4f), new Vector3(.8f, 0f, 4f)
            });
            line.widthMultiplier = .4f;
            line.sharedMaterial = foreground;
            // The property block turns only this renderer green and leaves the shared material
            // blue, which is why the check expects channel 1.
            var lineStyle = new MaterialPropertyBlock();
            lineStyle.SetVector("_SelectionColor", new Vector4(0f, 1f, 0f, 1f));
            lineStyle.SetFloat("_OverlayOpacity", 1f);
            line.SetPropertyBlock(lineStyle);
            Check(1, "generated source-shader outline and per-line tint remain visible behind foreground");
            // After five passing checks, `cases` is 5.
            return "PASS source edit disabled-depth GPU: " + cases +
                " foreground/occluded/unobstructed/control/line cases; original RGB unchanged; input occlusion remains separate; native depth-alpha formula not asserted";
        } finally {
            // Destroying root also removes the camera, both quads and the line; the mesh,
            // materials and readback texture are separate assets and are destroyed one by one.
            if (camera != null) camera.targetTexture = null;
            RenderTexture.active = priorActive;
            if (root != null) Object.DestroyImmediate(root);
            if (mesh != null) Object.DestroyImmediate(mesh);
            if (material != null) Object.DestroyImmediate(material);
            if (foreground != null) Object.DestroyImmediate(foreground);
            if (pixels != null) Object.DestroyImmediate(pixels);
            // A temporary render texture goes back to the pool instead of being destroyed.
            if (target != null) RenderTexture.ReleaseTemporary(target);
        }
    }
}
}
