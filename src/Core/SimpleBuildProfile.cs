/*
 * Chooses a build piece from camera pitch, and an edit mask from where a wall or floor was hit. It
 * also holds registries of lifecycle and support-segment profiles, keyed by piece kind, material,
 * edit mask and edit code, plus fixed melee swing timings. Every Register or Clear on the support
 * registry increments Generation, so internal readers can tell the data changed. SupportGeometry
 * reads transformed support edges from that registry through TryEdges.
 */
using System;
using System.Collections.Generic;

namespace PeakFortnite.Core;

public static class SimpleBuildProfile
{
    /// <summary>
    /// Entries are ordered from the highest MinPitch down, and TrySelect returns the first one
    /// whose threshold the pitch meets, so reordering them changes the result. For example, a pitch
    /// of 10 fails 52.5 and meets 3, so it gives the Ramp entry. A pitch of -20 fails 3 and -15,
    /// then meets -30.
    /// </summary>
    private static readonly (float MinPitch, SimpleBuildSelection Selection)[] TraversalSections =
    {
        (52.5f, new(PieceKind.Floor, 0, true)),
        (3f, new(PieceKind.Ramp, 0, false)),
        (-15f, new(PieceKind.Floor, 0, false)),
        (-30f, new(PieceKind.Floor, 0, true)),
        (-70f, new(PieceKind.Ramp, 2, true)),
        (-180f, new(PieceKind.Floor, 0, true))
    };

    public static bool TrySelect(float pitchDegrees, out SimpleBuildSelection selection)
    {
        selection = default;
        // Infinite pitches are rejected here as well as NaN, because +infinity would otherwise
        // match the first entry.
        if (float.IsNaN(pitchDegrees) || float.IsInfinity(pitchDegrees)) return false;
        foreach ((float minPitch, SimpleBuildSelection profile) in TraversalSections)
            if (pitchDegrees >= minPitch)
            {
                selection = profile;
                return true;
            }
        // Reached only for finite pitches below -180, since the last entry catches everything at
        // or above it.
        return false;
    }
}

public static class SimpleEditSelection
{
    private const float LowerThird = 1f / 3f, UpperThird = 2f / 3f;
    /// <summary>
    /// Accepts only unedited walls or floors: EditCode must be 0 and the mask must be valid. across
    /// must lie in [0,1]. height must be in [0,1] for walls but only finite for floors. depth only
    /// needs to be finite. On every false result, mask and code stay 0. code is never changed from
    /// 0.
    /// </summary>
    public static bool TrySelect(PieceSpec? spec, float across, float height, float depth, out int mask, out int code)
    {
        mask = code = 0;
        if (spec is null || spec.Kind is not (PieceKind.Wall or PieceKind.Floor) || spec.EditCode != 0 ||
            !BuildRules.ValidMask(spec.Kind, spec.EditMask) || !InUnit(across) || !Finite(height) || !Finite(depth) ||
            spec.Kind == PieceKind.Wall && !InUnit(height)) return false;
        int full = BuildRules.FullMask(spec.Kind);
        // A piece whose mask is already partly edited gets the full mask back, so one call resets
        // it instead of cutting another hole.
        if (spec.EditMask != full) { mask = full; return true; }
        // A floor drops one quadrant bit, at index (across >= .5) + 2*(depth >= .5). For example,
        // across .7 and depth .2 give index 1, so the result is full & ~2.
        if (spec.Kind == PieceKind.Floor)
        { mask = full & ~(1 << ((across >= .5f ? 1 : 0) + 2 * (depth >= .5f ? 1 : 0))); return true; }
        // On walls, only hits in the middle column (1/3 <= across < 2/3) and below two thirds of
        // the height select anything. Height below one third chooses the first fixed mask, and
        // otherwise the second.
        if (across < LowerThird || across >= UpperThird || height >= UpperThird) return false;
        mask = height < LowerThird ? 0x1ED : 0x1EF;
        return true;
    }
    private static bool InUnit(float value) => value >= 0f && value <= 1f;
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

public sealed class SourceLifecycleProfile
{
    public float MaxHealth { get; }
    public float BuildTime { get; }
    public float RepairTime { get; }
    public int FrameSections { get; }
    public int Sections { get; }
    public float? InitialHealthFraction { get; }
    public float? DamagePause { get; }
    public float PlaceDuration { get; }
    public float BreakDuration { get; }
    public float DestroyDuration { get; }
    public float? CollapseDelay { get; }

    public SourceLifecycleProfile(float maxHealth, float buildTime, float repairTime, int frameSections, int sections,
        float? initialHealthFraction = null, float? damagePause = null, float placeDuration = 0f, float breakDuration = 0f,
        float destroyDuration = 0f, float? collapseDelay = null)
    {
        // Any violation throws. Sections must be 1 to 10000, and FrameSections must be 0 to
        // Sections. A given initial health fraction must lie in (0,1]. Each duration must be null
        // or between 0 and 300, so the zero defaults pass.
        if (!Finite(maxHealth) || maxHealth <= 0 || !Finite(buildTime) || buildTime <= 0 ||
            !Finite(repairTime) || repairTime <= 0 || frameSections < 0 || sections < 1 ||
            frameSections > sections || sections > 10000 ||
            initialHealthFraction is { } initialValue && (!Finite(initialValue) || initialValue <= 0 || initialValue > 1) ||
            !Duration(damagePause) || !Duration(collapseDelay) ||
            !Duration(placeDuration) || !Duration(breakDuration) || !Duration(destroyDuration))
            throw new ArgumentException("Invalid original building lifecycle profile");
        MaxHealth = maxHealth; BuildTime = buildTime; RepairTime = repairTime;
        FrameSections = frameSections; Sections = sections; InitialHealthFraction = initialHealthFraction;
        DamagePause = damagePause; PlaceDuration = placeDuration; BreakDuration = breakDuration;
        DestroyDuration = destroyDuration; CollapseDelay = collapseDelay;
    }
    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    private static bool Duration(float? v) => !v.HasValue || (Finite(v.Value) && v.Value >= 0f && v.Value <= 300f);
}

public static class SourceLifecycleProfiles
{
    private static readonly Dictionary<string, SourceLifecycleProfile> Profiles = new();
    public static int Count => Profiles.Count;
    /// <summary>
    /// The key joins the integer kind, material, mask and code with colons. Two specs that differ
    /// only in cell or rotation therefore share one profile.
    /// </summary>
    private static string Key(PieceSpec spec)
        => $"{(int)spec.Kind}:{(int)spec.Material}:{spec.EditMask}:{spec.EditCode}";

    public static void Register(PieceKind kind, BuildMaterial material, int mask, int code,
        SourceLifecycleProfile profile)
    {
        if (!BuildRules.ValidMask(kind, mask) || !BuildRules.ValidMaterial(material) ||
            code < 0 || code > 4095 || (kind != PieceKind.Ramp && code != 0) || profile == null)
            throw new ArgumentException("Invalid source lifecycle definition");
        // The PieceSpec is built only to produce the key, so its other constructor arguments don't
        // matter. Registering the same shape again replaces the earlier profile.
        Profiles[Key(new(default, kind, 0, material, mask, false) { EditCode = code })] = profile;
    }
    /// <summary>
    /// A null spec returns false with a null profile rather than throwing.
    /// </summary>
    public static bool TryGet(PieceSpec spec, out SourceLifecycleProfile? profile)
    { profile = null; return spec != null && Profiles.TryGetValue(Key(spec), out profile); }
    public static void Clear() => Profiles.Clear();
}

public static class SourceMeleeTiming
{
    public const float Swing1Duration = 0.5333f;
    public const float Swing2Duration = 0.6333333f;
    public const float Recovery1Duration = 0.53333336f;
    public const float Recovery2Duration = 0.3f;
    public const float ComboBlendOutDuration = 0.33f;
    public const float Sound1Time = 0.10402704f;
    public const float Hit1Time = 0.16025792f;
    public const float Sound2Time = 0.07144624f;
    public const float Hit2Time = 0.20148015f;
    public const float EquipDelay = 0.331f;
    /// <summary>
    /// Variant 2 selects the second set of timings, and any other value falls back to the first. In
    /// both sets the sound time comes before the hit time, and the hit time comes before the swing
    /// ends.
    /// </summary>
    public static float SwingDuration(int variant) => variant == 2 ? Swing2Duration : Swing1Duration;
    public static float HitTime(int variant) => variant == 2 ? Hit2Time : Hit1Time;
    public static float SoundTime(int variant) => variant == 2 ? Sound2Time : Sound1Time;
    public static float RecoveryDuration(int variant) => variant == 2 ? Recovery2Duration : Recovery1Duration;
}

public static class SourceSupportProfiles
{
    public const int Scale = 192;
    private static readonly Dictionary<(PieceKind, BuildMaterial, int, int), (int[] Segments, bool HasGroundContact)> Profiles = new();
    public static int Count => Profiles.Count;
    internal static long Generation { get; private set; }

    public static void Register(PieceKind kind, BuildMaterial material, int mask, int editCode, int[] segments)
    {
        if (!BuildRules.ValidMaterial(material) || !BuildRules.ValidMask(kind, mask) ||
            editCode < 0 || editCode > 4095 || kind != PieceKind.Ramp && editCode != 0)
            throw new ArgumentException("Invalid source support shape.");
        // Each segment is six ints, two x,y,z endpoints in local tile units, so 120000 values
        // allow up to 20000 segments. Coordinates must lie in [-192, 384].
        if (segments == null || segments.Length == 0 || segments.Length % 6 != 0 || segments.Length > 120000)
            throw new ArgumentException("Invalid source support segments.", nameof(segments));
        foreach (int value in segments)
            if (value < -Scale || value > Scale * 2)
                throw new ArgumentException("Source support coordinate outside local tile.", nameof(segments));
        bool groundContact = false;
        for (int i = 0; i < segments.Length; i += 6)
        {
            if (segments[i] == segments[i + 3] && segments[i + 1] == segments[i + 4] && segments[i + 2] == segments[i + 5])
                throw new ArgumentException("Zero length source support segment.", nameof(segments));
            // Ground contact means that some segment lies wholly at local Y 0, tested before any
            // rotation or cell offset is applied.
            groundContact |= segments[i + 1] == 0 && segments[i + 4] == 0;
        }
        // The array is cloned, so later changes to the caller's array don't alter the stored
        // shape.
        Profiles[(kind, material, mask, editCode)] = ((int[])segments.Clone(), groundContact);
        Generation++;
    }
    public static void Clear()
    {
        Profiles.Clear();
        Generation++;
    }

    public static bool TryHasGroundContact(PieceSpec spec, out bool contact)
    {
        contact = false;
        // contact is meaningful only when this returns true. An unregistered shape or a null spec
        // leaves it false.
        if (spec == null || !Profiles.TryGetValue((spec.Kind, spec.Material, spec.EditMask, spec.EditCode),
                out (int[], bool) profile)) return false;
        contact = profile.Item2;
        return true;
    }

    internal static bool TryEdges(PieceSpec spec, out List<SupportGeometry.Segment>? edges)
    {
        edges = null;
        // Unlike TryHasGroundContact, there is no null check on spec here. Each call builds a new
        // list, with every endpoint rotated and moved into world units for this spec's cell.
        if (!Profiles.TryGetValue((spec.Kind, spec.Material, spec.EditMask, spec.EditCode), out (int[], bool) profile))
            return false;
        int[] values = profile.Item1;
        edges = new List<SupportGeometry.Segment>(values.Length / 6);
        for (int i = 0; i < values.Length; i += 6)
        {
            SupportGeometry.Point a = SupportGeometry.Transform(
                new(values[i], values[i + 1], values[i + 2]), spec);
            SupportGeometry.Point b = SupportGeometry.Transform(
                new(values[i + 3], values[i + 4], values[i + 5]), spec);
            edges.Add(new(a, b));
        }
        return true;
    }
}
