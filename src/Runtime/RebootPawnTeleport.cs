/*
 * Drives a timed teleport effect on one character. Play attaches a fresh component, and Begin
 * loads a shared JSON profile and shared materials once per process. Begin then builds a root
 * object holding two flare quads, their lights, a dissolve light and one square mesh, and swaps
 * each active body renderer's materials for dissolve copies. Each LateUpdate passes the time since
 * start to Step, which moves the root to the feet and animates the flares. Until one second Step
 * drives the dissolve uniforms; after that it restores the original materials, runs a half-second
 * emissive overlay, and rebuilds the square mesh. At 1.7 seconds, or when the character is gone,
 * dead or fully passed out, Stop removes the component and OnDisable undoes and destroys
 * everything it made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

// One controlling pawn teleports, with two Reboot artists working at once: the
// two circuit flare diamonds and the 54-square teleport stream. The growing
// dissolve is shared; body squares draw the actor's world bones, environment
// squares use the pawn's feet, and every dynamic square has its own
// start, basis, tint, alpha, scale, size and life.
[DefaultExecutionOrder(30010)]
internal sealed class RebootPawnTeleport : MonoBehaviour
{
    /// <summary>
    /// Deserialized tuning data. Begin rejects any Version other than 1. Plain float[] curves are
    /// sampled evenly by Sample over a 0..1 phase, while float[][] tracks are keyframes read by
    /// Evaluate as time, value, incoming tangent, outgoing tangent.
    /// </summary>
    [Serializable]
    private sealed class Profile
    {
        public int Version;
        /// <summary>
        /// Colour arrays need at least three entries; Tint reads only RGB and forces alpha to 1.
        /// </summary>
        public float[] FlareColor;
        public float[] BodySquareColor;
        public float[] MovingSquareColor;
        public float[] DissolveColor;
        /// <summary>
        /// Range of the dissolve light; Peak multiplies its curve and Height lifts it above the
        /// feet.
        /// </summary>
        public float DissolveLightRange;
        public float DissolveLightPeak;
        public float DissolveLightHeight;
        /// <summary>
        /// These three tracks are keyed against the dissolve time remaining (1 down to 0), not
        /// against elapsed time.
        /// </summary>
        public float[][] Dissolve;
        public float[][] Height;
        public float[][] Light;
        /// <summary>
        /// Sampled by each flare's own age; height is in hundredths of a unit and scale is
        /// multiplied by 1.5.
        /// </summary>
        public float[] FlareScale;
        public float[] FlareHeight;
        /// <summary>
        /// Body and moving square curves are sampled by each square's life phase, from birth (0) to
        /// expiry (1).
        /// </summary>
        public float[] BodySquareAlpha;
        public float[] BodySquareScale;
        /// <summary>
        /// Sampled by emission time (step n gives n/60, at most 0.9) and scaled by .01.
        /// </summary>
        public float[] MotionHeight;
        public float[] MotionRadius;
        public float[] MotionSquareAlpha;
        public float[] MotionSquareScale;
    }

    /// <summary>
    /// The elapsed time last passed to Step.
    /// </summary>
    internal float Age { get; private set; }
    /// <summary>
    /// Number of live squares written in the last mesh rebuild.
    /// </summary>
    internal int ActiveSquares { get; private set; }
    internal Renderer CoreFlare => _flares[0];
    internal MeshRenderer SquareSurface { get; private set; }
    internal Light DissolveLight { get; private set; }
    internal GameObject Root => _root;
    /// <summary>
    /// True only between InstallDissolve and RestoreDissolve, and only when at least one renderer
    /// was captured.
    /// </summary>
    internal bool HasDissolve => _dissolveActive && _body.Count > 0;
    /// <summary>
    /// Falls from 1 to 0 during the emissive warp; set to 0 when it stops.
    /// </summary>
    internal float EmissiveWarpGradient { get; private set; }
    /// <summary>
    /// The first emissive overlay; null before the warp starts and after it stops.
    /// </summary>
    internal Renderer EmissiveSurface =>
        _body.FirstOrDefault(body => body.EmissiveOverlay != null)?.EmissiveOverlay;

    /// <summary>
    /// Besides delaying the first square by 0.1 s, this value scales the dissolve light, feeds the
    /// flare flicker vector and sizes the initial square bounds.
    /// </summary>
    private const float SquareDelay = .1f;
    /// <summary>
    /// One body square and one moving square per 1/60 s; the 54th pair is born at 0.1 + 54/60 = 1.0
    /// s.
    /// </summary>
    private const int SquareRate = 60;
    private const int SquaresPerStream = 54;
    /// <summary>
    /// The dissolve fills the first second, the warp runs from 1.0 to 1.5 s, and the whole effect
    /// ends at 1.7 s.
    /// </summary>
    private const float DissolveDuration = 1;
    private const float EmissiveWarpDuration = .5f;
    private const float Duration = 1.7f;
    /// <summary>
    /// Float copied from originals into dissolve copies on install and back on restore.
    /// </summary>
    private const string Ghost = "_VertexGhost";
    /// <summary>
    /// Shared by all instances, created lazily and never destroyed here.
    /// </summary>
    private static Material _dissolveMaterial;
    private static Material _squareMaterial;
    private static Profile _profile;

    private Character _scout;
    private Transform[] _bones;
    private Transform[] _feet;
    private GameObject _root;
    private Mesh _squareMesh;
    private Material _emissiveMaterial;
    /// <summary>
    /// One record per swapped renderer, holding its original materials and any overlay.
    /// </summary>
    private readonly List<BodyMaterial> _body = new();
    /// <summary>
    /// Reused buffer for GetSharedMaterials so per-frame reads do not allocate.
    /// </summary>
    private readonly List<Material> _currentMaterials = new();
    /// <summary>
    /// Dissolve material instances to destroy in RestoreDissolve, including any dissolve-shader
    /// material found on a tracked renderer.
    /// </summary>
    private readonly HashSet<Material> _ownedDissolve = new();
    /// <summary>
    /// Only grows: two entries per emission step, up to 108. Expired squares are skipped, not
    /// removed.
    /// </summary>
    private readonly List<Square> _squares = new(SquaresPerStream * 2);
    private readonly MaterialPropertyBlock _properties = new();
    private readonly MaterialPropertyBlock _emissiveProperties = new();
    private readonly MeshRenderer[] _flares = new MeshRenderer[2];
    private readonly Light[] _flareLights = new Light[2];
    private readonly Vector3[] _flarePositions = new Vector3[2];
    /// <summary>
    /// Four vertices per possible square (432). All four corners of a quad get the same position,
    /// size and colour.
    /// </summary>
    private readonly Vector3[] _positions = new Vector3[SquaresPerStream * 2 * 4];
    private readonly Vector2[] _sizes = new Vector2[SquaresPerStream * 2 * 4];
    private readonly Color[] _colors = new Color[SquaresPerStream * 2 * 4];
    private static readonly int EmissiveWarpProperty = Shader.PropertyToID("_NewDissolveGradient");
    private System.Random _random;
    private float _started;
    /// <summary>
    /// Emission steps done so far, 0 to 54.
    /// </summary>
    private int _emitted;
    private bool _dissolveActive;
    /// <summary>
    /// The second flare starts half a second after the first; each is visible for one second.
    /// </summary>
    private static readonly float[] FlareBirths = [0, .5f];

    /// <summary>
    /// Replaces any running instance on this character, which is disabled and queued for
    /// destruction first. If Begin throws, the half-built component is stopped before the exception
    /// propagates.
    /// </summary>
    internal static void Play(Character scout)
    {
        if (scout.TryGetComponent(out RebootPawnTeleport active)) active.Stop();
        var controller = scout.gameObject.AddComponent<RebootPawnTeleport>();
        try { controller.Begin(scout); }
        catch { controller.Stop(); throw; }
    }

    /// <summary>
    /// The profile check runs before any object is made. _root must exist before Surface and
    /// PointLight, which parent to it. Step(0) places everything before the first render.
    /// </summary>
    private void Begin(Character scout)
    {
        // Read once per process. If the version check fails, the rejected profile stays cached, so
        // every later Play throws as well.
        _profile ??= BuildSerializer.Deserialize<Profile>(File.ReadAllText(Path.Combine(
            FortniteModelLoader.ModelRoot, "..", "chests", "reboot-teleport.json")));
        if (_profile?.Version != 1) throw new InvalidDataException("Unsupported pawn teleport profile");
        _squareMaterial ??= ChestSourceMaterials.MakeRebootSquares();
        // Flares and squares are one Reboot teleport. Keep dissolve alive for
        // its full interval instead of resetting it at the body's appearance.
        _dissolveMaterial ??= ChestSourceMaterials.MakeRebootTeleportDissolve();
        var (flareMaterial, flareMesh) = ChestSourceMaterials.RebootFlare(true);
        _scout = scout;
        // Seeding with the character's instance ID repeats the same square pattern each time that
        // character plays within a session.
        _random = new(scout.GetInstanceID());
        _started = Time.time;
        var hider = scout.refs.hideTheBody;
        // Null bones are dropped so random picks always yield a transform; if none remain, squares
        // use the character centre.
        _bones = [.. hider.body.bones.Where(bone => bone != null)];
        _feet = [.. scout.refs.ragdoll.partList.Where(part => part.partType is BodypartType.Foot_R or BodypartType.Foot_L)
            .Select(part => part.transform)];
        _root = new("Reboot pawn teleport") { transform = { position = Feet() } };
        for (int i = 0; i < _flares.Length; i++)
        {
            _flares[i] = Surface("CoreFlare", flareMesh, flareMaterial);
            // Range 2; intensity stays 0 until Step makes a flare visible.
            _flareLights[i] = PointLight("CoreFlare light", 2, Tint(_profile.FlareColor));
        }
        DissolveLight = PointLight("Reboot dissolve light", _profile.DissolveLightRange, Tint(_profile.DissolveColor));
        MakeSquareSurface();
        InstallDissolve(hider);
        // Unsubscribed in OnDisable.
        RenderPipelineManager.beginCameraRendering += FaceFlares;
        Step(0);
    }

    /// <summary>
    /// Collects body, head, sash, medal, costumes, face children and hats, dropping null, inactive
    /// and duplicate renderers. Each non-null material slot gets a fresh dissolve copy tinted with
    /// the profile colour. Null slots stay null.
    /// </summary>
    private void InstallDissolve(HideTheBody hider)
    {
        _dissolveActive = true;
        foreach (var renderer in new[] { hider.body, hider.headRend, hider.sash, hider.medal }
            .Concat(hider.costumes).Concat(hider.face.GetComponentsInChildren<Renderer>())
            .Concat(hider.refs.playerHats).Where(renderer => renderer != null && renderer.gameObject.activeInHierarchy).Distinct())
        {
            // Reading materials yields this renderer's own instances; they are kept as Original
            // for restoring.
            var materials = renderer.materials;
            var replacement = new Material[materials.Length];
            _body.Add(new() { Renderer = renderer, Original = materials });
            for (int i = 0; i < materials.Length; i++)
            {
                var original = materials[i];
                if (original == null) continue;
                var dissolve = new Material(_dissolveMaterial);
                replacement[i] = dissolve;
                _ownedDissolve.Add(dissolve);
                if (original.HasProperty(Ghost)) dissolve.SetFloat(Ghost, original.GetFloat(Ghost));
                dissolve.SetColor("_DissolveColor", Tint(_profile.DissolveColor));
            }
            renderer.materials = replacement;
        }
    }

    /// <summary>
    /// Runs once; the flag makes repeat calls no-ops. Only slots still holding a dissolve-shader
    /// material are put back, so slots changed by other code keep their value. The Ghost float goes
    /// back to the original so changes made during the effect carry over.
    /// </summary>
    private void RestoreDissolve()
    {
        if (!_dissolveActive) return;
        _dissolveActive = false;
        foreach (var body in _body) if (body.Renderer != null)
        {
            var materials = body.Renderer.sharedMaterials;
            // Min guards against the renderer's material count having changed since install.
            for (int i = 0; i < Math.Min(materials.Length, body.Original.Length); i++)
                if (IsDissolve(materials[i]))
                {
                    _ownedDissolve.Add(materials[i]);
                    if (body.Original[i] != null && body.Original[i].HasProperty(Ghost))
                        body.Original[i].SetFloat(Ghost, materials[i].GetFloat(Ghost));
                    materials[i] = body.Original[i];
                }
            body.Renderer.materials = materials;
        }
        foreach (var material in _ownedDissolve) if (material != null) Destroy(material);
        _ownedDissolve.Clear();
    }

    /// <summary>
    /// Matches by shader, so any material using the dissolve shader counts. Returns false before
    /// the shared material exists.
    /// </summary>
    private static bool IsDissolve(Material material) => material != null &&
        _dissolveMaterial != null && material.shader == _dissolveMaterial.shader;

    /// <summary>
    /// Builds one additive, warp-only material without depth write and shares it across overlays.
    /// Each skinned body renderer gets a child skinned renderer with the same mesh and bones so it
    /// follows the body; other renderer types get no overlay.
    /// </summary>
    private void StartEmissiveWarp()
    {
        _emissiveMaterial = new(_dissolveMaterial) { name = "Reboot cosmetic emissive warp" };
        _emissiveMaterial.SetFloat("_WarpOnly", 1);
        _emissiveMaterial.SetInt("_SrcBlend", (int)BlendMode.One);
        _emissiveMaterial.SetInt("_DstBlend", (int)BlendMode.One);
        _emissiveMaterial.SetInt("_DepthWrite", 0);
        _emissiveMaterial.SetInt("_Cull", (int)CullMode.Back);
        _emissiveMaterial.renderQueue = (int)RenderQueue.Transparent;
        foreach (var body in _body)
        {
            if (body.Renderer is not SkinnedMeshRenderer source || source == null || source.sharedMesh == null) continue;
            var copy = new GameObject("Reboot cosmetic emissive warp");
            copy.transform.SetParent(source.transform, false);
            var overlay = copy.AddComponent<SkinnedMeshRenderer>();
            body.EmissiveOverlay = overlay;
            overlay.sharedMesh = source.sharedMesh;
            overlay.rootBone = source.rootBone;
            overlay.bones = source.bones;
            overlay.quality = source.quality;
            overlay.localBounds = source.localBounds;
            overlay.updateWhenOffscreen = source.updateWhenOffscreen;
            overlay.shadowCastingMode = ShadowCastingMode.Off;
            overlay.receiveShadows = false;
            overlay.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            // One slot per submesh, all using the shared warp material.
            var materials = new Material[overlay.sharedMesh.subMeshCount];
            Array.Fill(materials, _emissiveMaterial);
            overlay.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// The gradient falls linearly over the warp; at elapsed 1.25 it is 1 - 0.25/0.5 = 0.5, and at
    /// 1.5 the overlays are removed. Each frame the overlay mirrors the source's visibility, layer
    /// and blend shapes, and hides itself if the source mesh changed.
    /// </summary>
    private void UpdateEmissiveWarp(float elapsed)
    {
        float warp = elapsed - DissolveDuration;
        if (warp >= EmissiveWarpDuration)
        {
            StopEmissiveWarp();
            return;
        }
        EmissiveWarpGradient = 1 - warp / EmissiveWarpDuration;
        _emissiveProperties.SetFloat(EmissiveWarpProperty, EmissiveWarpGradient);
        foreach (var body in _body)
        {
            if (body.EmissiveOverlay == null) continue;
            // The cast holds because overlays are only made for SkinnedMeshRenderer sources.
            var source = (SkinnedMeshRenderer)body.Renderer;
            body.EmissiveOverlay.enabled = source.enabled && !source.forceRenderingOff &&
                source.sharedMesh == body.EmissiveOverlay.sharedMesh;
            if (!body.EmissiveOverlay.enabled) continue;
            body.EmissiveOverlay.gameObject.layer = source.gameObject.layer;
            for (int i = 0; i < body.EmissiveOverlay.sharedMesh.blendShapeCount; i++)
                body.EmissiveOverlay.SetBlendShapeWeight(i, source.GetBlendShapeWeight(i));
            source.GetSharedMaterials(_currentMaterials);
            for (int i = 0; i < body.EmissiveOverlay.sharedMesh.subMeshCount; i++)
            {
                var material = i < _currentMaterials.Count ? _currentMaterials[i] : null;
                // Per submesh: 1 when the slot has no material, its Ghost value when present,
                // otherwise 0.
                float ghost = material == null ? 1 : material.HasProperty(Ghost) ? material.GetFloat(Ghost) : 0;
                _emissiveProperties.SetFloat(Ghost, ghost);
                body.EmissiveOverlay.SetPropertyBlock(_emissiveProperties, i);
            }
        }
    }

    /// <summary>
    /// Returns early if the warp never started or was already stopped, so OnDisable may call it
    /// again.
    /// </summary>
    private void StopEmissiveWarp()
    {
        if (_emissiveMaterial == null) return;
        EmissiveWarpGradient = 0;
        foreach (var body in _body)
        {
            if (body.EmissiveOverlay == null) continue;
            body.EmissiveOverlay.enabled = false;
            Destroy(body.EmissiveOverlay.gameObject);
            body.EmissiveOverlay = null;
        }
        Destroy(_emissiveMaterial);
        _emissiveMaterial = null;
    }

    /// <summary>
    /// Unshadowed mesh child of the root.
    /// </summary>
    private MeshRenderer Surface(string name, Mesh mesh, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    /// <summary>
    /// The colour is converted with .gamma; intensity starts at 0 so nothing lights up before Step.
    /// </summary>
    private Light PointLight(string name, float range, Color tint)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.shadows = LightShadows.None;
        light.range = range;
        light.color = tint.gamma;
        light.intensity = 0;
        return light;
    }

    /// <summary>
    /// Each quad is two triangles (0,1,2) and (0,2,3) with UV corners 0..1. The mesh stores no
    /// extent: its only per-corner data are the UVs, with size going into uv2 at rebuild.
    /// </summary>
    private void MakeSquareSurface()
    {
        _squareMesh = new() { name = "Reboot pawn teleport squares" };
        _squareMesh.MarkDynamic();
        var uvs = new Vector2[_positions.Length];
        // 432 / 4 * 6 = 648 indices.
        var triangles = new int[_positions.Length / 4 * 6];
        for (int i = 0; i < _positions.Length / 4; i++)
        {
            int v = i * 4, t = i * 6;
            uvs[v] = Vector2.zero; uvs[v + 1] = Vector2.right; uvs[v + 2] = Vector2.one; uvs[v + 3] = Vector2.up;
            triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
            triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
        }
        _squareMesh.vertices = _positions;
        _squareMesh.uv = uvs;
        _squareMesh.triangles = triangles;
        // Both layers are one renderer: each quad carries its own values.
        SquareSurface = Surface("Squares and SquaresinMotion", _squareMesh, _squareMaterial);
    }

    /// <summary>
    /// Uses the centre's x and z with the lowest foot's height; without feet it falls back to
    /// centre height minus 0.8.
    /// </summary>
    private Vector3 Feet()
    {
        var center = _scout.Center;
        float foot = center.y - .8f;
        if (_feet.Length > 0)
        {
            foot = _feet[0].position.y;
            foreach (var transform in _feet) foot = Mathf.Min(foot, transform.position.y);
        }
        return new Vector3(center.x, foot, center.z);
    }

    private void LateUpdate()
    {
        float elapsed = Time.time - _started;
        if (elapsed >= Duration || _scout == null || _scout.data.dead || _scout.data.fullyPassedOut)
        {
            Stop();
            return;
        }
        Step(elapsed);
    }

    /// <summary>
    /// Keeps the root at the feet so squares and flares follow the character.
    /// </summary>
    private void Step(float elapsed)
    {
        Age = elapsed;
        var feet = Feet();
        _root.transform.position = feet;

        for (int i = 0; i < _flares.Length; i++)
        {
            // Flare 0 shows from 0 to 1 s and flare 1 from 0.5 to 1.5 s; the age also serves as
            // the curve phase.
            float age = elapsed - FlareBirths[i];
            var mesh = _flares[i];
            var light = _flareLights[i];
            mesh.enabled = light.enabled = age >= 0 && age < 1;
            if (!mesh.enabled) continue;
            // For example, a FlareHeight sample of 20 puts the flare 0.2 above the feet.
            var position = feet + Vector3.up * (.01f * Sample(_profile.FlareHeight, age));
            _flarePositions[i] = position;
            mesh.transform.position = light.transform.position = position;
            mesh.transform.localScale = Vector3.one * (1.5f * Sample(_profile.FlareScale, age));
            var tint = Tint(_profile.FlareColor);
            // RGB is boosted fifteenfold and alpha is 0.7, since Tint alpha is 1.
            _properties.SetVector("_ParticleColor", new(tint.r * 15, tint.g * 15, tint.b * 15, tint.a * .7f));
            _properties.SetVector("_Flicker", new(SquareDelay, 1, 0, 0));
            mesh.SetPropertyBlock(_properties);
            light.intensity = 3.2f;
        }

        // Counts down from 1 to 0 while the dissolve runs.
        float dissolveTime = DissolveDuration - elapsed;
        DissolveLight.transform.position = feet + Vector3.up * _profile.DissolveLightHeight;
        // Intensity is 0.1 × peak × curve; the light is switched off whenever this is not
        // positive.
        DissolveLight.intensity = SquareDelay * _profile.DissolveLightPeak * Evaluate(_profile.Light, dissolveTime);
        DissolveLight.enabled = DissolveLight.intensity > 0;
        // On the first frame at or past 1 s the materials are restored and the warp starts if
        // before 1.5 s. Because restore clears the flag, this happens once.
        if (dissolveTime <= 0)
        {
            if (_dissolveActive)
            {
                RestoreDissolve();
                if (elapsed < DissolveDuration + EmissiveWarpDuration) StartEmissiveWarp();
            }
            if (_emissiveMaterial != null) UpdateEmissiveWarp(elapsed);
        }
        else
        {
            // w is the reciprocal of the feet-to-head height plus 0.15, with the height floored at
            // 0.5. A head 1.7 above the feet gives 1/1.85 ≈ 0.54.
            var origin = new Vector4(feet.x, feet.y, feet.z, 1 / Mathf.Max(.5f, _scout.Head.y - feet.y + .15f));
            var progress = new Vector4(Evaluate(_profile.Dissolve, dissolveTime), Evaluate(_profile.Height, dissolveTime), 0, 0);
            foreach (var body in _body)
            {
                if (body.Renderer == null) continue;
                body.Renderer.GetSharedMaterials(_currentMaterials);
                // Uniforms go on the materials themselves, and each one touched is marked for
                // destruction on restore.
                foreach (var material in _currentMaterials) if (IsDissolve(material))
                {
                    _ownedDissolve.Add(material);
                    material.SetVector("_DissolveOrigin", origin);
                    material.SetVector("_DissolveProgress", progress);
                }
            }
        }
        UpdateSquares(feet, elapsed);
    }

    /// <summary>
    /// A catch-up loop: step n is due at 0.1 + n/60, so a long frame emits several steps. Each step
    /// adds one body square around a random bone and one moving square around the feet.
    /// </summary>
    private void UpdateSquares(Vector3 feet, float elapsed)
    {
        while (_emitted < SquaresPerStream && elapsed >= SquareDelay + (_emitted + 1f) / SquareRate)
        {
            float birth = SquareDelay + ++_emitted / (float)SquareRate;
            var bone = _bones.Length == 0 ? _scout.Center : _bones[_random.Next(_bones.Length)].position;
            var outward = RandomDirection();
            // Body squares start up to 0.05 out from the bone, drift at 0.01 outward, and have
            // drag 0 to 2.
            AddSquare(bone + outward * (Next() * .05f), outward * .01f, birth, Next() * 2, false);

            float exact = birth - SquareDelay, angle = Next() * Mathf.PI * 2;
            var basis = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            // The square root of a uniform value spreads points evenly over the disc instead of
            // clustering them at the centre.
            var motion = feet + basis * (Mathf.Sqrt(Next()) * .01f * Sample(_profile.MotionRadius, exact))
                + Vector3.up * (.01f * Sample(_profile.MotionHeight, exact));
            // Moving squares get speed 0.05 to 1 and drag 3.
            AddSquare(motion, RandomDirection() * (.05f + Next() * .95f), birth, 3, true);
        }

        // Quads beyond the active count keep stale positions but zero size and colour.
        Array.Clear(_sizes, 0, _sizes.Length);
        Array.Clear(_colors, 0, _colors.Length);
        ActiveSquares = 0;
        // Dynamic meshes retain uploaded bounds from their first valid frame.
        // Supply a transform-relative bound that contains every possible square
        // so form and movement layers never overwrite one another.
        var bounds = new Bounds(Vector3.zero, Vector3.one * SquareDelay);
        foreach (var square in _squares)
        {
            float exact = elapsed - square.Birth;
            // Lifetimes run from 0.25 to 0.7 s.
            if (exact >= square.Lifetime) continue;
            float phase = exact / square.Lifetime;
            var scaleCurve = square.Moving ? _profile.MotionSquareScale : _profile.BodySquareScale;
            var alphaCurve = square.Moving ? _profile.MotionSquareAlpha : _profile.BodySquareAlpha;
            var color = Tint(square.Moving ? _profile.MovingSquareColor : _profile.BodySquareColor) * square.Brightness;
            color.a = Sample(alphaCurve, phase);
            float size = square.Size * Sample(scaleCurve, phase);
            // The integral of velocity decaying as e^(-drag·t). With drag 3 at t = 0.5, (1 -
            // e^-1.5)/3 ≈ 0.259; drag 0 moves linearly.
            float distance = square.Drag > 0 ? (1 - Mathf.Exp(-square.Drag * exact)) / square.Drag : exact;
            // Made relative to the feet because the mesh sits under the root placed there.
            var position = square.Position + square.Velocity * distance - feet;
            bounds.Encapsulate(new Bounds(position, Vector3.one * size * 2));
            int v = ActiveSquares++ * 4;
            for (int i = v; i < v + 4; i++)
            {
                _positions[i] = position;
                _sizes[i] = Vector2.one * size;
                _colors[i] = color;
            }
        }
        _squareMesh.vertices = _positions;
        _squareMesh.uv2 = _sizes;
        _squareMesh.colors = _colors;
        _squareMesh.bounds = bounds;
        SquareSurface.enabled = ActiveSquares > 0;
    }

    /// <summary>
    /// Lifetime is 0.25–0.7, size 0.02–0.06 and brightness 1–15, drawn from the seeded generator.
    /// </summary>
    private void AddSquare(Vector3 position, Vector3 velocity, float birth, float drag, bool moving) =>
        _squares.Add(new(position, velocity, birth, .25f + Next() * .45f, .02f + Next() * .04f,
            1 + Next() * 14, drag, moving));
    private float Next() => (float)_random.NextDouble();
    /// <summary>
    /// u is the cosine of the polar angle and r the ring radius, giving a uniform unit direction on
    /// the sphere.
    /// </summary>
    private Vector3 RandomDirection() { float u = 2*Next()-1, a = Next()*Mathf.PI*2, r = Mathf.Sqrt(1-u*u); return new(Mathf.Cos(a)*r, u, Mathf.Sin(a)*r); }
    /// <summary>
    /// Runs before each camera renders. It shifts each visible flare toward the camera by half the
    /// distance, capped at 0.5, and orients it from camera-relative directions. Offsets start from
    /// the stored base position, so several cameras do not accumulate. A camera within 0.01 is
    /// skipped.
    /// </summary>
    private void FaceFlares(ScriptableRenderContext context, Camera camera)
    {
        for (int i = 0; i < _flares.Length; i++)
        {
            var mesh = _flares[i];
            if (!mesh.enabled) continue;
            var toCamera = camera.transform.position - _flarePositions[i];
            if (toCamera.sqrMagnitude < .0001f) continue;
            var offset = Vector3.ClampMagnitude(toCamera * .5f, .5f);
            mesh.transform.SetPositionAndRotation(_flarePositions[i] + offset,
                Quaternion.LookRotation(-toCamera, camera.transform.up));
        }
    }
    private static Color Tint(float[] value) => new(value[0], value[1], value[2], 1);
    /// <summary>
    /// Evenly spaced samples with clamped phase. Five values at phase 0.3 give index 1.2, so the
    /// result is values[1] lerped 0.2 toward values[2].
    /// </summary>
    private static float Sample(float[] values, float phase)
    {
        float index = Mathf.Clamp01(phase) * (values.Length - 1);
        int first = (int)index;
        return Mathf.Lerp(values[first], values[Math.Min(first + 1, values.Length - 1)], index - first);
    }
    /// <summary>
    /// Cubic Hermite between neighbouring keys, holding the first value before the range and the
    /// last after it. Expects at least one key, ascending times and four entries per key.
    /// </summary>
    private static float Evaluate(float[][] keys, float time)
    {
        if (time <= keys[0][0]) return keys[0][1];
        for (int i = 1; i < keys.Length; i++)
        {
            var a = keys[i - 1]; var b = keys[i];
            if (time > b[0]) continue;
            float dt = b[0] - a[0], u = (time - a[0]) / dt, u2 = u * u, u3 = u2 * u;
            return (2*u3-3*u2+1)*a[1] + (u3-2*u2+u)*dt*a[3] + (-2*u3+3*u2)*b[1] + (u3-u2)*dt*b[2];
        }
        return keys[keys.Length - 1][1];
    }
    /// <summary>
    /// Disabling runs OnDisable at once; Destroy itself is deferred to the end of the frame.
    /// </summary>
    internal void Stop() { enabled = false; Destroy(this); }
    /// <summary>
    /// Unsubscribes first so no camera callback touches destroyed flares, then restores materials,
    /// removes overlays and destroys the root and mesh.
    /// </summary>
    private void OnDisable()
    {
        RenderPipelineManager.beginCameraRendering -= FaceFlares;
        RestoreDissolve(); StopEmissiveWarp(); _body.Clear();
        if (_root != null) { _root.SetActive(false); Destroy(_root); }
        if (_squareMesh != null) Destroy(_squareMesh);
    }
    /// <summary>
    /// Links a swapped renderer to its original materials and its optional warp overlay.
    /// </summary>
    private sealed class BodyMaterial
    {
        public Renderer Renderer;
        public Material[] Original;
        public SkinnedMeshRenderer EmissiveOverlay;
    }
    /// <summary>
    /// Immutable spawn data; Position and Velocity are world space at birth.
    /// </summary>
    private readonly struct Square
    {
        public readonly Vector3 Position, Velocity;
        public readonly float Birth, Lifetime, Size, Brightness, Drag;
        public readonly bool Moving;
        public Square(Vector3 position, Vector3 velocity, float birth, float lifetime, float size, float brightness, float drag, bool moving)
        { Position = position; Velocity = velocity; Birth = birth; Lifetime = lifetime; Size = size; Brightness = brightness; Drag = drag; Moving = moving; }
    }
}
