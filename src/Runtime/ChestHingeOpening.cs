/*
 * Holds the serialized lid-opening parameters that ChestHingeMotion reads, and Validate throws
 * InvalidDataException when they are unusable.
 */
using System;
using System.IO;
using System.Linq;
namespace PeakFortnite.Runtime;
[Serializable]
internal sealed class ChestHingeOpening
{
    public float TrackLength { get; set; }
    public float Speed { get; set; }
    public float Turns { get; set; }
    public float HingePower { get; set; }
    public float JumpPower { get; set; }
    public float ReboundAmplitude { get; set; }
    public float ReboundCycles { get; set; }
    public float[] Pivot { get; set; }
    public float[] Jump { get; set; }

    internal void Validate()
    {
        bool FiniteVector(float[] v) => v != null && v.Length == 3 && v.All(float.IsFinite);
        // TrackLength must be at least 1/Speed, the elapsed time at which ChestHingeMotion reaches
        // its end; Speed 2 needs at least 0.5. Without rebound JumpPower must be positive. With
        // rebound the amplitude must be below 1 and the cycle count positive.
        if (!FiniteVector(Pivot) || !FiniteVector(Jump) || !new[]
            {
                TrackLength, Speed, Turns, HingePower, JumpPower,
                ReboundAmplitude, ReboundCycles
            }.All(float.IsFinite) || Speed <= 0f || TrackLength < 1f / Speed ||
            HingePower <= 0f || (ReboundAmplitude == 0f ? JumpPower <= 0f :
                ReboundAmplitude < 0f || ReboundAmplitude >= 1f || ReboundCycles <= 0f))
            throw new InvalidDataException("Chest hinge animation profile is invalid");
    }
}
