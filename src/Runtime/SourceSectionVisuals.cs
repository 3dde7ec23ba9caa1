/*
 * Animates a building piece's render mesh by moving rigid groups of vertices, called sections,
 * that come from per-model metadata checked against the model file. The motion covers staggered
 * construction, partial damage, repair and timed destruction. Attach loads the metadata through
 * TryRead, and Initialize places each section's pivot and spin axis into piece space. The public
 * setters change state and usually render the new pose at once; Update then advances the
 * construction and destruction clocks and calls RenderPose while anything is dirty or still
 * moving. RenderPose computes one rotation, translation and scale per section and writes them into
 * a writable copy of the source mesh, dropping the triangles of hidden sections. RestoreMesh puts
 * the source mesh back once everything has settled, and static caches share parsed metadata, rest
 * vertex data and, for matching destructions, one animated mesh across instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Source-owned disassembly and reassembly for a Building-v64 model. The retired
    /// importer's traversal/channel groups are retained by the optional staged metadata,
    /// while the original source mesh remains the only render mesh.
    /// </summary>
    public sealed class SourceSectionVisuals : MonoBehaviour
    {
        /// <summary>
        /// Fixed public text stating which parts of the motion follow the source groups and
        /// channels and which are approximations.
        /// </summary>
        public const string FidelityBoundary = "Original rigid groups and channels; interpolated assembly/break trajectories, frame classification and translucent construction shading remain approximations.";

        private MeshFilter _filter;
        /// <summary>
        /// The mesh the filter held when attached; RestoreMesh puts it back, and it is the mesh the
        /// construction ghost is built from.
        /// </summary>
        private Mesh _original;
        /// <summary>
        /// Mesh whose rest data currently drive posing: normally _original, or a LOD breakup mesh
        /// chosen in BeginDestroy.
        /// </summary>
        private Mesh _poseSource;
        /// <summary>
        /// Writable copy made by EnsureMesh or adopted from a breakup wave; null whenever the
        /// unmodified source mesh is shown.
        /// </summary>
        private Mesh _animated;
        private SourceBuildingLods.Display _lod;
        private int[] _originalSections;
        private BreakupWave _breakupWave;
        /// <summary>
        /// True when the breakup mesh came without a section map, so RenderPose drives every vertex
        /// through the single WholeMeshSection.
        /// </summary>
        private bool _wholeMeshBreakup;
        private BuildDoor _door;
        private ConstructionGhost _constructionGhost;
        private WallForming _wallForming;
        private WallCompletion _wallCompletion;
        private WallCompletionFlash _completionFlash;
        /// <summary>
        /// Metadata held until the first constructing pose uses it to create _wallForming; null
        /// afterwards, or from the start when wall forming is unsupported.
        /// </summary>
        private SourceRigidSections _wallFormingSource;
        /// <summary>
        /// Set once ghost creation has thrown, so creation is not retried on every pose.
        /// </summary>
        private bool _ghostUnavailable;
        /// <summary>
        /// _completionArmed is set by BeginConstruction and used up when SetConstruction reaches 1.
        /// _completionConsumed then blocks re-arming, and _flashArmed additionally requests the
        /// flash.
        /// </summary>
        private bool _hasWallCompletion;
        private bool _completionArmed;
        private bool _completionConsumed;
        private bool _flashArmed;
        private Vector3[] _rest;
        private Vector3[] _restNormals;
        private Vector4[] _restTangents;
        /// <summary>
        /// Triangle indices per submesh of the pose source; they are filtered through _hidden
        /// whenever the index buffer is rebuilt.
        /// </summary>
        private int[][] _indices;
        private int[] _vertexSections;
        private Section[] _sections;
        /// <summary>
        /// Per-section hidden state last written to the index buffer. RenderPose compares against
        /// it to decide whether triangles must be rebuilt, and it is cleared when the pose source
        /// changes.
        /// </summary>
        private bool[] _hidden;
        private Quaternion _placementRotation;
        private bool _mirror;
        /// <summary>
        /// _dirty asks for a new pose; _indexDirty asks for the triangle lists to be rebuilt as
        /// well.
        /// </summary>
        private bool _dirty;
        private bool _indexDirty;
        private bool _autoConstruction;
        private bool _destroying;
        private bool _finishedDestroying;
        /// <summary>
        /// Set by RenderPose while a break or repair is still moving, so Update keeps rendering
        /// even when nothing marked the pose dirty.
        /// </summary>
        private bool _transientPose;
        private float _constructionStarted;
        private float _destroyStarted;
        /// <summary>
        /// Set by SetMotionParameters. With the default zeros, construction has no fly-in rotation
        /// or offset and sections only grow from their pivots.
        /// </summary>
        private float _outwardDistance;
        private float _numberRotations;
        private float _randomAxisAmount;
        private Vector3 _outwardVector;
        /// <summary>
        /// Centre of the source mesh bounds; each section is pushed along the direction from here
        /// to its pivot.
        /// </summary>
        private Vector3 _restCenter;
        /// <summary>
        /// Number of sections currently broken by damage; zero lets SetHealth skip its per-section
        /// scan.
        /// </summary>
        private int _brokenSectionCount;

        public string ModelName { get; private set; }
        /// <summary>
        /// Current LOD level, or 0 when no LOD has been enabled.
        /// </summary>
        internal int DisplayLodLevel => _lod?.Current ?? 0;
        public bool Destroying => _destroying;
        public bool FinishedDestroying => _finishedDestroying;
        public float ConstructionProgress => _construction;
        public bool HasConstructionGhost => _constructionGhost != null && _constructionGhost.Visible;
        internal bool UsesWallForming => _wallForming?.Active == true;
        internal WallCompletion CompletionEffect => _wallCompletion;
        internal WallCompletionFlash CompletionFlash => _completionFlash;
        internal UnityEngine.GameObject ConstructionGhostObject => _constructionGhost?.Root;
        public int SectionCount => _sections?.Length ?? 0;
        public bool IsAnimating
        {
            get
            {
                // Automatic construction and unfinished destruction always count as animating;
                // otherwise only a section that is mid-break or inside its repair window does.
                if (!_autoConstruction && (!_destroying || _finishedDestroying))
                {
                    return HasTransient(Time.time);
                }
                return true;
            }
        }

        /// <summary>
        /// Per-group state in piece space. BuildOrder and BreakOrder lie in 0..1, and DamageRank
        /// int.MaxValue means health damage never breaks the section. The start times stay at
        /// negative infinity when idle, so "now - start &lt; window" tests are false.
        /// </summary>
        private sealed class Section
        {
            public int SourceId;
            public Vector3 Pivot;
            public Vector3 Axis;
            public float BuildOrder;
            public float BreakOrder;
            public float Random;
            public bool Frame;
            public bool Broken;
            public bool Hidden;
            public int DamageRank = int.MaxValue;
            public float BreakStarted = float.NegativeInfinity;
            public float RepairStarted = float.NegativeInfinity;
        }
        /// <summary>
        /// Animated mesh shared by the instances joined in JoinBreakupWave. Users counts those
        /// instances so the mesh is destroyed only when the last one leaves, and Writer with
        /// LastPoseTime lets a user skip rewriting a pose that another user already wrote for the
        /// same Time.time.
        /// </summary>
        private sealed class BreakupWave
        {
            internal Mesh Mesh;
            internal int Users;
            internal SourceSectionVisuals Writer;
            internal float LastPoseTime = float.NegativeInfinity;
        }
        /// <summary>
        /// Parsed metadata by model name. A null value records a model whose metadata was missing
        /// or invalid, so TryRead does not read the file again until ReleaseCatalog.
        /// </summary>
        private static readonly Dictionary<string, SourceRigidSections> Catalog = new(StringComparer.Ordinal);
        // Retained source positions/normals/tangents/indices keyed by section vertex map.
        private sealed class RestMesh
        {
            internal readonly Vector3[] Vertices;
            internal readonly Vector3[] Normals;
            internal readonly Vector4[] Tangents;
            internal readonly int[][] Indices;
            /// <summary>
            /// Throws unless every submesh is a triangle list and the three vertices of each
            /// triangle share one section. RenderPose relies on this when it keeps or drops a
            /// triangle by checking only its first vertex.
            /// </summary>
            internal RestMesh(Mesh mesh, int[] vertexSections)
            {
                Vertices = mesh.vertices; Normals = mesh.normals; Tangents = mesh.tangents;
                Indices = new int[mesh.subMeshCount][];
                for (int s = 0; s < Indices.Length; s++)
                {
                    if (mesh.GetTopology(s) != MeshTopology.Triangles) { throw new InvalidDataException("Source render topology"); }
                    Indices[s] = mesh.GetTriangles(s);
                    for (int j = 0; j < Indices[s].Length; j += 3)
                    {
                        int a = Indices[s][j], b = Indices[s][j + 1], c = Indices[s][j + 2];
                        if (vertexSections[a] != vertexSections[b] || vertexSections[a] != vertexSections[c]) { throw new InvalidDataException("A source triangle crosses rigid groups"); }
                    }
                }
            }
        }
        /// <summary>
        /// Keyed by the mesh and the section array instance; arrays compare by reference, so only
        /// callers passing the same map array share an entry.
        /// </summary>
        private static readonly Dictionary<(Mesh Mesh, int[] Sections), RestMesh> RestMeshes = new();
        /// <summary>
        /// The key holds the pose mesh, map, placement, mirror flag, start time, duration and
        /// outward distance. Because the start time is part of it, only instances destroyed at the
        /// same Time.time can share a wave.
        /// </summary>
        private static readonly Dictionary<(Mesh, int[], Quaternion, bool, float, float, float), BreakupWave> BreakupWaves = new();
        /// <summary>
        /// All-zero maps by vertex count: every vertex points at section 0, which the whole-mesh
        /// path resolves to WholeMeshSection.
        /// </summary>
        private static readonly Dictionary<int, int[]> WholeMeshSections = new();
        /// <summary>
        /// Section used by every whole-mesh breakup. Its pivot is zero and its BreakOrder and
        /// Random are 0, so destruction starts without delay and ApplyBreak turns it by a fixed 90
        /// degrees about x.
        /// </summary>
        private static readonly Section WholeMeshSection = new Section { Axis = Vector3.right };
        /// <summary>
        /// Cached source meshes reuse one RestMesh per key; any other mesh is read again on each
        /// call, which copies its vertices, normals, tangents and indices.
        /// </summary>
        private static RestMesh ReadRestMesh(Mesh mesh, int[] vertexSections) =>
            SourceBuildingAssets.IsCachedMesh(mesh) ? RestMeshes.TryGetValue((mesh, vertexSections), out RestMesh hit) ? hit : RestMeshes[(mesh, vertexSections)] = new RestMesh(mesh, vertexSections) : new RestMesh(mesh, vertexSections);
        /// <summary>
        /// -1 means health has never been set, so the first SetHealth cannot hit the
        /// unchanged-value early return.
        /// </summary>
        private float _health = -1;
        /// <summary>
        /// A freshly attached piece is complete and shows its finished mesh until construction
        /// begins.
        /// </summary>
        private float _construction = 1;
        private float _constructionDuration = 1;
        /// <summary>
        /// Window over which each section forms, and over which a repaired section replays its
        /// forming; also the fallback construction duration.
        /// </summary>
        private float _placeFlight = 0.35f;
        private float _breakDuration = 1;
        private float _destroyDuration = 1.5f;
        /// <summary>
        /// -1 uses each section's own frame flag; a non-negative value switches Frame to a SourceId
        /// threshold.
        /// </summary>
        private int _frameCountOverride = -1;
        /// <summary>
        /// -1 means damage ranks are stale and PrepareDamageOrder must run before they are used.
        /// </summary>
        private int _damageEligibleCount = -1;

        /// <summary>
        /// Blocks placed outside a player-build loadout must be able to enter
        /// build range and cost resources. This stages the source model in
        /// disassembly (0) or complete solid (1) form; it is not animated over
        /// the normal construction timeline.
        /// </summary>
        public static SourceSectionVisuals Attach(UnityEngine.GameObject root,
                                                 PieceSpec spec,
                                                 SourceBuildDefinition definition,
                                                 float initialHealthFraction = 1f)
        {
            if (root == null || spec == null || definition == null) { return null; }
            SourceSectionVisuals existing = root.GetComponent<SourceSectionVisuals>();
            // Attaching twice returns the existing component and does not apply the new health
            // fraction.
            if (existing != null) { return existing; }
            if (!TryRead(definition.Model, out SourceRigidSections data)) { return null; }
            MeshFilter filter = root.GetComponent<MeshFilter>();
            // The metadata must match the mesh on the filter vertex for vertex; with a different
            // count the section map could not index it.
            if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount != data.VertexSections.Length) { return null; }
            SourceSectionVisuals visuals = root.AddComponent<SourceSectionVisuals>();
            try
            {
                // Initialize and the first SetHealth can throw, for example from the RestMesh
                // topology checks. The catch removes the half-built component so callers get null.
                visuals.Initialize(filter, spec, definition, data);
                visuals.SetHealth(initialHealthFraction, false);
                return visuals;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Source section visuals skipped for " + definition.Model + ": " + exception.Message);
                UnityEngine.Object.Destroy(visuals);
                return null;
            }
        }

        private void Initialize(MeshFilter filter, PieceSpec spec, SourceBuildDefinition definition, SourceRigidSections data)
        {
            _filter = filter; _original = filter.sharedMesh; ModelName = definition.Model;
            _door = filter.GetComponent<BuildDoor>();
            _originalSections = data.VertexSections;
            UsePoseSource(_original, _originalSections);
            _mirror = definition.Mirror;
            // Rotation is a whole number of quarter turns about y; for example spec 1 plus
            // definition 2 gives 270 degrees.
            _placementRotation = Quaternion.Euler(0f, (spec.Rotation + definition.Rotation) * 90f, 0f);
            // Wall sources shift 2.56 along x; every other kind also shifts 5.12 along z.
            Vector3 offset = new Vector3(2.56f, 0f, spec.Kind == PieceKind.Wall ? 0f : 5.12f);
            Vector3 pivot = new Vector3(2.56f, 0f, 2.56f);
            // Maps a source point into piece space: add the offset, optionally mirror across x =
            // 2.56, then rotate about the centre (2.56, 0, 2.56). Example: an unmirrored wall
            // point (0,0,0) becomes (2.56,0,0); with a 90 degree turn its offset from the centre,
            // (0,0,-2.56), rotates to (-2.56,0,0), giving (0,0,2.56).
            Vector3 Place(Vector3 point)
            {
                point += offset;
                if (_mirror) { point.x = 5.12f - point.x; }
                return pivot + _placementRotation * (point - pivot);
            }
            _sections = new Section[data.Sections.Length];
            // Extents of the two UV1 channels, used to normalise build and break order to 0..1. If
            // UV1.x runs from 2 to 6, a section at 4 gets BuildOrder 0.5; if every value is equal,
            // each order is 0.
            float minX = data.Sections.Min(s => s.RawUV1[0]), maxX = data.Sections.Max(s => s.RawUV1[0]);
            float minY = data.Sections.Min(s => s.RawUV1[1]), maxY = data.Sections.Max(s => s.RawUV1[1]);
            foreach (SourceRigidSection item in data.Sections)
            {
                float random = item.Random;
                // Spin axis derived from the stored random value and UV1, so every instance of a
                // model spins the same way; a near-zero vector falls back to up before it is
                // normalised.
                Vector3 direction = new Vector3(Mathf.Sin(random * 12.9898f + 1.7f), Mathf.Cos(random * 7.233f + item.RawUV1[0]), Mathf.Sin(random * 4.417f - item.RawUV1[1]));
                if (direction.sqrMagnitude < 0.00001f) { direction = Vector3.up; }
                // Indexed by metadata Id, which TryRead checked is unique and within 0..count-1,
                // so every slot gets filled.
                _sections[item.Id] = new Section
                {
                    SourceId = item.SourceSectionId,
                    Pivot = Place(V(item.Pivot)), Axis = PlaceAxis(direction.normalized),
                    BuildOrder = maxX > minX ? (item.RawUV1[0] - minX) / (maxX - minX) : 0f,
                    BreakOrder = maxY > minY ? (item.RawUV1[1] - minY) / (maxY - minY) : 0f,
                    Random = random, Frame = item.IsFrameCandidate
                };
            }
            _restCenter = _original.bounds.center;
            // Wall forming is only prepared here; RenderPose creates it on the first constructing
            // pose.
            if (WallForming.Supports(data))
            {
                _wallFormingSource = data;
                // The completion effect is allowed unless the piece is mirrored wood that is not a
                // door frame.
                _hasWallCompletion = !_mirror || spec.Material != BuildMaterial.Wood || WallForming.IsDoorFrame(data.Model);
            }
        }

        internal void EnableLod(PieceSpec spec, SourceBuildDefinition definition)
        {
            // Separate from Attach; until this runs _lod stays null and every LOD branch is
            // skipped.
            _lod = SourceBuildingLods.ForBuilding(_filter, spec, definition);
            _door?.EnableLod();
        }

        private void UsePoseSource(Mesh mesh, int[] sectionMap)
        {
            // Switches the mesh whose rest data feed RenderPose. _hidden is cleared so EnsureMesh
            // allocates a fresh, all-visible array.
            RestMesh source = ReadRestMesh(mesh, sectionMap);
            _poseSource = mesh;
            _vertexSections = sectionMap;
            _rest = source.Vertices; _restNormals = source.Normals; _restTangents = source.Tangents; _indices = source.Indices;
            _hidden = null;
        }

        public void ConfigureTiming(float placeFlight, float breakDuration, float destroyDuration)
        {
            // A joined wave or alternate pose source is released first: RestoreMesh finds the wave
            // by a key that includes _destroyDuration, which this call is about to change.
            if (_breakupWave != null || _poseSource != _original) { RestoreMesh(); }
            // Invalid or non-positive values keep the defaults; for example Duration(0, 0.35)
            // gives 0.35 and Duration(500, 1) is clamped to 120.
            _placeFlight = Duration(placeFlight, 0.35f);
            _breakDuration = Duration(breakDuration, 1f);
            _destroyDuration = Duration(destroyDuration, 1.5f);
            _dirty = true;
        }
        public void SetMotionParameters(float outwardMetres, Vector3 sourceVectorMetres, float rotations, float randomAxisAmount)
        {
            // Any non-finite argument makes the whole call a no-op, leaving all four parameters
            // unchanged.
            if (!Finite(outwardMetres) || !Finite(sourceVectorMetres) || !Finite(rotations) || !Finite(randomAxisAmount))
            { return; }
            // Released for the same reason as in ConfigureTiming, since _outwardDistance is also
            // part of the breakup key.
            if (_breakupWave != null || _poseSource != _original)
            { RestoreMesh(); }
            _outwardDistance = Mathf.Clamp(outwardMetres, -20f, 20f);
            // The imported placement coordinate basis is uniformly scaled, so source
            // vectors follow the same conjugate transform as source pivots.
            _outwardVector = PlaceDirection(sourceVectorMetres);
            _numberRotations = Mathf.Clamp(rotations, -8f, 8f);
            _randomAxisAmount = Mathf.Clamp(randomAxisAmount, -8f, 8f);
            _dirty = true;
        }

        /// <summary>
        /// The disposition pass supplies viewpoint-derived frame categories.
        /// Changing eligibility restages health without replaying construction.
        /// </summary>
        public void SetFrameSectionCount(int count)
        {
            // Negative counts are ignored. Setting _health to -1 defeats SetHealth's unchanged
            // check, and clearing the eligible count forces fresh ranks, so the same health is
            // applied again with animate false and any section that changed state snaps hidden or
            // visible.
            if (count >= 0) { _frameCountOverride = count; _damageEligibleCount = -1; float health = _health; _health = -1f; SetHealth(health, false); }
        }
        /// <summary>
        /// Fractional elapsed time lets a late joiner enter the same build curve
        /// without starting from zero or replaying transient destructive motion.
        /// </summary>
        public void BeginConstruction(float duration, float elapsed = 0f, bool playCompletion = false,
                                      bool observedPlacement = false)
        {
            if (_destroying || _sections == null) { return; }
            StopCompletionFlash();
            // An invalid duration falls back to the place-flight window.
            _constructionDuration = Duration(duration, _placeFlight);
            // Elapsed time moves the start into the past: with duration 2 and elapsed 0.5,
            // construction is already 0.25 on the first pose.
            _constructionStarted = Time.time - Mathf.Max(0f, Finite(elapsed) ? elapsed : 0f);
            _autoConstruction = true;
            _construction = Mathf.Clamp01((Time.time - _constructionStarted) / _constructionDuration);
            _dirty = true;
            RenderPose(Time.time);
            // Without playCompletion, any completion armed earlier is cancelled.
            if (!playCompletion)
            {
                _completionArmed = false;
                _flashArmed = false;
            }
            else if (!_completionConsumed && _construction < 1f && _hasWallCompletion && isActiveAndEnabled)
            {
                if (observedPlacement)
                {
                    // The flash is requested only for three named solid models, and only at full
                    // health.
                    _flashArmed = ModelName is "PBW_W1_Solid" or "PBW_B1_Solid" or "PBW_M1_Solid" && _health >= 1f;
                }
                _completionArmed = true;
            }
        }
        /// <summary>
        /// Paces the retained construction from the prediction/rejection state
        /// without restarting its completion animation.
        /// </summary>
        public void SetConstruction(float progress)
        {
            if (_destroying || !Finite(progress)) { return; }
            // Manual pacing stops Update from driving construction on the clock.
            _autoConstruction = false;
            progress = Mathf.Clamp01(progress);
            if (_construction != progress) { _construction = progress; _dirty = true; RenderPose(Time.time); }
            // Reaching exactly 1 with completion armed plays it once, and _completionConsumed
            // stops any later BeginConstruction from arming it again.
            if (progress == 1f && _completionArmed)
            {
                _completionArmed = false;
                _completionConsumed = true;
                bool observedFlash = _flashArmed && _health >= 1f;
                _flashArmed = false;
                // A disabled component uses up the completion without playing it.
                if (!isActiveAndEnabled) { return; }
                Vector3 halfEdge = new Vector3(2.56f, 0f, 0f);
                // Anchor to the piece centre and rotate the source volume, which
                // also preserves visible mirroring.
                Vector3 pivot = new Vector3(2.56f, 0f,
                                            2.56f);
                // Unrotated, the anchor is halfEdge (2.56,0,0) itself; other quarter turns rotate
                // it about the piece centre.
                _wallCompletion = WallCompletion.Play(transform, pivot + _placementRotation * (halfEdge - pivot), _placementRotation,
                    WallForming.UsesHalfWallCompletion(ModelName));
                if (observedFlash)
                {
                    // Two of the models delay the flash by the place-flight time; the third starts
                    // it at once.
                    float seamDelay = ModelName is "PBW_B1_Solid" or "PBW_M1_Solid" ? _placeFlight : 0f;
                    _completionFlash = WallCompletionFlash.TryPlay(_filter.GetComponent<MeshRenderer>(), seamDelay);
                }
            }
        }

        public void SetHealth(float healthFraction, bool animate = true)
        {
            if (_sections == null || _destroying || !Finite(healthFraction)) { return; }
            healthFraction = Mathf.Clamp01(healthFraction);
            // Near-1 values snap to exactly 1, so equality checks elsewhere treat them as full
            // health.
            if (Mathf.Approximately(healthFraction, 1f)) { healthFraction = 1f; }
            if (healthFraction < 1f) { _flashArmed = false; StopCompletionFlash(); }
            // An unchanged value returns early; below full health, values that are approximately
            // equal also count as unchanged.
            if (_health == healthFraction || healthFraction < 1f && _health < 1f && Mathf.Approximately(_health, healthFraction)) { return; }
            _health = healthFraction;
            int target = 0;
            if (healthFraction < 1f)
            {
                // Lazily establish broken-section order: non-frame sections break
                // first, ordered by their break channel.
                if (_damageEligibleCount < 0) { PrepareDamageOrder(); }
                // Broken count grows with missing health. With 10 eligible sections, health 0.5
                // breaks 5; health 0.7 computes about 2.9999998 in float, and the added 0.0001
                // lifts it to 3.
                target = Mathf.Clamp(Mathf.FloorToInt((1f - healthFraction) * _damageEligibleCount + 0.0001f), 0, _damageEligibleCount);
            }
            float now = Time.time;
            // Healthy pieces need no per-section scan. The authoritative result is
            // independent of section order: iterate to the exact current breakage.
            if (target != 0 || _brokenSectionCount != 0)
                foreach (Section section in _sections)
                {
                    // Sections ranked below the target break. Frames keep rank int.MaxValue and
                    // never do, and raising health lowers the target so those sections start a
                    // repair.
                    bool broken = section.DamageRank < target;
                    if (section.Broken != broken)
                    {
                        section.Broken = broken;
                        // Without animation a broken section vanishes at once; with it, RenderPose
                        // plays the break and hides the section when the break ends.
                        section.Hidden = broken && !animate;
                        section.BreakStarted = broken && animate ? now : float.NegativeInfinity;
                        section.RepairStarted = !broken && animate ? now : float.NegativeInfinity;
                        _indexDirty = true;
                    }
                }
            _brokenSectionCount = target;
            _dirty = true;
            RenderPose(now);
        }

        private void PrepareDamageOrder()
        {
            // Every rank is reset first, so sections that became frames under a new override lose
            // any earlier rank.
            foreach (Section s in _sections) { s.DamageRank = int.MaxValue; }
            int rank = 0;
            // Ties in BreakOrder fall back to SourceId, so every instance breaks its sections in
            // the same order.
            foreach (Section s in _sections.Where(section => !Frame(section))
                     .OrderBy(section => section.BreakOrder).ThenBy(section => section.SourceId))
            {
                s.DamageRank = rank++;
            }
            _damageEligibleCount = rank;
        }

        public void BeginDestroy(float duration = -1f)
        {
            if (_destroying || _sections == null) { return; }
            StopCompletion();
            if (_door != null) { _door.RetireLeaf(); }
            _autoConstruction = false;
            _destroying = true; _finishedDestroying = false;
            // A duration of zero or less keeps the configured destroy duration.
            _destroyDuration = duration > 0f ? Duration(duration, 1.5f) : _destroyDuration;
            _destroyStarted = Time.time;
            // The LOD breakup mesh is used only from a pristine, finished, door-less pose with
            // nothing moving; otherwise the displayed LOD is restored and the full-detail source
            // breaks up.
            if (_lod != null && _health == 1f && _construction == 1f && _animated == null && _door == null
                && !HasTransient(_destroyStarted)
                && _lod.TryGetDisplayedBreakupMesh(_sections.Length, out Mesh wholeSource, out int[] wholeSections))
            {
                // A LOD mesh without a section map is animated as one whole piece.
                _wholeMeshBreakup = wholeSections == null;
                // Maps are shared per vertex count, so every whole mesh of that size uses the same
                // array, which also keeps breakup keys equal between instances.
                if (_wholeMeshBreakup && !WholeMeshSections.TryGetValue(wholeSource.vertexCount, out wholeSections))
                { WholeMeshSections.Add(wholeSource.vertexCount, wholeSections = new int[wholeSource.vertexCount]); }
                UsePoseSource(wholeSource, wholeSections);
            }
            else
            {
                _lod?.Restore();
            }
            // A rigid building destroyed from the pristine pose gets its breakup
            // motion from the same C# dynamics for every instance. Partially broken,
            // constructing, door, or unlinked-frame cases retain a local wave so
            // their current progress never jumps.
            JoinBreakupWave();
            _dirty = true;
            // Posing at the start time gives every section destroy progress 0 on the first frame.
            RenderPose(_destroyStarted);
        }

        // Independently instanced rigid sources with the same breakup parameters
        // join one mesh and one C# motion state. Non-rigid, uncached, or
        // state-dependent cases deliberately retain their own pose.
        private (Mesh, int[], Quaternion, bool, float, float, float) BreakupKey => (_poseSource, _vertexSections, _placementRotation, _mirror, _destroyStarted, _destroyDuration, _outwardDistance);

        private void JoinBreakupWave()
        {
            // Only a pristine, complete, unshared-state piece on a cached pose mesh joins a wave;
            // any other state keeps its own animated copy.
            if (_health != 1f || _construction != 1f || _animated != null || _door != null || ImmediateDisposalForValidation
                || _constructionGhost != null || _wallForming?.Active == true || !Finite(_outwardVector)
                || !SourceBuildingAssets.IsCachedMesh(_poseSource) || HasBroken() || HasTransient(_destroyStarted)) { return; }
            var key = BreakupKey;
            // The first instance with a given key creates the wave; later ones with an identical
            // key join it.
            if (!BreakupWaves.TryGetValue(key, out _breakupWave))
            { BreakupWaves.Add(key, _breakupWave = new BreakupWave()); }
            ++_breakupWave.Users;
            _transientPose = false;
            // The instance may first trigger creation, but the shared object inherits
            // whichever compatible instance already owns the writable duplicate.
            if (_breakupWave.Mesh == null) { return; }
            _animated = _breakupWave.Mesh;
            _filter.sharedMesh = _animated;
        }

        /// <summary>
        /// With an override, the lowest SourceIds are frames: an override of 3 makes sources 0, 1
        /// and 2 frames regardless of their own flag.
        /// </summary>
        private bool Frame(Section section) => _frameCountOverride < 0 ? section.Frame : section.SourceId < _frameCountOverride;

        /// <summary>
        /// Constraint layer: the authoritative pose is reevaluated and replaced
        /// wholesale every rendered frame, so no damped/incremental solver state
        /// may carry across frames.
        /// </summary>
        private void Update()
        {
            if (_sections == null) { return; }
            float now = Time.time;
            // The flash's Update returns false when it has finished, which releases it.
            if (_completionFlash != null && !_completionFlash.Update(now)) { StopCompletionFlash(); }
            if (_autoConstruction)
            {
                float construction = Mathf.Clamp01((now - _constructionStarted) / _constructionDuration);
                if (construction != _construction) { _construction = construction; _dirty = true; }
                // Automatic construction ends itself once it reaches 1; later changes come only
                // through the setters.
                if (_construction >= 1f) { _autoConstruction = false; }
            }
            if (_destroying && !_finishedDestroying)
            {
                _dirty = true;
                // Destruction re-poses every frame until its duration passes; the pose after that
                // hides all sections.
                if (now - _destroyStarted >= _destroyDuration) { _finishedDestroying = true; }
            }
            if (_dirty || _transientPose) { RenderPose(now); }
            // LOD switching runs only when the piece is fully settled, so it never replaces a mesh
            // that is being animated.
            if (_lod != null && !_destroying && !_autoConstruction && _construction == 1f && _health == 1f
                && !_transientPose && _completionFlash == null)
            {
                _lod.ApplySettled(SourceBuildingLods.CameraView);
            }
        }
        private bool HasTransient(float now)
        {
            if (_sections == null) { return false; }
            foreach (Section section in _sections)
            {
                // A section is transient while it is broken but not yet hidden, or within the
                // place-flight window after a repair started.
                if ((section.Broken && !section.Hidden) || now - section.RepairStarted < _placeFlight) { return true; }
            }
            return false;
        }
        private bool HasBroken() => _brokenSectionCount != 0;

        private void EnsureMesh()
        {
            // Allocated lazily because UsePoseSource clears it; all sections start visible.
            _hidden ??= new bool[_sections.Length];
            if (_animated != null) { return; }
            // The pose source is copied once and marked dynamic for frequent uploads. _indexDirty
            // makes the first pose rebuild the copy's triangles from the retained indices.
            _animated = UnityEngine.Object.Instantiate(_poseSource);
            _animated.name = ModelName + " original rigid-section animation";
            _animated.MarkDynamic(); _filter.sharedMesh = _animated; _indexDirty = true;
            // A wave created without a mesh adopts this copy, so later joiners share it.
            if (_breakupWave != null) { _breakupWave.Mesh = _animated; }
        }

        // Reused across rendered frames (and across instances) so a destructible
        // building's per-frame pose reuses buffers instead of allocating.
        private static Vector3[] _poseVertices = Array.Empty<Vector3>(), _poseNormals = Array.Empty<Vector3>();
        private static Vector4[] _poseTangents = Array.Empty<Vector4>();
        private static Matrix4x4[] _poseRotations = Array.Empty<Matrix4x4>();
        private static Vector3[] _poseTranslations = Array.Empty<Vector3>();
        private static float[] _poseScales = Array.Empty<float>();
        private static readonly List<int> PoseIndices = new();
        /// <summary>
        /// Buffers only grow, so the returned array may be longer than count; that is why the
        /// uploads below pass an explicit count.
        /// </summary>
        private static T[] ReservePoseBuffer<T>(ref T[] buffer, int count) =>
            buffer.Length >= count ? buffer : buffer = new T[count];
        private void RenderPose(float now)
        {
            // Cleared first so the early returns below do not leave a stale request behind.
            _dirty = false;
            BreakupWave wave = _breakupWave;
            // Another user of the shared wave already wrote this Time.time's pose into the shared
            // mesh.
            if (wave != null && wave.LastPoseTime == now) { return; }
            using var collapseLab = new LabIslandProfile.CollapseSample(
                LabIslandProfile.CollapseStep.Pose, _destroying);
            // Computed before the early exits so Update keeps polling while a break or repair is
            // in motion.
            _transientPose = HasTransient(now);
            if (_sections == null || _filter == null || _original == null) { return; }
            if (!_destroying) { _lod?.Restore(); }
            UpdateConstructionGhost();
            // A disabled component is never treated as constructing, so it does not start ghosts
            // or wall forming.
            bool constructing = !_destroying && _construction < 1f && isActiveAndEnabled;
            // A door follows construction progress and jumps to fully built otherwise.
            if (_door != null) { _door.SetConstruction(constructing ? _construction : 1f); }
            // Solid wall/floor source pieces animate the actual mesh by wall
            // thickness (plus the wide-floor seam). Wide doorway frames still use
            // the retained source-section forming below.
            if (constructing && _health >= 1f && !_transientPose)
            {
                // Wall forming is created at most once; _wallFormingSource is cleared before
                // TryCreate, so a failure is logged once and not retried.
                if (_wallFormingSource != null)
                {
                    SourceRigidSections pending = _wallFormingSource;
                    _wallFormingSource = null;
                    // Wall forming works on the filter's mesh directly, so any section copy is
                    // released first.
                    if (_animated != null) { RestoreMesh(); }
                    try { _wallForming = WallForming.TryCreate(_filter, pending, _placementRotation,
                                                              id => _sections[id].Pivot,
                                                              meshOwner: null, reflected: _mirror); }
                    catch (Exception exception)
                    {
                        Debug.LogWarning("Wall forming setup skipped: " + exception.Message);
                    }
                }
                if (_wallForming != null)
                {
                    if (_animated != null) { RestoreMesh(); }
                    // While wall forming runs, the section pose below is skipped entirely.
                    _wallForming.Apply(_construction); return;
                }
            }
            _wallForming?.Restore();
            // A settled, undamaged piece goes back to the source mesh and frees its copy.
            if (!_destroying && _construction >= 1f && !HasBroken() && !_transientPose) { RestoreMesh(); return; }
            EnsureMesh();
            // If another instance wrote the shared mesh last, its hidden set may differ, so the
            // triangles are rebuilt.
            if (wave != null && !ReferenceEquals(wave.Writer, this)) { _indexDirty = true; }

            // Regular pieces render from retained source sections. Only texture-less
            // whole-source fallback meshes use one shared whole-mesh animation below.
            int controls = _wholeMeshBreakup ? 1 : _sections.Length;
            Matrix4x4[] rotations = ReservePoseBuffer(ref _poseRotations, controls);
            Vector3[] translations = ReservePoseBuffer(ref _poseTranslations, controls);
            float[] scales = ReservePoseBuffer(ref _poseScales, controls);
            // Sections start forming in build-order sequence. With duration 2, placeFlight 0.35
            // and construction 0.5, buildWindow is 1.0; a section with BuildOrder 0.5 starts at
            // 0.825, giving forming (1.0 - 0.825) / 0.35 = 0.5.
            float buildWindow = _construction * _constructionDuration;
            for (int i = 0; i < controls; ++i)
            {
                Section section = _wholeMeshBreakup ? WholeMeshSection : _sections[i];
                bool hidden = section.Hidden;
                // Construction stays on the normal clock; each section forms over
                // the place-flight window, staggered by its build order. A repair
                // replays the forming for that section only.
                float forming = _construction >= 1f ? 1f
                    : Mathf.Clamp01((buildWindow - section.BuildOrder
                        * Mathf.Max(0f, _constructionDuration - _placeFlight)) / _placeFlight);
                // A repair caps forming at its own progress: 0.1 seconds into a 0.35 window allows
                // at most about 0.286.
                if (now - section.RepairStarted < _placeFlight) { forming = Mathf.Min(forming, Mathf.Clamp01((now - section.RepairStarted) / _placeFlight)); }
                // Eased progress: Smooth(0.5) is 0.5 and Smooth(0.25) is 0.15625.
                float repair = Smooth(forming);
                float rebuild = 1f - repair;
                Vector3 radial = section.Pivot - _restCenter;
                radial = radial.sqrMagnitude < 0.00001f ? section.Axis : radial.normalized;
                // The spin fades out as the section forms. With 1 rotation, random-axis amount 1
                // and Random 0.5, a fully unformed section is turned (360 + 90) = 450 degrees
                // about its axis.
                Quaternion rotation = Quaternion.AngleAxis((_numberRotations * 360f + 180f * _randomAxisAmount * section.Random) * rebuild, section.Axis);
                // The offset shrinks with the square of rebuild, and the scale grows from 0 to 1
                // with the eased forming.
                Vector3 translation = (_outwardVector + radial * _outwardDistance) * (rebuild * rebuild); float sectionScale = repair;
                if (section.Broken && !hidden)
                {
                    float progress = Mathf.Clamp01((now - section.BreakStarted) / _breakDuration);
                    ApplyBreak(section, radial, progress, _breakDuration, ref rotation, ref translation, ref sectionScale);
                    // A finished damage break stays hidden until a repair clears Broken.
                    if (progress >= 1f) { section.Hidden = true; hidden = true; }
                }
                if (_destroying && !hidden)
                {
                    // Higher break order starts later. With duration 1.5 and BreakOrder 1, the
                    // delay is 0.3 and the remaining 1.2 seconds carry progress from 0 to 1.
                    float delay = section.BreakOrder * _destroyDuration * 0.2f;
                    float progress = Mathf.Clamp01((now - _destroyStarted - delay) / Mathf.Max(0.001f, _destroyDuration - delay));
                    // A whole fallback mesh has no source group to contain it; use
                    // the footprint centre rather than discarding the whole surface.
                    ApplyBreak(section, _wholeMeshBreakup ? Vector3.zero : radial, progress, _destroyDuration, ref rotation, ref translation, ref sectionScale);
                    if (progress >= 1f) { hidden = true; }
                }
                // After destruction finishes, every section is hidden whatever its own progress.
                if (_finishedDestroying) { hidden = true; }
                if (_hidden[i] != hidden) { _hidden[i] = hidden; _indexDirty = true; }
                // Hidden sections get scale 0, which collapses their vertices onto the pivot in
                // addition to their triangles being dropped.
                rotations[i] = Matrix4x4.Rotate(rotation); translations[i] = translation; scales[i] = hidden ? 0f : sectionScale;
            }

            // Sections remain rigid, so each vertex is transformed by its
            // already-resolved section pose.
            var vertexLab = new LabIslandProfile.CollapseSample(
                LabIslandProfile.CollapseStep.Vertices, _destroying);
            int count = _rest.Length;
            Vector3[] vertices = ReservePoseBuffer(ref _poseVertices, count);
            Vector3[] normals = _restNormals.Length == count ? ReservePoseBuffer(ref _poseNormals, count) : null;
            Vector4[] tangents = _restTangents.Length == count ? ReservePoseBuffer(ref _poseTangents, count) : null;
            // The whole-mesh path pivots about the pose mesh's bounds centre.
            Vector3 pivot = _wholeMeshBreakup ? _poseSource.bounds.center : default;
            for (int i = 0; i < count; ++i)
            {
                int sectionId = _vertexSections[i];
                ref Matrix4x4 rotation = ref rotations[sectionId];
                Vector3 localPivot = _wholeMeshBreakup ? pivot : _sections[sectionId].Pivot;
                // Each vertex is scaled about its section pivot, then rotated, then translated; a
                // scale of 0 collapses the section to its pivot plus the translation.
                vertices[i] = localPivot + rotation.MultiplyVector((_rest[i] - localPivot) * scales[sectionId]) + translations[sectionId];
                // Normals and tangents are only rotated, never scaled, so they keep their length.
                if (normals != null) { normals[i] = rotation.MultiplyVector(_restNormals[i]); }
                if (tangents != null)
                {
                    Vector4 tangent = _restTangents[i]; Vector3 direction = rotation.MultiplyVector(new Vector3(tangent.x, tangent.y, tangent.z));
                    // w keeps the tangent's handedness sign unchanged.
                    tangents[i] = new Vector4(direction.x, direction.y, direction.z, tangent.w);
                }
            }
            vertexLab.Dispose();
            using var uploadLab = new LabIslandProfile.CollapseSample(
                LabIslandProfile.CollapseStep.Upload, _destroying);
            // Bounds are skipped on each upload and recalculated once at the end.
            _animated.SetVertices(vertices, 0, count, MeshUpdateFlags.DontRecalculateBounds);
            if (normals != null) { _animated.SetNormals(normals, 0, count, MeshUpdateFlags.DontRecalculateBounds); }
            if (tangents != null) { _animated.SetTangents(tangents, 0, count, MeshUpdateFlags.DontRecalculateBounds); }
            // Triangles are rebuilt only when a section's visibility changed.
            if (_indexDirty)
            {
                for (int submesh = 0; submesh < _indices.Length; ++submesh)
                {
                    List<int> triangles = PoseIndices;
                    triangles.Clear();
                    int[] source = _indices[submesh];
                    if (triangles.Capacity < source.Length) { triangles.Capacity = source.Length; }
                    // Checking only the first vertex is enough because RestMesh rejected any
                    // triangle whose vertices span sections.
                    for (int i = 0; i < source.Length; i += 3)
                    { if (!_hidden[_vertexSections[source[i]]]) { triangles.Add(source[i]); triangles.Add(source[i + 1]); triangles.Add(source[i + 2]); } }
                    _animated.SetTriangles(triangles, submesh, false);
                }
                _indexDirty = false;
            }
            // Recalculated after all uploads, since each upload skipped it and the moving sections
            // change the extents.
            _animated.RecalculateBounds();
            // Recording this instance and time lets the other users of the wave skip the same
            // pose.
            if (wave != null) { wave.Writer = this; wave.LastPoseTime = now; }
        }

        private void ApplyBreak(Section section, Vector3 radial, float progress, float duration, ref Quaternion rotation, ref Vector3 translation, ref float scale)
        {
            // Adds break motion on top of the current pose. Pieces push outward by at least 0.15,
            // fall with gravity 9.81, and spin 90 to 270 degrees. With duration 1 and progress 1
            // the fall is 4.905; the scale stays whole until progress 0.65, halves at 0.825 and
            // reaches 0 at 1.
            float spring = Smooth(progress);
            float span = Mathf.Max(0.15f, Mathf.Abs(_outwardDistance));
            translation += radial * (span * spring) + Vector3.down * (0.5f * 9.81f * duration * duration * progress * progress);
            rotation = Quaternion.AngleAxis((90f + 180f * Mathf.Abs(section.Random)) * spring, section.Axis) * rotation;
            scale *= 1f - Smooth(Mathf.Clamp01((progress - 0.65f) / 0.35f));
        }
        /// <summary>
        /// Builds a vector from the first three array elements; TryRead checked the pivot has
        /// exactly three finite values.
        /// </summary>
        private static Vector3 V(float[] v) => new(v[0], v[1], v[2]);
        /// <summary>
        /// Spin axes change sign in y and z under the x mirror, because reflecting a rotation axis
        /// flips the components the mirror does not.
        /// </summary>
        private Vector3 PlaceAxis(Vector3 axis) => _placementRotation * (_mirror ? new Vector3(axis.x, -axis.y, -axis.z) : axis);
        private Vector3 PlaceDirection(Vector3 direction)
        {
            // Ordinary direction vectors mirror by negating x, the same as pivots in Place.
            if (_mirror) { direction.x = -direction.x; }
            return _placementRotation * direction;
        }
        /// <summary>
        /// Smoothstep on a clamped input: 0 and 1 map to themselves with a slope of zero at both
        /// ends.
        /// </summary>
        private static float Smooth(float value) { value = Mathf.Clamp01(value); return value * value * (3f - 2f * value); }
        /// <summary>
        /// Returns the fallback for non-finite or non-positive values, and otherwise clamps to
        /// 0.001..120 seconds.
        /// </summary>
        private static float Duration(float value, float fallback) => Finite(value) && value > 0f ? Mathf.Clamp(value, 0.001f, 120f) : fallback;
        private static void Validate(float[] values, int length)
        { if (values == null || values.Length != length || values.Any(value => !Finite(value))) { throw new InvalidDataException("Section vector"); } }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);

        private void UpdateConstructionGhost()
        {
            // The ghost exists only while the piece is active, not destroying and not yet
            // complete.
            if (_destroying || _construction >= 1f || !isActiveAndEnabled) { ReleaseConstructionGhost(); return; }
            if (_constructionGhost != null || _ghostUnavailable) { return; }
            // On failure _ghostUnavailable is set, and this component never tries to create a
            // ghost again.
            try { _constructionGhost = ConstructionGhost.Create(transform, _original, ImmediateDisposalForValidation); }
            catch (Exception exception) { _ghostUnavailable = true; Debug.LogWarning("Construction ghost skipped for " + ModelName + ": " + exception.Message); }
        }

        private void ReleaseConstructionGhost()
        {
            _constructionGhost?.Dispose(ImmediateDisposalForValidation);
            _constructionGhost = null;
        }

        /// <summary>
        /// When set, meshes and ghosts are released with DestroyImmediate instead of deferred
        /// Destroy.
        /// </summary>
        internal bool ImmediateDisposalForValidation;

        /// <summary>
        /// Restores the unmodified source mesh. Consumers can resume the
        /// default, retained source pose without being coupled to animation state.
        /// </summary>
        private void RestoreMesh()
        {
            // The source mesh goes back onto the filter before any copy is released, so nothing
            // renders a destroyed mesh.
            if (_filter != null && _original != null) { _lod?.Restore(); _filter.sharedMesh = _original; }
            Mesh transient = _animated; _animated = null;
            BreakupWave wave = _breakupWave; _breakupWave = null;
            if (wave != null)
            {
                if (ReferenceEquals(wave.Writer, this)) { wave.Writer = null; }
                // Only the last user of a wave destroys its shared mesh; the key is read before
                // UsePoseSource below changes _poseSource, so it matches the key used at join
                // time.
                if (--wave.Users == 0)
                { BreakupWaves.Remove(BreakupKey); transient = wave.Mesh; }
                else { transient = null; }
            }
            // An alternate breakup pose source is swapped back to the original mesh and section
            // map.
            if (_poseSource != null && _poseSource != _original && _original != null)
            { UsePoseSource(_original, _originalSections); }
            _wholeMeshBreakup = false;
            if (transient == null) { return; }
            if (ImmediateDisposalForValidation) { DestroyImmediate(transient); } else { Destroy(transient); }
        }

        internal void SampleCompletionFlashForCapture(float age)
        {
            // Samples the flash at a fixed age for capture; a false result ends the flash as in
            // Update.
            if (_completionFlash != null && !_completionFlash.SampleForCapture(age))
            { StopCompletionFlash(); }
        }
        private void StopCompletionFlash()
        {
            _completionFlash?.Dispose();
            _completionFlash = null;
        }
        private void StopCompletion()
        {
            // Cancels any armed completion and flash and stops a completion effect that is already
            // playing.
            _completionArmed = false; _flashArmed = false; StopCompletionFlash();
            if (_wallCompletion != null) { _wallCompletion.Stop(); }
            _wallCompletion = null;
        }
        private void OnDisable()
        {
            StopCompletion(); ReleaseConstructionGhost();
            // A disabled piece shows its door as fully built and its source mesh unmodified.
            if (_door != null) { _door.SetConstruction(1f); }
            _wallForming?.Restore();
            // Marked dirty so that enabling the component again re-renders the current state.
            RestoreMesh(); _dirty = true;
        }

        private void OnDestroy()
        {
            // Same release as OnDisable, so no copied mesh, ghost or wave membership outlives the
            // component.
            StopCompletion(); ReleaseConstructionGhost();
            _wallForming?.Restore();
            RestoreMesh();
        }

        /// <summary>
        /// Status text for diagnostics; the two "Verified" flags are fixed values, not measured.
        /// </summary>
        public string Describe() =>
            "SourceSections model=" + ModelName + " sections=" + SectionCount +
            " construction=" + _construction.ToString("F3") + " health=" + _health.ToString("F3") +
            " destroying=" + _destroying + " finished=" + _finishedDestroying +
            " constructionGhost=" + HasConstructionGhost +
            " wallForming=" + UsesWallForming +
            " motionCurveVerified=false ghostShaderVerified=false";
        internal static bool TryRead(string model, out SourceRigidSections data)
        {
            data = null;
            if (string.IsNullOrEmpty(model)) { return false; }
            // Cached results return directly, including cached failures.
            if (Catalog.TryGetValue(model, out data)) { return data != null; }
            using LabIslandProfile.EditSample edit = new(LabIslandProfile.EditStep.SectionRead, true);
            // Failure is recorded before parsing, so every early return and exception leaves a
            // null entry behind.
            data = null; Catalog[model] = null;
            string path = Path.Combine(FortniteModelLoader.ModelRoot, model + ".sections.json");
            if (!File.Exists(path)) { return false; }
            try
            {
                // Files over 16 MiB are rejected before deserialising.
                if (new FileInfo(path).Length > 16 * 1024 * 1024) { throw new InvalidDataException("Section metadata too large"); }
                SourceRigidSections parsed = BuildSerializer.DeserializeFile<SourceRigidSections>(path);
                // The header must be version 1, name this model, and hold 1 to 8192 sections plus
                // a vertex map.
                if (parsed == null || parsed.Version != 1 || parsed.Model != model ||
                    parsed.Sections == null || parsed.Sections.Length is < 1 or > 8192 || parsed.VertexSections == null)
                { throw new InvalidDataException("Section metadata header"); }
                // Source vertices are stored as flat xyz floats, so the map needs one entry per
                // three values.
                if (!FortniteModelLoader.TryData(model, out SourceModel source) || parsed.VertexSections.Length != source.Vertices.Length / 3)
                { throw new InvalidDataException("Section vertex count"); }
                string modelPath = Path.Combine(FortniteModelLoader.ModelRoot, model + ".model.json");
                using (SHA256 hasher = SHA256.Create())
                using (FileStream file = File.OpenRead(modelPath))
                {
                    // The SHA-256 of the model file, as hex without dashes, must match the
                    // recorded fingerprint ignoring case.
                    if (!string.Equals(BitConverter.ToString(hasher.ComputeHash(file)).Replace("-", ""), parsed.ModelSha256, StringComparison.OrdinalIgnoreCase))
                    { throw new InvalidDataException("Section model fingerprint"); }
                }
                // One flag per section Id and per source triangle, used to reject duplicates and
                // then prove full coverage.
                bool[] ids = new bool[parsed.Sections.Length]; bool[] triangles = new bool[source.Indices.Length / 3];
                foreach (SourceRigidSection section in parsed.Sections)
                {
                    if (section.Id < 0 || section.Id >= ids.Length || ids[section.Id]) { throw new InvalidDataException("Duplicate section ID"); }
                    ids[section.Id] = true; Validate(section.Pivot, 3); Validate(section.RawUV1, 2); Validate(section.RawUV2, 2); Validate(section.RawUV3, 2);
                    // SourceSectionId must equal the floor of UV1.x; for example a UV1.x of 7.4
                    // requires source id 7.
                    if (section.SourceSectionId < 0 || section.SourceSectionId != (int)Math.Floor(section.RawUV1[0]) || !Finite(section.Random) || section.Triangles == null) { throw new InvalidDataException("Section scalars"); }
                    foreach (int triangle in section.Triangles)
                    {
                        // Each triangle may belong to only one section, and all three of its
                        // vertices must map to that section.
                        if (triangle < 0 || triangle >= triangles.Length || triangles[triangle]) { throw new InvalidDataException("Section triangle coverage"); }
                        triangles[triangle] = true;
                        for (int i = 0; i < 3; ++i)
                        { if (parsed.VertexSections[source.Indices[triangle * 3 + i]] != section.Id) { throw new InvalidDataException("Mixed section triangle"); } }
                    }
                }
                // Vertices outside any listed triangle must still map to a valid Id.
                foreach (int map in parsed.VertexSections) { if (map < 0 || map >= ids.Length) { throw new InvalidDataException("Section vertex ID"); } }
                // Every Id and every source triangle must be claimed, or the file is rejected.
                if (ids.Any(id => !id) || triangles.Any(triangle => !triangle)) { throw new InvalidDataException("Incomplete section coverage"); }
                data = parsed; Catalog[model] = data; return true;
            }
            catch (Exception exception) { Debug.LogWarning("Source sections unavailable for " + model + ": " + exception.Message); return false; }
        }
        public static string ValidateCatalog()
        {
            int models = 0, sections = 0, triangles = 0;
            // Reads every sections file under the model root and throws on the first invalid one,
            // so a pass means all of them loaded.
            foreach (string path in Directory.GetFiles(FortniteModelLoader.ModelRoot, "*.sections.json"))
            {
                string model = Path.GetFileName(path).Replace(".sections.json", "");
                if (!TryRead(model, out SourceRigidSections parsed)) { throw new InvalidDataException("Invalid source sections " + model); }
                ++models; sections += parsed.Sections.Length; triangles += parsed.Sections.Sum(s => s.Triangles.Length);
            }
            if (models == 0) { throw new InvalidDataException("No source sections staged"); }
            return "PASS original rigid sections: " + models + " models; " + sections + " groups; " + triangles + " source triangles; source motion curve remains migrated";
        }
        /// <summary>
        /// Clears the static metadata, rest-mesh and whole-map caches and calls
        /// WallForming.Release; the next TryRead then reads files again.
        /// </summary>
        public static void ReleaseCatalog() { WallForming.Release(); Catalog.Clear(); RestMeshes.Clear(); WholeMeshSections.Clear(); }
    }
}
