// Stand-in for the game's sound-effect classes (SFX_Instance, SFX_Settings, SFX_Player): cooldown stamps, admitted plays and their sources are kept as state; nothing sounds. See README.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public partial class SFX_Settings
{
    public float volume = 1f;
    public float range = 40f;
    public float cooldown;
    public float spatialBlend = 1f;
}

public partial class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips = new AudioClip[0];
    public SFX_Settings settings = new SFX_Settings();
    private float lastTimePlayed = float.NegativeInfinity;

    public void Play(Vector3 pos) => SFX_Player.PlaySFX(this, pos);
    public void Play(Vector3 pos, Transform followTransform) => SFX_Player.PlaySFX(this, pos, followTransform);

    /// <summary>Admits a play when the last one is more than a cooldown away (either side) and stamps it.</summary>
    internal bool TryAdmit(float cooldown)
    {
        float now = Time.unscaledTime;
        if (lastTimePlayed <= now + cooldown && lastTimePlayed + cooldown >= now) return false;
        lastTimePlayed = now;
        return true;
    }
}

public partial class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;
    public AudioMixerGroup defaultMixerGroup;
    private readonly List<AudioSource> sources = new List<AudioSource>();
    private int next;
    private const int PoolSize = 32;

    public partial class SoundEffectHandle
    {
        public SFX_Instance sfx;
        public AudioSource source;
    }

    private void Awake() => instance = this;

    public AudioSource[] GetAllAudioSources() => sources.ToArray();

    /// <summary>
    /// Plays nothing: admits the request by cooldown and listener range, stamps the instance and sets up a
    /// pooled source with the chosen clip and settings at the position (following the transform, if any).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SoundEffectHandle PlaySFX(SFX_Instance SFX, Vector3 position, Transform followTransform = null,
        SFX_Settings overrideSettings = null, float volumeMultiplier = 1f, bool loop = false)
    {
        if (instance == null || SFX == null || SFX.clips == null || SFX.clips.Length == 0) return null;
        SFX_Settings settings = overrideSettings ?? SFX.settings ?? new SFX_Settings();
        if (settings.spatialBlend > 0f && MainCamera.instance != null &&
            Vector3.Distance(MainCamera.instance.transform.position, position) > settings.range) return null;
        if (!SFX.TryAdmit(settings.cooldown)) return null;
        AudioSource source = instance.Take();
        source.transform.SetParent(followTransform != null ? followTransform : instance.transform, true);
        source.transform.position = position;
        source.clip = SFX.clips[Random.Range(0, SFX.clips.Length)];
        source.volume = settings.volume * volumeMultiplier;
        source.spatialBlend = settings.spatialBlend;
        source.maxDistance = settings.range;
        source.loop = loop;
        source.outputAudioMixerGroup = instance.defaultMixerGroup;
        source.Play();
        return new SoundEffectHandle { sfx = SFX, source = source };
    }

    private AudioSource Take()
    {
        sources.RemoveAll(s => s == null);
        if (sources.Count < PoolSize)
        {
            AudioSource created = new GameObject("SFX " + sources.Count).AddComponent<AudioSource>();
            sources.Add(created);
            return created;
        }
        next = (next + 1) % sources.Count;
        return sources[next];
    }
}
