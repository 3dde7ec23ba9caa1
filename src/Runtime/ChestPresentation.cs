/*
 * Replaces a native luggage container's visuals, sounds and colliders with imported closed, opened
 * and glow models, and tracks melee damage that can break the container open. Initialize leases
 * the native renderers, colliders and looping audio, and Dispose or OnDisable hand them back. The
 * open state reaches ApplyOpenState from the patched open RPC, which can play opening effects, and
 * from LateUpdate polling, which cannot. The master client alone deals hits and relays the new
 * health to the other clients. The Harmony patches at the end attach the component and route
 * native luggage events into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime
{
    using Player = Photon.Realtime.Player;
    internal sealed class ChestPresentation : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// Reflection handle on the native luggage renderer cache. Initialize fills it when it is
        /// null and Dispose clears it only if it still holds the array filled in here.
        /// </summary>
        private static readonly FieldInfo NativeRendererCache = HarmonyLib.AccessTools.Field(typeof(Luggage), "_mr");
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Remembers each native renderer's own forceRenderingOff value so hiding it can be undone
        /// exactly.
        /// </summary>
        private sealed class RendererLease { internal Renderer Renderer; internal bool Forced; }
        private sealed class AudioLease { internal AudioSource Source; internal bool Muted; }
        private Luggage _native;
        private PhotonView _view;
        private ChestSourceDefinition _entry;
        private GameObject _owned;
        private GameObject _closed;
        private GameObject _opened;
        private GameObject _glow;
        private MeshFilter _hingeFilter;
        private ChestHingeMotion _hingeMotion;
        private ChestCollisionLease _collision;
        private Renderer[] _closedSurfaces;
        private Renderer[] _openedSurfaces;
        private BoxCollider _llamaHitBox;
        private int _health;
        private (Collider Collider, bool Enabled)[] _fallbackColliders;
        private readonly List<RendererLease> _renderers = new List<RendererLease>();
        private readonly List<AudioLease> _audio = new List<AudioLease>();
        private AudioSource _loop;
        private Renderer[] _emissive;
        private MaterialPropertyBlock _emissionBlock;
        private Color _closedEmission;
        private FortniteCuePlayer.CuePlayback _opening;
        private Renderer[] _oldCache;
        private Renderer[] _leasedCache;
        private bool _disposed, _open, _observedState;
        private float _started;
        internal SupplyChestBurst OpeningBurst { get; private set; }
        internal LlamaConfettiBurst LlamaBurst { get; private set; }
        internal RareChestRays RareRays { get; private set; }
        internal ChestOpeningParticles OpeningParticles { get; private set; }
        internal int OpeningStarts { get; private set; }
        internal bool OpeningActive => _opening != null && _opening.Active;
        internal FortniteCuePlayer.CuePlayback OpeningPlayback => _opening;
        internal bool Open => _open;
        internal string Kind => _entry?.Kind;
        internal float LootOffsetMetres => _entry.LootOffsetMetres;
        /// <summary>
        /// Hits take 50 each, so a Llama breaks after 5 hits and Blue, Gold, Ancient or any other
        /// kind after 10. Supply starts at 0 health, which keeps it never Breakable.
        /// </summary>
        internal int MaxHealth => Kind switch { "Supply" => 0, "Llama" => 250, _ => 500 };
        internal int Health => _health;
        internal int ViewId => !((UnityEngine.Object)_view != (UnityEngine.Object)null) ? 0 : _view.ViewID;
        /// <summary>
        /// Requiring MaxHealth above zero stops a Supply container, which always sits at 0 health,
        /// from counting as broken.
        /// </summary>
        internal bool Broken => MaxHealth > 0 && _health == 0;
        internal BuildMaterial HitMaterial => Kind switch { "Blue" or "Llama" => BuildMaterial.Metal, "Ancient" => BuildMaterial.Brick, _ => BuildMaterial.Wood };
        internal bool Breakable => !_disposed && base.isActiveAndEnabled && _native != null && !_native.IsOpen && _health > 0;
        /// <summary>
        /// The null-coalescing operator binds looser than ||. When a collision lease exists, only
        /// its closed colliders count; without one, the llama trigger box or any native surface
        /// collider counts.
        /// </summary>
        internal bool IsHitBox(Collider collider) => Breakable && collider != null && collider.enabled && (_collision?.IsClosedCollider(collider) ?? collider == _llamaHitBox || ChestCollisionLease.IsNativeSurface(collider, _native));
        /// <summary>
        /// 8.2944 is 2.88 squared, so a hit counts if it lies within 2.88 m of the head
        /// horizontally and within 3.84 m vertically.
        /// </summary>
        internal static bool InPickaxeReach(UnityEngine.Vector3 head, UnityEngine.Vector3 hit) { var d = hit - head; return d.x * d.x + d.z * d.z <= 8.2944f && Mathf.Abs(d.y) <= 3.84f; }
        internal bool UsesSourceCollider(Collider c) => _collision?.Owns(c) ?? false;
        /// <summary>
        /// Used by the Center patch below; false makes the native centre calculation run instead.
        /// </summary>
        internal bool TryInteractionCenter(out UnityEngine.Vector3 centre)
        {
            centre = default;
            if (_disposed || !base.isActiveAndEnabled || _collision == null) return false;
            // While the hinge is still swinging, the closed model stays the visible mesh, so its
            // bounds are used.
            var surfaces = _open && _hingeMotion == null ? _openedSurfaces : _closedSurfaces;
            if (surfaces == null || surfaces.Length == 0) return false;
            centre = HelperFunctions.GetTotalBounds(surfaces).center;
            return true;
        }
        /// <summary>
        /// Gives false with a reason for display, or true with reason null once a hit lands.
        /// </summary>
        internal bool TryHitContainer(Character interactor, UnityEngine.Vector3 hit, UnityEngine.Vector3 normal, out string reason)
        {
            reason = "Aim at a nearby loot container";
            // Only the master client, or a client outside a room, deals damage; remote clients
            // learn of it through ReceiveContainerHit.
            if (!Breakable || interactor == null || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) || !ChestReplacement.Finite(hit) || !ChestReplacement.Finite(normal) || !InPickaxeReach(interactor.Head, hit)) return false;
            // Example: health 100 becomes 50, then 0 on the next hit; Math.Max keeps it from going
            // negative.
            int health = Math.Max(0, _health - 50);
            // A breaking hit is refused, with health left unchanged, when the native container has
            // no view with an id.
            if (health == 0 && (_view == null || _view.ViewID == 0)) return false;
            // Local state is updated before the RPC so this client's feedback and model swap do
            // not wait on the network.
            ApplyHit(health, hit, normal, true);
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && _view != null && _view.ViewID != 0) _view.RPC("ReceiveContainerHit", RpcTarget.Others, health, hit, normal, true);
            if (health == 0) OpenBrokenContainer(interactor);
            reason = null;
            return true;
        }
        private void OpenBrokenContainer(Character interactor)
        {
            // A non-cursed container, or a cursed one struck by the local character, opens through
            // the native cast-finished path.
            if (!(_native is LuggageCursed cursed) || interactor.IsLocal) { _native.Interact_CastFinished(interactor); return; }
            Player owner = ((MonoBehaviourPun)interactor).photonView.Owner;
            if (owner != null)
            {
                var statuses = new float[6];
                // Random.Range with ints excludes its maximum, so the +1 makes maxCurse reachable.
                // Example: min 1, max 3 gives 1 to 3, sent as 0.025 to 0.075.
                statuses[5] = UnityEngine.Random.Range(cursed.minCurse, cursed.maxCurse + 1) * 0.025f;
                // A skeleton character receives one eighth of the injury amount.
                statuses[0] = cursed.injuryAmt * (interactor.data.isSkeleton ? .125f : 1f);
                ((MonoBehaviourPun)interactor).photonView.RPC("RPC_ApplyStatusesFromFloatArray", owner, statuses);
            }
            // The open RPC and the opened event are sent even when the owner is null and no
            // statuses were delivered.
            _view.RPC("OpenLuggageRPC", RpcTarget.All, true); GlobalEvents.TriggerLuggageOpened(_native, interactor);
        }
        [PunRPC] private void ReceiveContainerHit(int health, UnityEngine.Vector3 hit, UnityEngine.Vector3 normal, bool feedback, PhotonMessageInfo info)
        {
            // Accepts only strictly lower, non-negative health from the master. Example: at 300, a
            // value of 250 applies, while a repeated or late 300 or 350 is dropped.
            if (_disposed || info.Sender?.IsMasterClient != true || health < 0 || health >= _health || !ChestReplacement.Finite(hit) || !ChestReplacement.Finite(normal)) return;
            ApplyHit(health, hit, normal, feedback);
        }
        private void ApplyHit(int health, UnityEngine.Vector3 hit, UnityEngine.Vector3 normal, bool feedback)
        {
            _health = health;
            // Feedback errors are logged rather than thrown, so health is already stored even if
            // the effect fails.
            if (feedback) try { ChestHitFeedback.Play(this, hit, normal); }
                catch (Exception error) { Debug.LogWarning("Container impact feedback unavailable. " + error.Message); }
            // A container broken after it was already open has its models and colliders hidden at
            // once.
            if (Broken && _open) RefreshOpenModels();
        }
        /// <summary>
        /// Runs from the OnCharacterRegistered patch so a newly joined remote player sees current
        /// damage. It sends zero vectors with feedback off, so no impact effect plays.
        /// </summary>
        internal void SyncDamage(Character newcomer)
        {
            Player player = newcomer?.photonView?.Owner;
            // Nothing is sent at full health, since the newcomer already starts at MaxHealth.
            if (_health < MaxHealth && player != null && !player.IsLocal && _view != null && _view.ViewID != 0 && PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && PhotonNetwork.IsMasterClient)
                _view.RPC("ReceiveContainerHit", player, _health, UnityEngine.Vector3.zero, UnityEngine.Vector3.zero, false);
        }
        /// <summary>
        /// Counts either the separate glow model or, while closed, the emissive tint as glow.
        /// </summary>
        internal bool GlowActive => (_glow != null && _glow.activeSelf) || (_emissive != null && _emissive.Length > 0 && !_open);
        internal bool ClosedActive => _closed != null && _closed.activeSelf;
        internal bool OpenedActive => _opened != null && _opened.activeSelf;
        internal bool HingeOpeningActive => _hingeMotion != null;
        internal AudioSource Loop => _loop;
        /// <summary>
        /// Must run once, right after the component is added; a second call or missing data throws
        /// before any state changes.
        /// </summary>
        internal void Initialize(Luggage native, ChestSourceDefinition entry)
        {
            if (_native != null || native == null || entry == null) throw new InvalidOperationException("Chest presentation already initialized or missing native/source data");
            ChestReplacement.ValidateDefinition(entry);
            _native = native;
            _entry = entry;
            _health = MaxHealth;
            _view = ((Component)native).GetComponent<PhotonView>();
            // Refreshing the RPC cache lets the view find ReceiveContainerHit on this newly added
            // component.
            if (PhotonNetwork.UseRpcMonoBehaviourCache && _view != null) _view.RefreshRpcMonoBehaviourCache();
            if (NativeRendererCache == null) throw new InvalidOperationException("Native luggage renderer contract changed");
            _oldCache = NativeRendererCache.GetValue(native) as Renderer[];
            // When the native cache is empty, it is filled with the currently active child
            // renderers so native code finds a non-null array.
            _leasedCache = _oldCache ?? native.GetComponentsInChildren<Renderer>();
            if (_oldCache == null) NativeRendererCache.SetValue(native, _leasedCache);
            // Leases only mesh and skinned renderers that are not under activateOnOpen, an Item or
            // an imported model, so the native contents and spawned loot stay visible.
            foreach (var renderer in native.GetComponentsInChildren<Renderer>(true))
                if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) && (native.activateOnOpen == null || !renderer.transform.IsChildOf(native.activateOnOpen.transform)) && renderer.GetComponentInParent<Item>() == null && renderer.GetComponentInParent<ImportedModelLifetime>() == null)
                    _renderers.Add(new RendererLease { Renderer = renderer, Forced = renderer.forceRenderingOff });
            if (_renderers.Count == 0) throw new InvalidOperationException("Native luggage surface renderers unavailable");
            // The root is created inactive, and every import happens under it before it is
            // activated at the end of Initialize.
            _owned = new GameObject("Original Fortnite " + entry.Kind + " chest presentation");
            _owned.SetActive(false);
            _owned.transform.SetParent(native.transform, false);
            _closed = Import(entry.Model, entry.LocalPosition, entry.LocalRotation, entry.LocalScale);
            var balloon = entry.SupplyBalloon;
            if (balloon != null) Import(balloon.Model, balloon.LocalPosition, balloon.LocalRotation, balloon.LocalScale, _closed.transform);
            // With DestroyOnOpen there is no opened model, and the same asset for both states
            // shares one instance.
            if (!entry.DestroyOnOpen) _opened = entry.OpenModel == entry.Model ? _closed : Import(entry.OpenModel, entry.OpenLocalPosition, entry.OpenLocalRotation, entry.OpenLocalScale);
            if (entry.HingeOpening != null) _hingeFilter = _closed.GetComponent<MeshFilter>();
            var emission = entry.ClosedEmissionRgb;
            if (emission != null)
            {
                // Only renderers whose material has a bound emission map are tinted, so they can
                // be switched to black on opening.
                _emissive = _owned.GetComponentsInChildren<Renderer>(true).Where(r => r.sharedMaterials.Any(m => m != null && m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null)).ToArray();
                if (_emissive.Length == 0) throw new InvalidOperationException("Original container emission texture is unbound");
                // ClosedEmissionRgb is read as three components; alpha is fixed at 1.
                _closedEmission = new Color(emission[0], emission[1], emission[2], 1f);
                _emissionBlock = new MaterialPropertyBlock();
            }
            _collision = ChestCollisionLease.Create(native, entry, _closed, _opened);
            // Without a collision lease, the native surface colliders are recorded with their
            // enabled state so breaking can disable them and closing can restore them.
            if (_collision == null) _fallbackColliders = native.GetComponentsInChildren<Collider>(true).Where(collider => ChestCollisionLease.IsNativeSurface(collider, native)).Select(collider => (collider, collider.enabled)).ToArray();
            if (_collision != null)
            {
                _closedSurfaces = _closed.GetComponentsInChildren<Renderer>(true);
                _openedSurfaces = ReferenceEquals(_opened, _closed) ? _closedSurfaces : _opened?.GetComponentsInChildren<Renderer>(true);
            }
            // Without a lease, a llama gets a trigger box on Ignore Raycast to serve as its hit
            // box in IsHitBox.
            if (entry.Kind == "Llama" && _collision == null)
            {
                var box = new GameObject("Fortnite llama harvest box"); box.transform.SetParent(_owned.transform, false); box.layer = LayerMask.NameToLayer("Ignore Raycast");
                _llamaHitBox = box.AddComponent<BoxCollider>(); _llamaHitBox.isTrigger = true; _llamaHitBox.center = Vector3.up * 0.87f; _llamaHitBox.size = new Vector3(.72f, 1.74f, 1.02f);
            }
            if (entry.GlowModel != null) _glow = Import(entry.GlowModel, entry.GlowLocalPosition, entry.GlowLocalRotation, entry.GlowLocalScale);
            if (entry.ProximityLoop != null)
            {
                var loop = new GameObject("Original chest proximity loop"); loop.transform.SetParent(_owned.transform, false); _loop = loop.AddComponent<AudioSource>();
                var clips = entry.ProximityLoop.Clips ?? new[] { entry.ProximityLoop.Clip };
                // Seeding with the instance id makes one container keep the same clip choice for
                // its lifetime.
                _loop.playOnAwake = false; _loop.loop = true; _loop.clip = FortniteAudio.Find(clips[new System.Random(GetInstanceID()).Next(clips.Length)]); _loop.pitch = entry.ProximityLoop.Pitch;
                _loop.dopplerLevel = 0f; _loop.spatialBlend = entry.ProximityLoop.Spatialize == false ? 0f : 1f; _loop.rolloffMode = AudioRolloffMode.Custom;
                // A constant custom rolloff with a huge range cancels built-in attenuation,
                // because RefreshAudio sets the volume from distance itself.
                _loop.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f)); _loop.minDistance = 0f; _loop.maxDistance = 10000f;
            }
            foreach (var binding in entry.NativeLoopBindings ?? Array.Empty<ChestNativeLoopBinding>())
            {
                if (binding == null || string.IsNullOrEmpty(binding.Path) || string.IsNullOrEmpty(binding.Clip)) continue;
                var holder = native.transform.Find(binding.Path); if (holder == null) continue;
                foreach (var source in holder.GetComponents<AudioSource>())
                    if (source.loop && source.clip != null && source.clip.name == binding.Clip) { _audio.Add(new AudioLease { Source = source, Muted = source.mute }); source.mute = true; }
            }
            foreach (var lease in _renderers) if (lease.Renderer != null) lease.Renderer.forceRenderingOff = true;
            _started = Time.unscaledTime;
            _owned.SetActive(true);
            // _observedState is still false here, so the first state applied never plays opening
            // effects.
            ApplyOpenState(native.IsOpen);
            RefreshAudio();
        }
        /// <summary>
        /// Position and scale arrays hold x, y, z; the rotation array holds quaternion x, y, z, w.
        /// </summary>
        private GameObject Import(string model, float[] p, float[] q, float[] s, Transform parent = null)
        {
            var go = ChestModelPool.Instantiate(model, parent ?? _owned.transform, _entry);
            go.transform.localPosition = new Vector3(p[0], p[1], p[2]);
            go.transform.localRotation = new Quaternion(q[0], q[1], q[2], q[3]);
            go.transform.localScale = new Vector3(s[0], s[1], s[2]);
            return go;
        }
        internal void ApplyOpenState(bool open, bool openingEvent = false)
        {
            if (_disposed || _owned == null) return;
            // Closing an open container resets health to full and gives back the fallback
            // colliders that breaking disabled.
            if (!open && _open) { if (Broken) SetFallbackCollision(true); _health = MaxHealth; }
            // Effects start only on a closed-to-open change raised by an opening event after the
            // first observed state, and only while the component is active.
            bool playOpening = _observedState && !_open && open && openingEvent; _observedState = true; bool startOpening = playOpening && base.isActiveAndEnabled; _open = open;
            if (!open) { StopHingeOpening(); StopChestOpeningParticles(); }
            else if (startOpening && !Broken && _hingeFilter != null) _hingeMotion = new ChestHingeMotion(_hingeFilter, _entry.HingeOpening);
            RefreshOpenModels();
            if (_glow != null) _glow.SetActive(!open);
            // The property block overrides emission per renderer without changing the shared
            // materials.
            if (_emissive != null) foreach (var renderer in _emissive) { renderer.GetPropertyBlock(_emissionBlock); _emissionBlock.SetColor(EmissionColor, open ? Color.black : _closedEmission); renderer.SetPropertyBlock(_emissionBlock); }
            if (_llamaHitBox != null) _llamaHitBox.enabled = !open;
            if (_loop != null)
            {
                if (open) { if (_loop.isPlaying) _loop.Stop(); _loop.volume = 0f; }
                else if (base.isActiveAndEnabled && !_loop.isPlaying) { RefreshAudio(); _loop.Play(); }
            }
            if (startOpening)
            {
                if (_entry.Kind == "Supply") OpeningBurst = SupplyChestBurst.Play(_closed.transform, _owned.transform, _entry);
                if (_entry.Kind == "Blue" && !Broken) RareRays = RareChestRays.Play(_closed.transform, _entry);
                if (_entry.Kind == "Gold" && !Broken) OpeningParticles = ChestOpeningParticles.PlayGold(_closed.transform);
                if (_entry.Kind == "Ancient" && !Broken) OpeningParticles = ChestOpeningParticles.PlayUnderworld(_closed.transform);
                if (_entry.Kind == "Llama") LlamaBurst = LlamaConfettiBurst.Play(_closed.transform, _owned.transform);
                // The opening cue is skipped for a broken container unless it is a Llama or
                // Ancient one; OpeningStarts counts each cue that starts.
                if ((!Broken || Kind is "Llama" or "Ancient")
                    && FortniteCuePlayer.PlayTracked(_entry.OpeningAction, _owned.transform.position, ChestReplacement.MixGain, out _opening)) OpeningStarts++;
            }
        }
        /// <summary>
        /// The closed model stays visible while the hinge swings. Collision is only applied while
        /// active, because OnDisable has already restored it.
        /// </summary>
        private void RefreshOpenModels() { bool hingeOpen = _open && _hingeMotion == null; bool destroyed = _open && Broken; _closed.SetActive(!destroyed && (!hingeOpen || ReferenceEquals(_closed, _opened))); if (_opened != null && !ReferenceEquals(_opened, _closed)) _opened.SetActive(hingeOpen && !destroyed); if (base.isActiveAndEnabled) { _collision?.Apply(hingeOpen, destroyed); if (destroyed) SetFallbackCollision(false); } }
        private void SetFallbackCollision(bool restore) { if (_fallbackColliders == null) return; foreach (var item in _fallbackColliders) if (item.Collider != null) item.Collider.enabled = restore && item.Enabled; }
        private void StopHingeOpening() { _hingeMotion?.Dispose(); _hingeMotion = null; }
        private void StopChestOpeningParticles() { if (RareRays != null) RareRays.Stop(); if (OpeningParticles != null) OpeningParticles.Stop(); RareRays = null; OpeningParticles = null; }
        /// <summary>
        /// A false result from SetElapsed ends the motion and swaps to the opened model.
        /// </summary>
        internal void AdvanceHingeOpening(float elapsed) { if (_hingeMotion == null || _hingeMotion.SetElapsed(elapsed)) return; StopHingeOpening(); RefreshOpenModels(); }
        private void LateUpdate()
        {
            if (_disposed || _native == null) return;
            using (new LabIslandProfile.Sample(LabIslandProfile.Active, LabIslandProfile.Work.Chest))
            {
                // Catches open-state changes that did not come through the patched RPC; these pass
                // no opening event and so play no effects.
                if (_native.IsOpen != _open) ApplyOpenState(_native.IsOpen);
                if (_hingeMotion != null) AdvanceHingeOpening(Time.time - _hingeMotion.StartedAt);
                // Runs every frame, presumably to hide native parts again if something re-enables
                // them.
                _collision?.KeepNativeHidden();
                if (_open && Broken) SetFallbackCollision(false);
                RefreshAudio();
            }
        }
        private void RefreshAudio()
        {
            if (_loop == null || _entry == null) return;
            // Stays silent while open, inactive or when the sound cannot be routed to the effects
            // mix.
            if (_open || !base.isActiveAndEnabled || !PeakAudioRouting.TryRouteSfx(_loop)) { _loop.volume = 0f; return; }
            var listener = MainCamera.instance != null ? MainCamera.instance.transform : Camera.main != null ? Camera.main.transform : null;
            if (listener == null) { _loop.volume = 0f; return; }
            var listenerPosition = listener.position;
            float distance = Vector3.Distance(listenerPosition, _loop.transform.position);
            var loop = _entry.ProximityLoop; float distanceGain = ChestReplacement.DistanceGain(loop, distance);
            if (distanceGain <= 0f || !ChestReplacement.Audible(this, distance, listenerPosition)) { _loop.volume = 0f; return; }
            // Uses unscaled time to match _started. Example: Volume 0.8, mix gain 1, distance gain
            // 0.5, and 1 s into a 2 s fade give 0.8 × 0.5 × 0.5 = 0.2.
            float fade = loop.FadeInSeconds <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - _started) / loop.FadeInSeconds);
            _loop.volume = Mathf.Clamp01(loop.Volume * ChestReplacement.MixGain * distanceGain * fade);
        }
        /// <summary>
        /// Reverses OnDisable and reapplies the current state without playing opening effects.
        /// </summary>
        private void OnEnable() { if (_native != null && !_disposed) { foreach (var lease in _renderers) if (lease.Renderer != null) lease.Renderer.forceRenderingOff = true; if (_owned != null) _owned.SetActive(true); ApplyOpenState(_native.IsOpen); } }
        /// <summary>
        /// Hands every leased native renderer and collider back while the component is off, but
        /// leaves the cache lease and muted sources to Dispose.
        /// </summary>
        private void OnDisable()
        {
            if (_loop != null) _loop.Stop(); _opening?.Stop();
            if (OpeningBurst != null) OpeningBurst.Stop();
            StopChestOpeningParticles();
            if (LlamaBurst != null) { LlamaBurst.gameObject.SetActive(false); UnityEngine.Object.Destroy(LlamaBurst.gameObject); }
            StopHingeOpening();
            if (_owned != null) _owned.SetActive(false);
            _collision?.Restore();
            if (Broken) SetFallbackCollision(true);
            foreach (var lease in _renderers) if (lease.Renderer != null) lease.Renderer.forceRenderingOff = lease.Forced;
        }
        private void OnDestroy() => Dispose();
        public void Dispose()
        {
            // The guard makes a second call do nothing, since OnDestroy also calls Dispose.
            if (_disposed) return; _disposed = true;
            StopHingeOpening();
            StopChestOpeningParticles();
            if (_loop != null) { _loop.Stop(); _loop.volume = 0f; } _opening?.Stop();
            if (_owned != null) { _owned.SetActive(false); UnityEngine.Object.Destroy(_owned); }
            _collision?.Dispose();
            if (Broken) SetFallbackCollision(true);
            // Only renderers still forced off are reset, so a value changed elsewhere after
            // OnDisable is kept.
            foreach (var lease in _renderers) if (lease.Renderer != null && lease.Renderer.forceRenderingOff) lease.Renderer.forceRenderingOff = lease.Forced;
            foreach (var lease in _audio) if (lease.Source != null && lease.Source.mute) lease.Source.mute = lease.Muted;
            // The cache is cleared only if it still holds the leased array and was empty before
            // Initialize.
            if (_native != null && NativeRendererCache != null && NativeRendererCache.GetValue(_native) == (object)_leasedCache && _oldCache == null) NativeRendererCache.SetValue(_native, null);
            ChestReplacement.Forget(_native, this); _renderers.Clear(); _audio.Clear();
        }
    }
    /// <summary>
    /// Attaches a presentation to each luggage as it wakes; the open RPC postfix passes spawnItems
    /// as the opening event flag.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Luggage), "Awake")] internal static class SourceChestSpawned { private static void Postfix(Luggage __instance) => ChestReplacement.TryAttach(__instance); }
    [HarmonyLib.HarmonyPatch(typeof(Luggage), "OpenLuggageRPC")] internal static class SourceChestOpened { private static void Postfix(Luggage __instance, bool spawnItems) => ChestReplacement.StateChanged(__instance, spawnItems); }
    /// <summary>
    /// Replaces the interaction time with the supply search duration for containers that use it.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Luggage), nameof(Luggage.GetInteractTime))] internal static class SourceSupplySearchTime { private static void Postfix(Luggage __instance, ref float __result) { if (ChestReplacement.UsesSupplySearchTime(__instance)) __result = ChestReplacement.SupplySearchSeconds; } }
    [HarmonyLib.HarmonyPatch(typeof(Luggage), "OnCharacterRegistered")] internal static class SourceChestDamageSync { private static void Postfix(Luggage __instance, Character newCharacter) => __instance.GetComponent<ChestPresentation>()?.SyncDamage(newCharacter); }
    /// <summary>
    /// Skipping the cast on an already opened cursed container stops its curse being applied twice.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(LuggageCursed), nameof(LuggageCursed.Interact_CastFinished))] internal static class IgnoreSpentCursedCast { private static bool Prefix(LuggageCursed __instance) => !__instance.IsOpen; }
    /// <summary>
    /// Returning false skips the native Center method and uses the imported model's bounds as the
    /// result.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Luggage), nameof(Luggage.Center))] internal static class SourceChestInteractionCenter { private static bool Prefix(Luggage __instance, ref UnityEngine.Vector3 __result) { var p = __instance.GetComponent<ChestPresentation>(); return p == null || !p.TryInteractionCenter(out __result); } }
}
