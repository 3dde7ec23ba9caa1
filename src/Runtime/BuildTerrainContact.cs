/*
 * Decides whether a readable mesh, placed at a world offset without rotation, touches static
 * terrain. It box-queries the mesh bounds against the terrain mask and keeps only colliders that
 * pass the static-terrain component, name and layer checks. It then splits the mesh into connected
 * convex pieces. Box pieces touch when their own enlarged box overlaps static terrain. Other
 * pieces go through a shared convex query collider in a separate local-physics scene, trying
 * contact generation, penetration and edge raycasts in turn. Piece lists for cached meshes, the
 * query collider and its scene persist across calls until Release.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.LowLevelPhysics;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime;

internal static class BuildTerrainContact {
  /// <summary>
  /// Distance a vertex may sit off a face plane and still count as on it in the convexity check.
  /// </summary>
  private const float PlaneTolerance = .001f;
  /// <summary>
  /// Allowed gap between a vertex and the bounds min or max when recognising an axis-aligned box;
  /// also the shortest edge that is raycast.
  /// </summary>
  private const float BoxTolerance = .00001f;
  /// <summary>
  /// Contact margin: overlap boxes grow by this on each side, hull vertices are pushed out by it,
  /// and contact generation uses it as its distance.
  /// </summary>
  private const float ContactTolerance = .004f;
  /// <summary>
  /// Convex pieces per mesh, stored only for meshes SourceBuildingAssets reports as cached; their
  /// hulls live until Release.
  /// </summary>
  private static readonly Dictionary<Mesh, Part[]> Parts = new();
  /// <summary>
  /// Two buffers: Touches compacts filtered terrain into Nearby and keeps iterating it while box
  /// pieces query into BoxContacts.
  /// </summary>
  private static readonly Collider[] Nearby = new Collider[32];
  private static readonly Collider[] BoxContacts = new Collider[32];
  private static readonly int TerrainLayer = LayerMask.NameToLayer("Terrain");
  /// <summary>
  /// Substrings that mark a mesh or ancestor name as terrain in IsStaticTerrain.
  /// </summary>
  private static readonly string[] TerrainNames = { "rock", "cliff", "boulder", "terrain", "mountain" };

  /// <summary>
  /// Matched on word boundaries in IsStaticFooting, but as plain substrings in IsStaticTerrain.
  /// </summary>
  private static readonly string[] VegetationNames = {
    "tree",
    "palm",
    "bush",
    "shrub",
    "fern",
    "foliage",
    "vegetation",
    "leaves",
    "trunk",
    "stump",
    "bamboo"
  };

  /// <summary>
  /// Names that exclude a collider from terrain alongside vegetation, matched as plain substrings.
  /// </summary>
  private static readonly string[] PropNames = {
    "aircraft",
    "airplane",
    "aeroplane",
    "fuselage",
    "cockpit",
    "vehicle",
    "wreck",
    "building",
    "cabin",
    "hangar",
    "fence",
    "scaffold",
    "bridge"
  };

  /// <summary>
  /// Created lazily by QueryCollider; the collider's mesh is swapped for each piece tested.
  /// </summary>
  private static Scene _queryScene;
  private static MeshCollider _query;

  internal static bool Touches(Mesh sourceMesh, Vector3 basis) {
    // Null or unreadable meshes and non-finite offsets return false before any physics query.
    if (sourceMesh == null || !sourceMesh.isReadable || !Finite(basis)) return false;
    var local = sourceMesh.bounds;
    var bounds = local;
    bounds.center += basis;
    if (!Finite(bounds.center) || !Finite(bounds.extents)) return false;
    var overlapCount = Overlap(bounds, Nearby, out var hits);
    var count = 0;
    // Matching colliders are compacted to the front of hits in place, so only the first count
    // entries are terrain afterwards.
    for (var i = 0; i < overlapCount; i++)
      if (IsStaticTerrain(hits[i]))
        hits[count++] = hits[i];
    if (count == 0) return false;
    var cached = SourceBuildingAssets.IsCachedMesh(sourceMesh);
    // Pieces of uncached meshes are rebuilt on every call and released in the finally block.
    if (!Parts.TryGetValue(sourceMesh, out var parts)) {
      parts = ReadParts(SourceBuildingAssets.ReadGeometry(sourceMesh));
      if (cached) Parts.Add(sourceMesh, parts);
    }

    try {
      foreach (var part in parts) {
        // A box piece equal to the whole mesh bounds would repeat the first overlap, which already
        // found static terrain, so it touches at once.
        if (part.IsBox && part.Bounds == local) return true;
        var partBounds = part.Bounds;
        partBounds.center += basis;
        if (part.IsBox) {
          // Uses BoxContacts so the filtered terrain list held in Nearby is not overwritten.
          var boxCount = Overlap(partBounds, BoxContacts, out var boxHits);
          for (var j = 0; j < boxCount; j++)
            if (IsStaticTerrain(boxHits[j]))
              return true;
          continue;
        }

        // Expand adds to the size, so each side grows by ContactTolerance, matching the margin
        // used in Overlap.
        partBounds.Expand(2 * ContactTolerance);
        for (var j = 0; j < count; j++) {
          var terrain = hits[j];
          if (!terrain.bounds.Intersects(partBounds)) continue;
          // The piece's hull is baked on first use and assigned to the single shared query
          // collider.
          var query = QueryCollider(part.Hull());
          var terrainTransform = terrain.transform;
          // Any one of three tests suffices: contacts within ContactTolerance, an overlap from
          // ComputePenetration, or a hull edge crossing the terrain.
          if (ImmediateContact(query, basis, terrain) ||
              Physics.ComputePenetration(query, basis, Quaternion.identity,
                terrain, terrainTransform.position, terrainTransform.rotation,
                out _, out _) ||
              part.RayHitsTerrain(terrain, basis))
            return true;
        }
      }

      return false;
    } finally {
      // The query collider's mesh is cleared before the uncached hulls are destroyed, so it does
      // not keep a reference to one.
      if (!cached) {
        if (_query != null) _query.sharedMesh = null;
        foreach (var part in parts) part.Release();
      }
    }
  }

  /// <summary>
  /// Packs both colliders' geometry and poses into one-element temporary native arrays and requests
  /// contacts for one pair, with room for 128. Returns true when GenerateContacts returns more than
  /// zero.
  /// </summary>
  internal static bool ImmediateContact(MeshCollider query, Vector3 basis,
    Collider terrain) {
    using var bodyA = ContactInput(query.GeometryHolder);
    using var bodyB = ContactInput(terrain.GeometryHolder);
    using var pose = ContactInput(new ImmediateTransform {
      Position = basis,
      Rotation = Quaternion.identity
    });
    var terrainTransform = terrain.transform;
    using var target = ContactInput(new ImmediateTransform {
      Position = terrainTransform.position,
      Rotation = terrainTransform.rotation
    });
    using var result = new NativeArray<ImmediateContact>(128, Allocator.Persistent);
    using var count = new NativeArray<int>(1, Allocator.Persistent);
    return ImmediatePhysics.GenerateContacts(bodyA.AsReadOnly(), bodyB.AsReadOnly(),
             pose.AsReadOnly(), target.AsReadOnly(), 1, result, count, ContactTolerance) >
           0;
  }

  /// <summary>
  /// Wraps one value in a Temp native array; the uninitialized slot is written at once.
  /// </summary>
  private static NativeArray<T> ContactInput<T>(T value) where T : struct {
    return new NativeArray<T>(1, Allocator.Temp, NativeArrayOptions.UninitializedMemory) {
      [0] = value
    };
  }

  /// <summary>
  /// Returns how many colliders are in hits. When all 32 buffer slots fill, results may be cut off,
  /// so the query is repeated with the allocating OverlapBox and hits becomes that new array.
  /// </summary>
  private static int Overlap(Bounds bounds, Collider[] buffer,
    out Collider[] hits) {
    bounds.Expand(2 * ContactTolerance);
    var count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, buffer,
      Quaternion.identity, BuildSession.TerrainMask,
      QueryTriggerInteraction.Ignore);
    hits = buffer;
    if (count != buffer.Length) return count;
    hits = Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity,
      BuildSession.TerrainMask, QueryTriggerInteraction.Ignore);
    return hits.Length;
  }

  /// <summary>
  /// Looser than IsStaticTerrain: any static candidate counts, including convex or primitive
  /// colliders, unless the mesh or a transform up the hierarchy carries a vegetation word.
  /// </summary>
  internal static bool IsStaticFooting(Collider collider) {
    if (!IsStaticSupportCandidate(collider)) return false;
    if (collider is TerrainCollider) return true;
    if (collider is MeshCollider mesh) {
      var meshAsset = mesh.sharedMesh;
      if (meshAsset is not null && HasVegetationName(meshAsset.name)) return false;
    }

    for (var transform = collider.transform; transform != null; transform = transform.parent)
      if (HasVegetationName(transform.name))
        return false;
    return true;
  }

  /// <summary>
  /// A match counts only at the start, after a non-letter, or at a lower-to-upper case change. In
  /// "BigTree", "tree" at index 3 follows lowercase 'g' and starts with 'T', so it counts. In
  /// "Street", the match follows 'S', so the search resumes past it.
  /// </summary>
  private static bool HasVegetationName(string name) {
    foreach (var value in VegetationNames) {
      var index = name.IndexOf(value, System.StringComparison.OrdinalIgnoreCase);
      while (index >= 0) {
        if (index == 0 || !char.IsLetter(name[index - 1]) ||
            (char.IsLower(name[index - 1]) && char.IsUpper(name[index])))
          return true;
        index = name.IndexOf(value, index + value.Length,
          System.StringComparison.OrdinalIgnoreCase);
      }
    }

    return false;
  }

  /// <summary>
  /// Excludes colliders on rigidbodies, under build pieces, luggage or imported models, and
  /// destructible tree colliders.
  /// </summary>
  private static bool IsStaticSupportCandidate(Collider collider) {
    return collider != null && collider.attachedRigidbody == null &&
           collider.GetComponentInParent<BuildPieceTag>() == null &&
           collider.GetComponentInParent<Luggage>() == null &&
           collider.GetComponentInParent<ImportedModelLifetime>() == null &&
           !HarvestTreePresentation.IsDestructibleCollider(collider);
  }

  /// <summary>
  /// Terrain colliders pass directly. Otherwise only non-convex mesh colliders qualify: rejected if
  /// the mesh or any ancestor name has a vegetation or prop substring, accepted if on the Terrain
  /// layer or any of those names has a terrain word.
  /// </summary>
  private static bool IsStaticTerrain(Collider collider) {
    if (!IsStaticSupportCandidate(collider)) return false;
    if (collider is TerrainCollider) return true;
    if (collider is not MeshCollider mesh || mesh.convex || mesh.sharedMesh == null)
      return false;
    var meshName = mesh.sharedMesh.name;
    if (IsNonTerrainName(meshName)) return false;
    var named = Matches(meshName, TerrainNames);
    for (var transform = collider.transform; transform != null; transform = transform.parent) {
      var name = transform.name;
      if (IsNonTerrainName(name)) return false;
      named |= Matches(name, TerrainNames);
    }

    return collider.gameObject.layer == TerrainLayer || named;
  }

  private static bool IsNonTerrainName(string name) {
    return Matches(name, VegetationNames) || Matches(name, PropNames);
  }

  private static bool Matches(string name, string[] values) {
    foreach (var value in values)
      if (name.IndexOf(value, System.StringComparison.OrdinalIgnoreCase) >= 0)
        return true;
    return false;
  }

  /// <summary>
  /// Keeps one convex MeshCollider in a scene with its own Physics3D world, apart from the game
  /// scene's physics. The object is created inactive, moved there, then activated.
  /// </summary>
  private static MeshCollider QueryCollider(Mesh hull) {
    if (_query != null) {
      if (_query.sharedMesh != hull) _query.sharedMesh = hull;
      return _query;
    }

    if (!_queryScene.IsValid())
      _queryScene = SceneManager.CreateScene("PEAK building terrain query",
        new CreateSceneParameters(LocalPhysicsMode.Physics3D));
    var gameObject = new GameObject("Building terrain query") {
      hideFlags = HideFlags.HideAndDontSave
    };
    gameObject.SetActive(false);
    SceneManager.MoveGameObjectToScene(gameObject, _queryScene);
    _query = gameObject.AddComponent<MeshCollider>();
    _query.convex = true;
    _query.sharedMesh = hull;
    gameObject.SetActive(true);
    return _query;
  }

  /// <summary>
  /// Groups triangles by shared vertices with a union-find, reindexes each group's vertices from
  /// zero, drops groups that are not closed convex shapes, and stores axis-aligned boxes as bounds
  /// only.
  /// </summary>
  private static Part[] ReadParts(SourceBuildingAssets.CollisionGeometry geometry) {
    var vertices = geometry.Vertices;
    var triangles = geometry.Triangles;
    var parents = new int[vertices.Length];

    int Root(int index) {
      while (parents[index] != index) {
        // Path halving: each visited entry is pointed at its grandparent, shortening later
        // lookups.
        parents[index] = parents[parents[index]];
        index = parents[index];
      }

      return index;
    }

    for (var i = 0; i < parents.Length; i++) parents[i] = i;
    for (var i = 0; i < triangles.Length; i += 3) {
      var parent = Root(triangles[i]);
      // Joins the roots of the second and third vertices under the first vertex's root.
      parents[Root(triangles[i + 1])] = parent;
      parents[Root(triangles[i + 2])] = parent;
    }

    var groups = new Dictionary<int, List<int>>();
    for (var i = 0; i < triangles.Length; i += 3) {
      var group = Root(triangles[i]);
      if (!groups.TryGetValue(group, out var part)) groups.Add(group, part = new List<int>());
      part.Add(triangles[i]);
      part.Add(triangles[i + 1]);
      part.Add(triangles[i + 2]);
    }

    var result = new List<Part>(groups.Count);
    foreach (var part in groups.Values) {
      var localVertices = new List<Vector3>();
      var localTriangles = new int[part.Count];
      var remap = new Dictionary<int, int>();
      for (var i = 0; i < part.Count; i++) {
        var vertex = part[i];
        if (!remap.TryGetValue(vertex, out var local)) {
          remap.Add(vertex, local = localVertices.Count);
          localVertices.Add(vertices[vertex]);
        }

        localTriangles[i] = local;
      }

      if (!TryConvexBounds(localVertices, localTriangles, out var bounds)) continue;
      if (IsBox(localVertices, localTriangles, bounds))
        result.Add(new Part(bounds));
      else
        result.Add(new Part(bounds, localVertices.ToArray(), localTriangles));
    }

    return result.ToArray();
  }

  /// <summary>
  /// Accepts 4 to 255 finite vertices forming a closed surface where every edge is shared by
  /// exactly two triangles and no face has vertices on both sides. A tetrahedron passes: 4
  /// vertices, 12 indices, 6 edges each used twice.
  /// </summary>
  private static bool TryConvexBounds(List<Vector3> vertices, int[] triangles,
    out Bounds bounds) {
    bounds = default;
    if (vertices.Count < 4 || vertices.Count > 255 || triangles.Length < 12) return false;
    bounds = new Bounds(vertices[0], Vector3.zero);
    foreach (var vertex in vertices) {
      if (!Finite(vertex)) return false;
      bounds.Encapsulate(vertex);
    }

    var edges = new Dictionary<(int, int), int>();

    void AddEdge(int a, int b) {
      var key = a < b ? (a, b) : (b, a);
      edges.TryGetValue(key, out var value);
      edges[key] = value + 1;
    }

    var hasClosedFace = false;
    for (var i = 0; i < triangles.Length; i += 3) {
      var a = triangles[i];
      var b = triangles[i + 1];
      var c = triangles[i + 2];
      AddEdge(a, b);
      AddEdge(b, c);
      AddEdge(c, a);
      var normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a])
        .normalized;
      // Degenerate triangles skip the plane test, but their edges were already counted.
      if (normal == Vector3.zero) continue;
      var positive = false;
      var negative = false;
      foreach (var vertex in vertices) {
        var distance = Vector3.Dot(normal, vertex - vertices[a]);
        positive |= distance > PlaneTolerance;
        negative |= distance < -PlaneTolerance;
        if (positive && negative) return false;
      }

      // Requires at least one face with a vertex off its plane, so a flat group fails.
      hasClosedFace |= positive || negative;
    }

    if (!hasClosedFace) return false;
    foreach (var count in edges.Values)
      if (count != 2)
        return false;
    return true;
  }

  /// <summary>
  /// Each of the 8 vertices must lie on min or max per axis, and the max bits form a corner index.
  /// For example, (min.x, max.y, min.z) gives mask 2. All eight corners must appear, giving 0xff.
  /// </summary>
  private static bool IsBox(List<Vector3> vertices, int[] triangles, Bounds bounds) {
    if (vertices.Count != 8 || triangles.Length != 36) return false;
    var corners = 0;
    foreach (var vertex in vertices) {
      var mask = 0;
      for (var axis = 0; axis < 3; axis++) {
        if (Mathf.Abs(vertex[axis] - bounds.min[axis]) <= BoxTolerance) continue;
        if (Mathf.Abs(vertex[axis] - bounds.max[axis]) > BoxTolerance) return false;
        mask |= 1 << axis;
      }

      corners |= 1 << mask;
    }

    return corners == 0xff;
  }

  /// <summary>
  /// Destroys the query collider, unloads its scene, and releases every cached hull. Clearing the
  /// buffers drops stale collider references.
  /// </summary>
  internal static void Release() {
    if (_query != null) {
      _query.sharedMesh = null;
      Object.Destroy(_query.gameObject);
      _query = null;
    }

    if (_queryScene.IsValid() && _queryScene.isLoaded)
      SceneManager.UnloadSceneAsync(_queryScene);
    _queryScene = default;
    foreach (var parts in Parts.Values)
      foreach (var part in parts)
        part.Release();
    Parts.Clear();
    System.Array.Clear(Nearby, 0, Nearby.Length);
    System.Array.Clear(BoxContacts, 0, BoxContacts.Length);
  }

  private static bool Finite(Vector3 value) {
    return Finite(value.x) && Finite(value.y) && Finite(value.z);
  }

  private static bool Finite(float value) {
    return !float.IsNaN(value) && !float.IsInfinity(value);
  }

  /// <summary>
  /// One convex connected piece of a mesh: bounds only for boxes, otherwise slightly inflated
  /// vertices, triangles and unique edges.
  /// </summary>
  private sealed class Part {
    internal readonly Bounds Bounds;
    private readonly Vector3[] _vertices;
    private readonly int[] _triangles;
    private readonly (int, int)[] _edges;
    private Mesh _hull;

    internal Part(Bounds bounds) {
      Bounds = bounds;
    }

    internal Part(Bounds bounds, Vector3[] vertices, int[] triangles) {
      Bounds = bounds;
      _triangles = triangles;
      Vector3 center = Vector3.zero;
      foreach (var vertex in vertices) center += vertex;
      center /= vertices.Length;
      float radius = 0f;
      foreach (var vertex in vertices) radius = Mathf.Max(radius, (vertex - center).magnitude);
      // Scales about the centroid so the farthest vertex moves out by exactly ContactTolerance;
      // with radius 2, scale is 1.002 and that vertex moves 0.004.
      var scale = 1f + ContactTolerance / radius;
      _vertices = new Vector3[vertices.Length];
      for (var i = 0; i < vertices.Length; i++)
        _vertices[i] = center + (vertices[i] - center) * scale;
      var edges = new HashSet<(int, int)>();

      void Add(int a, int b) {
        edges.Add(a < b ? (a, b) : (b, a));
      }

      for (var i = 0; i < triangles.Length; i += 3) {
        Add(triangles[i], triangles[i + 1]);
        Add(triangles[i + 1], triangles[i + 2]);
        Add(triangles[i + 2], triangles[i]);
      }

      _edges = new (int, int)[edges.Count];
      edges.CopyTo(_edges);
    }

    /// <summary>
    /// Only the bounds-only constructor leaves vertices null.
    /// </summary>
    internal bool IsBox => _vertices == null;

    internal Mesh Hull() {
      if (_hull != null) return _hull;
      _hull = new Mesh {
        name = "Building terrain contact hull",
        hideFlags = HideFlags.HideAndDontSave
      };
      _hull.vertices = _vertices;
      _hull.triangles = _triangles;
      // Baked as convex so the shared convex MeshCollider can take it without rebaking.
      Physics.BakeMesh(_hull.GetEntityId(), true);
      return _hull;
    }

    /// <summary>
    /// Casts along each edge from both ends over its length, against this terrain collider only, at
    /// the offset without rotation.
    /// </summary>
    internal bool RayHitsTerrain(Collider terrain, Vector3 basis) {
      foreach (var edge in _edges) {
        var start = basis + _vertices[edge.Item1];
        var finish = basis + _vertices[edge.Item2];
        var delta = finish - start;
        var length = delta.magnitude;
        if (length <= BoxTolerance) continue;
        var direction = delta / length;
        if (terrain.Raycast(new Ray(start, direction), out _, length) ||
            terrain.Raycast(new Ray(finish, -direction), out _, length))
          return true;
      }

      return false;
    }

    /// <summary>
    /// Destroys only the baked hull; the geometry stays so Hull can rebuild it.
    /// </summary>
    internal void Release() {
      if (_hull != null) Object.Destroy(_hull);
      _hull = null;
    }
  }
}
