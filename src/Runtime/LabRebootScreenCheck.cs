/*
 * Verifies a reboot van's screen material and closing flash by comparing them with imported source
 * data, reading back shader property blocks and rendering GPU captures. Both entry points drive
 * the van's screen through Observe calls at fixed clocks with a four-second duration. After each
 * step they check which effects, sprites and phases are active, and each failed expectation throws
 * InvalidOperationException. A passing run returns a summary string. Both methods end, pass or
 * fail, by observing the screen at Time.time with the cast and spent flags cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace PeakFortnite.Runtime {

    /// <summary>
    /// Checks the reboot van's original screen material and closing flash against their source
    /// bindings, phase mapping and timing, using isolated GPU captures.
    /// </summary>
    internal static class LabRebootScreenCheck {

        /// <summary>
        /// Walks the closing flash through cast, cancel, completion and expiry, then returns the
        /// two capture results. The clocks are set relative to completion at 102: 102.045 reads
        /// mid-flicker values, 102.2 and 102.26 bracket the sprite lifetimes, and 104.01 falls just
        /// past two seconds later.
        /// </summary>
        internal static string CheckClosingFlash(RebootVanPresentation van, GameObject floor, GameObject wall) {
            RebootClosingFlash flash = van.ClosingFlash;
            // The flash must sit 3.72 units above its parent in local space, within a 0.001
            // tolerance.
            if (flash == null || Mathf.Abs(flash.transform.localPosition.y - 3.72f) > .001f)
                throw new InvalidOperationException("Original closing flash attachment missing");
            Mesh spriteMesh = flash.GetComponentInChildren<MeshFilter>(true).sharedMesh;
            // A second flash is created under the same parent only to prove that a fresh instance
            // starts inactive and shares the existing sprite mesh. The finally block destroys it
            // even when the check throws.
            RebootClosingFlash unused = RebootClosingFlash.Create(flash.transform.parent);
            try {
                if (unused.gameObject.activeSelf ||
                    unused.GetComponentsInChildren<MeshFilter>(true).Any(filter => filter.sharedMesh != spriteMesh))
                    throw new InvalidOperationException("An unused closing flash did not reuse the shared sprite mesh");
            } finally {
                UnityEngine.Object.DestroyImmediate(unused.gameObject);
            }
            // Samples of the scale curve: with the first argument 0, the scale rises from 1 at
            // second argument 0 to 3 at 100. At .3 and 50 it is back to 1, and at .6 it is
            // effectively zero.
            if (Mathf.Abs(RebootClosingFlash.LineFlashScale(0f, 0f) - 1f) > .001f ||
                Mathf.Abs(RebootClosingFlash.LineFlashScale(0f, 100f) - 3f) > .001f ||
                Mathf.Abs(RebootClosingFlash.LineFlashScale(.3f, 50f) - 1f) > .001f ||
                RebootClosingFlash.LineFlashScale(.6f, 0f) > .001f)
                throw new InvalidOperationException("Closing flash does not follow the source burst and camera-distance curves");

            try {
                van.Screen.Observe(100f, false, true, 1f, 4f);
                Renderer[] sprites;
                MaterialPropertyBlock properties;
                RebootClosingEffects effects = flash.Effects;
                // Compares every active surface of a named effect kind with the mesh prepared from
                // the named model. An empty surface list counts as a failure.
                void CheckMesh(string kind, string model) {
                    Mesh original = ChestModelPool.Prepare(model, null).GetComponent<MeshFilter>().sharedMesh;
                    Renderer[] surfaces = effects.ActiveSurfaces(kind);
                    if (surfaces.Length == 0 ||
                        surfaces.Any(renderer => renderer.GetComponent<MeshFilter>().sharedMesh != original))
                        throw new InvalidOperationException("Closing effect did not bind the original " + model);
                }
                // Reads sprites and properties, which are only assigned after the completion step,
                // so it must not be called earlier. Light001 expects lightFloor as the flicker x
                // and every other layer expects otherFloor. All layers need a y of 2 and the hot
                // center flare shader.
                void CheckFlicker(float lightFloor, float otherFloor) {
                    foreach (Renderer sprite in sprites) {
                        sprite.GetPropertyBlock(properties);
                        Vector4 flicker = properties.GetVector(RebootClosingFlash.Flicker);
                        float expected = sprite.name == "Light001" ? lightFloor : otherFloor;
                        if (sprite.sharedMaterial.shader.name != "PeakFortnite/RebootHotCenterFlare" ||
                            Mathf.Abs(flicker.x - expected) > .001f || Mathf.Abs(flicker.y - 2f) > .001f)
                            throw new InvalidOperationException(
                                $"Source closing flash flicker binding differs for {sprite.name}: {flicker}");
                    }
                }

                // Right after the cast observation the flash object is active but has no sprites
                // yet. Embers, lights and the corona, cross flare and glow surfaces must already
                // run, while smoke stays at zero.
                if (effects == null || !flash.gameObject.activeSelf || flash.ActiveCount != 0 ||
                    effects.ActiveEmbers <= 0 || effects.ActiveSmoke != 0 || effects.ActiveLights <= 0 ||
                    effects.ActiveSurfaces("Corona").Length == 0 || effects.ActiveSurfaces("CrossFlare").Length == 0 ||
                    effects.ActiveSurfaces("Glow").Length == 0)
                    throw new InvalidOperationException("Cast did not start its rift emitters before the completion flash");
                CheckMesh("CrackSpline", "SM_Geode_Odd_Spline");
                CheckMesh("FloatingFrags", "SM_Geode_Floating_Frags");
                CheckMesh("Rift", "SM_Shard_Portal");
                // A later observation inside the same cast, with a fourth argument of 3.66, is
                // what brings up the residual electric arcs checked next.
                van.Screen.Observe(102.9f, false, true, 3.66f, 4f);
                CheckMesh("ElectricArcsResidual", "Sm_EnemySpawn_Lightning_Husk_01");
                // Observing at 101 with both flags false acts as a cancel, so the flash must
                // deactivate and every effect count must drop to zero.
                van.Screen.Observe(101f, false, false, 0f, 4f);
                if (flash.gameObject.activeSelf || effects.ActiveEmbers != 0 || effects.ActiveSmoke != 0 ||
                    effects.ActiveLights != 0)
                    throw new InvalidOperationException("Cancelled cast retained the closing effects");
                // Setting the second flag starts completion, which should spawn exactly three
                // sprites.
                van.Screen.Observe(102f, true, false, 0f, 4f);
                if (flash.ActiveCount != 3)
                    throw new InvalidOperationException("The completion transition did not spawn all three sprites");
                sprites = flash.SpriteLayers;
                properties = new MaterialPropertyBlock();
                CheckFlicker(.9f, .9f);

                // The effects root is hidden during the captures so the pixels come from the
                // sprite layers alone. The finally block restores it before the timing checks
                // continue.
                effects.Root.SetActive(false);
                int forward, reverse;
                try {
                    // The same flash is captured from two mirrored directions while Isolate is in
                    // force, with the floor and wall passed alongside the sprites.
                    using (LabRebootVanCheck.Isolate(van, sprites, new[]{floor, wall})) {
                        forward = ChestValidationCapture.Run(flash.gameObject, "Reboot-closing-flash",
                            new Vector3(.8f, .1f, -1f), 6f, 640, 100, 1.8f, null, null);
                        reverse = ChestValidationCapture.Run(flash.gameObject, "Reboot-closing-flash-reverse",
                            new Vector3(-.8f, .1f, 1f), 6f, 640, 100, 1.8f, null, null);
                    }
                } finally {
                    effects.Root.SetActive(true);
                }

                // At 45 milliseconds into completion, the Light001 flicker x is .475 and the
                // others are .63105464. By then nine smoke sprites and the shockwave mesh must
                // have started.
                van.Screen.Observe(102.045f, true, false, 0f, 4f);
                CheckFlicker(.475f, .63105464f);
                CheckMesh("ShockWave", "SM_Plasma_Mesh");
                if (effects.ActiveSmoke != 9)
                    throw new InvalidOperationException("Closing flash did not start the nine source smoke sprites");
                van.Screen.Observe(102.2f, true, false, 0f, 4f);
                // At 102.2 one of the three sprites has already ended, leaving two.
                if (flash.ActiveCount != 2)
                    throw new InvalidOperationException("Shorter source flash did not expire first");
                // By 102.26 all sprites have ended, while the flash object itself stays active for
                // the remaining effects.
                van.Screen.Observe(102.26f, true, false, 0f, 4f);
                if (flash.ActiveCount != 0 || !flash.gameObject.activeSelf)
                    throw new InvalidOperationException("Closing flash outlived the scaled sprite duration");
                // 104.01 is 2.01 seconds after completion at 102, so the flash and all smoke,
                // lights and embers must be gone.
                van.Screen.Observe(104.01f, true, false, 0f, 4f);
                if (flash.gameObject.activeSelf || effects.ActiveSmoke != 0 || effects.ActiveLights != 0 ||
                    effects.ActiveEmbers != 0)
                    throw new InvalidOperationException("Spent van retained the closing effects after their source duration");
                return $"closing effect=validated, 11 emitters, cast/cancel/expiry, original meshes and 3 flare bindings, isolated flash pixels={forward}/{reverse}";
            } finally {
                // Runs whether the checks pass or throw.
                van.Screen.Observe(Time.time, false, false, 0f, 4f);
            }
        }

        /// <summary>
        /// Checks the screen material on real geometry. The pass summary reports the number of
        /// Check calls made, including those inside Capture, and the count of pixels that changed
        /// between the early and late cast captures.
        /// </summary>
        internal static string Run(RebootVanPresentation van, GameObject floor, GameObject wall) {
            int checks = 0;
            // Every condition goes through this helper, so the reported counter matches the checks
            // actually evaluated.
            void Check(bool ok, string failure) { checks++; if (!ok) throw new InvalidOperationException(failure); }

            Check(van.Screen != null && van.Screen.SlotCount > 0, "Animated original screen material was not installed");
            Mesh sourceMesh = van.Surface.GetComponent<MeshFilter>().sharedMesh;
            Material[] materials = van.Surface.sharedMaterials;
            // The screen submesh index is the first material slot whose shader is the reboot
            // screen shader; -1 means no such slot exists.
            int slot = Array.FindIndex(materials, material =>
                material != null && material.shader.name == "PeakFortnite/RebootScreenURP");
            // The vertex color stream must cover every vertex, since the fixture mesh below copies
            // it unchanged.
            Check(slot >= 0 && sourceMesh.colors.Length == sourceMesh.vertexCount,
                "Original screen slot or vertex flip stream missing");
            int[] triangles = sourceMesh.GetTriangles(slot);
            Vector3[] vertices = sourceMesh.vertices;
            Check(triangles.Length != 0, "Original screen submesh has no triangles");
            Check(FortniteModelLoader.TryData("RebootVan", out SourceModel imported), "Original van UV data is unavailable");
            Vector2[] uv = sourceMesh.uv;
            HashSet<int> screenVertices = triangles.ToHashSet();
            // imported.UV is a flat array of u,v pairs, so vertex i reads indices 2i and 2i+1.
            // Only vertices referenced by the screen triangles have v flipped: an imported v of .2
            // must appear as .8 on the screen but stay .2 on the body. The u value must match
            // everywhere.
            Check(Enumerable.Range(0, uv.Length).All(index =>
                    Mathf.Approximately(uv[index].x, imported.UV[index * 2]) &&
                    Mathf.Approximately(uv[index].y, screenVertices.Contains(index)
                        ? 1f - imported.UV[index * 2 + 1] : imported.UV[index * 2 + 1])),
                "The screen must use the original vertical UV origin while leaving the van body unchanged");

            Texture2D decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            try {
                // The PNG is decoded into a linear RGBA32 texture without mipmaps so its pixels
                // can be compared exactly with the bound logo.
                Check(decoded.LoadImage(File.ReadAllBytes(Path.Combine(FortniteModelLoader.ModelRoot, "textures",
                    "T_Reboot_Logo_FX.png"))), "Original screen logo could not be decoded");
                Texture2D logo = materials[slot].GetTexture("_ScreenLogo") as Texture2D;
                Check(logo != null && logo.width == decoded.width && logo.height == decoded.height,
                    "Source screen logo binding changed");
                Color32[] sourcePixels = decoded.GetPixels32();
                Color32[] screenPixels = logo.GetPixels32();
                // Rows are compared as one int per Color32 pixel, with row y of the decoded file
                // matched against row height-1-y of the bound logo. For a 256-row logo, row 0
                // pairs with row 255, and any mismatching pixel fails the check.
                Check(Enumerable.Range(0, logo.height).All(y =>
                        MemoryMarshal.Cast<Color32, int>(sourcePixels.AsSpan(y * logo.width, logo.width)).SequenceEqual(
                            MemoryMarshal.Cast<Color32, int>(screenPixels.AsSpan((logo.height - 1 - y) * logo.width, logo.width)))),
                    "Screen logo samples must use the same top-left origin as the original sweep");
            } finally {
                UnityEngine.Object.DestroyImmediate(decoded);
            }

            // The fixture renders only the screen submesh with the shared screen material, so
            // captures and property blocks reflect the screen alone.
            Mesh screenMesh = new Mesh { name = "Private original screen submesh" };
            GameObject root = new GameObject("Private original screen material fixture");
            try {
                root.transform.SetParent(van.Surface.transform, false);
                // Vertices are assigned before triangles because Unity rejects triangle indices
                // beyond the current vertex count. All vertex streams are copied whole so the
                // source indices stay valid.
                screenMesh.vertices = vertices;
                screenMesh.normals = sourceMesh.normals;
                screenMesh.tangents = sourceMesh.tangents;
                screenMesh.uv = sourceMesh.uv;
                screenMesh.colors = sourceMesh.colors;
                screenMesh.triangles = triangles;
                // Bounds start at the first screen vertex with zero size and grow over the screen
                // vertices only, leaving the unused van vertices out.
                Bounds bounds = new Bounds(vertices[triangles[0]], Vector3.zero);
                foreach (int index in triangles)
                    bounds.Encapsulate(vertices[index]);
                screenMesh.bounds = bounds;
                root.AddComponent<MeshFilter>().sharedMesh = screenMesh;
                MeshRenderer renderer = root.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = RebootScreen.SharedMaterial;
                RebootScreen screen = RebootScreen.Create(null, renderer);

                // Applies a phase and clock, renders the fixture to a file under the given label,
                // then decodes that file back into pixels. The decode goes through Check, so it
                // also adds to the count.
                Color32[] Capture(string label, RebootScreen.ScreenPhase phase, float clock, float started = 100f) {
                    screen.Apply(phase, clock, started, 4f);
                    ChestValidationCapture.Run(root, label, new Vector3(1f, .1f, -.25f), 6f, 768,
                        phase == RebootScreen.ScreenPhase.Spent ? 0 : 20, 3f, null, null);
                    Texture2D captured = new Texture2D(2, 2, TextureFormat.RGB24, false);
                    try {
                        Check(captured.LoadImage(File.ReadAllBytes(ChestValidationCapture.CapturePath(label))),
                            "Screen capture could not be decoded");
                        return captured.GetPixels32();
                    } finally {
                        UnityEngine.Object.DestroyImmediate(captured);
                    }
                }

                using (LabRebootVanCheck.Isolate(van, renderer, new[]{floor, wall})) {
                    Color32[] idle = Capture("Reboot-screen-idle", RebootScreen.ScreenPhase.Idle, 100f, 100f);
                    Color32[] early = Capture("Reboot-screen-casting-early", RebootScreen.ScreenPhase.Casting, 101f, 100f);
                    MaterialPropertyBlock properties = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(properties, 0);
                    // The cast start of 100 lands in _R5.z, and the .25 in _R6.z is the reciprocal
                    // of the 4-second duration. _R8.z stays 0 while casting.
                    Check(properties.GetVector("_R5").z == 100f &&
                        Mathf.Abs(properties.GetVector("_R6").z - .25f) < 1e-5f &&
                        properties.GetVector("_R8").z == 0f,
                        "Screen did not bind source start time/duration and idle spawning flag");
                    Color32[] late = Capture("Reboot-screen-casting-late", RebootScreen.ScreenPhase.Casting, 103f, 100f);
                    int changed = 0;
                    // A pixel counts as changed when its summed channel difference exceeds 5. For
                    // example, early (10,20,30) against late (12,22,33) differs by 7 and counts.
                    // Both captures have the same size, so the arrays line up index by index.
                    for (int index = 0; index < early.Length; index++) {
                        if (Math.Abs(early[index].r - late[index].r) + Math.Abs(early[index].g - late[index].g) +
                            Math.Abs(early[index].b - late[index].b) > 5)
                            changed++;
                    }
                    Check(changed > 30, "Original screen did not animate with the source game clock");
                    Capture("Reboot-screen-completing", RebootScreen.ScreenPhase.Completing, 104f, 100f);
                    renderer.GetPropertyBlock(properties, 0);
                    // The Completing phase must raise _R8.z to 1.
                    Check(properties.GetVector("_R8").z == 1f, "Completion did not set original Spawning parameter");
                    Color32[] spent = Capture("Reboot-screen-spent", RebootScreen.ScreenPhase.Spent, 110f, 100f);
                    long idleBlue = idle.Sum(pixel => (long)pixel.b);
                    long spentBlue = spent.Sum(pixel => (long)pixel.b);
                    // Summed blue over the whole idle capture must exceed the spent capture's sum
                    // by more than 1000.
                    Check(idleBlue > spentBlue + 1000L, "Native permanently spent mapping did not turn off screen emission");

                    // Replays on the fixture screen the same cast, cancel, complete and spent
                    // sequence used on the van, checking the phase Observe maps each step to.
                    screen.Observe(100f, false, true, 1f, 4f);
                    Check(screen.Phase == RebootScreen.ScreenPhase.Casting, "Native cast mapping did not begin");
                    screen.Observe(101f, false, false, 0f, 4f);
                    Check(screen.Phase == RebootScreen.ScreenPhase.Idle, "Native cast cancellation did not restore idle");
                    screen.Observe(102f, true, false, 0f, 4f);
                    Check(screen.Phase == RebootScreen.ScreenPhase.Completing, "Native spent transition did not begin completion");
                    screen.Observe(104.01f, true, false, 0f, 4f);
                    Check(screen.Phase == RebootScreen.ScreenPhase.Spent, "Source two-second completion cleanup did not finish");

                    // The idle logo reads the van screen's timing: a cast observed at clock 100
                    // must give a hologram z of 99 and a w equal to the 4-second duration.
                    van.Screen.Observe(100f, false, true, 1f, 4f);
                    van.IdleLogo.SetAge(2f);
                    van.IdleLogo.Surface.GetPropertyBlock(properties);
                    Check(properties.GetVector("_HoloDynamic").z == 99f && properties.GetVector("_HoloDynamic").w == 4f,
                        "Blueprint hologram activation bindings did not follow native cast time/duration");
                    // After a cancel, the hologram z must return to 0.
                    van.Screen.Observe(101f, false, false, 0f, 4f);
                    van.IdleLogo.SetAge(2f);
                    van.IdleLogo.Surface.GetPropertyBlock(properties);
                    Check(properties.GetVector("_HoloDynamic").z == 0f,
                        "Interrupted interaction did not reset source hologram GameTime");
                    return $"PASS original screen: {checks} checks, {changed} changed GPU pixels; source textures/vertex flip, cast/cancel/complete/spent mapping; Unity rendering/native timing are adaptations";
                }
            } finally {
                // Resets the van screen even on failure, then destroys the fixture object and its
                // mesh.
                van.Screen.Observe(Time.time, false, false, 0f, 4f);
                UnityEngine.Object.DestroyImmediate(root);
                // The mesh was created separately and assigned as sharedMesh, so destroying root
                // does not free it.
                UnityEngine.Object.DestroyImmediate(screenMesh);
            }
        }
    }
}
