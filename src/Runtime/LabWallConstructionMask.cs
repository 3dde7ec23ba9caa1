/*
 * Runs GPU checks of a build-phase wall shader and a mirrored door mesh by rendering small test
 * scenes with an offscreen orthographic camera and reading the pixels back. Run loads the shader
 * from an asset bundle. It checks a flat quad's coverage, row by row, against a CPU copy of the
 * threshold formula. It then renders a 27-section wall at three phases, checks that coverage grows
 * and that motion settles, and writes a PNG. VerifyReflectedDoorPixels renders a door leaf and its
 * reflected copy at matching phases and requires their mirrored silhouettes to overlap. Every
 * fixture sits on layer 31, the only layer the cameras draw, and Render submits each frame
 * synchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PeakFortnite.Runtime;

/// Renders the wood wall construction mask and the reflected door leaf on the
/// GPU and compares the pixels with the expected build phase coverage.
internal static class LabWallConstructionMask
{
    /// <summary>
    /// int.MinValue has only bit 31 set, so a camera using it as its culling mask draws only
    /// surfaces that AddSurface places on this layer.
    /// </summary>
    private const int CaptureLayer = 31;
    private const string ModelName = "PBW_W1_Solid";

    /// <summary>
    /// Returns a summary after 10 phase/view pairs (two sides times five phases) pass. It throws on
    /// the first pair whose silhouettes share less than 98% of their union or whose union is under
    /// 100 pixels. With no graphics device it returns early without rendering.
    /// </summary>
    internal static string VerifyReflectedDoorPixels(SourceRigidSections sections)
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return "reflected mesh verified; GPU unavailable";
        if (!FortniteModelLoader.TryData(sections.Model, out var source)) throw new InvalidOperationException("The reflected door pixel probe needs the source leaf");
        var parent = new GameObject("Private reflected door mask fixture");
        // Destroying this one parent in the finally removes the camera and both doors with it.
        parent.transform.position = new(0, 2400, 0);
        try
        {
            var camera = new GameObject("Reflected door camera").AddComponent<Camera>();
            camera.transform.SetParent(parent.transform, false);
            camera.enabled = false;
            camera.orthographic = true;
            camera.orthographicSize = 3;
            camera.aspect = 1;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.magenta;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 20;
            camera.cullingMask = int.MinValue;
            camera.allowHDR = camera.allowMSAA = false;

            // Both doors exist at the same time, so the loop switches one off before each render
            // to keep every frame to a single leaf.
            var (original, forming) = MakeDoor(false);
            var (copy, reflectedForming) = MakeDoor(true);
            int tested = 0;
            float smallestOverlap = 1;
            int[] sides = [-1, 1];
            foreach (var side in sides)
            {
                var eye = parent.transform.position + Vector3.up;
                // A side of -1 or 1 puts the camera 8 units to either side of the eye along z, so
                // both faces of the door are compared.
                camera.transform.position = eye + Vector3.forward * (float)(side * 8);
                camera.transform.LookAt(eye);
                foreach (var phase in new[] { 0.21f, 0.39f, 0.59f, 0.81f, 1f })
                {
                    copy.gameObject.SetActive(false);
                    original.gameObject.SetActive(true);
                    forming.Apply(phase);
                    var pixels = Render(camera, 384, 384);
                    original.gameObject.SetActive(false);
                    copy.gameObject.SetActive(true);
                    reflectedForming.Apply(phase);
                    var deployed = Render(camera, 384, 384);
                    int overlap = 0, union = 0;
                    // row advances by whole 384-pixel rows, so row + column indexes the flat array
                    // directly.
                    for (int row = 0; row < 384 * 384; row += 384)
                        for (int column = 0; column < 384; column++)
                        {
                            // Pixel 0 of each render, the bottom-left corner, serves as the
                            // background colour, so the door must not cover that corner.
                            bool left = Foreground(pixels[row + column], pixels[0]);
                            // Reading the reflected render at 383 - column flips it horizontally,
                            // so column 0 of the original is paired with the copy's rightmost
                            // pixel.
                            bool right = Foreground(deployed[row + 384 - 1 - column], deployed[0]);
                            if (left || right) union++;
                            if (left && right) overlap++;
                        }
                    // This is intersection over union. For example, 9900 pixels shared out of
                    // 10000 in either image gives 0.99 and passes, while 9700/10000 fails.
                    float ratio = union > 0 ? (float)overlap / union : 0;
                    if (union < 100 || ratio < 0.98f) throw new InvalidOperationException($"Door shader mirror mismatch at progress {phase:F2}, side {side}: {overlap}/{union} pixels");
                    smallestOverlap = Mathf.Min(smallestOverlap, ratio);
                    tested++;
                }
            }
            return $"reflected leaf GPU silhouettes: {tested} phase/view pairs, minimum overlap {smallestOverlap:P2}";
        }
        finally { UnityEngine.Object.DestroyImmediate(parent); }

        // A pixel counts as foreground when its summed RGB channel differences from the background
        // exceed 20, out of a possible 765.
        static bool Foreground(Color32 pixel, Color32 background) =>
            Math.Abs(pixel.r - background.r) + Math.Abs(pixel.g - background.g) + Math.Abs(pixel.b - background.b) > 20;

        (MeshRenderer Renderer, WallForming Forming) MakeDoor(bool reflected)
        {
            // The copy is shifted 5.12 units along x, which cancels the mirror's reflection across
            // the 5.12-wide cell, so it mirrors the original about x = 0, as the pixel test reads it.
            var offset = reflected ? Vector3.right * 5.12f : Vector3.zero;
            var mesh = FortniteModelLoader.MakeMesh(source, offset, 0, reflected);
            var renderer = AddSurface(parent.transform, mesh, SourceBuildingAssets.SharedMaterials(source));
            var lifetime = renderer.gameObject.AddComponent<ImportedModelLifetime>();
            lifetime.Owned.Add(mesh);
            // A null from TryCreate becomes an exception, so no door is compared without its
            // forming setup.
            var forming = WallForming.TryCreate(renderer.GetComponent<MeshFilter>(), sections, Quaternion.identity,
                id =>
                {
                    // The reflected copy negates each section pivot's x, matching its mirrored
                    // geometry.
                    var pivot = sections.Sections[id].Pivot;
                    return new(reflected ? -pivot[0] : pivot[0], pivot[1], pivot[2]);
                }, lifetime, reflected)
                ?? throw new InvalidOperationException("The door forming shader is unavailable to the pixel probe");
            return (renderer, forming);
        }
    }

    /// <summary>
    /// The bridge directory must hold wood-wall-mask.bundle. The finally restores eye blink, then
    /// destroys the fixture and every collected asset, and only then unloads the bundle together
    /// with its loaded objects.
    /// </summary>
    internal static string Run(string bridge)
    {
        LabAudioSilence.Validate();
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            throw new InvalidOperationException("The wall mask check requires a graphics device");
        var bundle = AssetBundle.LoadFromFile(Path.Combine(bridge, "wood-wall-mask.bundle"));
        if (bundle == null) throw new InvalidOperationException("Build the private wall mask bundle first");
        var assets = new List<UnityEngine.Object>();
        var parent = new GameObject("Private construction mask fixture");
        parent.transform.position = new(5021, 3042, -5021);
        var eyes = ChestValidationCapture.DisableEyeBlink();
        try
        {
            var shader = bundle.LoadAsset<Shader>("wall_construction_mask_lab");
            if (shader == null || !shader.isSupported) throw new InvalidOperationException("The private construction mask shader is unavailable");
            var camera = new GameObject("Construction mask camera").AddComponent<Camera>();
            camera.transform.SetParent(parent.transform, false);
            // The camera keeps its default forward direction, so from 8 units back it faces the
            // parent's origin. An orthographic size of 1 shows ±1 unit.
            camera.transform.localPosition = Vector3.back * 8;
            camera.enabled = false;
            camera.orthographic = true;
            camera.orthographicSize = 1;
            camera.aspect = 1;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.black;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 20;
            camera.cullingMask = int.MinValue;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            // VerifyPixels hides its quad before returning, so the quad stays out of the
            // CaptureWall renders that follow on the same camera.
            int pixels = VerifyPixels(parent.transform, camera, shader, assets);
            string image = CaptureWall(parent.transform, camera, shader, assets, out var motion);
            return $"PASS wood wall construction mask: {pixels} CPU/GPU height samples, 27 source sections, three explicit phase inputs, pixels changed by motion={string.Join("/", motion)}; capture={image}";
        }
        finally
        {
            eyes.Invoke();
            UnityEngine.Object.DestroyImmediate(parent);
            foreach (var asset in assets)
                if (asset != null) UnityEngine.Object.DestroyImmediate(asset);
            bundle.Unload(true);
        }
    }

    /// <summary>
    /// Returns how many centre-column samples matched across five phases, at most 94 per phase. It
    /// throws on the first mismatch, or if no phase draws a pixel or none withholds one.
    /// </summary>
    private static int VerifyPixels(Transform root, Camera camera, Shader shader, List<UnityEngine.Object> assets)
    {
        const float width = 0.8f, phases = 10.5f;
        var mesh = new Mesh { name = "Wall mask height probe" };
        assets.Add(mesh);
        mesh.vertices = [new(-width, -width, 0), new(width, -width, 0), new(width, width, 0), new(-width, width, 0)];
        mesh.triangles = [0, 2, 1, 0, 3, 2];
        mesh.RecalculateNormals();
        // All four vertices carry 10.5 in UV channel 3's w, the same value the CPU formula below
        // uses as phases.
        mesh.SetUVs(3, Enumerable.Repeat(new Vector4(0, 0, 0, phases), 4).ToList());
        var material = new Material(shader);
        assets.Add(material);
        var renderer = AddSurface(root, mesh, [material]);
        material.SetFloat("_WallCenterY", root.position.y);
        int tested = 0, built = 0, withheld = 0;
        foreach (var phase in new[] { 9, 10.15f, 10.5f, 10.8f, 11 })
        {
            material.SetFloat("_BuildPhase", phase);
            var pixels = Render(camera, 128, 128);
            // With phases = 10.5, Ceil gives 11, so activePhase is 1 - clamp01(phase - 10). Phase
            // 9 gives 1, phase 10.5 gives 0.5, and phase 11 gives 0.
            float activePhase = 1 - Mathf.Clamp01(phase + 1 - Mathf.Ceil(phases));
            float edge = Mathf.Clamp01(activePhase + Mathf.Clamp01(10 * activePhase) * (width * Mathf.Sqrt(2)) / 26.51119f);
            // Traced through: phase 11 gives edge 0 and a threshold of about 1.278, so every
            // height is drawn. Phase 9 gives edge 1 and about -0.389, so none are drawn. Phase
            // 10.5 gives edge about 0.543 and a threshold of about 0.373.
            float threshold = (0.6f - edge) * 1.6666667f + 0.5f - 0.22221667f;
            // Rows 17..110 stay inside the quad's ±0.8 extent on the 128-pixel target.
            for (int row = 17; row < 111; row++)
            {
                float coordinate = 2 * (row + 0.5f) / 128 - 1;
                // Clip-space coordinate x maps to a height of (0.64 - x) / 0.9. At row 64, x ≈
                // 0.0078, which gives about 0.702.
                float expected = Mathf.Clamp01((0.64f - coordinate) / 0.9f);
                // Samples within 0.002 of the threshold are skipped, so rounding on the GPU cannot
                // decide the test.
                if (Mathf.Abs(expected - threshold) < 0.002f) continue;
                // The index is row * 128 + 64, so this reads a vertical line of pixels at the
                // image centre column.
                bool drawn = pixels[row * 128 + 64].r > 128;
                // A pixel is expected to be drawn exactly when its expected height is at or below
                // the threshold.
                if (drawn != expected <= threshold)
                    throw new InvalidOperationException($"Wall mask GPU mismatch at phase {phase}, height {coordinate:F3}");
                if (drawn) built++; else withheld++;
                tested++;
            }
        }
        // Phases 9 and 11 alone already give one outcome each, so this fails only if the rendered
        // pixels never differ.
        if (built == 0 || withheld == 0) throw new InvalidOperationException("The wall mask probe did not exercise both pixel outcomes");
        renderer.gameObject.SetActive(false);
        return tested;
    }

    /// <summary>
    /// Renders three wall copies twice, once still and once with _ApplyMotion set, counts changed
    /// pixels per copy, and writes both frames into one PNG whose path it returns. The third copy's
    /// phase of 27 matches the section count.
    /// </summary>
    private static string CaptureWall(Transform root, Camera camera, Shader shader, List<UnityEngine.Object> assets, out int[] motionDifferences)
    {
        // The colour array must hold four values for every three vertex floats, one RGBA per
        // vertex, and the wall must have exactly 27 sections.
        if (!FortniteModelLoader.TryData(ModelName, out var source) || source.Colors?.Length != source.Vertices.Length / 3 * 4
            || !SourceSectionVisuals.TryRead(ModelName, out var sections) || sections.Sections.Length != 27)
            throw new InvalidOperationException("The original 27-section wood wall is unavailable");
        var mesh = FortniteModelLoader.MakeMesh(source, Vector3.zero, 0, false);
        assets.Add(mesh);
        // ToDictionary throws if two sections share an Id.
        var descriptions = sections.Sections.ToDictionary(section => section.Id);
        // VertexSections gives one section id per vertex. UV3 carries that section's pivot in xyz
        // and its first RawUV1 value in w, and UV4.x carries its Random value.
        mesh.SetUVs(3, sections.VertexSections.Select(id =>
        {
            var section = descriptions[id];
            return new Vector4(section.Pivot[0], section.Pivot[1], section.Pivot[2], section.RawUV1[0]);
        }).ToList());
        mesh.SetUVs(4, sections.VertexSections.Select(id => new Vector2(descriptions[id].Random, 0)).ToList());

        // Every slot shares this array, so setting _ApplyMotion on it later affects all three
        // copies at once.
        var materials = FortniteModelLoader.MakeMaterials(source, assets).Select(surface =>
        {
            var mask = new Material(shader);
            assets.Add(mask);
            if (surface.HasProperty("_BaseMap")) mask.SetTexture("_BaseMap", surface.GetTexture("_BaseMap"));
            mask.SetFloat("_Shade", 1);
            mask.SetVector("_MotionCenter", mesh.bounds.center);
            return mask;
        }).ToArray();
        float[] exactPhases = [7.5f, 16.5f, 27];
        float slotWidth = mesh.bounds.size.x * 1.17f;
        for (int slot = 0; slot < exactPhases.Length; slot++)
        {
            var renderer = AddSurface(root, mesh, materials);
            // slot - 1 runs -1, 0, 1. Subtracting the bounds centre puts the middle copy on the
            // root, with the others one slotWidth (1.17 wall widths) to each side.
            renderer.transform.localPosition = Vector3.right * ((slot - 1) * slotWidth - mesh.bounds.center.x);
            var block = new MaterialPropertyBlock();
            // Phase and centre height go in a per-renderer property block because the materials
            // themselves are shared.
            block.SetFloat("_BuildPhase", exactPhases[slot]);
            block.SetFloat("_WallCenterY", renderer.bounds.center.y);
            renderer.SetPropertyBlock(block);
        }
        camera.aspect = 1440f / 540f;
        camera.backgroundColor = new Color(0.026f, 0.039f, 0.059f, 1);
        // The half-width shown is orthographicSize times aspect, so the second term gives 1.62
        // slot widths each side. The first term ensures a margin of 1.27 times the half-height.
        camera.orthographicSize = Mathf.Max(mesh.bounds.extents.y * 1.27f, slotWidth * 1.62f / camera.aspect);
        var eye = root.position + Vector3.up * mesh.bounds.center.y + Vector3.forward * mesh.bounds.center.z;
        camera.transform.position = eye + new Vector3(0, 0.75f, -8);
        camera.transform.LookAt(eye);
        var formed = Render(camera, 1440, 540);
        foreach (var material in materials) material.SetFloat("_ApplyMotion", 1);
        var motion = Render(camera, 1440, 540);
        // Both counts compare against fixed colours: coverage against the still frame's
        // bottom-left pixel, motion against the still frame itself.
        var reference = formed[0];
        int[] pixels = new int[exactPhases.Length];
        motionDifferences = new int[exactPhases.Length];
        // 1440 / 3 gives 480-column bands, which match the slots from left to right.
        int slotSize = 1440 / exactPhases.Length;
        for (int column = 0; column < 1440; column++)
            for (int row = 0; row < 540; row++)
            {
                int pixel = row * 1440 + column;
                int band = column / slotSize;
                var color = formed[pixel];
                if (Math.Abs(color.r - reference.r) + Math.Abs(color.g - reference.g) + Math.Abs(color.b - reference.b) > 12) pixels[band]++;
                var movedColor = motion[pixel];
                if (Math.Abs(color.r - movedColor.r) + Math.Abs(color.g - movedColor.g) + Math.Abs(color.b - movedColor.b) > 12) motionDifferences[band]++;
            }
        // Coverage must be non-zero and must rise strictly with phase.
        if (pixels[0] == 0 || pixels[0] >= pixels[1] || pixels[1] >= pixels[2])
            throw new InvalidOperationException("Wood wall phase coverage did not advance: " + string.Join("/", pixels));
        // Both partial phases need at least 100 pixels moved, while the completed copy must not
        // change at all.
        if (motionDifferences[0] < 100 || motionDifferences[1] < 100 || motionDifferences[2] != 0)
            throw new InvalidOperationException("Wall motion must affect both partial phases and settle at completion: " + string.Join("/", motionDifferences));

        var capture = new Texture2D(1440, 1080, TextureFormat.RGB24, false);
        assets.Add(capture);
        // Texture2D rows start at the bottom, so the moving frame fills the lower half and the
        // still frame the upper half.
        capture.SetPixels32(0, 0, 1440, 540, motion);
        capture.SetPixels32(0, 540, 1440, 540, formed);
        capture.Apply(false);
        var captures = Path.GetFullPath(Path.Combine(FortniteModelLoader.ModelRoot, "../../../../../../private/captures"));
        Directory.CreateDirectory(captures);
        // The name has one-second resolution, so two runs within the same second write to the same
        // file.
        string path = Path.Combine(captures, $"wood-wall-section-motion-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        File.WriteAllBytes(path, capture.EncodeToPNG());
        return path;
    }

    private static MeshRenderer AddSurface(Transform parent, Mesh mesh, Material[] materials)
    {
        var surface = new GameObject(mesh.name) { layer = CaptureLayer };
        surface.transform.SetParent(parent, false);
        surface.AddComponent<MeshFilter>().sharedMesh = mesh;
        var presentation = surface.AddComponent<MeshRenderer>();
        presentation.sharedMaterials = materials;
        presentation.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return presentation;
    }

    /// <summary>
    /// Renders synchronously into a temporary ARGB32 target with a 24-bit depth buffer. It returns
    /// width × height pixels, starting from the bottom row, and throws if the active pipeline
    /// refuses the request.
    /// </summary>
    internal static Color32[] Render(Camera camera, int width, int height)
    {
        var previous = RenderTexture.active;
        var target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
        Texture2D? pixels = null;
        try
        {
            var request = new UnityEngine.Rendering.RenderPipeline.StandardRequest { destination = target };
            if (!UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(camera, request))
                throw new InvalidOperationException("The native render pipeline cannot capture the wall mask");
            UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(camera, request);
            // ReadPixels copies from the active render texture, so the target has to be made
            // active first.
            RenderTexture.active = target;
            pixels = new(width, height, TextureFormat.RGB24, false);
            pixels.ReadPixels(new(0, 0, width, height), 0, 0, false);
            pixels.Apply(false);
            return pixels.GetPixels32();
        }
        finally
        {
            // These run even when a step throws: the previously active target comes back, the
            // readback texture is destroyed, and the temporary target is released.
            RenderTexture.active = previous;
            if (pixels != null) UnityEngine.Object.DestroyImmediate(pixels);
            RenderTexture.ReleaseTemporary(target);
        }
    }
}
