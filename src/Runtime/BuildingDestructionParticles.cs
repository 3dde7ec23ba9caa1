/*
 * Spawns short bursts of flash, smoke, chips, rocks and sparks when wood, brick or metal building
 * pieces are destroyed, using Unity particle systems built on demand under one root GameObject.
 * Each material has a fixed list of emitters: GetEmitter builds an emitter on first request and
 * caches it, and Play moves each emitter, sizes its box shape and emits counts chosen by
 * camera-distance tier. Optional warmup (ScheduleWarmup, then repeated WarmNext calls) builds
 * those emitters ahead of use. Textures are static and shared, loaded by PrepareAssets or on first
 * use and freed by ReleaseAssets; GameObjects and materials belong to the instance and are freed
 * by Clear. Any exception while building or emitting calls Disable, which stops later Play calls
 * until Clear is called again.
 */
using System;
using System.Collections.Generic;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime {
    // One-shot particle effects for destroyed wood, brick and metal building pieces.
    // Distance to the camera controls how many particles each effect spawns.
    internal sealed class BuildingDestructionParticles {
        // Upper bound on live particles in each emitter.
        private const int CapacityPerEmitter = 8_192;

        /// <summary>
        /// Values index _emitters and the rows of MaterialEmitters.
        /// </summary>
        private enum Emitter {
            Flash,
            WoodSmoke,
            WoodChips,
            WoodChunks,
            BrickSmoke,
            BrickChips,
            BrickClayRocks,
            BrickMortarRocks,
            BrickDarkRocks,
            MetalSmoke,
            Sparks,
            SlowSparks,
            DarkChunks,
            /// <summary>
            /// Must stay last, because its value sizes the _emitters array.
            /// </summary>
            Count
        }

        /// <summary>
        /// One row per material, looked up by (int)BuildMaterial; Play and LabWarmEmitters treat
        /// the second row as the brick set. Flash appears in every row but is a single shared
        /// emitter.
        /// </summary>
        private static readonly Emitter[][] MaterialEmitters = {
            new[] { Emitter.Flash, Emitter.WoodSmoke, Emitter.WoodChips, Emitter.WoodChunks },
            new[] {
                Emitter.Flash, Emitter.BrickSmoke, Emitter.BrickChips,
                Emitter.BrickClayRocks, Emitter.BrickMortarRocks, Emitter.BrickDarkRocks
            },
            new[] { Emitter.Flash, Emitter.MetalSmoke, Emitter.Sparks, Emitter.SlowSparks, Emitter.DarkChunks }
        };
        /// <summary>
        /// Loaded together by CreateBrickRocks; their order matches the .5/.32/.18 mesh weightings
        /// set there.
        /// </summary>
        private static readonly string[] BrickRockModels = {
            "SM_Debris_Particle_Stone_S", "SM_Debris_Particle_Stone_M", "SM_Debris_Particle_Stone_L"
        };
        /// <summary>
        /// Static list passed to every texture load so that ReleaseAssets can destroy all loaded
        /// textures, shared across instances.
        /// </summary>
        private static readonly List<UnityEngine.Object> MaskAssets = new();

        private GameObject _root;
        private Shader _shader;
        private readonly List<Material> _materials = new();
        private readonly System.Random _random = new();
        /// <summary>
        /// One cached system per Emitter value. Null means not built yet, or a brick rock emitter
        /// that could not be built.
        /// </summary>
        private readonly ParticleSystem[] _emitters = new ParticleSystem[(int)Emitter.Count];
        /// <summary>
        /// Bit masks with bit n standing for material n: materials waiting for warmup and materials
        /// whose emitters are all built.
        /// </summary>
        private int _pendingMaterials, _preparedMaterials;
        /// <summary>
        /// Counts and Stopwatch ticks spent building emitters, recorded only while LabCounting is
        /// on.
        /// </summary>
        private int _labColdEmitters;
        private long _labColdEmitterTicks;
        /// <summary>
        /// _unavailable is set by Disable and blocks Play and ScheduleWarmup.
        /// _brickRocksUnavailable is set when a rock emitter cannot be built, so brick debris falls
        /// back to flat chips.
        /// </summary>
        private bool _unavailable, _brickRocksUnavailable;
        private bool _labCounting;
        /// <summary>
        /// Play calls per distance tier plus the total particles they added, gathered only while
        /// LabCounting is on.
        /// </summary>
        private (int SmallClose, int Small, int Medium, int Large, int Particles) _labCounts;
        internal bool LabCounting {
            get => _labCounting;
            set {
                // Counters reset only when counting switches from off to on, so setting true again
                // while already on keeps the totals.
                if (value && !_labCounting) {
                    _labCounts = default;
                    _labColdEmitters = 0;
                    _labColdEmitterTicks = 0;
                }
                _labCounting = value;
            }
        }
        internal (int SmallClose, int Small, int Medium, int Large, int Particles) LabCounts => _labCounts;
        internal GameObject LabRoot => _root;
        // Warmup builds at most one emitter per WarmNext call.
        internal bool WarmupEnabled { get; set; }
        /// <summary>
        /// Converts ticks to milliseconds; for example, 25,000 ticks at a Frequency of 10,000,000
        /// gives 2.5 ms.
        /// </summary>
        internal (int Count, double Milliseconds) LabColdEmitters =>
            (_labColdEmitters, _labColdEmitterTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        /// <summary>
        /// Reports how many of a material's emitters are built, against how many can be built.
        /// Quiescent is true only when every built one is stopped and holds no particles; unbuilt
        /// emitters do not count against it.
        /// </summary>
        internal (int Warm, int Expected, bool Quiescent) LabWarmEmitters(BuildMaterial material) {
            var emitters = MaterialEmitters[(int)material];
            int warm = 0;
            bool quiescent = true;
            foreach (var id in emitters) {
                var system = _emitters[(int)id];
                if (system == null)
                    continue;
                warm++;
                quiescent &= !system.isPlaying && system.particleCount == 0;
            }
            // When rocks are unavailable, the three rock emitters are left out of the expected
            // brick count, which drops from 6 to 3.
            return (warm,
                emitters.Length - (material == BuildMaterial.Brick && _brickRocksUnavailable ? 3 : 0),
                quiescent);
        }

        // Named steps that load the shared textures and meshes ahead of first use.
        internal static IEnumerable<(string Name, Action Prepare)> PrepareAssets() {
            // Each ??= step loads only while its cache field is null, so repeating the steps does
            // no extra work until ReleaseAssets clears the fields.
            yield return ("building destruction smoke atlas", () => _smokeMap ??= Mask("T_SmokePoof_8x8_01"));
            yield return ("building destruction chip atlas", () => _chunkMap ??= Mask("T_Chunks_2x2_D", packedChunks: true));
            yield return ("building destruction spark texture", () => _sparkMap ??= Mask("T_SparkRound"));
            yield return ("building destruction flash texture", () => _flashMap ??= Mask("T_HitImpact"));
            // Mesh steps keep no result. A required mesh that is missing throws here, instead of
            // at first Play.
            yield return ("building destruction chip mesh", () => SourceMesh("S_Wood_Chip_01", out _));
            yield return ("building destruction flash mesh", () => SourceMesh("SM_ImpactMesh", out _));
            // RockAtlas returns null rather than throwing, so a missing stone texture leaves the
            // field null and a later call tries again.
            yield return ("building destruction stone atlas", () => _rockMap ??= RockAtlas());
            // Rock meshes are optional, so a missing one only disables rock debris.
            foreach (string model in BrickRockModels)
                yield return ("building destruction mesh " + model, () => SourceMesh(model, out _, required: false));
        }
        /// <summary>
        /// Destroys every texture loaded through MaskAssets, including the rock atlas, then nulls
        /// the caches so the next Mask or RockAtlas call loads again.
        /// </summary>
        internal static void ReleaseAssets() {
            foreach (var asset in MaskAssets)
                UnityEngine.Object.Destroy(asset);
            MaskAssets.Clear();
            _rockMap = _flashMap = _sparkMap = _chunkMap = _smokeMap = null;
        }

        /// <summary>
        /// Shared by all instances; each is filled lazily through ??= and cleared only by
        /// ReleaseAssets.
        /// </summary>
        private static Texture2D _smokeMap, _chunkMap, _sparkMap, _flashMap, _rockMap;

        // Returns 0 within 4 m, 1 within 8 m, 2 within 75 m, or 3 beyond.
        internal static int Tier(float distanceSquared) => distanceSquared < 16f ? 0 :
            distanceSquared < 64f ? 1 :
            distanceSquared < 5625f ? 2 : 3;

        /// <summary>
        /// Ignored when warmup is off, after Disable, or for a material with no emitter row; the
        /// uint cast also rejects negative values.
        /// </summary>
        internal void ScheduleWarmup(BuildMaterial material) {
            if (!WarmupEnabled || _unavailable || (uint)material >= (uint)MaterialEmitters.Length)
                return;
            // Shift binds tighter than &, so this adds (1 << material) without prepared bits. For
            // example, Brick (bit 1) with prepared 0b001 adds 0b010, while a second call after
            // Brick is prepared adds nothing.
            _pendingMaterials |= 1 << (int)material & ~_preparedMaterials;
        }

        /// <summary>
        /// Builds at most one emitter per call. Materials whose emitters already exist are marked
        /// prepared and dropped from the pending mask in the same call, without building anything.
        /// </summary>
        internal void WarmNext() {
            if (_pendingMaterials == 0)
                return;
            try {
                EnsureRoot();
                // Goes through materials in index order and finishes one before starting the next.
                for (int material = 0; material < MaterialEmitters.Length; material++) {
                    int flag = 1 << material;
                    if ((_pendingMaterials & flag) == 0)
                        continue;
                    foreach (var id in MaterialEmitters[material]) {
                        // Rock emitters must be skipped once known unavailable, because GetEmitter
                        // returns null for them without building anything and the material would
                        // otherwise never be marked prepared.
                        if (_emitters[(int)id] != null || IsBrickRock(id) && _brickRocksUnavailable)
                            continue;
                        // If this rock attempt fails, the unavailable flag is set and the next
                        // call skips past it.
                        GetEmitter(id);  // One cold emitter per update.
                        return;
                    }
                    // Reached only when the whole row is already built.
                    _preparedMaterials |= flag;
                    _pendingMaterials &= ~flag;
                }
            } catch (Exception e) {
                Disable(e);
            }
        }

        /// <summary>
        /// Must run before Create, which parents new emitters to _root and uses _shader. The shader
        /// is looked up once per root, and a missing shader throws to the caller's catch.
        /// </summary>
        private void EnsureRoot() {
            if (_root != null)
                return;
            _shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (_shader == null || !_shader.isSupported)
                throw new InvalidOperationException("The URP particle shader is unavailable");
            _root = new GameObject("Building destruction particles");
        }

        /// <summary>
        /// Returns the cached system or builds it. Null comes back only for the brick rock emitters
        /// when their assets are missing.
        /// </summary>
        private ParticleSystem GetEmitter(Emitter id) {
            var ps = _emitters[(int)id];
            if (ps != null || (IsBrickRock(id) && _brickRocksUnavailable))
                return ps;
            // A timestamp is taken only while counting, so normal play skips the Stopwatch call.
            long start = _labCounting ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            ps = id switch {
                Emitter.Flash => CreateFlash(),
                Emitter.WoodSmoke => CreateSmoke(BuildMaterial.Wood),
                Emitter.WoodChips => CreateWoodChips(),
                Emitter.WoodChunks => CreateFragments(false),
                Emitter.BrickSmoke => CreateSmoke(BuildMaterial.Brick),
                Emitter.BrickChips => CreateFragments(true),
                Emitter.BrickClayRocks => CreateBrickRocks("clay", new Color32(171, 103, 75, 255)),
                Emitter.BrickMortarRocks => CreateBrickRocks("mortar", new Color32(191, 169, 137, 255)),
                Emitter.BrickDarkRocks => CreateBrickRocks("dark", new Color32(92, 77, 71, 255)),
                Emitter.MetalSmoke => CreateSmoke(BuildMaterial.Metal),
                Emitter.Sparks => CreateMetalSprite("Sparks", 0.05f, 0.2333f, 0.03f, 0.12f,
                    1.44f, 18f, 0f, true),
                Emitter.SlowSparks => CreateMetalSprite("Slow sparks", 0.1f, 0.6f, 0.01f, 0.02f,
                    0.36f, 1.44f, 2.25f, true),
                Emitter.DarkChunks => CreateMetalSprite("Dark chunks", 0.1f, 1.2f, 0.04f, 0.08f,
                    0.36f, 1.44f, 2.25f, false),
                _ => throw new ArgumentOutOfRangeException(nameof(id))
            };
            // Any one rock emitter failing marks all three unavailable, because they share the
            // same atlas, shader and meshes.
            if (IsBrickRock(id) && ps == null)
                _brickRocksUnavailable = true;
            // Only emitters that were actually built count toward the cold-build statistics.
            if (_labCounting && ps != null) {
                _labColdEmitters++;
                _labColdEmitterTicks += System.Diagnostics.Stopwatch.GetTimestamp() - start;
            }
            // Failed rock builds are stored as null too, and the unavailable flag stops later
            // retries.
            return _emitters[(int)id] = ps;
        }

        /// <summary>
        /// Clear resets _unavailable, so the flag has to be set after it.
        /// </summary>
        private void Disable(Exception error) {
            Clear();
            _unavailable = true;
            Debug.LogWarning("Building destruction particles disabled: " + error.Message);
        }

        /// <summary>
        /// Only the three known materials produce effects, and nothing plays without a main camera
        /// because distance drives the counts.
        /// </summary>
        internal void Play(BuildMaterial material, Vector3 position, Vector3 boundsSize,
            Quaternion? rotation = null) {
            if (material is not (BuildMaterial.Wood or BuildMaterial.Brick or BuildMaterial.Metal)
                || _unavailable || MainCamera.instance == null)
                return;
            int tier = Tier((position - MainCamera.instance.transform.position).sqrMagnitude);
            // Stays 0 unless counting, since Emit returns 0 then.
            int emitted = 0;
            try {
                EnsureRoot();
                // Each axis is 0.6 times the piece's bounds, clamped to the range 0.1 to 3. For
                // example, bounds (5, 0.1, 2) give (3, 0.1, 1.2).
                var spread = Vector3.Max(Vector3.one * 0.1f,
                    Vector3.Min(boundsSize * 0.6f, Vector3.one * 3f));
                // The flash has no box shape, so its zero spread is never applied.
                emitted += Emit(GetEmitter(Emitter.Flash), position, Vector3.zero, 1);
                switch (material) {
                    case BuildMaterial.Wood:
                        emitted += Emit(GetEmitter(Emitter.WoodSmoke), position, Vector3.zero, 3);
                        // Chunks use a third of the spread, and Next's exclusive upper bound gives
                        // 1 to 12 chunks.
                        emitted += Emit(GetEmitter(Emitter.WoodChunks), position, spread / 3, _random.Next(1, 13));
                        // Wood chips are only added in the two nearest tiers.
                        if (tier < 2)
                            emitted += Emit(GetEmitter(Emitter.WoodChips), position, spread,
                                tier == 0 ? _random.Next(8, 16) : 10);
                        break;
                    case BuildMaterial.Brick:
                        emitted += Emit(GetEmitter(Emitter.BrickSmoke), position, Vector3.zero, 3);
                        // Rocks are only aligned with the piece when a rotation is passed;
                        // otherwise the world axes are used.
                        emitted += EmitBrickDebris(tier, position, boundsSize, spread, rotation ?? Quaternion.identity);
                        break;
                    default:
                        // The slow sparks and dark chunks keep the full spread only at tier 0;
                        // farther away each axis is capped at 1.6.
                        var dark = tier == 0 ? spread : Vector3.Min(spread, Vector3.one * 1.6f);
                        emitted += Emit(GetEmitter(Emitter.MetalSmoke), position, Vector3.zero, 3);
                        // Near tiers emit 8 to 16 fast sparks; tiers 2 and 3 emit 6 to 18.
                        emitted += Emit(GetEmitter(Emitter.Sparks), position, spread,
                            tier < 2 ? _random.Next(8, 17) : _random.Next(6, 19));
                        emitted += Emit(GetEmitter(Emitter.SlowSparks), position, dark,
                            tier < 2 ? _random.Next(15, 36) : _random.Next(6, 19));
                        emitted += Emit(GetEmitter(Emitter.DarkChunks), position, dark,
                            tier < 2 ? _random.Next(35, 71) : _random.Next(6, 19));
                        break;
                }
            } catch (Exception error) {
                // The return skips lab counting, so a failed burst is not recorded.
                Disable(error);
                return;
            }
            if (!_labCounting)
                return;
            // Tier 0 is recorded as SmallClose, tier 1 as Small, tier 2 as Medium and tier 3 as
            // Large.
            switch (tier) {
                case 0:
                    _labCounts.SmallClose++;
                    break;
                case 1:
                    _labCounts.Small++;
                    break;
                case 2:
                    _labCounts.Medium++;
                    break;
                default:
                    _labCounts.Large++;
                    break;
            }
            _labCounts.Particles += emitted;
        }

        private static bool IsBrickRock(Emitter id) => id is Emitter.BrickClayRocks
            or Emitter.BrickMortarRocks or Emitter.BrickDarkRocks;

        // Rock counts shrink with distance and are omitted in the farthest tier, where plain
        // chips are used instead. Clay takes half of the rocks; mortar and dark a quarter each.
        private int EmitBrickDebris(int tier, Vector3 position, Vector3 boundsSize, Vector3 chipSpread, Quaternion rotation) {
            // At tier 3 the rock emitter is never requested, so it is not built just for a distant
            // burst. A null clay emitter at nearer tiers means rocks are unavailable.
            var clay = tier < 3 ? GetEmitter(Emitter.BrickClayRocks) : null;
            if (clay == null)
                return Emit(GetEmitter(Emitter.BrickChips), position, chipSpread,
                    tier switch { 0 => 20, 1 => 10, _ => 4 });
            // Rocks spread wider than chips: 0.9 times the bounds, clamped to 0.1 to 4 on each
            // axis.
            var spread = Vector3.Max(Vector3.one * 0.1f, Vector3.Min(boundsSize * 0.9f, Vector3.one * 4f));
            float lifetime = tier switch { 0 => 2f, 1 => 1.8f, _ => 1.5f };
            // Integer halves and quarters: 64 gives 32 clay, 16 mortar and 16 dark rocks; 36 gives
            // 18/9/9; 16 gives 8/4/4.
            int full = tier switch { 0 => 64, 1 => 36, _ => 16 };
            return EmitBrickRocks(clay, position, rotation, spread, lifetime, full / 2)
                + EmitBrickRocks(GetEmitter(Emitter.BrickMortarRocks), position, rotation, spread, lifetime, full / 4)
                + EmitBrickRocks(GetEmitter(Emitter.BrickDarkRocks), position, rotation, spread, lifetime, full / 4);
        }

        /// <summary>
        /// The shared emitter is rotated so its box shape follows the piece. Its lifetime range (1
        /// s up to the tier's maximum) replaces the 1 to 2 s set in Create and stays on the emitter
        /// for later bursts.
        /// </summary>
        private int EmitBrickRocks(ParticleSystem system, Vector3 position, Quaternion rotation,
            Vector3 spread, float lifetime, int count) {
            system.transform.rotation = rotation;
            var main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, lifetime);
            return Emit(system, position, spread, count);
        }

        /// <summary>
        /// Moves the shared emitter to the burst point. Because simulation is in world space,
        /// particles from earlier bursts stay where they are.
        /// </summary>
        private int Emit(ParticleSystem system, Vector3 position, Vector3 spread, int amount) {
            system.transform.position = position;
            var shape = system.shape;
            // The scale is only applied to emitters built with a box shape.
            if (shape.enabled)
                shape.scale = spread;
            int before = _labCounting ? system.particleCount : 0;
            // Only the emitter itself is played; its GameObject has no child systems.
            if (!system.isPlaying)
                system.Play(withChildren: false);
            system.Emit(amount);
            // The before-and-after difference can be less than amount once the emitter reaches
            // CapacityPerEmitter live particles.
            return _labCounting ? system.particleCount - before : 0;
        }

        // Smoke uses the 8x8 smoke atlas at 17 FPS with a per-material tint and a fade-in and
        // fade-out. Brick smoke also changes size over its lifetime.
        private ParticleSystem CreateSmoke(BuildMaterial material) {
            _smokeMap ??= Mask("T_SmokePoof_8x8_01");
            Color tint = material == BuildMaterial.Brick ? new Color(0.65f, 0.48f, 0.4f)
                : material == BuildMaterial.Metal ? new Color(0.59f, 0.58f, 0.55f)
                : new Color(0.69f, 0.59f, 0.48f);
            bool metal = material == BuildMaterial.Metal, brick = material == BuildMaterial.Brick;
            var smoke = Create(material + " smoke", _smokeMap, tint, false, null,
                metal || brick ? 1f : 0.55f, metal || brick ? 1.2f : 0.7f,
                metal ? 9f : 7f, metal ? 11f : brick ? 9f : 8f, 0f, 0f, 0f, false);
            smoke.GetComponent<ParticleSystemRenderer>().pivot = new Vector3(0, 0, -0.05f);
            var sheet = smoke.textureSheetAnimation;
            sheet.enabled = true;
            sheet.numTilesX = sheet.numTilesY = 8;
            sheet.timeMode = ParticleSystemAnimationTimeMode.FPS;
            sheet.fps = 17f;
            // Alpha rises from 0 to 0.34 at 8% of the lifetime, then falls back to 0.
            Fade(smoke, 0.34f, 0.08f);
            if (brick) {
                var size = smoke.sizeOverLifetime;
                size.enabled = true;
                // The size multiplier starts near 0.06, peaks near 2.33 at 60% of the lifetime,
                // and ends near 0.77.
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0, 0.05727f, 2.19685f, 2.19685f),
                    new Keyframe(0.1f, .7651995f, .09345154f, .09345154f),
                    new Keyframe(.25f, 1.298736f), new Keyframe(.6f, 2.332846f),
                    new Keyframe(1, 0.7651995f, .1432582f, .1432582f)));
            }
            return smoke;
        }

        /// <summary>
        /// Uses the chip model's mesh and, if it has one, its base texture; Create falls back to
        /// white. Chips live 1 to 2 s, move at 1.8 to 6 with gravity 0.96, and get an upward lift
        /// of 2.5.
        /// </summary>
        private ParticleSystem CreateWoodChips() {
            var mesh = SourceMesh("S_Wood_Chip_01", out var map);
            return Create("Wood chips", map, Color.white, false, mesh, 1f, 2f, 1f, 4f, 1.8f, 6f, 0.96f, true, 2.5f);
        }

        // Brick chips and wood fragments pick a random frame from the 2x2 chunk atlas.
        private ParticleSystem CreateFragments(bool brick) {
            _chunkMap ??= Mask("T_Chunks_2x2_D", packedChunks: true);
            // Brick chips are larger and faster than wood fragments. Both are billboards with
            // random start rotation and a box spread.
            var fragments = brick ? Create("Brick chips", _chunkMap, new Color(.75f, .48f, .38f), false, null,
                1f, 2f, .08f, .18f, 1.8f, 6f, 0.96f, true, 2.5f)
                : Create("Wood fragments", _chunkMap, new Color(0.844f, 0.657f, 0.496f), false, null,
                2f, 3f, .04f, .05f, .7f, 1.5f, 0.18f, true, .9f);
            var sheet = fragments.textureSheetAnimation;
            sheet.enabled = true;
            sheet.numTilesX = sheet.numTilesY = 2;
            // With no frame change over time, each particle keeps the tile it started on.
            sheet.frameOverTime = 0f;
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.999f);
            // Fragments start at 0.8 alpha and fade to 0 over their lifetime.
            Fade(fragments, .8f);
            return fragments;
        }

        /// <summary>
        /// Returns null, which GetEmitter reads as rocks being unavailable, when the atlas, a
        /// usable shader or any of the rock meshes is missing. It prefers the lit shader and falls
        /// back to unlit.
        /// </summary>
        private ParticleSystem CreateBrickRocks(string name, Color tint) {
            _rockMap ??= RockAtlas();
            var particleShader = Shader.Find("Universal Render Pipeline/Lit");
            if (particleShader == null || !particleShader.isSupported)
                particleShader = Shader.Find("Universal Render Pipeline/Unlit");
            if (_rockMap == null || particleShader == null || !particleShader.isSupported)
                return null;
            var meshes = new Mesh[BrickRockModels.Length];
            for (int i = 0; i < meshes.Length; i++) {
                meshes[i] = SourceMesh(BrickRockModels[i], out _, required: false);
                if (meshes[i] == null)
                    return null;
            }
            // Passing a shader makes Create build an opaque, depth-writing, back-culled material
            // in the opaque render queue.
            var rocks = Create("Brick rocks " + name, _rockMap, tint, false, meshes[0], 1f, 2f,
                .63f, 2.1f, 2f, 5.5f, 1f, true, 1.8f, particleShader);
            var renderer = rocks.GetComponent<ParticleSystemRenderer>();
            // Each particle picks one of the three meshes, in BrickRockModels order, with
            // probabilities of 50%, 32% and 18%.
            renderer.SetMeshes(meshes);
            renderer.meshDistribution = ParticleSystemMeshDistribution.NonUniformRandom;
            renderer.SetMeshWeightings(new[] { .5f, .32f, .18f });
            // Normals and tangents are supplied to the shader along with position and UV.
            renderer.SetActiveVertexStreams(new List<ParticleSystemVertexStream> {
                ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal,
                ParticleSystemVertexStream.Tangent, ParticleSystemVertexStream.UV
            });
            renderer.enableGPUInstancing = false;
            // The lit material reuses the rock atlas as a dim emission map.
            var material = renderer.sharedMaterial;
            // Only shaders with an emission map, like the lit one, get these settings; the unlit
            // fallback keeps plain tinted colour.
            if (material.HasProperty("_EmissionMap")) {
                material.SetFloat("_Metallic", 0f);
                material.SetFloat("_Smoothness", .14f);
                material.SetFloat("_ReceiveShadows", 0f);
                material.EnableKeyword("_RECEIVE_SHADOWS_OFF");
                material.SetTexture("_EmissionMap", _rockMap);
                // Emission at 58% of the tint adds brightness that does not depend on scene
                // lighting.
                material.SetColor("_EmissionColor", tint * .58f);
                material.EnableKeyword("_EMISSION");
            }
            var rotation = rocks.rotationOverLifetime;
            rotation.enabled = true;
            rotation.separateAxes = true;
            // Each axis gets its own random spin rate between -5 and 5.
            var axis = new ParticleSystem.MinMaxCurve(-5, 5);
            rotation.x = rotation.y = rotation.z = axis;
            var size = rocks.sizeOverLifetime;
            size.enabled = true;
            // Rocks keep full size until 80% of their lifetime, then shrink to nothing.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0, 1), new Keyframe(.8f, 1), new Keyframe(1, 0)));
            return rocks;
        }

        // Bright sprites are additive and stretched along their velocity; dark ones are plain
        // blended billboards.
        private ParticleSystem CreateMetalSprite(string name, float minLife, float maxLife, float minSize,
            float maxSize, float minSpeed, float maxSpeed, float lift, bool bright) {
            _sparkMap ??= Mask("T_SparkRound");
            var color = bright ? new Color(3.986f, 3.58f, 2.126f) : new Color(.08f, .07f, .06f);
            var spark = Create(name, _sparkMap, color, bright, null,
                minLife, maxLife, minSize, maxSize, minSpeed, maxSpeed, 0.74f, true, lift);
            if (bright) {
                var renderer = spark.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.lengthScale = 1.5f;
                renderer.velocityScale = .1f;
            }
            Fade(spark, 0.95f);
            return spark;
        }

        /// <summary>
        /// A single additive mesh flash lasting exactly 0.2 s at size 6 to 9, with no movement or
        /// spread.
        /// </summary>
        private ParticleSystem CreateFlash() {
            var mesh = SourceMesh("SM_ImpactMesh", out _);
            _flashMap ??= Mask("T_HitImpact");
            var flash = Create("Flash", _flashMap, Color.white, true, mesh, 0.2f, 0.2f, 6, 9, 0, 0, 0, false);
            Fade(flash, 0.42f);
            return flash;
        }

        /// <summary>
        /// Takes a prepared instance from ChestModelPool and returns its shared mesh. If the
        /// instance's material has a _BaseMap, that texture is returned through map; otherwise map
        /// is null.
        /// </summary>
        private static Mesh SourceMesh(string name, out Texture map, bool required = true) {
            var instance = ChestModelPool.Prepare(name);
            var filter = instance == null ? null : instance.GetComponent<MeshFilter>();
            map = null;
            // A missing instance, filter or mesh throws when the mesh is required, and otherwise
            // returns null.
            if (filter == null || filter.sharedMesh == null) {
                if (required)
                    throw new InvalidOperationException("Missing demolition mesh " + name);
                return null;
            }
            var material = instance.GetComponent<MeshRenderer>()?.sharedMaterial;
            if (material != null && material.HasProperty("_BaseMap"))
                map = material.GetTexture("_BaseMap");
            return filter.sharedMesh;
        }

        // Turns the debris texture into an opaque grey luminance map so each rock emitter can
        // apply its own tint.
        private static Texture2D RockAtlas() {
            // Unlike Mask, a missing texture gives null instead of an exception, so brick debris
            // can fall back to chips.
            var rock = FortniteModelLoader.LoadTexture(
                "textures/T_Debris_Particle_D.png", MaskAssets, true);
            if (rock == null)
                return null;
            const int baseValue = 95;
            const float luminanceScale = .6f;
            const float redWeight = .2126f;
            const float greenWeight = .7152f;
            const float blueWeight = .0722f;
            var pixels = rock.GetPixels32();
            for (int i = 0; i < pixels.Length; i++) {
                var pixel = pixels[i];
                // The value is 95 plus 0.6 times the Rec. 709 luminance, so the output stays
                // between 95 and 248 and fits a byte. For example, pixel (200, 100, 50) has
                // luminance 117.65, giving 95 + 70.59, which rounds to 166.
                byte value = (byte)Mathf.RoundToInt(baseValue + luminanceScale *
                    (redWeight * pixel.r + greenWeight * pixel.g +
                     blueWeight * pixel.b));
                pixels[i] = new Color32(value, value, value, 255);
            }
            // Unlike Mask, Apply is called with default arguments here.
            rock.SetPixels32(pixels);
            rock.Apply();
            return rock;
        }

        // Each loaded texture is tracked and destroyed in ReleaseAssets.
        private static Texture2D Mask(string name, bool packedChunks = false) {
            var texture = FortniteModelLoader.LoadTexture(
                "textures/" + name + ".png", MaskAssets);
            if (texture == null)
                throw new InvalidOperationException("Missing demolition texture " + name);
            var pixels = texture.GetPixels32();
            // Packed chunk atlases keep red as grey and a thresholded green as alpha; other masks
            // become white with their alpha limited by red.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = packedChunks ? new Color32(pixels[i].r, pixels[i].r, pixels[i].r,
                        pixels[i].g >= 90 ? pixels[i].g : (byte)0)
                    : new Color32(255, 255, 255, (byte)Math.Min(pixels[i].r, pixels[i].a));
            texture.SetPixels32(pixels);
            // The CPU copy is dropped after upload, so these pixels cannot be read again. The ??=
            // caching means each mask is processed only once per load. Clamp stops edge texels
            // from wrapping around to the opposite side.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        /// <summary>
        /// Builds one emitter under _root, so EnsureRoot must have run. The emitter has its own
        /// material, tracked in _materials for Clear. When spread is true, particles get random
        /// start rotation and a box emission shape; opaqueShader switches the material from the
        /// transparent particle shader to an opaque one.
        /// </summary>
        private ParticleSystem Create(string name, Texture map, Color color, bool additive, Mesh mesh,
            float minLife, float maxLife, float minSize, float maxSize, float minSpeed, float maxSpeed,
            float gravity, bool spread, float lift = 0f, Shader opaqueShader = null) {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuring, so the new system starts with no particles.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Particles keep simulating when off screen, so a burst that returns to view is where
            // its physics put it.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.maxParticles = CapacityPerEmitter;
            main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startSpeed = new ParticleSystem.MinMaxCurve(minSpeed, maxSpeed);
            main.gravityModifier = gravity;
            // Adds a constant world-up velocity that works against gravityModifier for the whole
            // lifetime.
            if (lift != 0f) {
                var velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.World;
                velocity.y = lift;
            }
            if (spread) {
                // A full random turn, from 0 to 2π radians.
                var angle = new ParticleSystem.MinMaxCurve(0f, (float)Math.PI * 2);
                if (mesh != null) {
                    // Mesh particles start with a random rotation on every axis.
                    main.startRotation3D = true;
                    main.startRotationX = angle;
                    main.startRotationY = angle;
                    main.startRotationZ = angle;
                } else
                    main.startRotation = angle;
            }
            var emission = ps.emission;
            // Continuous emission is off; particles only appear through Emit calls.
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = spread;
            if (spread) {
                shape.shapeType = ParticleSystemShapeType.Box;
                // Each particle leaves the box in a random direction, not along the shape's axis.
                shape.randomDirectionAmount = 1f;
            }
            bool opaque = opaqueShader != null;
            // Queue 2000 draws with opaque geometry; 3000 draws with transparent objects, after
            // opaque ones.
            var material = new Material(opaqueShader ?? _shader) {
                name = "Building " + name, renderQueue = opaque ? 2000 : 3000
            };
            _materials.Add(material);
            // Without a texture, the white texture lets _BaseColor alone decide the colour.
            material.SetTexture("_BaseMap", map ?? Texture2D.whiteTexture);
            material.SetColor("_BaseColor", color);
            material.SetFloat("_Surface", opaque ? 0f : 1f);
            // Opaque: One/Zero. Transparent: SrcAlpha with One for additive, otherwise OneMinusSrcAlpha.
            material.SetFloat("_SrcBlend", opaque ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", opaque ? (float)UnityEngine.Rendering.BlendMode.Zero : additive ?
                (float)UnityEngine.Rendering.BlendMode.One :
                (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            material.SetFloat("_ZWrite", opaque ? 1f : 0f);
            material.SetFloat("_Cull", opaque ? (float)UnityEngine.Rendering.CullMode.Back : (float)UnityEngine.Rendering.CullMode.Off);
            if (!opaque)
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetOverrideTag("RenderType", opaque ? "Opaque" : "Transparent");
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = mesh == null ? ParticleSystemRenderMode.Billboard :
                ParticleSystemRenderMode.Mesh;
            if (mesh != null)
                renderer.mesh = mesh;
            renderer.sharedMaterial = material;
            // No emitter casts or receives shadows.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Colour keys are white, so only alpha changes. Without rise, alpha fades linearly from
        /// opacity at birth to 0. With rise, it goes from 0 up to opacity at that fraction of the
        /// lifetime and back to 0.
        /// </summary>
        private static void Fade(ParticleSystem system, float opacity, float rise = 0f) {
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1f) },
                rise == 0f ? new[] { new GradientAlphaKey(opacity, 0), new GradientAlphaKey(0, 1f) }
                    : new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(opacity, rise),
                        new GradientAlphaKey(0, 1f) });
            var colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = gradient;
        }

        /// <summary>
        /// Destroys the root, its emitters and all per-instance materials, and resets every warmup
        /// and availability flag, so the next Play or WarmNext rebuilds from scratch. Static
        /// textures are left for ReleaseAssets.
        /// </summary>
        internal void Clear() {
            if (_root != null) {
                // Destroy is deferred until the end of the frame, so deactivating first hides the
                // particles immediately.
                _root.SetActive(false);
                UnityEngine.Object.Destroy(_root);
            }
            foreach (var material in _materials)
                UnityEngine.Object.Destroy(material);
            _materials.Clear();
            _root = null;
            // Nulling the cached systems makes GetEmitter build new ones under the next root.
            Array.Clear(_emitters, 0, _emitters.Length);
            _pendingMaterials = _preparedMaterials = 0;
            _unavailable = _brickRocksUnavailable = false;
        }
    }
}
