/*
 * Renders three native chest models and a cube wearing a real luggage material inside a copy of a
 * native `FogSphere`, using the main camera moved to a fixed lab pose. `Run` saves camera, URP and
 * global fog state, captures the scene with the chests' `DepthNormalsOnly` passes off and then
 * restored, and measures how much background shows through each subject. It restores everything in
 * `finally`. `CapturePixels` reads back a PNG written by `LabSceneCapture` and relies on its
 * report format. `CheckOpacity` compares two captures at raycast-confirmed interior pixels and
 * assumes 1280×720 pixel arrays.
 */
namespace PeakFortnite.Runtime;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>Renders native PEAK fog around native chest occluders and measures foreground opacity. Before captures run without the subject depth-normal passes; after captures restore them.</summary>
internal static class LabFogComparison
{
    internal static string Run()
    {
        LabAudioSilence.Validate();
        // Needs batch mode plus a live local character and main camera; otherwise it throws before
        // any objects are created.
        if (!Application.isBatchMode || Character.localCharacter == null || MainCamera.instance == null) throw new InvalidOperationException("Use the isolated native graphics lab");
        GameObject subjects = new("Private native fog comparison");
        GameObject settingsBackup = new("Native camera settings backup");
        Camera source = MainCamera.instance.GetComponent<Camera>();
        bool originalCameraEnabled = source.enabled;
        // A disabled scratch camera holds a full settings copy so `finally` can restore FOV, clip
        // planes, aspect and clear settings with one `CopyFrom`.
        Camera cameraBackup = settingsBackup.AddComponent<Camera>();
        cameraBackup.CopyFrom(source);
        cameraBackup.enabled = false;
        Pose original = new(source.transform.position, source.transform.rotation);
        Camera camera = source;
        // Found by type name and driven through reflection; `First` throws if the camera has no
        // such component.
        Component urp = source.GetComponents<Component>().First(c => c != null && c.GetType().Name == "UniversalAdditionalCameraData");
        PropertyInfo renderPostProcessing = urp.GetType().GetProperty("renderPostProcessing");
        object originalPostProcessing = renderPostProcessing.GetValue(urp);
        PropertyInfo volumeTrigger = urp.GetType().GetProperty("volumeTrigger");
        object originalVolumeTrigger = volumeTrigger.GetValue(urp);
        settingsBackup.transform.position = original.position;
        // Only when no trigger was set does the backup object, placed at the original camera
        // position, become the volume trigger, so local volumes keep blending as if the camera had
        // not moved.
        volumeTrigger.SetValue(urp, originalVolumeTrigger ?? settingsBackup.transform);
        // Presentation-only private frustum; original camera settings and objects are restored in finally.
        Transform cameraTransform = source.transform;
        cameraTransform.SetPositionAndRotation(new Vector3(940f, 2570f, 940f), Quaternion.identity); camera.fieldOfView = 60f; camera.nearClipPlane = .03f; camera.farClipPlane = 1000f; camera.aspect = 16f / 9f;
        Light reference = subjects.AddComponent<Light>(); reference.type = LightType.Directional; reference.intensity = 4f; subjects.transform.rotation = Quaternion.Euler(35f, -35f, 0f);
        Dictionary<Material,bool> depthPasses = new();
        List<Collider> colliders = new();
        // Global fog values, built-in fog and eye blinking are saved here because the steps below
        // change them and `finally` puts them back.
        float originalFogEnabled = Shader.GetGlobalFloat("FogEnabled"); float originalSphereSize = Shader.GetGlobalFloat("_FogSphereSize"); bool unityFog = RenderSettings.fog; float originalSurfaceFog = Shader.GetGlobalFloat("USEFOG"); Vector4 originalFogCenter = Shader.GetGlobalVector("FogCenter"); Action cleanupBlink = ChestValidationCapture.DisableEyeBlink();
        try
        {
            // With the identity rotation set above, `viewFlat` is +Z and `viewRight` is +X.
            Vector3 viewFlat = Vector3.ProjectOnPlane(cameraTransform.forward, Vector3.up).normalized, viewRight = Vector3.Cross(Vector3.up, viewFlat);
            string[] chestSources = {"Chest_Mark_III","SM_Lama_Pinata_InGame","Rare_Chest_Mark_II"};
            for (int i=0;i<chestSources.Length;i++)
            {
                GameObject chest = ChestModelPool.Instantiate(chestSources[i], subjects.transform);
                Renderer renderer = chest.GetComponent<Renderer>(); MeshCollider collider = chest.AddComponent<MeshCollider>(); collider.sharedMesh = chest.GetComponent<MeshFilter>().sharedMesh; colliders.Add(collider);
                // For i = 0, 1, 2 the lateral offsets are -1.6, 0 and +1.6. Each chest sits 6
                // units ahead and 0.65 below the camera, facing it.
                chest.transform.rotation = Quaternion.LookRotation(-viewFlat); chest.transform.position = cameraTransform.position + viewFlat * 6f + viewRight * ((i - 1) * 1.6f) - Vector3.up * .65f;
                // A material shared by several chests is recorded once, so its original pass state
                // is not overwritten.
                foreach (Material material in renderer.sharedMaterials) if (material.FindPass("DepthNormalsOnly") >= 0 && !depthPasses.ContainsKey(material)) depthPasses.Add(material, material.GetShaderPassEnabled("DepthNormalsOnly"));
            }
            // Picks the first non-respawn `Luggage` whose `MeshRenderer` is not under an
            // `ImportedModelLifetime` and has a material. `First` throws if there is none.
            Material realLuggageMaterial = Resources.FindObjectsOfTypeAll<Luggage>().Where(c=>!(c is RespawnChest)&&c.GetComponentsInChildren<MeshRenderer>(true).Any(r=>r.GetComponentInParent<ImportedModelLifetime>()==null&&r.sharedMaterial!=null)).First().GetComponentsInChildren<MeshRenderer>(true).Where(r=>r.GetComponentInParent<ImportedModelLifetime>()==null&&r.sharedMaterial!=null).First().sharedMaterial;
            // The cube sits at lateral +3.2, beside the third chest. Its collider joins the list
            // so it is measured like the chests.
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube); colliders.Add(cube.GetComponent<Collider>()); cube.transform.SetParent(subjects.transform,false); cube.transform.position=cameraTransform.position+viewFlat*6f+viewRight*3.2f-Vector3.up*.30f; cube.transform.localScale=Vector3.one*.7f; cube.GetComponent<Renderer>().sharedMaterial=realLuggageMaterial;
            if (depthPasses.Count == 0) throw new InvalidOperationException("Source depth/normal passes are unavailable");
            // A 9-unit fog sphere centred on the lab camera puts the subjects, 6 units out, inside
            // it.
            Shader.SetGlobalFloat("FogEnabled", 1f); Shader.SetGlobalFloat("_FogSphereSize", 9f); Shader.SetGlobalVector("FogCenter", cameraTransform.position);
            GameObject fogObject = GameObject.CreatePrimitive(PrimitiveType.Sphere); fogObject.name = "Native PEAK fog volume fixture"; UnityEngine.Object.DestroyImmediate(fogObject.GetComponent<Collider>());
            // Prefers instances in a valid scene, then active ones; only entries with a
            // `MeshFilter` qualify.
            FogSphere native = Resources.FindObjectsOfTypeAll<FogSphere>().Where(s=>s.GetComponent<MeshFilter>()!=null).OrderByDescending(s=>s.gameObject.scene.IsValid()).ThenByDescending(s=>s.gameObject.activeInHierarchy).First();
            Material fogMaterial = native.GetComponent<Renderer>().sharedMaterial;
            Mesh fogMesh = native.GetComponent<MeshFilter>().sharedMesh;
            fogObject.layer = native.gameObject.layer;
            fogObject.GetComponent<MeshFilter>().sharedMesh = fogMesh;
            fogObject.transform.SetParent(subjects.transform,false);
            // This is the native fog's position expressed in the original camera's local frame.
            Vector3 nativeViewOffset = Quaternion.Inverse(original.rotation) * (native.transform.position - original.position);
            // A quad fog mesh keeps its pose relative to the camera. Any other mesh is centred on
            // the camera and scaled by 618.
            if (fogMesh.name == "Quad")
            {
                fogObject.transform.SetPositionAndRotation(cameraTransform.TransformPoint(nativeViewOffset), cameraTransform.rotation * Quaternion.Inverse(original.rotation) * native.transform.rotation);
                fogObject.transform.localScale = native.transform.lossyScale;
            }
            else
            {
                fogObject.transform.position = cameraTransform.position;
                fogObject.transform.localScale = Vector3.one * 618f;
            }
            Renderer fogRenderer = fogObject.GetComponent<Renderer>();
            fogRenderer.sharedMaterial = fogMaterial;
            // A property block sets fog centre, depth, padding and reveal on this renderer only,
            // leaving the shared native material unchanged.
            MaterialPropertyBlock fogProperties = new();
            fogProperties.SetVector("_FogCenter", cameraTransform.position);
            fogProperties.SetFloat("_FogDepth", 9f); fogProperties.SetFloat("_PADDING", 300f); fogProperties.SetFloat("_RevealAmount", 0f);
            fogRenderer.SetPropertyBlock(fogProperties);
            // The BEFORE capture runs with every recorded material's depth-normal pass disabled.
            foreach (Material material in depthPasses.Keys) { material.DisableKeyword("_PEAK_LEGACY_INPUTS"); material.SetShaderPassEnabled("DepthNormalsOnly", false); }
            string before=LabSceneCapture.Run(camera);
            // The AFTER capture runs with each material's recorded pass state put back.
            foreach (KeyValuePair<Material,bool> passState in depthPasses) { passState.Key.DisableKeyword("_PEAK_LEGACY_INPUTS"); passState.Key.SetShaderPassEnabled("DepthNormalsOnly", passState.Value); }
            string after=LabSceneCapture.Run(camera);
            // Disable post rendering and clear to black/white to measure how much of the background shows through each subject.
            PropertyInfo renderPP = urp.GetType().GetProperty("renderPostProcessing"); bool originalRenderPP=(bool)renderPP.GetValue(urp); CameraClearFlags originalClear=camera.clearFlags; Color originalBackground=camera.backgroundColor;
            // An opaque pixel reads the same over black and white clears, so a per-pixel
            // difference shows background leaking through.
            renderPP.SetValue(urp,false); camera.clearFlags=CameraClearFlags.SolidColor; camera.backgroundColor=Color.black; Color32[] dark=CapturePixels(camera); camera.backgroundColor=Color.white; Color32[] bright=CapturePixels(camera); string opacity=CheckOpacity(camera,colliders,dark,bright);
            // Compare native fog off/on.
            camera.backgroundColor=Color.black; fogObject.SetActive(false); Shader.SetGlobalFloat("FogEnabled",0f); Shader.SetGlobalFloat("USEFOG",0f); Color32[] noFixtureFogOff=CapturePixels(camera);
            // `assertUnchanged` makes any interior pixel that changes throw.
            // `requireBackgroundControl` is false, so no occlusion note is added.
            string fogControl=CheckOpacity(camera,colliders,dark,noFixtureFogOff,false,true);
            fogObject.SetActive(true); Shader.SetGlobalFloat("FogEnabled",1f); Shader.SetGlobalFloat("USEFOG",originalSurfaceFog);
            // Restore post rendering and clear settings, then capture with built-in fog off, with and without the fog volume.
            renderPP.SetValue(urp,originalRenderPP); camera.clearFlags=originalClear; camera.backgroundColor=originalBackground; RenderSettings.fog=false; string nativeFogOnly=LabSceneCapture.Run(camera);
            // Captures again with the fixture and both fog globals also off.
            fogObject.SetActive(false); Shader.SetGlobalFloat("FogEnabled",0f); Shader.SetGlobalFloat("USEFOG",0f); string nativeNoFogSphere=LabSceneCapture.Run(camera);
            return "PASS native fog comparison rendered (visual assessment required): "+depthPasses.Count+" source materials; native reference="+realLuggageMaterial.shader.name+" SSAO="+Shader.IsKeywordEnabled("_SCREEN_SPACE_OCCLUSION")+" DBuffer="+(Shader.IsKeywordEnabled ("_DBUFFER_MRT1")||Shader.IsKeywordEnabled("_DBUFFER_MRT2")||Shader.IsKeywordEnabled("_DBUFFER_MRT3"))+" queue="+ realLuggageMaterial.renderQueue +" sourceQueue="+depthPasses.Keys.First().renderQueue+" fogQueue="+fogMaterial.renderQueue+" fogLayer="+fogObject.layer+"; native sphere active="+native.gameObject.activeInHierarchy+" mesh="+fogMesh.name+" bounds="+fogMesh.bounds+" nativePosition="+native.transform.position+" nativeScale="+native.transform.lossyScale+" size="+native.currentSize+" center="+native.fogPoint+" fogViewOffset="+nativeViewOffset+" sourceShader="+fogMaterial.shader.name+"; builtinFog="+unityFog+" mode="+RenderSettings.fogMode+" start="+RenderSettings.fogStartDistance+" end="+RenderSettings.fogEndDistance+" density="+RenderSettings.fogDensity+"; actual native camera with its child renderers/hooks; original volume settings.\n"+opacity+"\nFOG_ON_VS_OFF "+fogControl+"\nBEFORE "+before+"\nAFTER "+after+"\nNATIVE_FOG_ONLY "+nativeFogOnly+"\nNO_SPHERE_FOG "+nativeNoFogSphere;
        }
        finally
        {
            // Materials destroyed meanwhile are skipped by the null check. The rest get their
            // recorded pass state back even if a capture threw.
            foreach (var passState in depthPasses) if (passState.Key != null) { passState.Key.SetShaderPassEnabled("DepthNormalsOnly", passState.Value); passState.Key.DisableKeyword("_PEAK_LEGACY_INPUTS"); }
            Shader.SetGlobalFloat("FogEnabled", originalFogEnabled); Shader.SetGlobalFloat("_FogSphereSize", originalSphereSize); Shader.SetGlobalVector("FogCenter", originalFogCenter);
            RenderSettings.fog = unityFog; Shader.SetGlobalFloat("USEFOG", originalSurfaceFog);
            renderPostProcessing.SetValue(urp,originalPostProcessing); volumeTrigger.SetValue(urp,originalVolumeTrigger);
            // Copying back from the backup undoes the FOV, clip, aspect and clear changes. Enabled
            // state and pose are then set separately.
            source.CopyFrom(cameraBackup);
            source.enabled=originalCameraEnabled; source.transform.SetPositionAndRotation(original.position,original.rotation);
            cleanupBlink();
            // Destroying the root also removes the chests, cube, light and fog fixture parented
            // under it.
            UnityEngine.Object.DestroyImmediate(subjects); UnityEngine.Object.DestroyImmediate(settingsBackup);
        }
    }
    private static Color32[] CapturePixels(Camera camera)
    {
        string report=LabSceneCapture.Run(camera);
        // The file path is taken from after the first ": " up to the next ';'. For example,
        // "Saved: a.png; 1280x720" yields "a.png".
        string path=report.Substring(report.IndexOf(": ",StringComparison.Ordinal)+2).Split(';')[0];
        // The 2×2 size is only a placeholder, because `LoadImage` resizes the texture to the PNG.
        Texture2D texture=new(2,2,TextureFormat.RGB24,false);
        // `GetPixels32` returns a managed array, so the texture can be destroyed in `finally`
        // after returning.
        try { if (!ImageConversion.LoadImage(texture,File.ReadAllBytes(path),false)) throw new InvalidOperationException("Fog comparison readback failed"); return texture.GetPixels32(); }
        finally { UnityEngine.Object.DestroyImmediate(texture); }
    }
    private static string CheckOpacity(Camera camera,List<Collider> subjects,Color32[] dark,Color32[] bright,bool requireBackgroundControl=true,bool assertUnchanged=false)
    {
        // Syncs transforms so colliders placed this frame answer raycasts at their current
        // positions.
        Physics.SyncTransforms(); List<string> results=new();
        foreach (Collider subject in subjects)
        {
            int interior=0,changed=0;
            int maxDelta=0;
            // Samples every 4th pixel from 2, giving 319 × 179 points, on a grid that assumes a
            // 1280×720 capture.
            for(int y=2;y<718;y+=4)for(int x=2;x<1278;x+=4)
            {
                // Casts through the pixel centre and skips points where this subject is not hit
                // within 10 units.
                Ray ray=camera.ViewportPointToRay(new Vector3((x+.5f)/1280f,(y+.5f)/720f,0)); if(!subject.Raycast(ray,out RaycastHit hit,10f)) continue;
                // Mesh-collider hits with any barycentric coordinate below 0.08 lie near a
                // triangle edge and are skipped. Box-collider hits are always kept.
                if(!(subject is MeshCollider)||(hit.barycentricCoordinate.x>=.08f&&hit.barycentricCoordinate.y>=.08f&&hit.barycentricCoordinate.z>=.08f))
                {
                    // All nine rays at ±2 pixels must also hit, which drops points near the
                    // silhouette, where edge blending would mix in background.
                    bool neighborhood=true; for(int dy=-2;dy<=2;dy+=2)for(int dx=-2;dx<=2;dx+=2){RaycastHit sample; bool hitSample=subject.Raycast(camera.ViewportPointToRay(new Vector3((x+.5f+dx)/1280f,(y+.5f+dy)/720f,0)),out sample,10f); if(!hitSample)neighborhood=false;}
                    if(!neighborhood) continue;
                    // Rows in `GetPixels32` start at the bottom, as viewport y does, so `y*1280+x`
                    // addresses the same pixel. The delta is the largest per-channel difference.
                    int index=y*1280+x; Color32 a=dark[index],b=bright[index]; int delta=Math.Max(Math.Abs(a.r-b.r),Math.Max(Math.Abs(a.g-b.g),Math.Abs(a.b-b.b)));
                    // A difference above 2 counts as background-sensitive. For example, (10,10,10)
                    // against (10,14,10) gives 4, which counts.
                    interior++; maxDelta=Math.Max(maxDelta,delta); if(delta>2)changed++;
                }
            }
            // Fewer than 5 interior samples means the subject is too small or off-screen to judge,
            // so the run fails.
            if(interior<5) throw new InvalidOperationException("Insufficient source opacity samples: "+subject.name+"="+interior);
            if(assertUnchanged && changed>0) throw new InvalidOperationException("Native fog changed clear foreground surface pixels: "+subject.name+"="+changed+" of "+interior+", max RGB delta="+maxDelta);
            results.Add(subject.name+": interior="+interior+", background-sensitive="+changed+", max RGB delta="+maxDelta);
        }
        // Pixel (20,20) near the bottom-left corner is the control, using red only. Under 10 means
        // the clear colour barely reaches it, and the note is added only when
        // `requireBackgroundControl` is set.
        int backgroundDelta=Math.Abs(dark[20*1280+20].r-bright[20*1280+20].r); return "Measured foreground pixels in native renderer (background control delta="+backgroundDelta+(requireBackgroundControl&&backgroundDelta<10?", background itself occluded by native fog":"")+"): "+string.Join("; ",results);
    }
}
