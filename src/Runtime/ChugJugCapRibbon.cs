/*
 * Draws a thin textured strip trailing a moving head point during a bounded window of an
 * animation. Prepare runs once: it loads a JSON profile and a raw half-float mask, rejects them
 * unless they match fixed values and a SHA-256 hash, and builds one shared transparent material.
 * Create attaches a disabled mesh renderer child to an owner. The caller then feeds progress and
 * head positions to Advance, which emits and expires points on a clock measured from the profile's
 * start time, and calls Stop to clear them. While the object is active, the component hooks URP's
 * per-camera callback and rebuilds the mesh for each camera so the strip faces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

// Camera-facing ribbon strip trailing the Chug Jug cap, rebuilt for each
// rendering camera from the points emitted while the cap moves.
internal sealed class ChugJugCapRibbon : MonoBehaviour {
    /// <summary>
    /// Mirrors the JSON profile. Fade is an opacity curve, checked to have 57 samples in 0..1, that
    /// is indexed by point age.
    /// </summary>
    [Serializable] private sealed class Profile { public int Version; public int Width, Height; public float TrackSeconds, NotifyStart, NotifyEnd, Delay, Rate, Persistence, WidthMetres, CullMetres; public string MaskSHA256; public float[] Fade; }
    /// <summary>
    /// At most eight stored points plus the head give nine cross-sections and 18 vertices, which
    /// matches the list capacities.
    /// </summary>
    private const int Capacity = 8;
    private readonly Vector3[] _points = new Vector3[Capacity];
    /// <summary>
    /// _distances has one extra slot because the head is treated as point _count.
    /// </summary>
    private readonly float[] _birth = new float[Capacity], _distances = new float[Capacity + 1];
    private readonly List<Vector3> _vertices = new List<Vector3>(18);
    private readonly List<Color> _colors = new List<Color>(18);
    private readonly List<Vector2> _uv = new List<Vector2>(18);
    private readonly List<int> _indices = new List<int>(48);
    /// <summary>
    /// Shared by all instances and filled once by Prepare. _unavailable stops retries after a load
    /// failure.
    /// </summary>
    private static Profile _source; private static Material _material; private static bool _unavailable;
    private int _count;
    private bool _tracking;
    /// <summary>
    /// _head is the latest head position and _clock is the time of the previous Advance. _nextBirth
    /// is the time at which the next point is due.
    /// </summary>
    private Vector3 _head; private float _clock, _nextBirth;
    private Mesh _mesh;
    internal Renderer Surface { get; private set; }
    /// <summary>
    /// True only when the oldest stored point lies more than 1 mm from the head (squared distance
    /// above 1e-6).
    /// </summary>
    internal bool HasTrail => _tracking && _count > 0 && (_points[0] - _head).sqrMagnitude > 0.000001f;
    internal static void Prepare() {
        if (_material != null || _unavailable) return;
        try {
            // Warm only the consumable's own model bundle.
            var native = ChestModelPool.Prepare("Chug_Jug_Gadget", null)?.GetComponent<ImportedModelLifetime>();
            // Returns without setting _unavailable, so a later call can try again.
            if (native == null) return;
            string root = FortniteModelLoader.ModelRoot;
            Profile profile = BuildSerializer.Deserialize<Profile>(File.ReadAllText(Path.Combine(root, "chug-jug-cap-ribbon.json")));
            // Every profile value has to equal its expected constant exactly, and every fade value
            // has to be finite and within 0..1.
            if (profile == null || profile.Version != 1 || profile.Width != 128 || profile.Height != 32 ||
                profile.TrackSeconds != 16.933332f || profile.NotifyStart != 0.84327847f || profile.NotifyEnd != 2.6617699f ||
                profile.Delay != 0.25f || profile.Rate != 10 || profile.Persistence != 0.25f || profile.WidthMetres != 0.05f || profile.CullMetres != 35f ||
                profile.Fade == null || profile.Fade.Length != 57 || Array.Exists(profile.Fade, value => !ChestReplacement.Finite(value) || value < 0 || value > 1))
                throw new InvalidDataException("Invalid original Chug Jug cap ribbon profile");
            byte[] bytes = File.ReadAllBytes(Path.Combine(root, "chug-jug-cap-ribbon.rgba-half"));
            // Each RGBA half texel takes 8 bytes, so a 128x32 mask must be 32768 bytes long. Its
            // lowercase hex SHA-256 must also match the profile.
            using (SHA256 hash = SHA256.Create()) if (bytes.Length != profile.Width * profile.Height * 8 || BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != profile.MaskSHA256) throw new InvalidDataException("Original Chug Jug cap ribbon sample changed");
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null || !shader.isSupported) throw new InvalidDataException("Cap ribbon host shader unavailable");
            Texture2D mask = new Texture2D(profile.Width, profile.Height, TextureFormat.RGBAHalf, false, true) { name = "Original Chug Jug cap ribbon phase zero" };
            mask.wrapMode = TextureWrapMode.Clamp; mask.filterMode = FilterMode.Bilinear; native.Owned.Add(mask);
            // Reverse the row order of the raw sample before uploading it.
            int rowBytes = profile.Width * 8; byte[] flipped = new byte[bytes.Length];
            // Row y moves to row Height-1-y; for example, row 0 becomes row 31 in a 32-row mask.
            for (int y = 0; y < profile.Height; y++) Buffer.BlockCopy(bytes, y * rowBytes, flipped, (profile.Height - 1 - y) * rowBytes, rowBytes);
            // Apply with makeNoLongerReadable set drops the CPU-side copy after upload.
            mask.LoadRawTextureData(flipped); mask.Apply(false, true);
            Material material = new Material(shader) { name = "Chug Jug cap ribbon", renderQueue = 3000 }; native.Owned.Add(material);
            material.SetTexture("_BaseMap", mask); material.SetColor("_BaseColor", Color.white);
            material.SetFloat("_Surface", 1); material.SetFloat("_SrcBlend", 5); material.SetFloat("_DstBlend", 10);
            material.SetFloat("_ZWrite", 0); material.SetFloat("_Cull", 0); material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetOverrideTag("RenderType", "Transparent");
            // The profile and material are stored only after every step succeeded, so a failure
            // leaves both null.
            _source = profile;
            _material = material;
        } catch (Exception e) { _unavailable = true; Debug.LogWarning("Original Chug Jug cap ribbon unavailable: " + e.Message); }
    }
    /// <summary>
    /// Progress is scaled to seconds of the track. With the expected profile, progress 0.1 gives
    /// about 1.69 s, which is inside the window, and 0.2 gives about 3.39 s, which is past its end.
    /// Returns false until Prepare has succeeded.
    /// </summary>
    internal static bool InWindow(float progress) => _source != null && progress * _source.TrackSeconds >= _source.NotifyStart && progress * _source.TrackSeconds < _source.NotifyEnd;
    internal static ChugJugCapRibbon Create(Transform owner) {
        // Returns null when Prepare has not run or has failed.
        if (_material == null) return null;
        GameObject child = new GameObject("NS_Consumable_CapTrail_ChugJug");
        child.transform.SetParent(owner, false);
        ChugJugCapRibbon ribbon = child.AddComponent<ChugJugCapRibbon>();
        ribbon._mesh = new Mesh { name = "Chug Jug cap ribbon strip" }; ribbon._mesh.MarkDynamic();
        child.AddComponent<MeshFilter>().sharedMesh = ribbon._mesh;
        MeshRenderer renderer = child.AddComponent<MeshRenderer>();
        // The renderer starts disabled; PrepareCameraMesh enables it per camera.
        renderer.sharedMaterial = _material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.enabled = false;
        ribbon.Surface = renderer;
        return ribbon;
    }
    // Emits points at the profile's rate and expires them after its persistence.
    internal void Advance(float progress, Vector3 head) {
        // Requires a successful Prepare, since _source is read directly. The clock is zero at the
        // profile's start time.
        float clock = progress * _source.TrackSeconds - _source.NotifyStart;
        // A first call, or a clock that moves backwards, resets the trail. The first point is then
        // due after Delay plus one interval, which is 0.35 s with the expected profile.
        // Reactivating the object re-hooks the camera callback through OnEnable.
        if (!_tracking || clock < _clock) { _tracking = true; _count = 0; _head = head; _clock = clock; _nextBirth = _source.Delay + 1 / _source.Rate; if (!gameObject.activeSelf) gameObject.SetActive(true); }
        int expired = 0;
        while (expired < _count && clock - _birth[expired] >= _source.Persistence) expired++;
        // Points are kept oldest first, so the expired ones form a prefix that is shifted out.
        if (expired > 0) { _count -= expired; Array.Copy(_points, expired, _points, 0, _count); Array.Copy(_birth, expired, _birth, 0, _count); }
        // Every due emission time is consumed in steps of 1/Rate (0.1 s). A time already older
        // than Persistence, or one that arrives when the buffer is full, is skipped instead of
        // stored.
        for (; _nextBirth <= clock; _nextBirth += 1 / _source.Rate) if (clock - _nextBirth < _source.Persistence && _count < Capacity) {
            // Places the point along the head's path by where its emission time falls between the
            // previous and current clock. For example, a clock going from 0.3 to 0.5 with emission
            // at 0.45 gives 0.75 of the way. An unchanged clock uses the current head.
            float interval = clock == _clock ? 1 : Mathf.Clamp01((_nextBirth - _clock) / (clock - _clock));
            _points[_count] = Vector3.Lerp(_head, head, interval); _birth[_count++] = _nextBirth;
        }
        _clock = clock; _head = head;
    }
    /// <summary>
    /// Deactivating the object unhooks the camera callback through OnDisable.
    /// </summary>
    internal void Stop() { _tracking = false; _count = 0; if (Surface) Surface.enabled = false; if (gameObject.activeSelf) gameObject.SetActive(false); }
    private void OnEnable() { RenderPipelineManager.beginCameraRendering += OnCamera; }
    private void OnDisable() { RenderPipelineManager.beginCameraRendering -= OnCamera; }
    private void OnCamera(ScriptableRenderContext context, Camera camera) { PrepareCameraMesh(camera); }
    internal void PrepareCameraMesh(Camera camera) {
        if (!camera || !Surface) return;
        Transform view = camera.transform;
        // Hide the strip without a trail or when the head is beyond the cull distance.
        Surface.enabled = HasTrail && (_head - view.position).sqrMagnitude < _source.CullMetres * _source.CullMetres;
        if (!Surface.enabled) return;
        _vertices.Clear(); _colors.Clear(); _uv.Clear(); _indices.Clear();
        // Builds cumulative arc length from the oldest point to the head; _distances[0] keeps its
        // initial zero.
        for (int i = 1; i <= _count; i++) _distances[i] = _distances[i - 1] + Vector3.Distance(Point(i - 1), Point(i));
        float total = _distances[_count];
        // Strips shorter than 1 mm are hidden, which also keeps the UV division below from
        // dividing by zero.
        if (total < 0.001f) { Surface.enabled = false; return; }
        Matrix4x4 toLocal = transform.worldToLocalMatrix;
        for (int i = 0; i <= _count; i++) {
            Vector3 point = Point(i);
            // The side vector is perpendicular to both the local trail direction and the view
            // direction, so the strip's face turns toward the camera. End points use one-sided
            // differences.
            Vector3 tangent = Vector3.Cross(Point(Mathf.Min(i + 1, _count)) - Point(Mathf.Max(i - 1, 0)), view.forward);
            // Falls back to the camera's right axis when the trail runs along the view direction.
            Vector3 side = (tangent.sqrMagnitude > 0.00000001f ? tangent.normalized : view.right) * (_source.WidthMetres * 0.5f);
            // Alpha follows the profile's fade curve over each point's age;
            // points very close to the camera fade out.
            float timeAlpha = Mathf.Clamp01(i == _count ? 0 : (_clock - _birth[i]) / _source.Persistence) * (_source.Fade.Length - 1);
            // The age fraction maps onto curve positions 0..56, and the head uses age 0. For
            // example, age 0.125 s with Persistence 0.25 gives position 28, so alpha is Fade[28].
            // Fractional positions blend two neighbouring samples.
            int fade = (int)timeAlpha; float alpha = Mathf.Lerp(_source.Fade[fade], _source.Fade[Mathf.Min(fade + 1, _source.Fade.Length - 1)], timeAlpha - fade);
            // Visibility rises linearly from 0 at 0.06 m in front of the camera to 1 at 0.6 m.
            float visibility = Mathf.Clamp01((Vector3.Dot(point - view.position, view.forward) - 0.06f) / 0.54f);
            Color color = new Color(alpha, alpha, alpha, alpha * visibility);
            // Vertices are stored in the child's local space because the mesh is drawn with that
            // transform.
            _vertices.Add(toLocal.MultiplyPoint3x4(point - side)); _vertices.Add(toLocal.MultiplyPoint3x4(point + side));
            _colors.Add(color); _colors.Add(color);
            // U runs from 0 at the oldest point to 1 at the head, and V spans the strip's width.
            float distance = _distances[i] / total; _uv.Add(new Vector2(distance, 0)); _uv.Add(new Vector2(distance, 1));
            // Two triangles join each pair of cross-sections, giving six indices per segment; for
            // example, i = 1 uses vertices 0 to 3.
            if (i > 0) { int o = i * 2; _indices.Add(o - 2); _indices.Add(o - 1); _indices.Add(o); _indices.Add(o - 1); _indices.Add(o + 1); _indices.Add(o); }
        }
        _mesh.Clear(false); _mesh.SetVertices(_vertices); _mesh.SetColors(_colors); _mesh.SetUVs(0, _uv); _mesh.SetTriangles(_indices, 0);
    }
    /// <summary>
    /// Index _count stands for the live head, so the strip always ends at the current position.
    /// </summary>
    private Vector3 Point(int index) => index == _count ? _head : _points[index];
    /// <summary>
    /// Only the per-instance mesh is destroyed; the shared material is left alone.
    /// </summary>
    private void OnDestroy() { if (_mesh != null) Destroy(_mesh); }
}
