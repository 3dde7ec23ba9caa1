/*
 * Loads per-joint finger rotation tracks from a JSON catalog beside the assembly and keeps them
 * only if they line up with the arm clips passed in. Names, frame counts, frame rates, source
 * file, source hash and reference rotations must all match. Clips go into a static name-keyed
 * dictionary that Find reads, and Sample interpolates a track frame by frame. Loading is all or
 * nothing: any error empties the dictionary and leaves a status string that Describe returns and
 * ValidateLoaded reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakFortnite.Runtime;

/// <summary>
/// Quaternions are stored as flat x, y, z, w runs of floats; HandRotations holds one quaternion per
/// frame.
/// </summary>
[Serializable] internal sealed class SourceFingerJoint
{
    public string NativeName { get; set; }
    public string SourceName { get; set; }
    public string Hand { get; set; }
    public float[] ReferenceHandRotation { get; set; }
    public float[] HandRotations { get; set; }
}

[Serializable] internal sealed class SourceFingerClip
{
    public string Name { get; set; }
    public string SourceFile { get; set; }
    public string SourceSha256 { get; set; }
    public int Frames { get; set; }
    public float FrameRate { get; set; }
    public float[] LeftReferenceRotation { get; set; }
    public float[] RightReferenceRotation { get; set; }
    public SourceFingerJoint[] Joints { get; set; }
}

[Serializable] internal sealed class SourceFingerCatalog
{
    public int Version { get; set; }
    public SourceFingerClip[] Clips { get; set; }
}

internal static class SourceFingerPoses
{
    /// <summary>
    /// The order defines the joint indices: 0–11 are left and 12–23 right, three segments each for
    /// thumb, index, middle and pinky. Load requires the track at index i to carry NativeNames[i].
    /// </summary>
    internal static readonly string[] NativeNames =
    {
        "Thumb_1_L", "Thumb_2_L", "Thumb_3_L", "Index_1_L", "Index_2_L", "Index_3_L",
        "Middle_1_L", "Middle_2_L", "Middle_3_L", "Pinky_1_L", "Pinky_2_L", "Pinky_3_L",
        "Thumb_R_1", "Thumb_R_2", "Thumb_R_3", "Index_1_R", "Index_2_R", "Index_3_R",
        "Middle_1_R", "Middle_2_R", "Middle_3_R", "Pinky_1_R", "Pinky_2_R", "Pinky_3_R"
    };
    private static readonly Dictionary<string, SourceFingerClip> Clips = new(StringComparer.Ordinal);
    private static string _status = "not loaded";
    internal static string Describe => _status;
    internal static SourceFingerClip Find(string name) =>
        name != null && Clips.TryGetValue(name, out var clip) ? clip : null;
    internal static Quaternion Read(float[] values, int index = 0) =>
        new(values[index], values[index + 1], values[index + 2], values[index + 3]);
    /// <summary>
    /// Interpolates between whole frames: frame 2.3 blends quaternions 2 and 3 at 0.3. Frames past
    /// the end clamp to the last quaternion and negative frames to the first, and the result is
    /// renormalized.
    /// </summary>
    internal static Quaternion Sample(float[] values, float frame)
    {
        int previous = Mathf.Clamp(Mathf.FloorToInt(frame), 0, values.Length / 4 - 1);
        int next = Math.Min(previous + 1, values.Length / 4 - 1);
        return Quaternion.SlerpUnclamped(Read(values, previous * 4), Read(values, next * 4),
            Mathf.Clamp01(frame - previous)).normalized;
    }

    internal static void Load(System.Collections.Generic.IReadOnlyDictionary<string, SourceArmClip> arms)
    {
        // Cleared first so a reload never mixes clips from two catalogs.
        Clips.Clear();
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(SourceFingerPoses).Assembly.Location), "assets", "animations", "finger-poses.json");
            // A missing file is not treated as an error: the status is set and no warning is
            // logged.
            if (!File.Exists(path)) { _status = "source finger catalog unavailable; native fingers retained"; return; }
            if (new FileInfo(path).Length > 4L * 1024 * 1024) throw new InvalidDataException("Finger catalog too large");
            var catalog = JsonConvert.DeserializeObject<SourceFingerCatalog>(File.ReadAllText(path));
            // Requires version 1 and exactly 18 clips, matching the number of arm clips passed in.
            if (catalog?.Version != 1 || catalog.Clips == null || catalog.Clips.Length != 18 || catalog.Clips.Length != arms.Count)
                throw new InvalidDataException("Expected eighteen matching finger clips");
            int samples = 0;
            foreach (var clip in catalog.Clips)
            {
                // Each clip must name an arm clip and must not repeat a name. It must also match
                // that arm clip's frame count, source hash (ignoring case) and source file, and
                // have a finite frame rate within 0.0001 of the arm's.
                if (clip == null || clip.Name == null || !arms.TryGetValue(clip.Name, out var arm) ||
                    Clips.ContainsKey(clip.Name) || clip.Frames != arm.Frames ||
                    !string.Equals(clip.SourceSha256, arm.SourceSha256, StringComparison.OrdinalIgnoreCase) ||
                    clip.SourceFile != arm.SourceFile ||
                    float.IsNaN(clip.FrameRate) || float.IsInfinity(clip.FrameRate) ||
                    Mathf.Abs(clip.FrameRate - arm.FrameRate) > .0001f || clip.Joints == null || clip.Joints.Length != 24)
                    throw new InvalidDataException("Finger/arm source clip mismatch");
                Validate(clip.LeftReferenceRotation, 4); Validate(clip.RightReferenceRotation, 4);
                // Comparing the absolute dot product with 1 accepts both q and −q, which describe
                // the same rotation.
                if (Mathf.Abs(Quaternion.Dot(Read(clip.LeftReferenceRotation), Read(arm.LeftReferenceRotation))) <
                        .99999f || Mathf.Abs(Quaternion.Dot(Read(clip.RightReferenceRotation),
                    Read(arm.RightReferenceRotation))) < .99999f)
                    throw new InvalidDataException("Finger/arm reference basis mismatch");
                for (int joint = 0; joint < 24; joint++)
                {
                    // Derives the expected source joint from the index. For joint 16 the side is
                    // r, (16 % 12) / 3 = 1 selects index and 16 % 3 + 1 = 2 gives the segment, so
                    // index_02_r must pair with NativeNames[16], Index_2_R.
                    var track = clip.Joints[joint]; var side = joint < 12 ? "l" : "r";
                    var finger = new[] { "thumb", "index", "middle", "pinky" }[(joint % 12) / 3];
                    var source = finger + "_0" + ((joint % 3) + 1) + "_" + side;
                    if (track == null || track.NativeName != NativeNames[joint] || track.SourceName != source ||
                        track.Hand != (joint < 12 ? "Left" : "Right")) throw new InvalidDataException("Finger mapping mismatch");
                    // Each track needs exactly one quaternion per clip frame.
                    Validate(track.ReferenceHandRotation, 4); Validate(track.HandRotations, clip.Frames * 4);
                    samples += clip.Frames;
                }
                Clips.Add(clip.Name, clip);
            }
            // samples adds each clip's frame count once per joint, so 12216 means 509 frames
            // across all clips.
            if (samples != 12216) throw new InvalidDataException("Finger sample count mismatch");
            _status = "18 original clips / 24 mapped joints / 12216 finger samples";
        }
        catch (Exception error)
        {
            // Any failure discards the clips already added, so no partial catalog remains.
            Clips.Clear(); _status = "native fingers retained: " + error.Message;
            Debug.LogWarning("Source finger poses unavailable: " + error.Message);
        }
    }

    /// <summary>
    /// Rejects a null or wrongly sized array and any nonfinite value. A quaternion whose squared
    /// length differs from 1 by more than 0.0001 is rejected rather than repaired; the others are
    /// written back normalized, in place.
    /// </summary>
    private static void Validate(float[] values, int count)
    {
        if (values == null || values.Length != count) throw new InvalidDataException("Finger track length mismatch");
        for (int index = 0; index < values.Length; index += 4)
        {
            for (int part = 0; part < 4; part++) if (float.IsNaN(values[index + part]) || float.IsInfinity(values[index + part]))
                throw new InvalidDataException("Nonfinite finger rotation");
            var rotation = Read(values, index);
            if (Mathf.Abs(Quaternion.Dot(rotation, rotation) - 1f) > .0001f) throw new InvalidDataException("Finger rotation is not normalized");
            rotation = rotation.normalized; values[index] = rotation.x; values[index + 1] = rotation.y;
            values[index + 2] = rotation.z; values[index + 3] = rotation.w;
        }
    }

    /// <summary>
    /// Throws with the load status as its message unless all 18 clips are present.
    /// </summary>
    internal static string ValidateLoaded()
    {
        ToolPoseRig.ValidateSourceData();
        if (Clips.Count != 18) throw new InvalidDataException(_status);
        return "PASS source fingers: " + _status + "; source hashes and arm timing/reference matched; contact parity not asserted";
    }
}
