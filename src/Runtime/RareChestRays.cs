/*
 * Plays the rare chest opening effect. One temporary GameObject, placed at the source's pose,
 * carries a ray mesh, a cross flare, a radial glow, sparks and a particle tail. PrepareProfile
 * loads and validates a JSON definition once and builds the shared ray material. Play calls it,
 * instantiates the ray model, attaches this component and the child effects, and LateUpdate then
 * drives all of them from the time since Play. The object destroys itself once the rays and tail
 * have run their course and the sparks are dead or 1.5 seconds have passed. Release clears every
 * cache so the next Play reloads from disk.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

internal sealed class RareChestRays : MonoBehaviour
{
    private sealed class Definition
    {
        public int Version { get; set; }
        public string Model { get; set; }
        public float Lifetime { get; set; }
        public float[] Color1 { get; set; }
        public float[] Color2 { get; set; }
        public float[] Boost { get; set; }
        public float[] Sampling { get; set; }
        public float[] CenterHue { get; set; }
        public float Prescale { get; set; }
        public float Desaturation { get; set; }
        public RareChestBillboard.Profile CrossFlare { get; set; }
        public RareChestBillboard.Profile RadialGlow { get; set; }

        private static bool Finite(float[] v, int length) => v != null && v.Length == length && v.All(ChestReplacement.Finite);
        /// <summary>
        /// Accepts only version 1 and this exact model name, three-component colours,
        /// four-component vectors and a positive CenterHue.x. The nested billboard profiles are not
        /// checked here; RareChestBillboard.Create validates each one and returns null for a bad
        /// one.
        /// </summary>
        internal bool Valid() => Version == 1 && Model == "S_FX_RareLootEdge_M" && Lifetime > 0 && Lifetime <= 2
            && Finite(Color1, 3) && Finite(Color2, 3) && Finite(Boost, 4) && Finite(Sampling, 4)
            && Finite(CenterHue, 4) && CenterHue[0] > 0 && Prescale > 0 && Prescale <= 10
            && Desaturation >= 0 && Desaturation <= 20;
    }

    private static Definition _definition;
    private static Material _material;
    private static bool _loadAttempted;
    private float _started;
    private float _lifetime;
    private Renderer _rayRenderer;

    internal RareChestBillboard CrossFlare { get; private set; }
    internal RareChestBillboard RadialGlow { get; private set; }
    internal RareChestSparks Sparks { get; private set; }
    internal ChestOpeningParticles Tail { get; private set; }

    internal static void PrepareProfile()
    {
        // Pads three-element arrays with w = 0 so colours and four-element vectors share one
        // converter.
        Vector4 Vector(float[] c) => new Vector4(c[0], c[1], c[2], c.Length == 4 ? c[3] : 0);
        // The flag is set before loading, so a failed load is not retried until Release.
        // _definition stays null in that case and Play returns null.
        if (_loadAttempted)
            return;
        _loadAttempted = true;
        try
        {
            Definition definition = JsonConvert.DeserializeObject<Definition>(File.ReadAllText(
                Path.Combine(FortniteModelLoader.ModelRoot, "..", "chests", "rare-rays.json")));
            // The != true test rejects both a null result (for example an empty file) and an
            // invalid definition.
            if (definition?.Valid() != true)
                throw new InvalidDataException("Invalid source rare chest ray profile");
            _material = ChestSourceMaterials.MakeRareRays(Vector(definition.Color1), Vector(definition.Color2),
                Vector(definition.Boost), Vector(definition.Sampling), Vector(definition.CenterHue),
                definition.Prescale, definition.Desaturation);
            // Assigned only after the material is built, so Play never sees a definition without
            // its material.
            _definition = definition;
            ChestOpeningParticles.PrepareRare();
        }
        catch (Exception error)
        {
            Debug.LogWarning("Rare chest opening rays unavailable: " + error.Message);
        }
    }

    internal static RareChestRays Play(Transform source, ChestSourceDefinition entry)
    {
        PrepareProfile();
        if (_definition == null)
            return null;
        // The object copies the source's pose without being parented to it, so the effect stays
        // where the chest was opened even if the source moves or is destroyed.
        GameObject go = new GameObject("Rare chest opening rays");
        go.transform.SetPositionAndRotation(source.position, source.rotation);
        try
        {
            // If the model has no Renderer, GetComponentInChildren returns null, the next line
            // throws, and the catch below removes the object.
            Renderer renderer = ChestModelPool.Instantiate(_definition.Model, go.transform, entry)
                .GetComponentInChildren<Renderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            RareChestRays rays = go.AddComponent<RareChestRays>();
            rays._started = Time.time;
            rays._lifetime = _definition.Lifetime;
            rays._rayRenderer = renderer;
            // These factories return null instead of throwing, so the rays still play without any
            // effect that failed. SetElapsed checks each one for null.
            rays.CrossFlare = RareChestBillboard.Create(go.transform, _definition.CrossFlare);
            rays.RadialGlow = RareChestBillboard.Create(go.transform, _definition.RadialGlow, true);
            rays.Sparks = RareChestSparks.Create(go.transform);
            rays.Tail = ChestOpeningParticles.CreateRare(go);
            // Sets the initial visual state before the first LateUpdate.
            rays.SetElapsed(0);
            return rays;
        }
        catch (Exception error)
        {
            // Destroy takes effect at the end of the frame; deactivating first stops the object
            // from rendering or updating in the meantime.
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
            Debug.LogWarning("Rare chest opening rays unavailable: " + error.Message);
            return null;
        }
    }

    private void LateUpdate() => SetElapsed(Time.time - _started);

    internal void SetElapsed(float elapsed)
    {
        // Only the ray mesh hides at its lifetime; the object stays alive for the other effects.
        _rayRenderer.enabled = elapsed < _lifetime;
        CrossFlare?.SetElapsed(elapsed);
        RadialGlow?.SetElapsed(elapsed);
        // Unity's overloaded != also treats a destroyed spark component as null, which ?. would
        // not.
        if (Sparks != null)
            Sparks.SetElapsed(elapsed);
        if (Tail != null)
            Tail.SetElapsed(elapsed);
        // For example, with a ray lifetime of 1 and a tail of 1.2, the effect stops at 1.2 if no
        // sparks are alive. If sparks are still alive at 1.3 it waits, and at 1.5 it stops
        // regardless, matching the sparks' own 1.5 s cap.
        float decorationEnd = Mathf.Max(_lifetime, Tail != null ? Tail.Duration : 0);
        if (elapsed >= decorationEnd && (Sparks == null || Sparks.ActiveCount == 0 || elapsed >= 1.5f))
            Stop();
    }

    internal void Stop()
    {
        // Destroying the root also destroys the billboards and sparks parented under it.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Effects already playing keep their objects; only the shared caches are reset.
    /// </summary>
    internal static void Release()
    {
        _definition = null;
        _material = null;
        _loadAttempted = false;
        RareChestBillboard.Release();
        RareChestSparks.Release();
    }
}
