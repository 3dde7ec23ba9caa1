/*
 * Animates a chest lid opening by deforming a per-instance copy of the chest mesh on the CPU. The
 * constructor captures base vertex data from the shared mesh, creates a dynamic copy and puts it
 * on the filter. Each SetElapsed call rebuilds positions, normals and tangents from the base
 * arrays, using vertex colours to pick the vertices that rotate. Dispose puts the shared mesh back
 * and destroys the copy.
 */
using System;
using UnityEngine;
namespace PeakFortnite.Runtime;
internal sealed class ChestHingeMotion : IDisposable
{
    private readonly MeshFilter _filter;
    private readonly Mesh _shared;
    private readonly Mesh _animated;
    private readonly Vector3[] _basePositions;
    private readonly Vector3[] _baseNormals;
    private readonly Vector3[] _positions;
    private readonly Vector3[] _normals;
    private readonly Vector4[] _baseTangents;
    private readonly Vector4[] _tangents;
    private readonly Color[] _colors;
    private readonly ChestHingeOpening _profile;
    private readonly Vector3 _pivot;
    private readonly Vector3 _jump;

    /// <summary>
    /// Time.time at construction, which callers can subtract to get the elapsed time.
    /// </summary>
    internal float StartedAt { get; } = Time.time;

    internal ChestHingeMotion(MeshFilter filter, ChestHingeOpening profile)
    {
        _filter = filter;
        _shared = filter.sharedMesh;
        _profile = profile;
        _pivot = new(profile.Pivot[0], profile.Pivot[1], profile.Pivot[2]);
        _jump = new(profile.Jump[0], profile.Jump[1], profile.Jump[2]);
        _basePositions = _shared.vertices;
        _baseNormals = _shared.normals;
        _baseTangents = _shared.tangents;
        // SetElapsed reads colours, normals and tangents by vertex index, so the mesh needs all
        // three for every vertex.
        _colors = _shared.colors;
        _positions = new Vector3[_basePositions.Length];
        _normals = (Vector3[])_baseNormals.Clone();
        _tangents = (Vector4[])_baseTangents.Clone();
        _animated = UnityEngine.Object.Instantiate(_shared);
        _animated.name = _shared.name + " opening mesh";
        _animated.MarkDynamic();
        filter.sharedMesh = _animated;
    }

    internal bool SetElapsed(float elapsed)
    {
        // Example: Speed 2 with 0.25 s elapsed gives 0.5. Once time reaches 1 the method returns
        // false without writing, so the mesh keeps its last frame.
        var time = Mathf.Clamp01(elapsed * _profile.Speed);
        if (time >= 1f) return false;
        var rebound = _profile.ReboundAmplitude > 0f;
        // Rebound mode (amplitude above zero) uses linear progress with no lift. Otherwise
        // progress eases in quadratically and the lid lifts along Jump by
        // sin(pi·progress)^JumpPower, which is zero at both ends and peaks at progress 0.5.
        var progress = rebound ? time : time * time;
        var powered = Mathf.Pow(progress, _profile.HingePower);
        // Example: Turns 0.25 with HingePower 1 at time 0.5 (progress 0.25 when not in rebound
        // mode) gives 22.5 degrees about local X through the pivot.
        var rotation = Quaternion.AngleAxis(powered * (_profile.Turns * 360f), Vector3.right);
        var liftAmount = rebound ? Vector3.zero : Mathf.Pow(Mathf.Max(0f,
            Mathf.Sin(Mathf.PI * progress)), _profile.JumpPower) * _jump;
        var damping = 1f;
        if (rebound)
        {
            var hinge = Mathf.Pow(progress, _profile.HingePower);
            var remaining = 1f - time;
            // Stretches y about the pivot, oscillating ReboundCycles times over the hinge curve
            // and fading by (1 - time) squared to 1 at the end.
            damping += _profile.ReboundAmplitude * remaining * remaining *
                hinge * Mathf.Sin(Mathf.PI * 2f * _profile.ReboundCycles * hinge);
        }
        for (var vertex = 0; vertex < _positions.Length; vertex++)
        {
            // The blue channel marks moving vertices in rebound mode; the red channel marks them
            // otherwise.
            var moves = (rebound ? _colors[vertex].b : _colors[vertex].r) > 0f;
            var local = _basePositions[vertex] - _pivot;
            var normal = _baseNormals[vertex];
            var tangent = _baseTangents[vertex];
            var axis = new Vector3(tangent.x, tangent.y, tangent.z);
            if (moves)
            {
                local = rotation * local;
                normal = rotation * normal;
                axis = rotation * axis;
            }
            if (rebound)
            {
                local.y *= damping;
                // Normals take the inverse of the y scale so they stay perpendicular to the
                // stretched surface, while tangents lie in the surface and scale like positions.
                normal.y /= damping;
                normal.Normalize();
                axis.y *= damping;
                axis.Normalize();
            }
            _positions[vertex] = _pivot + local + liftAmount;
            _normals[vertex] = normal;
            _tangents[vertex] = new(axis.x, axis.y, axis.z, tangent.w);
        }
        _animated.vertices = _positions;
        _animated.normals = _normals;
        _animated.tangents = _tangents;
        // Bounds are recalculated because the moving vertices can leave the original bounds.
        _animated.RecalculateBounds();
        return true;
    }

    public void Dispose()
    {
        if (_filter != null) _filter.sharedMesh = _shared;
        if (_animated != null) UnityEngine.Object.Destroy(_animated);
    }
}
