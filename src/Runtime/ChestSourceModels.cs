/*
 * Plain data shapes for chest source JSON, filled by Newtonsoft.Json by property name. They
 * describe each chest's closed and open models and transforms, glow, supply balloon, proximity
 * audio loop, opening action and hinge opening. Transforms are kept as raw float arrays, and
 * several loop settings default to NaN so an omitted value stays distinguishable.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakFortnite.Runtime;

/// <summary>
/// One key of a curve, with its time, value and in and out tangents.
/// </summary>
[Serializable] internal sealed class ChestCurveKey
{
    public float Time { get; set; }
    public float Value { get; set; }
    public float InTangent { get; set; }
    public float OutTangent { get; set; }
}

[Serializable] internal sealed class ChestNativeLoopBinding
{
    public string Path { get; set; }
    public string Clip { get; set; }
}

[Serializable] internal sealed class ChestSupplyBalloonDefinition
{
    public string Model { get; set; }
    public float[] LocalPosition { get; set; }
    public float[] LocalRotation { get; set; }
    public float[] LocalScale { get; set; }
}

[Serializable] internal sealed class ChestLoopDefinition
{
    public string Clip { get; set; }
    public string[] Clips { get; set; }
    public ChestCurveKey[] Curve { get; set; }
    /// <summary>
    /// NaN defaults let a reader tell a value left out of the JSON from an explicit zero.
    /// </summary>
    public float Volume { get; set; } = float.NaN;
    public float Pitch { get; set; } = float.NaN;
    public float FadeInSeconds { get; set; }
    public string DistanceAlgorithm { get; set; }
    /// <summary>
    /// Uses the same NaN convention as Volume and Pitch.
    /// </summary>
    public float InnerRadiusMetres { get; set; } = float.NaN;
    public float FalloffMetres { get; set; } = float.NaN;
    public string AttenuationSource { get; set; }
    public string SourceSha256 { get; set; }
    public bool Spatialize { get; set; }
    public bool LoopingVerified { get; set; }
}

[Serializable] internal sealed class ChestSourceDefinition
{
    public string Kind { get; set; }
    public string Fidelity { get; set; }
    public string Model { get; set; }
    public string OpenModel { get; set; }
    public string SourcePackage { get; set; }
    public string SourceSha256 { get; set; }
    public bool Ready { get; set; }
    public bool DestroyOnOpen { get; set; }
    public float[] LocalPosition { get; set; }
    public float[] LocalRotation { get; set; }
    public float[] LocalScale { get; set; }
    public float[] OpenLocalPosition { get; set; }
    public float[] OpenLocalRotation { get; set; }
    public float[] OpenLocalScale { get; set; }
    public string GlowModel { get; set; }
    public float[] GlowTint { get; set; }
    public float[] GlowLocalPosition { get; set; }
    public float[] GlowLocalRotation { get; set; }
    public float[] GlowLocalScale { get; set; }
    public float[] ClosedEmissionRgb { get; set; }
    public ChestSupplyBalloonDefinition SupplyBalloon { get; set; }
    public ChestLoopDefinition ProximityLoop { get; set; }
    /// <summary>
    /// Defaults to 0.2 metres when the JSON omits the value.
    /// </summary>
    public float LootOffsetMetres { get; set; } = 0.2f;
    public string OpeningAction { get; set; }
    /// <summary>
    /// Maps the JSON key GoldOpening onto HingeOpening. This setter only fills an empty
    /// HingeOpening, and HingeOpening's own setter overwrites whatever was set here, so when both
    /// keys appear HingeOpening wins in either order.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("GoldOpening")]
    private ChestHingeOpening LegacyGoldOpening { set { HingeOpening ??= value; } }
    public ChestHingeOpening HingeOpening { get; set; }
    public ChestNativeLoopBinding[] NativeLoopBindings { get; set; }
}
