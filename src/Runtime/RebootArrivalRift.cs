/*
 * Plays a timed arrival effect at a point above a character's torso. The first Play reads a JSON
 * profile and checks it before anything is built. Each Play then attaches a component that creates
 * flare sprites, a point light, a shock-wave mesh and arcs under one world root, plus portal,
 * spline, fragment and spark pieces where the profile version carries them. Update turns elapsed
 * time into an age, and SetAge pushes it into curves, scales, enable flags and property blocks.
 * OnCamera re-aims and gates renderers per camera before the pipeline renders. Profile, materials
 * and birth times are static and shared by all instances; Stop or OnDisable tears the effect down.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime
{
	internal sealed class RebootArrivalRift : MonoBehaviour
	{
		/// <summary>
		/// Piecewise-linear curve whose samples are spaced evenly over ages from Min to Min + 1 /
		/// InvRange.
		/// </summary>
		[Serializable]
		internal sealed class Curve
		{
			public float Min;
			public float InvRange;
			public float[] Values;

			/// <summary>
			/// At least two samples are required, so Sample always has a pair to blend and its
			/// index stays in range.
			/// </summary>
			internal bool ValidSamples =>
				ChestReplacement.Finite(Min) && Positive(InvRange) &&
				Values?.Length >= 2 && Values.All(ChestReplacement.Finite);
			/// <summary>
			/// Valid also rejects negative samples. Opening and the spline channels are checked
			/// only with ValidSamples, so their samples may be negative.
			/// </summary>
			internal bool Valid => ValidSamples && Values.All(Nonnegative);
			internal float Sample(float age)
			{
				// Example: Min 0, InvRange 1 and five values at age .6 give position 2.4, so the
				// result blends Values[2] toward Values[3] by .4. Ages outside the range clamp to
				// the first or last sample, and Math.Min keeps index + 1 in bounds at the end.
				float position = Mathf.Clamp01((age - Min) * InvRange) * (Values.Length - 1);
				int index = (int)position;
				return Mathf.Lerp(Values[index], Values[Math.Min(index + 1, Values.Length - 1)], position - index);
			}
		}

		[Serializable]
		private sealed class Layer
		{
			public string Name;
			public float Start;
			public float Lifetime;
			public float CameraOffsetCm;
			public float MinViewDistanceCm;
			public float Intensity;
			public float FlickerFrequency;
			public float[] SizeCm;
			public float[] PositionCm;
			public float[] Color;
			public Curve SizeCurve;
			public Curve IntensityCurve;
			public Curve Alpha;
			public Curve FlickerFloor;
			public CoronaLayer Corona;
			/// <summary>
			/// The layer named "Corona" must carry a valid CoronaLayer. Every other layer must have
			/// no Corona block, a positive flicker frequency and a flicker-floor curve with no
			/// sample above 1. Size and intensity curves are optional, and SetAge treats a missing
			/// one as 1.
			/// </summary>
			internal bool Valid =>
				!string.IsNullOrEmpty(Name) && Nonnegative(Start) && Positive(Lifetime) &&
				ChestReplacement.Finite(CameraOffsetCm) && Nonnegative(MinViewDistanceCm) && Positive(Intensity) &&
				SizeCm?.Length == 2 && SizeCm.All(Positive) && PositionCm?.Length == 3 && PositionCm.All(ChestReplacement.Finite) &&
				Color?.Length == 3 && Color.All(Nonnegative) && (SizeCurve == null || SizeCurve.Valid) &&
				(IntensityCurve == null || IntensityCurve.Valid) && Alpha?.Valid == true &&
				(Name == "Corona" ? Corona?.Valid == true : Corona == null && Positive(FlickerFrequency) && FlickerFloor?.Valid == true && FlickerFloor.Values.All(value => value <= 1f));
			internal Vector3 Offset => LocalMetres(PositionCm);
		}

		[Serializable]
		private sealed class CoronaLayer
		{
			public Curve GradientRange;
			public float SpinScale;
			public float FlickerFloor;
			/// <summary>
			/// Gradient-range samples must be strictly positive. The flicker floor is a single
			/// constant between 0 and 1.
			/// </summary>
			internal bool Valid =>
				GradientRange?.Valid == true && GradientRange.Values.All(Positive) &&
				ChestReplacement.Finite(SpinScale) && Nonnegative(FlickerFloor) && FlickerFloor <= 1f;
		}

		[Serializable]
		private sealed class CoronaMaterial
		{
			public float DepthFadeCm;
			public float NearFadeCm;
			public float MaskBrightness;
			public float ExposurePrescale;
			public bool GradientSrgb;
			internal bool Valid =>
				Positive(DepthFadeCm) && Positive(NearFadeCm) && Positive(MaskBrightness) && Positive(ExposurePrescale);
			/// <summary>
			/// Converts the two fade distances from centimetres to metres and packs them with
			/// brightness and prescale for the corona material.
			/// </summary>
			internal Vector4 Parameters =>
				new Vector4(DepthFadeCm * .01f, NearFadeCm * .01f, MaskBrightness, ExposurePrescale);
		}

		[Serializable]
		private sealed class LightLayer
		{
			public float Start;
			public float Lifetime;
			public float RadiusCm;
			public float FalloffExponent;
			public float MaxViewDistanceCm;
			public float Gain;
			public float[] PositionCm;
			public float[] Color;
			public Curve ColorScale;
			public Curve Alpha;
			/// <summary>
			/// At least one colour channel must be positive, because CreateLight divides by the
			/// largest channel.
			/// </summary>
			internal bool Valid =>
				Nonnegative(Start) && Positive(Lifetime) && Positive(RadiusCm) && Positive(FalloffExponent) &&
				Positive(MaxViewDistanceCm) && Positive(Gain) &&
				PositionCm?.Length == 3 && PositionCm.All(ChestReplacement.Finite) &&
				Color?.Length == 3 && Color.All(Nonnegative) && Color.Any(Positive) &&
				ColorScale?.Valid == true && Alpha?.Valid == true;
		}

		[Serializable]
		private sealed class ShockWaveLayer
		{
			public float Start;
			public float Lifetime;
			public float BaseScale;
			public float CameraOffsetCm;
			public float RefractionStrength;
			public float[] Orientation;
			public bool MaskSrgb;
			public Curve Scale;
			public Curve Strength;
			/// <summary>
			/// The orientation must be a unit quaternion within .001 of squared length 1.
			/// </summary>
			internal bool Valid =>
				Nonnegative(Start) && Positive(Lifetime) && Positive(BaseScale) && ChestReplacement.Finite(CameraOffsetCm) &&
				Positive(RefractionStrength) && Orientation?.Length == 4 && Orientation.All(ChestReplacement.Finite) &&
				Mathf.Abs(Orientation.Sum(value => value * value) - 1f) < .001f &&
				Scale?.Valid == true && Strength?.Valid == true;
			/// <summary>
			/// Components are reordered as (x, z, -y, w), the same axis swap LocalMetres applies to
			/// positions. The result is then normalised to remove the tolerance the validation
			/// allows.
			/// </summary>
			internal Quaternion Rotation =>
				new Quaternion(Orientation[0], Orientation[2], -Orientation[1], Orientation[3]).normalized;
		}

		[Serializable]
		private class AnimatedMeshLayer
		{
			public float Start;
			public float Lifetime;
			public float[] PositionCm;
			public float[] BaseScale;
			public float[] Orientation;
			public float[] Color;
			public Curve[] Scale;
			public Curve Intensity;
			public Curve Alpha;
			/// <summary>
			/// Needs three per-axis scale curves, a unit orientation, and valid intensity and alpha
			/// curves. SetMeshAge drives the mesh from these.
			/// </summary>
			internal bool Valid =>
				Nonnegative(Start) && Positive(Lifetime) &&
				PositionCm?.Length == 3 && PositionCm.All(ChestReplacement.Finite) &&
				BaseScale?.Length == 3 && BaseScale.All(Positive) &&
				Orientation?.Length == 4 && Orientation.All(ChestReplacement.Finite) &&
				Mathf.Abs(Orientation.Sum(value => value * value) - 1f) < .001f &&
				Color?.Length == 3 && Color.All(Nonnegative) && Scale?.Length == 3 &&
				Scale.All(curve => curve?.Valid == true) &&
				Intensity?.Valid == true && Alpha?.Valid == true;
			/// <summary>
			/// Used only when computing _duration.
			/// </summary>
			internal float End => Start + Lifetime;
			internal Vector3 Offset => LocalMetres(PositionCm);
			internal Quaternion Rotation =>
				new Quaternion(Orientation[0], Orientation[2], -Orientation[1], Orientation[3]).normalized;
		}

		[Serializable]
		private sealed class PortalLayer : AnimatedMeshLayer
		{
			/// <summary>
			/// Sampled into _PortalOpen while the portal is visible.
			/// </summary>
			public Curve Opening;
		}

		[Serializable]
		private sealed class SplineLayer : AnimatedMeshLayer
		{
			/// <summary>
			/// Play requires exactly four channels; SetAge packs them into one vector.
			/// </summary>
			public Curve[] Channels;
		}

		[Serializable]
		private sealed class Profile
		{
			public int Version;
			public bool TextureSrgb;
			public float HeightCm;
			public Layer[] Layers;
			public LightLayer Light;
			public CoronaMaterial CoronaMaterial;
			public ShockWaveLayer ShockWave;
			public RebootArrivalArcs.Profile Arcs;
			public PortalLayer Portal;
			public SplineLayer Spline;
			public RebootArrivalFragments.Profile Fragments;
			public RebootArrivalSparks.Profile Sparks;
		}

		/// <summary>
		/// Filled on the first Play. A failed load leaves _profile null, so the next Play reads the
		/// file again.
		/// </summary>
		private static Profile _profile;
		private static Material _coronaMaterial;
		private static Material _shockWaveMaterial;
		private static Material[] _portalMaterials;
		private static Material _splineMaterial;
		private GameObject _worldRoot;
		private Character _character;
		private double _started;
		private static float _duration;
		private static float[] _arcBirths;
		private static float[] _sparkBirths;
		private float _lightPeak;
		/// <summary>
		/// Per-instance value in [0, 1) passed to the corona shader.
		/// </summary>
		private float _materialRandom;
		/// <summary>
		/// One block is reused for every renderer in SetAge. SetMeshAge clears it before the portal
		/// and spline, while the sprite and shock-wave writes add to whatever it already holds.
		/// </summary>
		private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
		private static readonly int ParticleColor = Shader.PropertyToID("_ParticleColor");
		private static readonly int Flicker = Shader.PropertyToID("_Flicker");
		private static readonly int CoronaDynamics = Shader.PropertyToID("_CoronaDynamics");
		private static readonly int RefractionStrength = Shader.PropertyToID("_RefractionStrength");
		private static readonly int PortalCenter = Shader.PropertyToID("_PortalCenter");
		private static readonly int PortalOpen = Shader.PropertyToID("_PortalOpen");
		private static readonly int SplineCenter = Shader.PropertyToID("_SplineCenter");
		private static readonly int SplineDynamics = Shader.PropertyToID("_SplineDynamics");
		/// <summary>
		/// Shared generator that seeds each instance's arcs, fragments and sparks.
		/// </summary>
		private static readonly System.Random ParticleRandom = new();

		internal Renderer[] Sprites { get; private set; }
		internal Light PointLight { get; private set; }
		internal Renderer ShockWave { get; private set; }
		internal Renderer Portal { get; private set; }
		internal Renderer Spline { get; private set; }
		internal RebootArrivalArcs Arcs { get; private set; }
		internal RebootArrivalFragments Fragments { get; private set; }
		internal RebootArrivalSparks Sparks { get; private set; }
		internal Vector3 Origin => _worldRoot.transform.position;
		internal float Age { get; private set; }
		private static bool Nonnegative(float value) => ChestReplacement.Finite(value) && value >= 0f;
		private static bool Positive(float value) => ChestReplacement.Finite(value) && value > 0f;

		/// <summary>
		/// Maps source (x, y, z) in centimetres to local (x, z, -y) in metres. For example, (100,
		/// 50, 200) becomes (1, 2, -0.5). The array needs at least three elements.
		/// </summary>
		private static Vector3 LocalMetres(float[] cm) => new Vector3(cm[0], cm[2], -cm[1]) * .01f;

		internal static void Play(Character character, Vector3 torsoTarget)
		{
			if (_profile == null)
			{
				// The profile lives in an audio folder beside the model root.
				string path = Path.Combine(FortniteModelLoader.ModelRoot, "..", "audio", "reboot-arrival-rift.json");
				Profile profile = BuildSerializer.Deserialize<Profile>(File.ReadAllText(path));
				// Any failed check throws, and only versions 5 through 8 are accepted. The four
				// layers must appear in exactly the listed order.
				if (profile == null || profile.Version is < 5 or > 8 ||
					!Positive(profile.HeightCm) || profile.Layers?.Length != 4 ||
					!profile.Layers.All(layer => layer?.Valid == true) ||
					!profile.Layers.Select(layer => layer.Name).SequenceEqual(new[]
					{ "WideFlare", "RoundFlare", "Endflare", "Corona" }) ||
					profile.Light?.Valid != true ||
					profile.CoronaMaterial?.Valid != true ||
					profile.ShockWave?.Valid != true ||
					profile.Arcs?.Valid != true ||
					(profile.Version < 6 ? profile.Portal != null : profile.Portal?.Valid != true || profile.Portal.Opening?.ValidSamples != true) ||
					(profile.Version < 7 ? profile.Spline != null : profile.Spline?.Valid != true || profile.Spline.Channels?.Length != 4 || !profile.Spline.Channels.All(curve => curve?.ValidSamples == true)) ||
					(profile.Version < 8 ? profile.Fragments != null || profile.Sparks != null : profile.Fragments?.Valid != true || profile.Sparks?.Valid != true))
					throw new InvalidDataException("Unsupported source arrival rift profile");
				// The effect lasts until its latest-ending piece finishes, and absent sections
				// count as 0. Update stops the rift once age reaches this value.
				_duration = Mathf.Max(profile.Layers.Max(layer => layer.Start + layer.Lifetime), profile.Light.Start + profile.Light.Lifetime,
					profile.ShockWave.Start + profile.ShockWave.Lifetime,
					profile.Arcs.Duration,
					profile.Portal?.End ?? 0f, profile.Spline?.End ?? 0f,
					profile.Fragments?.End ?? 0f, profile.Sparks?.End ?? 0f);
				// Arc birth times are computed once and shared by every rift.
				_arcBirths = RebootArrivalArcs.BirthTimes(profile.Arcs);
				if (profile.Sparks != null)
				{
					var sparks = profile.Sparks;
					// BurstCount births at age zero, followed by the times BirthTimes returns for
					// the spark settings.
					_sparkBirths = Enumerable.Repeat(0f, sparks.BurstCount)
						.Concat(RebootArrivalArcs.BirthTimes(
							sparks.Duration, sparks.BurstTime, sparks.BurstCount,
							sparks.RateMultiplier, sparks.Rate))
						.ToArray();
				}
				// Assigned last, so a throw during loading leaves _profile null.
				_profile = profile;
			}
			// Called on every Play; it supplies the flare material and the mesh shared by all
			// sprites.
			var (flare, mesh) = ChestSourceMaterials.RebootFlare(_profile.TextureSrgb);
			if (_coronaMaterial == null)
			{
				// Built once from the flare's _FlareMask texture, so GradientSrgb and Parameters
				// are read only on that first build.
				_coronaMaterial = ChestSourceMaterials.MakeRebootArrivalCorona(
					flare.GetTexture("_FlareMask"), _profile.CoronaMaterial.GradientSrgb,
					_profile.CoronaMaterial.Parameters);
			}
			// If any later step throws, the catch stops the rift so partly built objects are
			// removed, then rethrows.
			var rift = character.gameObject.AddComponent<RebootArrivalRift>();
			try
			{
				rift._character = character;
				rift._materialRandom = (float)ParticleRandom.NextDouble();
				rift._worldRoot = new GameObject("NS_Geode_CrackExit_Rift_Short");
				// Raises the root HeightCm above the torso target; for example, 150 cm gives 1.5
				// m.
				rift._worldRoot.transform.position = torsoTarget + Vector3.up * (_profile.HeightCm * .01f);
				rift.Sprites = new Renderer[_profile.Layers.Length];
				for (int index = 0; index < rift.Sprites.Length; index++)
				{
					var source = _profile.Layers[index];
					var layer = new GameObject(source.Name);
					layer.transform.SetParent(rift._worldRoot.transform, false);
					layer.transform.localPosition = source.Offset;
					layer.AddComponent<MeshFilter>().sharedMesh = mesh;
					var renderer = layer.AddComponent<MeshRenderer>();
					renderer.sharedMaterial = source.Corona == null ? flare : _coronaMaterial;
					renderer.shadowCastingMode = ShadowCastingMode.Off;
					renderer.receiveShadows = false;
					rift.Sprites[index] = renderer;
				}
				rift.CreateLight();
				rift.CreateShockWave();
				rift.Arcs = new RebootArrivalArcs(
					rift._worldRoot.transform, _profile.Arcs, _arcBirths, ParticleRandom.Next());
				if (_profile.Portal != null) rift.CreatePortal();
				if (_profile.Spline != null) rift.CreateSpline();
				if (_profile.Fragments != null)
					rift.Fragments = new RebootArrivalFragments(
						rift._worldRoot.transform, _profile.Fragments, ParticleRandom.Next());
				if (_profile.Sparks != null)
					rift.Sparks = new RebootArrivalSparks(
						rift._worldRoot.transform, _profile.Sparks, _sparkBirths,
						flare, ParticleRandom.Next());
				// SetAge(0) sets visibility before the first frame renders. The subscription is
				// removed in OnDisable.
				rift._started = Time.timeAsDouble;
				rift.SetAge(0f);
				RenderPipelineManager.beginCameraRendering += rift.OnCamera;
			}
			catch
			{
				rift.Stop();
				throw;
			}
		}

		private void Update()
		{
			// The rift ends when age reaches _duration, or when the character is missing, dead or
			// fully passed out.
			float age = (float)(Time.timeAsDouble - _started);
			if (age >= _duration || _character == null || _character.data.dead || _character.data.fullyPassedOut)
			{
				Stop();
				return;
			}
			SetAge(age);
		}

		private void CreateLight()
		{
			var source = _profile.Light;
			var lightObject = new GameObject("Arrival point light");
			lightObject.transform.SetParent(_worldRoot.transform, false);
			lightObject.transform.localPosition = LocalMetres(source.PositionCm);
			PointLight = lightObject.AddComponent<Light>();
			PointLight.type = LightType.Point;
			PointLight.range = source.RadiusCm * .01f;
			PointLight.shadows = LightShadows.None;
			// The colour is normalised so its brightest channel is 1, and the peak moves into the
			// intensity. For example, Color (64, 32, 0) with Gain 2 gives (1, .5, 0) before gamma
			// and _lightPeak = 64 × 2 / 32 = 4.
			float peak = source.Color.Max();
			PointLight.color = new Color(source.Color[0] / peak, source.Color[1] / peak, source.Color[2] / peak).gamma;
			_lightPeak = peak * source.Gain / 32f;
		}

		private void CreateShockWave()
		{
			var source = _profile.ShockWave;
			// Built once and shared, so MaskSrgb is read only from the first profile that creates
			// it.
			if (_shockWaveMaterial == null)
			{
				_shockWaveMaterial = ChestSourceMaterials.MakeRebootArrivalShockWave(source.MaskSrgb);
			}
			var mesh = ChestModelPool.Instantiate("SM_Plasma_Mesh", _worldRoot.transform);
			mesh.name = "Arrival ShockWave";
			mesh.transform.localRotation = source.Rotation;
			ShockWave = mesh.GetComponent<MeshRenderer>();
			ShockWave.sharedMaterial = _shockWaveMaterial;
			ShockWave.shadowCastingMode = ShadowCastingMode.Off;
			ShockWave.receiveShadows = false;
		}

		private void CreatePortal()
		{
			// Rebuilt when the array is missing or its first material has been destroyed.
			if (_portalMaterials == null || _portalMaterials[0] == null)
				_portalMaterials = ChestSourceMaterials.MakeRebootArrivalPortal();
			Portal = CreateArrivalMesh("SM_Geode_Radial_Warp", "CrackPortal", _profile.Portal);
			// The mesh must have exactly one submesh per material. Otherwise Play's catch stops
			// the rift.
			if (Portal.GetComponent<MeshFilter>().sharedMesh.subMeshCount != _portalMaterials.Length)
				throw new InvalidDataException("Arrival portal mesh does not contain both source material slots");
			Portal.sharedMaterials = _portalMaterials;
		}

		private void CreateSpline()
		{
			if (_splineMaterial == null)
				_splineMaterial = ChestSourceMaterials.MakeRebootArrivalSpline(false);
			Spline = CreateArrivalMesh("SM_Geode_Spline_Small", "CrackSpline", _profile.Spline);
			Spline.sharedMaterial = _splineMaterial;
			var bounds = Spline.localBounds;
			// Grows the local bounds used for culling by .13 on each axis.
			bounds.Expand(.13f);
			Spline.localBounds = bounds;
		}

		private Renderer CreateArrivalMesh(string model, string name, AnimatedMeshLayer source)
		{
			var mesh = ChestModelPool.Instantiate(model, _worldRoot.transform);
			mesh.name = name;
			mesh.transform.SetLocalPositionAndRotation(source.Offset, source.Rotation);
			Renderer renderer = mesh.GetComponent<MeshRenderer>();
			renderer.shadowCastingMode = ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			var bounds = renderer.localBounds;
			// Unions the bounds with a copy whose centre and size are scaled by 1.45. For example,
			// centre (0, 1, 0) and size 2 become y from 0 to 2.9 and x from -1.45 to 1.45.
			bounds.Encapsulate(new Bounds(bounds.center * 1.45f, bounds.size * 1.45f));
			renderer.localBounds = bounds;
			return renderer;
		}

		/// <summary>
		/// Drives every piece from one age in seconds. Each piece is visible only in [Start, Start
		/// + Lifetime) and samples its curves at the normalised age within that span.
		/// </summary>
		private void SetAge(float seconds)
		{
			Age = seconds;
			foreach (var renderer in Sprites)
			{
				// Sprites were built in Layers order, so the renderer's position in the array
				// gives its layer.
				var source = _profile.Layers[Array.IndexOf(Sprites, renderer)];
				float local = seconds - source.Start;
				renderer.enabled = local >= 0f && local < source.Lifetime;
				if (!renderer.enabled) continue;
				float age = local / source.Lifetime;
				// Example: SizeCm (200, 100) with a size sample of .5 gives scale .005 and
				// localScale (1, .5, 1).
				float scale = (source.SizeCurve?.Sample(age) ?? 1f) * .01f;
				renderer.transform.localScale = new Vector3(source.SizeCm[0] * scale, source.SizeCm[1] * scale, 1f);
				float strength = source.Intensity * (source.IntensityCurve?.Sample(age) ?? 1f);
				_properties.SetVector(ParticleColor, new Vector4(source.Color[0] * strength, source.Color[1] * strength,
					source.Color[2] * strength, source.Alpha.Sample(age)));
				// Flare layers get (flicker floor, frequency). The corona gets (gradient range,
				// spin, flicker floor, instance random).
				if (source.Corona == null)
					_properties.SetVector(Flicker, new Vector4(
						source.FlickerFloor.Sample(age), source.FlickerFrequency, 0f, 0f));
				else
					_properties.SetVector(CoronaDynamics, new Vector4(
						source.Corona.GradientRange.Sample(age), source.Corona.SpinScale,
						source.Corona.FlickerFloor, _materialRandom));
				renderer.SetPropertyBlock(_properties);
			}

			var light = _profile.Light;
			float lightAge = seconds - light.Start;
			bool lightActive = lightAge >= 0f && lightAge < light.Lifetime;
			// lightStage is computed even when the light is inactive, but its result is used only
			// when active.
			float lightStage = lightAge / light.Lifetime;
			PointLight.intensity = lightActive
				? _lightPeak * light.ColorScale.Sample(lightStage) * light.Alpha.Sample(lightStage)
				: 0f;
			// FaceCamera also hides the light by camera distance.
			PointLight.enabled = PointLight.intensity > 0f;

			var wave = _profile.ShockWave;
			float waveAge = seconds - wave.Start;
			ShockWave.enabled = waveAge >= 0f && waveAge < wave.Lifetime;
			if (ShockWave.enabled)
			{
				float stage = waveAge / wave.Lifetime;
				ShockWave.transform.localScale = Vector3.one * (wave.BaseScale * wave.Scale.Sample(stage));
				_properties.SetFloat(RefractionStrength, wave.RefractionStrength * wave.Strength.Sample(stage));
				ShockWave.SetPropertyBlock(_properties);
			}

			Arcs.SetAge(seconds);
			Fragments?.SetAge(seconds);
			Sparks?.SetAge(seconds);
			// SetMeshAge sets scale and colour first. The portal then adds its opening value and
			// world centre.
			if (Portal != null && SetMeshAge(Portal, _profile.Portal, seconds, out float portalAge))
			{
				_properties.SetFloat(PortalOpen, _profile.Portal.Opening.Sample(portalAge));
				_properties.SetVector(PortalCenter, Portal.transform.position);
				Portal.SetPropertyBlock(_properties);
			}
			if (Spline != null && SetMeshAge(Spline, _profile.Spline, seconds, out float splineAge))
			{
				var splineRange = _profile.Spline.Channels;
				_properties.SetVector(SplineDynamics, new Vector4(
					splineRange[0].Sample(splineAge), splineRange[1].Sample(splineAge),
					splineRange[2].Sample(splineAge), splineRange[3].Sample(splineAge)));
				_properties.SetVector(SplineCenter, Spline.transform.position);
				Spline.SetPropertyBlock(_properties);
			}
		}

		/// <summary>
		/// Outside the lifetime, disables the renderer, leaves the block untouched and returns
		/// false, though age is still written. Scale indices 0, 2 and 1 feed x, y and z, matching
		/// the swap LocalMetres uses. Clearing the block drops values left by the sprites and shock
		/// wave.
		/// </summary>
		private bool SetMeshAge(Renderer renderer, AnimatedMeshLayer source, float seconds, out float age)
		{
			float local = seconds - source.Start;
			renderer.enabled = local >= 0f && local < source.Lifetime;
			age = local / source.Lifetime;
			if (!renderer.enabled) return false;
			renderer.transform.localScale = new Vector3(
				source.BaseScale[0] * source.Scale[0].Sample(age),
				source.BaseScale[2] * source.Scale[2].Sample(age),
				source.BaseScale[1] * source.Scale[1].Sample(age));
			float intensity = source.Intensity.Sample(age);
			_properties.Clear();
			_properties.SetVector(ParticleColor, new Vector4(source.Color[0] * intensity,
				source.Color[1] * intensity, source.Color[2] * intensity, source.Alpha.Sample(age)));
			return true;
		}

		// BeginCameraRendering runs before URP captures colour/depth textures,
		// whereas Camera.onPreRender is too late and emitted black warnings.
		private void OnCamera(ScriptableRenderContext context, Camera camera)
		{
			// Sprites, light and shock wave are re-aimed for this camera before its gates are set.
			FaceCamera(camera);
			// Only the shared render gate may request opaque colour/depth.
			if (ShockWave.enabled)
				ShockWave.forceRenderingOff = !RebootRefractionCamera.RequireSceneTextures(camera, true);
			// The spline and sparks share one request without the first flag. Sparks already
			// forced off are skipped.
			bool splineActive = Spline != null && Spline.enabled;
			bool sparkActive = Sparks != null && Sparks.Surface.enabled &&
				!Sparks.Surface.forceRenderingOff;
			if (splineActive || sparkActive)
			{
				bool backingCamera = RebootRefractionCamera.RequireSceneTextures(camera, false);
				if (splineActive) Spline.forceRenderingOff = !backingCamera;
				if (sparkActive) Sparks.Surface.forceRenderingOff = !backingCamera;
			}
		}

		internal void FaceCamera(Camera camera)
		{
			var cameraTransform = camera.transform;
			float cameraDistance = Vector3.Distance(cameraTransform.position, Origin);
			Fragments?.FaceCamera(camera);
			Sparks?.FaceCamera(cameraDistance);
			// Shown only with positive intensity and the camera within MaxViewDistanceCm.
			PointLight.enabled = PointLight.intensity > 0f &&
				cameraDistance <= _profile.Light.MaxViewDistanceCm * .01f;
			if (ShockWave.enabled)
			{
				// Pushes the shock wave along the line toward the camera by CameraOffsetCm.
				ShockWave.transform.position = Origin + (cameraTransform.position - Origin).normalized *
					(_profile.ShockWave.CameraOffsetCm * .01f);
			}
			// All sprites share one rotation, facing opposite the camera's forward direction so
			// they lie parallel to the view plane.
			var rotation = Quaternion.LookRotation(-cameraTransform.forward, cameraTransform.up);
			for (int index = 0; index < Sprites.Length; index++)
			{
				var layer = _profile.Layers[index];
				var renderer = Sprites[index];
				if (!renderer.enabled) continue;
				// Hidden when the camera is nearer than MinViewDistanceCm.
				renderer.forceRenderingOff = cameraDistance < layer.MinViewDistanceCm * .01f;
				var position = Origin + layer.Offset;
				// Moves each sprite toward the camera from its own position; for example, 50 cm
				// moves it .5 m.
				position += (cameraTransform.position - position).normalized * (layer.CameraOffsetCm * .01f);
				renderer.transform.SetPositionAndRotation(position, rotation);
			}
		}

		internal void Stop()
		{
			// Unity does not guarantee OnDisable during scene/domain teardown.
			// Unsubscribe and begin destruction explicitly in case it is absent.
			enabled = false;
			Destroy(this);
		}

		private void OnDisable()
		{
			RenderPipelineManager.beginCameraRendering -= OnCamera;
			// Sparks are released before the root is destroyed and cleared so a repeat call skips
			// them.
			if (Sparks != null)
			{
				Sparks.Release();
				Sparks = null;
			}
			if (_worldRoot != null)
			{
				// Destruction is deferred to the end of the frame, so deactivate immediately.
				_worldRoot.SetActive(false);
				Destroy(_worldRoot);
			}
			// When the GameObject itself is being deactivated or destroyed, enabled is still true,
			// so the component destroys itself here.
			if (enabled) Destroy(this);
		}
	}
}
