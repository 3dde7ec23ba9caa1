/*
 * Spawns a two-second particle effect on a wall: a short burst of growing sprites and a longer set
 * of sprites that drift down and fade. Play picks both sprite counts from the camera distance and
 * builds each set as one mesh whose quads carry per-sprite data in UV channels. It then samples
 * the effect once right away. After that, Update takes the age from Time.time, or SampleForCapture
 * switches for good to ages the caller supplies. At age 2 the object is disabled and destroyed,
 * and OnDisable releases both meshes; a failure while building turns later Play calls into no-ops.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

internal sealed class WallCompletion : MonoBehaviour
{
    /// <summary>
    /// Per-sprite values fixed at spawn; each Update derives that frame's centre, shape and colour
    /// from them and the age alone. Shape.w is a margin added to the sprite's bounds extent, and
    /// Velocity is the downward speed in units per second.
    /// </summary>
    private readonly struct Sprite(Vector3 position, Vector4 shape, Vector4 color, Vector2 pattern, float lifetime, float velocity)
    {
        internal readonly Vector3 Position = position;
        internal readonly Vector4 Shape = shape;
        internal readonly Vector4 Color = color;
        internal readonly Vector2 Pattern = pattern;
        internal readonly float Lifetime = lifetime;
        internal readonly float Velocity = velocity;
    }

    /// <summary>
    /// Fall colour multipliers, blended per channel from start to end over roughly the first 29% of
    /// a sprite's life; Vector3.Lerp clamps, so the end value holds after that.
    /// </summary>
    private static readonly Vector3 FallColorStart = new(25.593842f, 18.501827f, 11.6284f);
    private static readonly Vector3 FallColorEnd = new(4.605685f, 4.4418125f, 11.6284f);

    /// <summary>
    /// Height multiplier curve for falling sprites, sampled by Evaluate; life 0 to 1 maps onto its
    /// eight entries.
    /// </summary>
    private static readonly float[] FallSize =
    [
        0.028738258f, 0.3540122f, 0.59734434f, 0.7703619f, 0.88469183f, 0.95196146f, 0.9837976f, 0.99182767f
    ];
    /// <summary>
    /// Alpha multiplier curve for falling sprites: 64 entries that start and end at zero; Evaluate
    /// maps life 0 to 1 onto indices 0 to 63.
    /// </summary>
    private static readonly float[] FallAlpha =
    [
        0f, 0.12955682f, 0.4531961f, 0.8749798f, 1.2989697f, 1.6292276f, 1.7712241f, 1.7500546f, 1.722884f,
        1.694324f, 1.6644433f, 1.6333106f, 1.600995f, 1.5675657f, 1.5330914f, 1.4976412f, 1.461284f,
        1.4240887f, 1.3861246f, 1.3474602f, 1.3081647f, 1.2683071f, 1.2279563f, 1.1871811f, 1.1460508f,
        1.104634f, 1.0630002f, 1.0212178f, 0.97935593f, 0.9374836f, 0.89566994f, 0.85398364f, 0.81249374f,
        0.7712692f, 0.73037905f, 0.68989253f, 0.64987785f, 0.6104045f, 0.5715415f, 0.53335774f, 0.4959219f,
        0.45930305f, 0.42357054f, 0.38879317f, 0.35503945f, 0.32237872f, 0.29088f, 0.2606123f, 0.23164424f,
        0.20404509f, 0.17788363f, 0.15322886f, 0.13014981f, 0.10871529f, 0.08899493f, 0.07105659f,
        0.054969873f, 0.040803943f, 0.028627463f, 0.01850916f, 0.010518394f, 0.0047237216f, 0.0011947908f,
        0f
    ];

    /// <summary>
    /// Seconds since the effect started, or the last age given to SampleForCapture.
    /// </summary>
    internal float Age { get; private set; }

    /// <summary>
    /// Shared by every effect and built on first use; _unavailable stays set after a failure while
    /// building.
    /// </summary>
    private static Material _burstMaterial, _fallMaterial;
    private static bool _unavailable;
    private SpriteBatch _burst, _fall;
    private float _started;
    /// <summary>
    /// Once set, Update stops driving the age, so only SampleForCapture moves it.
    /// </summary>
    private bool _useCaptureClock;

    internal Renderer Burst => _burst?.Surface;
    internal Renderer Fall => _fall?.Surface;
    /// <summary>
    /// The burst batch is null when its count was zero, so these report 0 then.
    /// </summary>
    internal int BurstSpawnCount => _burst?.Count ?? 0;
    internal int FallSpawnCount => _fall?.Count ?? 0;
    internal int ActiveBurst => _burst?.Active ?? 0;
    internal int ActiveFall => _fall?.Active ?? 0;

    internal static WallCompletion Play(Transform wall, Vector3 localAnchor, Quaternion orientation, bool halfWall)
    {
        if (_unavailable) return null;
        Transform camera = MainCamera.instance != null ? MainCamera.instance.transform : Camera.main?.transform;
        // With no camera the distance is 0, which picks the nearest tier. For example, a full wall
        // 12 units away gets 10 burst and 25 fall sprites, and a half wall at that distance gets 0
        // and 15.
        float distance = camera != null ? Vector3.Distance(camera.position, wall.TransformPoint(localAnchor)) : 0f;
        (int burstCount, int fallCount) = halfWall
            ? distance < 9f ? (10, 25) : distance < 25f ? (0, 15) : (0, 5)
            : distance < 9f ? (20, 50) : distance < 29f ? (10, 25) : (0, 10);
        // The root sits at the anchor in wall space and takes the wall's layer, so it follows the
        // wall.
        var root = new GameObject("Wall completion particles");
        root.transform.SetParent(wall, false);
        root.transform.SetLocalPositionAndRotation(localAnchor, orientation);
        root.layer = wall.gameObject.layer;
        try
        {
            _burstMaterial ??= ChestSourceMaterials.MakeWallCompletion(false);
            _fallMaterial ??= ChestSourceMaterials.MakeWallCompletion(true);
            var player = root.AddComponent<WallCompletion>();
            // Seeding from the wall's instance ID makes one wall's layout repeatable. Both batches
            // draw from this one generator in order, so the burst count also shifts every fall
            // sprite's values.
            var random = new System.Random(wall.GetInstanceID());
            if (burstCount > 0)
                player._burst = new(root.transform, _burstMaterial, random, burstCount, false, halfWall);
            // Fall sprites are always built, since every tier gives them at least five; the burst
            // may be absent.
            player._fall = new(root.transform, _fallMaterial, random, fallCount, true, halfWall);
            EditSourceVisibility.RegisterCreated(wall, player._burst?.Surface);
            EditSourceVisibility.RegisterCreated(wall, player._fall.Surface);
            player._started = Time.time;
            // Sampling at once uploads the shapes, colours and bounds, which the constructor
            // leaves unset.
            player.Update();
            return player;
        }
        catch (Exception exception)
        {
            // Deactivating first runs OnDisable on the component if it was already added,
            // releasing its meshes before the root goes.
            root.SetActive(false);
            Destroy(root);
            _unavailable = true;
            Debug.LogWarning("Wall completion particles unavailable: " + exception.Message);
            return null;
        }
    }

    private void Update()
    {
        if (!_useCaptureClock) SetAge(Time.time - _started);
    }

    /// <summary>
    /// Switches to a caller-driven clock for good and samples that age; an age of 2 or more
    /// destroys the effect.
    /// </summary>
    internal void SampleForCapture(float age)
    {
        _useCaptureClock = true;
        SetAge(age);
    }

    private void SetAge(float age)
    {
        Age = age;
        // Two seconds outlasts every sprite, since fall lifetimes end by 2 and burst lifetimes by
        // 0.4.
        if (Age >= 2f) Stop();
        else
        {
            _burst?.Update(Age);
            _fall?.Update(Age);
        }
    }

    internal void Stop()
    {
        // Deactivating hides the effect and runs OnDisable at once, while Destroy only takes
        // effect at the end of the frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// This also runs when the wall or root is deactivated from outside, so any disable ends the
    /// effect for good.
    /// </summary>
    private void OnDisable()
    {
        _burst?.Dispose();
        _fall?.Dispose();
        _burst = _fall = null;
        Destroy(gameObject);
    }

    /// <summary>
    /// One mesh of quads for one sprite set; sprite i owns vertices from i*4 and indices from i*6.
    /// </summary>
    private sealed class SpriteBatch
    {
        /// <summary>
        /// Quad corner UVs in winding order; the two triangles per quad use corners (0,1,2) and
        /// (0,2,3).
        /// </summary>
        private static readonly Vector2[] Corners = [Vector2.zero, Vector2.right, Vector2.one, Vector2.up];

        private readonly bool _falling;
        private readonly Sprite[] _sprites;
        /// <summary>
        /// Per-vertex copies rewritten each Update; a sprite's four vertices share one centre,
        /// shape and colour and differ only in their corner UV.
        /// </summary>
        private readonly Vector3[] _centers;
        private readonly Vector4[] _shapes, _colors;
        private readonly Mesh _mesh;
        internal readonly MeshRenderer Surface;
        internal int Active { get; private set; }
        internal int Count => _sprites.Length;

        internal SpriteBatch(Transform root, Material material, System.Random random, int count, bool falling,
            bool halfWall)
        {
            _falling = falling;
            _sprites = new Sprite[count];
            _centers = new Vector3[count * 4];
            _shapes = new Vector4[count * 4];
            _colors = new Vector4[count * 4];
            // Corner UVs and patterns never change after construction, so they are uploaded once
            // here.
            Vector2[] uvs = new Vector2[count * 4], patterns = new Vector2[count * 4];
            int[] triangles = new int[count * 6];
            for (int i = 0; i < count; i++)
            {
                Sprite sprite = _sprites[i] = MakeSprite(random, falling, halfWall);
                int vertex = i * 4, triangle = i * 6;
                for (int corner = 0; corner < 4; corner++)
                {
                    uvs[vertex + corner] = Corners[corner];
                    patterns[vertex + corner] = sprite.Pattern;
                }

                triangles[triangle] = vertex;
                triangles[triangle + 1] = vertex + 1;
                triangles[triangle + 2] = vertex + 2;
                triangles[triangle + 3] = vertex;
                triangles[triangle + 4] = vertex + 2;
                triangles[triangle + 5] = vertex + 3;
            }

            var surface = new GameObject(falling ? "Wood wall completion Fall" : "Wood wall completion Burst");
            surface.transform.SetParent(root, false);
            surface.layer = root.gameObject.layer;
            MeshFilter filter = surface.AddComponent<MeshFilter>();
            Surface = surface.AddComponent<MeshRenderer>();
            Surface.sharedMaterial = material;
            Surface.shadowCastingMode = ShadowCastingMode.Off;
            Surface.receiveShadows = false;
            _mesh = new Mesh
            {
                name = surface.name
            };
            _mesh.MarkDynamic();
            // Centres are still all zero here; the first Update moves them.
            _mesh.vertices = _centers;
            _mesh.uv = uvs;
            _mesh.uv3 = patterns;
            _mesh.triangles = triangles;
            filter.sharedMesh = _mesh;
        }

        /// <summary>
        /// Recomputes every sprite from its spawn values and the elapsed seconds, carrying no state
        /// between calls, so ages can be sampled in any order.
        /// </summary>
        internal void Update(float elapsed)
        {
            Active = 0;
            // Bounds are built by hand because the vertices only mark sprite centres: a 0.1 box at
            // the origin grows by a cube twice each living sprite's extent.
            var bounds = new Bounds(Vector3.zero, Vector3.one * 0.1f);
            for (int i = 0; i < _sprites.Length; i++)
            {
                Sprite sprite = _sprites[i];
                // Burst sprites have zero velocity and stay put; a fall sprite at velocity 1.5 has
                // dropped 0.75 units after 0.5 seconds.
                Vector3 center = sprite.Position + Vector3.down * (sprite.Velocity * elapsed);
                Vector4 shape = sprite.Shape, color = sprite.Color;
                // Expired sprites keep their quad but get zero shape and colour, and are left out
                // of Active and the bounds.
                if (elapsed < sprite.Lifetime)
                {
                    Active++;
                    float life = elapsed / sprite.Lifetime;
                    if (_falling)
                    {
                        // At life 0.5 the curve index is about 3.49, between 0.770 and 0.885, so
                        // the height multiplier is about 0.826.
                        shape.y *= Evaluate(FallSize, life, 0f, 6.9771028f);
                        Vector3 colorScale = Vector3.Lerp(FallColorStart, FallColorEnd,
                            (life - 0.0016505183f) * 3.4736648f);
                        // At life 0.5 the alpha index is about 31.9, between 0.854 and 0.812,
                        // giving roughly 0.82.
                        color = new Vector4(color.x * colorScale.x, color.y * colorScale.y,
                            color.z * colorScale.z, color.w * Evaluate(FallAlpha, life, -0.010029711f, 62.461536f));
                    }
                    else
                    {
                        // Burst sprites grow from about 1.08 to about 6.16 times their size over
                        // their life.
                        float scale = Mathf.Lerp(0.95547414f, 6.157645f, (life + 0.024700645f) * 0.9831443f);
                        shape.x *= scale;
                        shape.y *= scale;
                    }

                    // Fall heights are negative, hence Abs; width 0.4, height -2 scaled to -1.65
                    // and margin 0.3 give an extent of 1.95.
                    float extent = Mathf.Max(shape.x, Mathf.Abs(shape.y)) + shape.w;
                    bounds.Encapsulate(new Bounds(center, Vector3.one * extent * 2f));
                }
                else shape = color = Vector4.zero;

                int start = i * 4;
                for (int vertex = start; vertex < start + 4; vertex++)
                {
                    _centers[vertex] = center;
                    _shapes[vertex] = shape;
                    _colors[vertex] = color;
                }
            }

            // With no living sprite the renderer is hidden and the mesh upload is skipped.
            Surface.enabled = Active > 0;
            if (Active == 0) return;
            _mesh.vertices = _centers;
            // Shapes go to UV channel 1 and colours to channel 3; corners sit in channel 0 and
            // patterns in channel 2.
            _mesh.SetUVs(1, _shapes);
            _mesh.SetUVs(3, _colors);
            _mesh.bounds = bounds;
        }

        internal void Dispose()
        {
            Surface.enabled = false;
            // Only the mesh is destroyed here; the surface object goes with the root.
            UnityEngine.Object.Destroy(_mesh);
        }

        /// <summary>
        /// Between uses one random draw per call, and arguments are evaluated left to right, so
        /// call order fixes which draw feeds which value.
        /// </summary>
        private static Sprite MakeSprite(System.Random random, bool falling, bool halfWall)
        {
            float Between(float minimum, float maximum) => Mathf.Lerp(minimum, maximum, (float)random.NextDouble());
            var pattern = new Vector2(Between(0f, 2f), Between(0f, 2f));
            if (falling)
            {
                // Half walls spawn over a lower vertical range: 0 to 2.1 instead of -1 to 4.2.
                var position = new Vector3(Between(-2.5f, 2.5f), Between(halfWall ? 0 : -1,
                    halfWall ? 2.1f : 4.2f), Between(-0.1f, 0.1f));
                // Height is negative, between -3 and -1; w is the bounds margin.
                var shape = new Vector4(Between(0.2f, 0.6f), Between(-3f, -1f), 0f, 0.3f);
                var color = new Vector4(3f, Between(2f, 3f), Between(1f, 2f), Between(0.1f, 1f));
                return new(position, shape, color, pattern, Between(1.3f, 2f), Between(0.8f, 2f));
            }

            float diameter = Between(0.12f, 0.32f);
            // Burst sprites have equal width and height, take a value from 0 to 2π in z, share one
            // fixed colour and live 0.2 to 0.4 seconds without moving.
            return new(new Vector3(Between(-2.5f, 2.5f), Between(halfWall ? 0 : -1, halfWall ? 2 : 4), 0f),
                new Vector4(diameter, diameter, Between(0f, Mathf.PI * 2f), Between(0.2f, 0.35f)),
                new Vector4(450.0141f, 209.30348f, 108.38385f, 0.023066323f), pattern, Between(0.2f, 0.4f), 0f);
        }

        /// <summary>
        /// Maps time to (time - bias) * scale, clamps it to the table and interpolates linearly;
        /// the Min keeps the upper neighbour in range at the last entry.
        /// </summary>
        private static float Evaluate(float[] values, float time, float bias, float scale)
        {
            float sample = Mathf.Clamp((time - bias) * scale, 0f, values.Length - 1);
            int left = (int)sample;
            return Mathf.Lerp(values[left], values[Math.Min(left + 1, values.Length - 1)], sample - left);
        }
    }
}
