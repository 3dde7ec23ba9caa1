/*
 * Builds and poses a blueprint held-item view model that only the local player sees. Each Tick
 * decides whether the tool may show, creates the visuals on demand and places them in front of the
 * camera or at the player's right hand. The paper comes from the first source that works: a pooled
 * tool model, then a prefab from an AssetBundle file beside the assembly, then a placeholder sheet
 * whose mesh and texture are built in code. A pencil is a separate object. The objects, bundle,
 * materials, meshes and texture are released together when the scene changes or on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Holds at most one set of visuals at a time; _root is non-null only between CreateVisuals and
    /// DestroyVisuals, and every pose method relies on that.
    /// </summary>
    public sealed class BlueprintTool : IDisposable
    {
        /// <summary>
        /// Fixed world scale for the pencil, which does not follow VisualScale the way the paper
        /// does.
        /// </summary>
        private const float PencilVisualScale = 1.45f;
        private GameObject _root;
        private GameObject _pencil;
        private Transform _camera;
        private Transform _mount;
        private bool _thirdPerson;
        /// <summary>
        /// True for either the pooled paper or the bundle prefab; it selects the camera-relative
        /// third-person offset instead of the placeholder's hand offset.
        /// </summary>
        private bool _importedPrefab;
        /// <summary>
        /// Set only when the pooled paper model is used, and passed on to the socket sampler.
        /// </summary>
        private bool _sourcePaper;
        /// <summary>
        /// Visibility verdict from the latest Tick; RefreshRenderPose does nothing while it is
        /// false.
        /// </summary>
        private bool _canShow;
        private AssetBundle _bundle;
        private Texture2D _plan;
        private string _scene;
        private int _sceneHandle;
        private bool _disposed;
        /// <summary>
        /// Materials and meshes made here are owned by this instance and destroyed in
        /// DestroyVisuals; pooled or bundle assets are not tracked in these lists.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();
        private readonly List<Mesh> _meshes = new List<Mesh>();

        public bool Equipped { get; private set; }

        /// <summary>
        /// Records the scene at construction so the first Tick in the same scene does not see a
        /// scene change and rebuild.
        /// </summary>
        public BlueprintTool()
        {
            Scene scene = SceneManager.GetActiveScene();
            _scene = scene.name;
            _sceneHandle = (int)scene.handle;
        }

        /// <summary>
        /// Unequipping hides the objects at once instead of waiting for the next Tick; equipping
        /// shows nothing until Tick runs.
        /// </summary>
        public void SetEquipped(bool value)
        {
            if (_disposed) return;
            Equipped = value;
            if (!value && _root != null) _root.SetActive(false);
            if (!value && _pencil != null) _pencil.SetActive(false);
        }

        public void Tick(bool canAct)
        {
            if (_disposed) return;
            Scene current = SceneManager.GetActiveScene();
            string currentName = _scene;
            // A scene name is only taken from the active scene when its handle differs, so
            // reloading under the same handle never counts as a change.
            if (current.handle != (SceneHandle)_sceneHandle)
            {
                _sceneHandle = (int)current.handle;
                currentName = current.name;
            }
            // A new scene name throws away every visual, so objects parented under the old scene's
            // camera or hand are not reused.
            if (_scene != currentName) { _scene = currentName; DestroyVisuals(); }

            // Showing needs equipment, the caller's permission, a main camera and no loading
            // screen; any one failing hides both objects and skips posing.
            bool visible = Equipped && canAct && MainCamera.instance != null && !LoadingScreenHandler.loading;
            _canShow = visible;
            if (!visible)
            {
                if (_root != null) _root.SetActive(false);
                if (_pencil != null) _pencil.SetActive(false);
                return;
            }

            Transform camera = MainCamera.instance.transform;
            // Visuals are built lazily on the first visible Tick; DestroyVisuals first clears any
            // leftover owned assets from a root that was destroyed elsewhere.
            if (_root == null)
            {
                DestroyVisuals();
                CreateVisuals(camera);
            }
            ApplyRenderPose(camera);
        }

        private void ApplyRenderPose(Transform camera)
        {
            UpdateMount(camera);
            _root.SetActive(true);
            Camera cameraComponent = camera.GetComponent<Camera>();
            // Keeps the first-person paper just beyond the near clip plane: a near plane of 0.3
            // gives max(0.76, 0.75) = 0.76, while 0.5 gives 0.95.
            float nearPlanes = Mathf.Max(0.76f, cameraComponent != null ? cameraComponent.nearClipPlane + 0.45f : 0.76f);
            // Stick magnitude clamped to 0..1 scales the walking bob; standing still gives 0 and
            // no sway.
            float movement = Character.localCharacter != null && Character.localCharacter.input != null
                ? Mathf.Clamp01(Character.localCharacter.input.movementInput.magnitude) : 0f;
            float elapsed = Time.unscaledTime;
            (Pose? sourcePaper, Pose? sourcePencil) = ToolPoseRig.SampleBlueprintSockets(
                _sourcePaper, Mathf.Clamp(VisualScale, .5f, 3f), _pencil != null, PencilVisualScale);
            // A paper pose returned by the socket sampler overrides both built-in placements.
            if (sourcePaper is Pose sourcePose)
                _root.transform.SetPositionAndRotation(sourcePose.position, sourcePose.rotation);
            else if (_thirdPerson)
            {
                if (_importedPrefab)
                {
                    // Turns the imported model to face back toward the camera, then shifts it so a
                    // scaled point on the model, not its pivot, sits at the hand.
                    Quaternion rotation = camera.rotation * Quaternion.Euler(12, 180, 0);
                    _root.transform.rotation = rotation;
                    _root.transform.position = _mount.position
                        - rotation * (new Vector3(-.205f, 0, .02f) * Mathf.Clamp(VisualScale, .5f, 3f));
                }
                else
                {
                    // The placeholder is tilted in the hand's local space and offset by its scaled
                    // half-width so one rolled edge rests in the palm.
                    Quaternion rotation = Quaternion.Euler(78, 0, -5);
                    _root.transform.localPosition = new Vector3(.015f, .01f, .04f)
                        - rotation * (new Vector3(-.34f, 0, 0) * Mathf.Clamp(VisualScale, .5f, 3f));
                    _root.transform.localRotation = rotation;
                }
            }
            else
            {
                // First-person bob: at full movement x sways ±0.006 at 6.5 rad/s and y ±0.004 at
                // 13 rad/s, twice as fast; the roll sway of ±0.4 degrees runs even when standing.
                _root.transform.localPosition = new Vector3(
                    .025f + Mathf.Sin(elapsed * 6.5f) * .006f * movement,
                    -.31f + Mathf.Sin(elapsed * 13f) * .004f * movement,
                    nearPlanes);
                _root.transform.localRotation = Quaternion.Euler(16, 177, -4 + Mathf.Sin(elapsed * 1.4f) * .4f);
            }
            // Scale is set after the pose and uses the same 0.5 to 3 clamp as the offsets, so a
            // VisualScale of 5 renders as 3.
            ToolHandMountLateUpdate.SetWorldScale(_root.transform, Mathf.Clamp(VisualScale, .5f, 3f));
            ApplyPencilPose(camera, sourcePencil);
        }

        private void ApplyPencilPose(Transform camera, Pose? sourcePose)
        {
            if (_pencil == null) return;
            _pencil.SetActive(true);
            Transform hand = null;
            // The pencil's hand lookup uses the right-arm body part and needs _thirdPerson already
            // set by UpdateMount earlier in the same pose pass.
            if (_thirdPerson && Character.localCharacter?.refs?.ragdoll != null
                && Character.localCharacter.refs.ragdoll.partDict.TryGetValue(BodypartType.Arm_R, out Bodypart arm))
                hand = arm.transform;
            Transform parent = hand != null ? hand : camera;
            // Reparented on every call with worldPositionStays false, so each branch below sets a
            // pose local to the new parent.
            _pencil.transform.SetParent(parent, false);
            if (sourcePose is Pose pencilPose) _pencil.transform.SetPositionAndRotation(pencilPose.position, pencilPose.rotation);
            else if (hand != null)
            {
                _pencil.transform.localPosition = Vector3.zero;
                _pencil.transform.localRotation = Quaternion.Euler(0, 0, -18);
            }
            else
            {
                _pencil.transform.localPosition = new Vector3(.32f, -.27f, .68f);
                _pencil.transform.localRotation = Quaternion.Euler(20, 0, 65);
            }
            ToolHandMountLateUpdate.SetWorldScale(_pencil.transform, PencilVisualScale);
            // Re-layered each call because the pencil can move between camera and arm.
            SetLayer(_pencil, camera.GetComponent<Camera>());
        }

        private void RefreshRenderPose()
        {
            // Callback entry for the mount component; it reapplies the pose only while the last
            // Tick allowed showing and the root still exists.
            if (_disposed || !_canShow || !Equipped || _root == null || MainCamera.instance == null) return;
            ApplyRenderPose(MainCamera.instance.transform);
        }

        private void CreateVisuals(Transform camera)
        {
            using LabIslandProfile.EditSample _ = new LabIslandProfile.EditSample(
                LabIslandProfile.EditStep.BlueprintCreate, true);
            _camera = camera;
            _root = new GameObject("Blueprint view model (local only)");
            _root.transform.SetParent(camera, false);
            // Hands the mount component this instance's RefreshRenderPose so it can repose the
            // visuals outside Tick.
            _root.AddComponent<ToolHandMountLateUpdate>().ApplyPose = RefreshRenderPose;
            // Pooled paper wins; only when it is missing is the bundle tried, and only when that
            // fails is the placeholder built.
            if (ChestModelPool.TryInstantiateTool("SK_Blueprint_Paper", _root.transform, out GameObject sourcePaper))
            {
                _importedPrefab = true;
                _sourcePaper = true;
            }
            else if (!TryImportedPrefab()) CreateDevelopmentPaper();
            // The pencil starts under the camera; its failure leaves _pencil null and the paper
            // still shows.
            ChestModelPool.TryInstantiateTool("Pencil", camera, out _pencil);
            RemovePhysics(_root);
            // Shadows are disabled and culling is switched off so the thin sheet stays visible
            // from either side.
            foreach (Renderer renderer in _root.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)CullMode.Off);
                    if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", (float)CullMode.Off);
                    material.doubleSidedGI = true;
                }
            }
            SetLayer(_root, camera.GetComponent<Camera>());
        }

        private void UpdateMount(Transform camera)
        {
            _camera = camera;
            Transform hand = null;
            // Third person is inferred from the camera rig: active and at least 0.7 units from its
            // pivot counts as a pulled-back camera.
            bool cameraIsBacked = ToolCameraRig.IsActive
                && Vector3.Distance(ToolCameraRig.CameraPosition, ToolCameraRig.PivotPosition) >= .7f;
            Character localCharacter = Character.localCharacter;
            if (cameraIsBacked && localCharacter != null && localCharacter.refs != null
                && localCharacter.refs.ragdoll != null
                && localCharacter.refs.ragdoll.partDict.TryGetValue(BodypartType.Hand_R, out Bodypart bodypart)
                && bodypart != null)
                hand = bodypart.transform;
            bool thirdPerson = hand != null;
            Transform mount = thirdPerson ? hand : camera;
            // Reparenting and re-layering happen only when the mount, the mode or the actual
            // parent changed, so a steady pose does no hierarchy work per frame.
            if (_mount != mount || _thirdPerson != thirdPerson || _root.transform.parent != mount)
            {
                _mount = mount;
                _thirdPerson = thirdPerson;
                _root.transform.SetParent(mount, false);
                SetLayer(_root, camera.GetComponent<Camera>());
            }
        }

        private bool TryImportedPrefab()
        {
            // The bundle is looked for in an assets folder beside the loaded assembly; a missing
            // directory or file returns false without logging.
            string directory = Path.GetDirectoryName(typeof(BlueprintTool).Assembly.Location);
            if (string.IsNullOrEmpty(directory)) return false;
            string path = Path.Combine(directory, "assets", "FortniteTools.bundle");
            if (!File.Exists(path)) return false;
            try
            {
                string revision = BundleRevision(path);
                // The header's engine revision must start with "6000." before Unity is asked to
                // load the file.
                if (!revision.StartsWith("6000.", StringComparison.Ordinal))
                    throw new InvalidDataException("Expected a Unity 6000 bundle; header revision is " + revision);
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null) throw new InvalidDataException("Unity rejected the tool bundle.");
                GameObject prefab = _bundle.LoadAsset<GameObject>("fortnite_blueprint");
                if (prefab == null)
                {
                    // When the short asset name fails, the full asset paths are scanned for the
                    // prefab file name, matched case-insensitively.
                    foreach (string name in _bundle.GetAllAssetNames())
                    {
                        if (name.EndsWith("/fortnite_blueprint.prefab", StringComparison.OrdinalIgnoreCase)
                            || name.Equals("fortnite_blueprint.prefab", StringComparison.OrdinalIgnoreCase))
                        { prefab = _bundle.LoadAsset<GameObject>(name); break; }
                    }
                }
                if (prefab == null) throw new InvalidDataException("Prefab fortnite_blueprint was not found in the bundle.");
                GameObject instance = UnityEngine.Object.Instantiate(prefab, _root.transform, false);
                instance.name = "Imported blueprint tool";
                _importedPrefab = true;
                Debug.Log("PEAK Building: blueprint prefab loaded from local Unity " + revision + " bundle.");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("PEAK Building: blueprint bundle could not be used; showing original development placeholder. " + ex.Message);
                // Any failure, including header read errors, unloads a partly loaded bundle so no
                // bundle is held while the placeholder is used.
                if (_bundle != null) { _bundle.Unload(true); _bundle = null; }
                return false;
            }
        }

        /// <summary>
        /// Reads the UnityFS header: signature, a 4-byte format number, then two zero-terminated
        /// strings, of which the second is returned.
        /// </summary>
        private static string BundleRevision(string path)
        {
            using FileStream stream = File.OpenRead(path);
            using BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
            if (NullString(reader, 20) != "UnityFS") throw new InvalidDataException("Expected UnityFS AssetBundle header.");
            byte[] formatBytes = reader.ReadBytes(4);
            if (formatBytes.Length != 4) throw new InvalidDataException("Truncated AssetBundle header.");
            // The format number is big-endian: bytes 00 00 00 08 give 8; only 6 to 9 inclusive are
            // accepted.
            uint format = ((uint)formatBytes[0] << 24) | ((uint)formatBytes[1] << 16)
                | ((uint)formatBytes[2] << 8) | formatBytes[3];
            if (format < 6 || format > 9) throw new InvalidDataException("Unsupported UnityFS format " + format);
            // The first header string is skipped; only the second one is checked by the caller.
            NullString(reader, 64);
            return NullString(reader, 64);
        }

        private static string NullString(BinaryReader reader, int limit)
        {
            // Collects bytes up to the first zero and decodes them as UTF-8; with no zero within
            // limit bytes it throws, and a short file throws from ReadByte.
            List<byte> bytes = new List<byte>();
            for (int index = 0; index < limit; index++)
            {
                byte value = reader.ReadByte();
                if (value == 0) return Encoding.UTF8.GetString(bytes.ToArray());
                bytes.Add(value);
            }
            throw new InvalidDataException("Invalid AssetBundle header string.");
        }

        private void CreateDevelopmentPaper()
        {
            // The placeholder texture and its materials are tracked in fields and lists so
            // DestroyVisuals can free them.
            _plan = DrawOriginalPlan();
            Material paper = NewMaterial("Original development blueprint paper", new Color(.97f, .99f, 1));
            if (paper.HasProperty("_BaseMap")) paper.SetTexture("_BaseMap", _plan);
            if (paper.HasProperty("_MainTex")) paper.SetTexture("_MainTex", _plan);
            if (paper.HasProperty("_Cull")) paper.SetFloat("_Cull", (float)CullMode.Off);
            // The sketch is a curved sheet while the two cylinders remain a separate paper roll.
            GameObject sheet = new GameObject("Original paper plan — DEVELOPMENT PLACEHOLDER");
            sheet.transform.SetParent(_root.transform, false);
            Mesh sheetMesh = PaperMesh();
            _meshes.Add(sheetMesh);
            sheet.AddComponent<MeshFilter>().sharedMesh = sheetMesh;
            sheet.AddComponent<MeshRenderer>().sharedMaterial = paper;
            Material blue = NewMaterial("Original blue paper roll", new Color(.12f, .36f, .62f));
            // The two cylinders sit at x = ±0.363, just past the sheet's ±0.36 edges, forming the
            // rolled ends.
            Primitive("Left rolled edge", PrimitiveType.Cylinder, new Vector3(-.363f, 0, .025f), new Vector3(.026f, .268f, .026f), Quaternion.identity, blue);
            Primitive("Right rolled edge", PrimitiveType.Cylinder, new Vector3(.363f, 0, .025f), new Vector3(.026f, .268f, .026f), Quaternion.identity, blue);
            Material pencil = NewMaterial("Original drafting pencil", new Color(.98f, .66f, .12f));
            Primitive("Drafting pencil", PrimitiveType.Cylinder, new Vector3(.325f, -.075f, -.028f), new Vector3(.009f, .13f, .009f), Quaternion.Euler(0, 0, -10), pencil);
            Material graphite = NewMaterial("Original graphite tip", new Color(.1f, .13f, .16f));
            Primitive("Pencil tip", PrimitiveType.Sphere, new Vector3(.302f, -.205f, -.028f), new Vector3(.012f, .021f, .012f), Quaternion.identity, graphite);
            Debug.Log("PEAK Building: original DEVELOPMENT blueprint placeholder active; no extracted Fortnite blueprint is installed.");
        }

        private Mesh PaperMesh()
        {
            // A 25 by 17 vertex grid (425 vertices) gives 24 by 16 quads, two triangles each, so
            // 2304 indices.
            Vector3[] vertices = new Vector3[17 * 25]; Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[16 * 24 * 6]; int cursor;
            for (int zIndex = 0; zIndex <= 16; zIndex++) for (int xIndex = 0; xIndex <= 24; xIndex++)
            {
                float u = xIndex / 24f; float v = zIndex / 16f;
                // The eighth power keeps the curl near zero across the middle and lifts only the
                // edges: u = 0 gives 0.028, u = 0.75 gives about 0.0001.
                float edgeCurl = Mathf.Pow(Mathf.Abs(u - .5f) * 2f, 8f) * .028f;
                float longitudinalCurl = Mathf.Sin(u * Mathf.PI * 2f + v * 1.8f) * .003f;
                int index = xIndex + zIndex * 25;
                // Vertices span 0.72 by 0.54 units centred on the root, with curl along local z.
                vertices[index] = new Vector3((u - .5f) * .72f, (v - .5f) * .54f, edgeCurl + longitudinalCurl);
                uvs[index] = new Vector2(u, v);
            }
            cursor = 0;
            for (int z = 0; z < 16; z++) for (int x = 0; x < 24; x++)
            {
                // Each quad joins a vertex, the one a row above (+25), its right neighbour, and
                // the right neighbour on the original row.
                int a = x + z * 25; int b = a + 25; int c = b + 1; int d = a + 1;
                triangles[cursor++] = a; triangles[cursor++] = b; triangles[cursor++] = c;
                triangles[cursor++] = a; triangles[cursor++] = c; triangles[cursor++] = d;
            }
            Mesh mesh = new Mesh { name = "Original curled blueprint sheet", vertices = vertices, uv = uvs, triangles = triangles };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        private Texture2D DrawOriginalPlan()
        {
            // 512 by 384 background: a major grid line every 64 pixels, a minor one every 16, and
            // a slight vertical colour ramp between them.
            Color[] pixels = new Color[512 * 384];
            for (int y = 0; y < 384; y++) for (int x = 0; x < 512; x++)
            {
                bool minor = x % 16 == 0 || y % 16 == 0;
                bool major = x % 64 == 0 || y % 64 == 0;
                float vertical = y / 384f;
                pixels[y * 512 + x] = major ? new Color(.2f, .44f, .69f) : minor ? new Color(.15f, .36f, .61f)
                    : new Color(.1f, .28f + vertical * .035f, .51f);
            }
            Color ink = new Color(.82f, .94f, 1); Color accent = new Color(.46f, .7f, .87f);
            Action<int,int,int,int,Color,int> line = null;
            // Bresenham stepping that stamps a square brush at every point; it is declared before
            // assignment so rect can call it.
            line = (x0, y0, x1, y1, color, thick) =>
            {
                int dx = Math.Abs(x1 - x0); int sx = x0 < x1 ? 1 : -1;
                int dy = -Math.Abs(y1 - y0); int sy = y0 < y1 ? 1 : -1;
                int err = dx + dy;
                while (true)
                {
                    // Brush side is 2*(thick/2)+1, so thickness 1 paints one pixel and 2 paints a
                    // 3 by 3 block; pixels outside the texture are skipped.
                    for (int oy = -(thick / 2); oy <= thick / 2; oy++) for (int ox = -(thick / 2); ox <= thick / 2; ox++)
                    {
                        int px = x0 + ox, py = y0 + oy;
                        if (px >= 0 && px < 512 && py >= 0 && py < 384) pixels[py * 512 + px] = color;
                    }
                    if (x0 == x1 && y0 == y1) break;
                    int e2 = 2 * err;
                    if (e2 >= dy) { err += dy; x0 += sx; }
                    if (e2 <= dx) { err += dx; y0 += sy; }
                }
            };
            // Draws the four sides of an axis-aligned rectangle from two opposite corners.
            Action<int,int,int,int,Color,int> rect = (x0, y0, x1, y1, color, thick) =>
            { line(x0,y0,x1,y0,color,thick); line(x1,y0,x1,y1,color,thick); line(x1,y1,x0,y1,color,thick); line(x0,y1,x0,y0,color,thick); };
            rect(17, 17, 494, 366, ink, 1);
            rect(30, 32, 480, 75, accent, 1);
            rect(55, 130, 248, 321, ink, 2);
            for (int i = 1; i < 3; i++) { line(55 + i * 64, 130, 55 + i * 64, 321, accent, 1); line(55, 130 + i * 64, 248, 130 + i * 64, accent, 1); }
            rect(119, 130, 183, 258, ink, 2); line(119,130,151,162,accent,1); line(151,162,183,130,accent,1);
            line(294, 157, 377, 119, ink, 2); line(377, 119, 460, 157, ink, 2); line(460, 157, 377, 195, ink, 2); line(377, 195, 294, 157, ink, 2);
            line(294, 157, 294, 255, ink, 2); line(294, 255, 377, 293, ink, 2); line(377, 293, 460, 157, ink, 2);
            line(294, 255, 460, 157, ink, 2);
            for (int i = 1; i < 5; i++) line(294 + i * 16, 255 - i * 19, 377 + i * 16, 293 - i * 27, accent, 1);
            line(43, 116, 260, 116, accent, 1); line(55, 109, 55, 123, ink, 1); line(248, 109, 248, 123, ink, 1);
            line(270, 130, 270, 321, accent, 1); line(264, 130, 276, 130, ink, 1); line(264, 321, 276, 321, ink, 1);
            for (int i = 0; i < 5; i++) line(43, 44 + i * 5, 170 + (i % 2) * 42, 44 + i * 5, ink, 1);
            rect(340, 41, 467, 66, accent, 1);
            Texture2D texture = new Texture2D(512, 384, TextureFormat.RGBA32, false) { name = "Original development construction plan" };
            texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
            // Apply with makeNoLongerReadable true uploads the pixels and drops the CPU copy, so
            // the texture cannot be read back later.
            texture.SetPixels(pixels); texture.Apply(false, true); return texture;
        }

        private Material NewMaterial(string name, Color color)
        {
            // Shaders are tried in order from URP Unlit to built-in Unlit/Color; with none found
            // the placeholder build throws.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Unlit/Texture")
                ?? Shader.Find("Unlit/Color");
            if (shader == null) throw new InvalidOperationException("No compatible blueprint shader is available.");
            Material material = new Material(shader) { name = name };
            // Colour is written to both the URP and built-in property names, whichever the chosen
            // shader has.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            _materials.Add(material); return material;
        }

        private void Primitive(string name, PrimitiveType type, Vector3 position, Vector3 scale, Quaternion rotation, Material material)
        {
            // Primitives come with colliders; CreateVisuals strips them through RemovePhysics
            // after building.
            GameObject piece = GameObject.CreatePrimitive(type);
            piece.name = name; piece.transform.SetParent(_root.transform, false);
            piece.transform.localPosition = position; piece.transform.localScale = scale; piece.transform.localRotation = rotation;
            piece.GetComponent<Renderer>().sharedMaterial = material;
        }

        private static void RemovePhysics(GameObject root)
        {
            // Components are disabled before Destroy because Destroy takes effect only at the end
            // of the frame.
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
            foreach (Rigidbody rigidbody in root.GetComponentsInChildren<Rigidbody>(true)) { rigidbody.isKinematic = true; rigidbody.detectCollisions = false; UnityEngine.Object.Destroy(rigidbody); }
        }

        private static void SetLayer(GameObject root, Camera camera)
        {
            // Layer 0 is used unless the camera culls it; then the lowest layer the camera renders
            // is chosen, so a mask of 0b1100 gives layer 2.
            int layer = 0;
            if (camera != null && (camera.cullingMask & 1) == 0)
                for (int index = 0; index < 32; index++) if ((camera.cullingMask & (1 << index)) != 0) { layer = index; break; }
            // A pooled list collects all descendants, including inactive ones, and is returned to
            // the pool when the using block ends.
            using (var _ = CollectionPool<List<Transform>, Transform>.Get(out List<Transform> buffer))
            {
                root.GetComponentsInChildren(true, buffer);
                foreach (Transform child in buffer) child.gameObject.layer = layer;
            }
        }

        private void DestroyVisuals()
        {
            // Deactivated before Destroy so the objects vanish this frame rather than at frame
            // end.
            if (_root != null) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
            if (_pencil != null) { _pencil.SetActive(false); UnityEngine.Object.Destroy(_pencil); }
            _pencil = null; _root = null; _camera = null; if (_bundle != null) { _bundle.Unload(true); _bundle = null; }
            foreach (Mesh mesh in _meshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            foreach (Material material in _materials) if (material != null) UnityEngine.Object.Destroy(material);
            if (_plan != null) UnityEngine.Object.Destroy(_plan);
            // Resets mode flags so the next CreateVisuals chooses its source and mount again from
            // scratch.
            _meshes.Clear(); _materials.Clear(); _plan = null; _mount = null; _thirdPerson = false; _importedPrefab = false; _sourcePaper = false;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Repeated calls are ignored; afterwards Tick and SetEquipped return at once.
            Equipped = false; DestroyVisuals(); _disposed = true;
        }
        /// <summary>
        /// Shared by every instance; each use clamps it to 0.5 to 3.
        /// </summary>
        public static float VisualScale = 1.5f;
    }
}
