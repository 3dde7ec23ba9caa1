/*
 * Runs a warm-up spread across frames that loads building meshes, item models, effect assets and
 * packaged audio before play, then checks the resulting caches. Plan lazily yields labelled steps.
 * Run executes at most one step per frame, counts failures instead of stopping, and tracks the
 * slowest step. Step lambdas update shared counters for shapes, clips and wave bytes. Validate
 * later compares those counters against the full shape set and the destruction wave bank, and it
 * returns PENDING until Run has set the finished flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime;

internal sealed partial class SourceAssetWarmup
{
    /// <summary>
    /// Cap on PCM file bytes loaded for general waves, 24 × 1024 × 1024 = 25,165,824 bytes. A wave
    /// that would push the running total past it is skipped without being counted as a failure.
    /// </summary>
    private const long WaveByteBudget = 24L * 1024L * 1024L;
    /// <summary>
    /// Separate cap for the destruction bank, 31,457,280 bytes. Validate throws when any
    /// destruction wave stays uncached, so that bank has to fit inside this budget.
    /// </summary>
    private const long DestructionWaveByteBudget = 30L * 1024L * 1024L;
    private int _jobs;
    private int _errors;
    private int _clips;
    private int _shapes;
    private int _destructionClips;
    private long _waveBytes;
    private long _destructionWaveBytes;
    private double _destructionLoadMs;
    /// <summary>
    /// Longest single step in milliseconds, with its label below, reported once Run completes.
    /// </summary>
    private double _worstJob;
    private string _worstLabel = "";
    private bool _finished;

    internal bool Finished => _finished;

    /// <summary>
    /// Drives Plan one step at a time. A step's exception is logged and counted and the loop moves
    /// on, and Validate later turns any counted error into a failure.
    /// </summary>
    internal IEnumerator Run(BuilderController controller)
    {
        foreach (var job in Plan(controller))
        {
            // Each step gets a fresh frame. The wait below then holds it back while a local
            // character exists outside a loading screen, so steps run only in menus or behind
            // loading.
            yield return null;
            // Loading screens usually hold timeScale at zero.
            while (Character.localCharacter != null && !LoadingScreenHandler.loading)
                yield return null;
            _jobs++;
            var start = Stopwatch.GetTimestamp();
            try
            {
                job.Warm();
            }
            catch (Exception exception)
            {
                _errors++;
                UnityEngine.Debug.LogWarning("Fortnite asset preparation skipped " + job.Label + ": " +
                    exception.Message);
            }

            // Timing covers failed steps too, so a slow throw can still be reported as the longest
            // step.
            var elapsed = Elapsed(start);
            if (elapsed > _worstJob)
            {
                _worstJob = elapsed;
                _worstLabel = job.Label;
            }
        }

        // Set only after the last step has run, which is what lets Validate stop returning
        // PENDING.
        _finished = true;
        UnityEngine.Debug.Log("Fortnite asset preparation complete: " +
            _jobs + " loading steps, " + _shapes + " shapes, " +
            _clips + " general and " + _destructionClips +
            " destruction waveforms, " + _errors +
            " failed steps; longest " + _worstJob.ToString("F1") +
            " ms (" + _worstLabel + "). Destruction WAVs used " +
            _destructionWaveBytes + " PCM file bytes and " +
            _destructionLoadMs.ToString("F1") + " ms of loading-frame work.");
    }

    /// <summary>
    /// Yields steps in the order they run: rocketpack audio and shared visuals, then every full
    /// building shape with its LOD steps, then the destruction wave bank. After those come chest
    /// effects for types that ChestReplacement defines, and finally the general waves. The
    /// enumeration is lazy, so conditions such as the chest lookups are evaluated only when Run
    /// reaches them.
    /// </summary>
    private IEnumerable<(string Label, Action Warm)> Plan(BuilderController controller)
    {
        yield return (
            "native Rocketpack fuse",
            () => PrepareNativeRocketpackClip("Au_BombFuse"));
        yield return (
            "native Rocketpack thrust",
            () => PrepareNativeRocketpackClip("rocket LOOP", true));
        yield return (
            "native Rocketpack fire",
            () => PrepareNativeRocketpackClip("Au_Fire_Loop", true));
        yield return (
            "preview material",
            PieceVisuals.PreparePreviewMaterial);
        yield return ("source building LOD catalog",
            SourceBuildingLods.Prepare);
        foreach (var job in BuildingDestructionParticles.PrepareAssets())
            yield return job;
        foreach (var job in PrepareCenterWindows())
            yield return job;
        foreach (var job in controller.PrepareBuildingHudIcons())
            yield return job;
        // Each tool model is preloaded into the chest pool with no chest definition.
        foreach (var model in new[]
        {
            "SK_Blueprint_Paper",
            "Default_Mark_III_Axe",
            "Pencil"
        })
            yield return (model,
                () => ChestModelPool.Prepare(model, null));
        yield return ("Grappler models",
            GrapplerPresentation.Prepare);
        yield return ("Med Mist Grenade model",
            MedMistPresentation.Prepare);
        yield return ("Med Mist cloud assets",
            MedMistCloud.Prepare);
        yield return ("Victory Umbrella poses",
            UmbrellaPresentation.Prepare);
        yield return ("Slap Juice bottle",
            SlapJuicePresentation.Prepare);
        yield return ("Chug Jug",
            FortniteHealingPresentation.PrepareJug);
        yield return ("Chug Jug finish effect",
            HealingFinishEffect.PrepareShield);
        yield return ("Fortnite Med Kit",
            FortniteHealingPresentation.PrepareKit);
        yield return ("Med Kit finish effect",
            HealingFinishEffect.PrepareHealth);
        yield return ("Fortnite Dynamite",
            DynamitePresentation.Prepare);
        yield return ("Fortnite Torch",
            TorchPresentation.Prepare);
        yield return ("Fortnite Bandages",
            BandagePresentation.Prepare);
        yield return ("Fortnite Coconut",
            CoconutPresentation.Prepare);
        yield return ("Fortnite Slap Berry",
            SlapBerryPresentation.Prepare);
        yield return ("Fortnite Balloons",
            BalloonPresentation.Prepare);
        yield return ("Firework Flare Gun",
            FireworkFlarePresentation.Prepare);
        yield return ("Cozy Campfire states",
            CozyCampfirePresentation.Prepare);
        yield return ("Reboot Van",
            RebootVanPresentation.Prepare);
        yield return ("Reboot Card",
            RebootCardPresentation.Prepare);
        yield return ("edit assets",
            controller.PrepareEditAssets);
        yield return ("edit audio sources",
            FortniteCuePlayer.PrepareEditVoices);
        yield return ("tool poses", ToolPoseRig.Read);
        yield return ("door catalog",
            BuildDoor.ReadCatalog);
        // One step per full shape, followed directly by that shape's LOD warm-up steps.
        foreach (var spec in FullSpecs())
        {
            yield return (
                spec.Material + " " + spec.Kind + " rotation " + spec.Rotation,
                () =>
                {
                    // The non-short-circuit & below means collision is built and baked even when
                    // rendering fails. A shape counts only when it rendered with at least one
                    // material and its collision has ground samples.
                    var rendered = SourceBuildingAssets.TrySharedRender(spec, out var mesh, out var materials, true) &&
                        materials.Length > 0;
                    var collided = SourceBuildingAssets.TrySharedCollision(spec, out var collision) &&
                        SourceBuildingAssets.ReadGeometry(collision).GroundSamples().Length > 0;
                    if (rendered & collided)
                        _shapes++;
                    // The resolved definition does not depend on rotation, so reading sections at
                    // rotation 0 covers all four rotations of that material and kind.
                    if (spec.Rotation == 0 &&
                        SourceBuildingAssets.TryResolve(spec, out var warmDefinition))
                        SourceSectionVisuals.TryRead(
                            warmDefinition.Model, out _);
                });
            foreach (var job in SourceBuildingLods.WarmGeometry(spec))
                yield return job;
        }

        // Destruction waves are queued before the general list, so they use their own budget
        // first. A name in both lists that loaded here is skipped later by the Cached check.
        yield return ("destruction concurrency",
            FortniteDestructionAudio.Prepare);
        foreach (var name in FortniteCuePlayer
            .WarmWaveNames(true)
            .Distinct(StringComparer.OrdinalIgnoreCase))
            yield return (name,
                () => PrepareWave(name, true));

        // Chest effect steps are added only for chest types that ChestReplacement defines; a
        // missing type simply drops its steps.
        var blue = ChestReplacement.Definition("Blue");
        if (blue != null)
        {
            yield return ("rare chest ray mesh",
                () => ChestModelPool.Prepare("S_FX_RareLootEdge_M", blue));
            yield return ("rare chest ray profile",
                RareChestRays.PrepareProfile);
            yield return ("rare chest spark assets",
                RareChestSparks.PrepareAssets);
        }

        if (ChestReplacement.Definition("Llama") != null)
        {
            yield return ("llama confetti assets",
                LlamaConfettiBurst.PrepareAssets);
        }

        if (ChestReplacement.Definition("Gold") != null)
        {
            yield return ("gold chest opening layers",
                ChestOpeningParticles.PrepareGold);
        }

        if (ChestReplacement.Definition("Ancient") != null)
        {
            yield return ("Underworld chest opening layers",
                ChestOpeningParticles.PrepareUnderworld);
        }

        // The supply definition is passed to the pool for the balloon and every burst model.
        var supply = ChestReplacement.Definition("Supply");
        if (supply != null)
        {
            var balloon = supply.SupplyBalloon;
            if (balloon != null)
            {
                yield return ("Old School Supply Drop balloon",
                    () => ChestModelPool.Prepare(
                        balloon.Model, supply));
            }

            yield return ("supply crate burst profile",
                SupplyChestBurst.PrepareProfile);
            // This Distinct uses the default string comparer, so model names differing only by
            // case each get a step.
            foreach (var model in SupplyChestBurst
                .WarmModelNames()
                .Distinct())
            {
                yield return (model,
                    () => ChestModelPool.Prepare(model, supply));
            }

            foreach (var material in SupplyChestBurst.WarmMaterials(supply))
            {
                yield return ("supply crate effect material", material);
            }
        }

        // General waves combine construction start cues, the repair start mix and non-destruction
        // cue waves, deduplicated case-insensitively, and each is charged to the 24 MiB budget.
        foreach (var name in FortniteConstructionAudio.WarmStartNames()
            .Append("Fort_Build_RepairStart_mix")
            .Concat(FortniteCuePlayer.WarmWaveNames(false))
            .Distinct(StringComparer.OrdinalIgnoreCase))
            yield return (name,
                () => PrepareWave(name, false));
    }

    // Clip creation is independent of loaded rotor geometry, so warm the exact
    // native clip without requiring the item to be selected first.
    private static void PrepareNativeRocketpackClip(string name,
        bool firing = false)
    {
        // Returns quietly when the prefab, its effects or the chosen effect object is missing.
        // Only a failed load of a clip that was found throws, which Run counts as a failed step.
        var rocketpack = Resources.Load<GameObject>("0_Items/Rocketpack");
        var native = rocketpack != null
            ? rocketpack.GetComponent<Rocketpack>() : null;
        var effects = native != null ? native.rocketFX : null;
        if (effects == null)
            return;
        // firing selects the fire effect, otherwise the lit effect.
        var source = firing ? effects.fireSFX : effects.litSFX;
        if (source == null)
            return;
        // Searches inactive children too. A source's resource is used when it is an AudioClip,
        // else its clip, and the name must match exactly, including case.
        var clip = source.GetComponentsInChildren<AudioSource>(true)
            .Select(candidate => candidate.resource as AudioClip ??
                candidate.clip)
            .FirstOrDefault(candidate => candidate != null &&
                string.Equals(candidate.name, name,
                    StringComparison.Ordinal));
        // Clips that are already loading or loaded are left alone.
        if (clip == null || clip.loadState != AudioDataLoadState.Unloaded)
            return;
        if (!clip.LoadAudioData())
            throw new InvalidDataException(
                "Native Rocketpack audio failed to load " + name);
    }

    // Loads one packaged wave into the FortniteAudio cache. Waves past their bank's byte budget
    // are left cold; Validate then reports a destruction bank that did not fit.
    private void PrepareWave(string name, bool destruction)
    {
        // A wave already cached, for example by the other bank, costs nothing and is not counted.
        if (FortniteAudio.Cached(name))
            return;
        // Waves are read from assets/audio beside the assembly that holds FortniteAudio.
        var path = Path.Combine(Path.GetDirectoryName(typeof(FortniteAudio).Assembly.Location),
            "assets", "audio", name + ".wav");
        // A missing file counts as 0 bytes, so it passes the budget check and then fails in Find
        // below.
        var bytes = File.Exists(path) ? new FileInfo(path).Length : 0L;
        // Example: with 24,000,000 general bytes used, a 2,000,000-byte file gives 26,000,000 >
        // 25,165,824, so it is skipped without counting an error.
        if ((destruction ? _destructionWaveBytes : _waveBytes) + bytes >
            (destruction ? DestructionWaveByteBudget : WaveByteBudget))
            return;
        var start = Stopwatch.GetTimestamp();
        // A missing or unreadable file is cached as null by Find and counts as a failed step.
        if (FortniteAudio.Find(name) == null)
            throw new InvalidDataException("Source wave unavailable " + name);
        if (destruction)
        {
            _destructionClips++;
            _destructionWaveBytes += bytes;
            // Only destruction loads are timed, for the loading-frame figure in both reports.
            _destructionLoadMs += Elapsed(start);
        }
        else
        {
            _clips++;
            _waveBytes += bytes;
        }
    }

    /// <summary>
    /// Yields two steps per material for rotation-0 walls whose mask is the full wall mask with bit
    /// 4 cleared, skipping materials with no catalog entry. The steps share the captured elapsed
    /// and ready counters. The summary log runs only when Run asks for the step after the last one,
    /// so it reports work already done.
    /// </summary>
    private static IEnumerable<(string Label, Action Warm)> PrepareCenterWindows()
    {
        var mask = BuildRules.FullMask(PieceKind.Wall) &
            ~(1 << 4);
        var elapsed = 0d;
        var ready = 0;
        // Loop indices 0 to 2 are cast straight to BuildMaterial.
        for (var material = 0; material < 3; material++)
        {
            var spec = new PieceSpec(new GridCell(), PieceKind.Wall, 0,
                (BuildMaterial)material, mask, false);
            if (!SourceBuildingAssets.TryResolve(spec, out var definition))
                continue;
            yield return (spec.Material +
                " center-window model", () =>
            {
                var start = Stopwatch.GetTimestamp();
                // The model and its collision model must both load; either failure throws and
                // counts as a failed step.
                if (!FortniteModelLoader.TryData(
                        definition.Model, out _))
                    throw new InvalidDataException(
                        "Missing center-window model " +
                        definition.Model);
                if (!FortniteModelLoader.TryData(
                        definition.Collision, out _))
                    throw new InvalidDataException(
                        "Missing center-window collision model " +
                        definition.Collision);
                elapsed += Elapsed(start);
            });
            yield return (spec.Material +
                " center-window sections", () =>
            {
                var start = Stopwatch.GetTimestamp();
                if (!SourceSectionVisuals.TryRead(
                        definition.Model, out _))
                    throw new InvalidDataException(
                        "Missing center-window sections " +
                        definition.Model);
                elapsed += Elapsed(start);
                // ready counts materials whose sections read succeeded, so the logged n/3 does not
                // reflect failures of the model step.
                ready++;
            });
        }

        UnityEngine.Debug.Log(FormattableString.Invariant(
            $"Fortnite center-window source preparation: {ready}/3 materials, {elapsed:F1} ms in loading steps."));
    }

    /// <summary>
    /// Enumerates 4 rotations × 3 materials × 4 kinds = 48 specs with EditMask -1; Validate
    /// requires _shapes to equal that count. Kinds and materials are cast straight from their loop
    /// indices.
    /// </summary>
    private static IEnumerable<PieceSpec> FullSpecs()
    {
        for (var rotation = 0; rotation < 4; rotation++)
            for (var material = 0; material < 3; material++)
                for (var kind = 0; kind < 4; kind++)
                    yield return new PieceSpec(new GridCell(),
                        (PieceKind)kind, rotation, (BuildMaterial)material, -1, false);
    }

    /// <summary>
    /// Checks the warmed caches. Throws on any failed step, on zero general clips, on an empty or
    /// partly uncached destruction bank, or when fewer shapes were counted than FullSpecs yields.
    /// It then confirms that each shape resolves to cached render and collision meshes, and that
    /// asking again returns the same collision mesh and geometry object.
    /// </summary>
    internal string Validate()
    {
        if (!_finished) return "PENDING";
        if (_errors != 0 || _clips == 0)
            throw new InvalidOperationException("Asset preparation had " +
                _errors + " failed steps and cached " + _clips + " clips");
        var destructionBank = FortniteCuePlayer.WarmWaveNames(true)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An empty bank fails too, so this check cannot pass vacuously.
        if (destructionBank.Length == 0 ||
            !destructionBank.All(FortniteAudio.Cached))
            throw new InvalidOperationException(
                "Loading did not prepare the full destruction wave bank");
        var specs = FullSpecs().ToArray();
        if (_shapes != specs.Length)
            throw new InvalidOperationException("Asset preparation warmed " +
                _shapes + " of " + specs.Length + " shapes");
        foreach (var spec in specs)
        {
            if (!SourceBuildingAssets.TrySharedRender(spec, out var mesh,
                out var materials, true) ||
                !SourceBuildingAssets.IsCachedMesh(mesh) ||
                materials.Length == 0 ||
                !SourceBuildingAssets.TrySharedCollision(spec,
                    out var collision) ||
                !SourceBuildingAssets.IsCachedMesh(collision) ||
                SourceBuildingAssets.ReadGeometry(collision)
                    .GroundSamples().Length == 0)
                throw new InvalidOperationException(
                    "Missing prepared source geometry for " + spec.Kind);
            // ReadGeometry caches only for cached meshes, so equal references also show the
            // collision came from SharedMesh rather than a fresh build.
            if (!SourceBuildingAssets.TrySharedCollision(spec, out var again) ||
                again != collision ||
                !ReferenceEquals(
                    SourceBuildingAssets.ReadGeometry(collision),
                    SourceBuildingAssets.ReadGeometry(again)))
                throw new InvalidOperationException(
                    "Prepared collision was rebuilt");
        }

        // Creates a preview at y 4000, records its mesh and destroys it. The second preview must
        // get the same mesh, showing that disposal left the shared mesh alive and reused.
        var piece = new BuildPiece { Id = 1, Spec = specs[0] };
        var preview = PieceVisuals.Create(piece,
            Vector3.up * 4000f, true, true);
        var warmMesh = preview.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(preview);

        var second = PieceVisuals.Create(piece,
            Vector3.up * 4000f, true, true);
        try
        {
            if (warmMesh == null ||
                second.GetComponent<MeshFilter>().sharedMesh != warmMesh)
                throw new InvalidOperationException(
                    "Preview disposal destroyed or rebuilt shared geometry");
        }
        finally
        {
            // Destroyed in finally so a failed check does not leave the second preview behind.
            Object.DestroyImmediate(second);
        }

        // Rebuild constructs and destroys fresh meshes for each spec, while Reuse reads only the
        // caches; the report compares their medians.
        var rebuild = Measure(specs, Rebuild);
        var reuse = Measure(specs, Reuse);
        return "PASS asset cache: " + _jobs + " loading steps, " +
            _clips + " source waves (" + _waveBytes +
            " PCM file bytes); " + specs.Length +
            " full shapes with stable mesh/geometry ownership; " +
            "rebuild=" + rebuild.ToString("F2") + " ms, reuse=" +
            reuse.ToString("F2") +
            " ms (median per pass, assets loaded). Destruction bank " +
            destructionBank.Length + " cached, " +
            _destructionClips + " prepared (" + _destructionWaveBytes +
            " PCM file bytes) in " +
            _destructionLoadMs.ToString("F1") +
            " ms of loading-frame work.";
    }

    /// <summary>
    /// Uncached path for comparison. It builds a render mesh and a piece mesh, computes ground
    /// samples on geometry that is not cached, then destroys both meshes.
    /// </summary>
    private static void Rebuild(PieceSpec spec)
    {
        SourceBuildingAssets.TryRender(spec, out var model, out _);
        var mesh = PieceVisuals.BuildMesh(spec);
        try { new SourceBuildingAssets.CollisionGeometry(mesh)
            .GroundSamples(); }
        finally
        {
            Object.DestroyImmediate(model);
            Object.DestroyImmediate(mesh);
        }
    }

    /// <summary>
    /// Cached path: calls hit SharedMeshes and the Geometry cache, whose ground samples are
    /// computed once and kept.
    /// </summary>
    private static void Reuse(PieceSpec spec)
    {
        SourceBuildingAssets.TrySharedRender(spec,
            out var mesh, out _, true);
        SourceBuildingAssets.TrySharedCollision(spec,
            out var collision);
        SourceBuildingAssets.ReadGeometry(collision).GroundSamples();
    }

    /// <summary>
    /// Runs the action once on the first spec to absorb first-call costs, then times five passes
    /// over all specs and returns the median. Example: passes of 4.1, 3.9, 8.0, 4.0 and 4.2 ms sort
    /// to 3.9, 4.0, 4.1, 4.2, 8.0, and index 5 / 2 = 2 gives 4.1 ms.
    /// </summary>
    private static double Measure(PieceSpec[] specs, Action<PieceSpec> action)
    {
        action(specs[0]);
        var measurements = new double[5];
        for (var pass = 0; pass < measurements.Length; pass++)
        {
            var start = Stopwatch.GetTimestamp();
            foreach (var spec in specs) action(spec);
            measurements[pass] = Elapsed(start);
        }

        Array.Sort(measurements);
        return measurements[measurements.Length / 2];
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; at a Frequency of 10,000,000, 25,000 ticks give
    /// 2.5 ms.
    /// </summary>
    private static double Elapsed(long start) =>
        (Stopwatch.GetTimestamp() - start) * 1000d /
        Stopwatch.Frequency;
}
