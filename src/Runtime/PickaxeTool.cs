/*
 * Drives a locally rendered pickaxe and its melee swing for the local character. Each frame, Tick
 * moves the cosmetic chips and resets everything when the scene or character changes. It then
 * works out whether the player may act and hides the character's held item. Next it builds the
 * model on first use, mounts it to the camera or right hand, aims, and advances the combo clock. A
 * contact from the clock sends a damage or harvest command through the session and spawns chips.
 * Render pipeline callbacks re-pose the model for non-main cameras. Dispose and DestroyModelAssets
 * unsubscribe those callbacks and destroy every created object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Zorro.Core;
using Zorro.ControllerSupport;
using Zorro.Settings;

namespace PeakFortnite.Runtime {
    /// <summary>
    /// Owns only local visuals and input handling; world changes are never made here, only
    /// requested through the session passed to the constructor.
    /// </summary>
    public sealed class PickaxeTool : IDisposable {
        readonly BuildSession _session;
        GameObject _model;
        Transform _sourceMesh;
        Bounds _sourceBounds;
        Transform _camera, _mount;
        bool _thirdPerson;
        Camera _observerCamera;
        IDisposable _observerBody;
        /// <summary>
        /// The second constant is the child name that SourceMesh looks up under the instantiated
        /// source model.
        /// </summary>
        const string SourceModel = "Default_Mark_III_Axe", SourceMeshName = "Fortnite source " + SourceModel;
        /// <summary>
        /// Point in source-mesh space used as the pivot for the strike roll in SetStrikeRoll and,
        /// lifted to the tip's height, as the shaft point in GetHeadPoints.
        /// </summary>
        internal static readonly Vector3 ShaftAxis = new(0.0061f, 0.0000f, -0.0686f);
        static readonly Vector3 PointTip = new(0.00616f, 0.38622f, -0.44291f);
        static readonly Quaternion FirstPersonGripRotation = Quaternion.Euler(12f,0f,-78f)*Quaternion.Euler(0f,180f,0f);
        /// <summary>
        /// VisualScale is clamped to 0.5..3 and divided by its default of 1.65, so the default
        /// gives 1 and a VisualScale of 3.3 gives 3/1.65 ≈ 1.82.
        /// </summary>
        internal static float SourceScale => Mathf.Clamp(VisualScale, 0.5f, 3.0f)/1.65f;
        Vector3 _nativeGripPosition;
        Quaternion _nativeGripRotation = Quaternion.identity;
        Character _character;
        Item _hiddenItem;
        /// <summary>
        /// Maps each renderer this class forced off to the forceRenderingOff value it had before,
        /// so RestoreHeldRenderers can put back exactly what was there.
        /// </summary>
        readonly Dictionary<Renderer,bool> _hiddenRenderers=new();
        AudioSource _audio;
        AudioClip _swingClip, _woodClip, _stoneClip, _metalClip;
        readonly PeakFortnite.Core.MeleeComboClock _combo = new();
        internal PeakFortnite.Core.MeleeComboClock Combo => _combo;
        public static float Reach = 6f, VisualScale = 1.65f;
        public bool Equipped { get; private set; }
        public bool Swinging => _combo.Swinging;
        public float SwingProgress => _combo.Progress(Time.unscaledTime);
        bool _buildHandsHidden;
        readonly List<Chip> _chips = new();
        Material _chipMaterial;
        readonly List<Material> _materials = new();
        readonly List<Mesh> _meshes = new();
        /// <summary>
        /// Fixed seed, so chip sizes, chip directions and pitch jitter repeat in the same sequence
        /// each session.
        /// </summary>
        readonly System.Random _random = new(12841);
        bool _canAct, _disposed, _aimed;
        HarvestHit _target;
        float _markerUntil;
        string _scene;
        int _sceneHandle = -1;
        /// <summary>
        /// True for 0.15 seconds after each Contact, and only while the tool is equipped and able
        /// to act.
        /// </summary>
        public bool HasContactMarker => Equipped && _canAct && Time.unscaledTime < _markerUntil;
        internal Bounds SourceBounds => _sourceBounds;
        /// <summary>
        /// Tick treats any time before _labSwingUntil as the swing button being held; the duration
        /// is clamped to 0.05..5 seconds.
        /// </summary>
        internal void LabSwing(float seconds) => _labSwingUntil = Time.unscaledTime + Mathf.Clamp(seconds, .05f, 5f);
        float _labSwingUntil;

        /// <summary>
        /// Cosmetic fragment moved by hand in UpdateChips rather than by physics; Started and
        /// Lifetime are in unscaled seconds.
        /// </summary>
        sealed class Chip { public GameObject Object; public Vector3 Velocity, Angular; public float Started, Lifetime; }
        /// <summary>
        /// Records the starting scene's name and handle so Tick can detect a scene change by handle
        /// even when the name is the same.
        /// </summary>
        public PickaxeTool(BuildSession session) { _session = session ?? throw new ArgumentNullException(nameof(session)); var scene = SceneManager.GetActiveScene(); _scene = scene.name; _sceneHandle = (int)scene.handle; }

        public void SetEquipped(bool value) {
            if (_disposed || Equipped == value) return;
            Equipped = value;
            // Equipping restarts the combo clock; unequipping stops it and clears any lab swing
            // and contact marker so nothing carries over to the next equip.
            if (value) _combo.Equip(Time.unscaledTime); else { _combo.Stop(); _labSwingUntil = 0; _markerUntil = 0; }
            if (value) {
                // Cancels the primary and secondary use of whatever the character holds, so that
                // item does not keep acting while the pickaxe is out.
                CancelHeldUse(Character.localCharacter);
                FortniteAudio.PlayAction("PickaxeEquip", 0.5f);
                _session.Say("Pickaxe ready — hold " + BuildBindings.Label("Fortnite_Swing") + " to swing; " + BuildBindings.PairLabel("Fortnite_Pickaxe", "Fortnite_PickaxeAlternate") + " to stow; " + BuildBindings.Label("Fortnite_ToggleBuild") + " to build");
            }
            else { _aimed = false; if (_model != null) _model.SetActive(false); if (!_buildHandsHidden) RestoreHeldRenderers(); }
        }
        /// <summary>
        /// Showing the hands with the pickaxe stowed restores the item at once; in every other case
        /// SyncHeldRenderers decides, which hides the item when either build mode or an active
        /// pickaxe needs it.
        /// </summary>
        public void SetBuildHandsHidden(bool hidden) {
            if (_disposed) return;
            _buildHandsHidden = hidden;
            if (!hidden && !Equipped) RestoreHeldRenderers(); else SyncHeldRenderers();
        }
        public void SetBuildMode(bool value) => SetBuildHandsHidden(value);
        public void Tick(bool canAct) {
            if (_disposed) return;
            UpdateChips();
            var character = Character.localCharacter;
            var scene = SceneManager.GetActiveScene();
            // Scene identity is compared by handle; the cached name is only replaced when the
            // handle differs.
            string sceneName = _scene; bool sceneChanged = (int)scene.handle != _sceneHandle; if (sceneChanged) { _sceneHandle = (int)scene.handle; sceneName = scene.name; }
            // A scene change, or a switch from one non-null character to another, drops
            // everything, because the model is parented to the old camera or hand. The first tick,
            // when _character is still null, does not trigger this.
            if (sceneChanged || (_character != null && _character != character)) { _scene = sceneName; SetEquipped(false); _buildHandsHidden = false; RestoreHeldRenderers(); DestroyModelAssets(); }
            _character = character;
            // Every one of these must hold for swinging, aiming or showing the model: equipped,
            // caller allows it, conscious character, no loading screen, focused window and a main
            // camera.
            _canAct = canAct && Equipped && character != null && character.data != null && character.data.fullyConscious && !LoadingScreenHandler.loading && Application.isFocused && MainCamera.instance != null;
            SyncHeldRenderers();
            // While acting is blocked, the clock is stopped on every frame, so a swing never
            // resumes mid-motion when acting becomes possible again.
            if (!_canAct) { _combo.Stop(); _markerUntil = 0; _aimed = false; if (_model != null) _model.SetActive(false); return; }
            var camera = MainCamera.instance.transform;
            EnsureModel(camera);
            UpdateMount(camera);
            _model.SetActive(true);
            _aimed = Aim(out _target);
            float now = Time.unscaledTime;
            // Stop leaves the clock idle, so it is re-equipped here before the first tick after a
            // blocked period.
            if (_combo.Phase == PeakFortnite.Core.MeleePhase.Idle) _combo.Equip(now);
            // The held state drives repeated swings and the pressed state starts one; the result
            // reports whether this frame reached the contact point and whether the swing sound
            // should play.
            var melee = _combo.Tick(now, BuildBindings.Held("Fortnite_Swing") || now < _labSwingUntil, BuildBindings.Pressed("Fortnite_Swing"));
            if (melee.Contact) Contact();
            if (melee.Sound) FortniteAudio.PlayAction("PickaxeSwing", 0.5f);
            AnimateModel(now);
        }
        /// <summary>
        /// Reach is clamped to 2..12 metres, so the default of 6 passes unchanged.
        /// </summary>
        bool Aim(out HarvestHit hit) {
            hit = default(HarvestHit); if (MainCamera.instance==null) return false;
            Transform camera=MainCamera.instance.transform; var local=Character.localCharacter; if(local==null) return false;
            return TryAimFromView(new(camera.position, camera.forward), local.Head, Mathf.Clamp(Reach, 2f, 12f), out hit);
        }
        // The view starts at the camera while reach is measured from the character's head:
        // aim from the view, then reject anything no longer within reach of the head.
        internal static bool TryAimFromView(Ray view, Vector3 head, float reach, out HarvestHit hit) {
            // Example: with the camera 0.5 m from the head and reach 6, the view ray searches 6.5
            // m, enough to find points that are within 6 m of the head.
            float headOffset = Vector3.Distance(view.origin, head);
            if (!HarvestTargets.TryAim(view, reach + headOffset, out hit, head)) return false;
            Vector3 fromHead = hit.point - head;
            // A point more than 0.2 m past reach from the head is rejected. So is a point behind
            // the head along the view direction, where the dot product falls below -0.1, as can
            // happen with a camera pulled back past the character.
            if (fromHead.magnitude > reach + 0.2f || Vector3.Dot(fromHead, view.direction) < -0.1f) return false;
            // The validated hit replaces the raw view hit, so the returned point and collider are
            // those seen from the head.
            if (!HarvestTargets.ValidatePoint(head, hit, reach, out HarvestHit hitFromSurface)) return false;
            if (hitFromSurface.Container != null && !ChestPresentation.InPickaxeReach(head, hitFromSurface.point)) return false;
            hit = hitFromSurface;
            return true;
        }
        /// <summary>
        /// Reports health only for the currently aimed tree and returns false for zero or less, so
        /// callers can treat false as there being nothing to show.
        /// </summary>
        internal bool TryGetTreeHealth(out int health) {
            health = 0;
            if (!_aimed || !HarvestTreePresentation.TryIdentify(_target, out var tree)) return false;
            health = _session.World.RemainingTreeHealth(tree.Key);
            return health > 0;
        }
        void Contact() {
            // Aims again at the moment of contact instead of reusing _target, so the hit matches
            // where the view points when the swing lands.
            if (!_canAct || !Aim(out var hit)) return;
            var chest = hit.Container;
            var bp = hit.collider != null ? hit.collider.GetComponentInParent<BuildPieceTag>() : null;
            // Preview pieces are skipped entirely: no request, no marker, no chips.
            if (bp!=null && bp.Preview) return;
            PeakFortnite.Core.BuildMaterial material; bool hitWeak = false;
            if (bp!=null) {
                // A tag whose piece id is not in the world dictionary sends nothing.
                if (!_session.World.Pieces.TryGetValue(bp.PieceId, out var piece)) return;
                material=piece.Spec.Material; hitWeak=_session.LocalWeakSpotMatches(piece,hit); _session.Request(new BuildCommand{Op="damage",PieceId=bp.PieceId,Point=hit.point});
            } else { material=hit.material; hitWeak=_session.LocalTreeWeakSpotMatches(hit); _session.Request(new BuildCommand{Op="harvest",Point=hit.point,ContainerViewId=chest?.ViewId??0,HarvestTreeKey=HarvestTreePresentation.TryIdentify(hit,out var hitTree)?hitTree.Key:null});}
            _markerUntil = Time.unscaledTime + 0.15f;
            // Chest hits and weak-spot hits still set the marker above but get no chips or impact
            // cue here.
            if (chest != null) return;
            if (hitWeak) return;
            SpawnChips(hit.point, hit.normal, material);
            // Metal and wood have their own cues; every other material uses the rock cue.
            FortniteCuePlayer.Play(material==PeakFortnite.Core.BuildMaterial.Metal?"PickaxeImpactMetal":material==PeakFortnite.Core.BuildMaterial.Wood?"PickaxeImpactWood":"PickaxeImpactRock",hit.point,FortniteAudio.MixVolume*0.24f);
        }
        /// <summary>
        /// Acts only when the current item is both held and truly held by this character, so an
        /// item in another holder's hands is left alone.
        /// </summary>
        static void CancelHeldUse(Character character) {
            var item = character!=null&&character.data!=null?character.data.currentItem:null;
            if(item==null||item.holderCharacter!=character||item.trueHolderCharacter!=character)return;
            item.CancelUsePrimary(); item.CancelUseSecondary();
        }
        void SyncHeldRenderers() {
            var character=Character.localCharacter;
            // An item is hidden only while build mode hides the hands, or while the pickaxe is
            // equipped and able to act, and only for a conscious character outside a loading
            // screen.
            var item=(_buildHandsHidden||Equipped&&_canAct)&&character!=null&&character.data!=null&&character.data.fullyConscious&&!LoadingScreenHandler.loading?character.data.currentItem:null;
            // Only an item in the Held state whose holder and true holder are this character
            // qualifies.
            if(item!=null&&(item.holderCharacter!=character||item.trueHolderCharacter!=character||item.itemState!=ItemState.Held))item=null;
            // When the hidden item changes, the old item's renderers are restored first, so the
            // dictionary only ever holds renderers of one item; the new item's use is cancelled
            // once, at the switch.
            if(_hiddenItem!=item){RestoreHeldRenderers();_hiddenItem=item;if(item!=null)CancelHeldUse(character);}
            if(item==null)return;
            HideRenderer(item,item.mainRenderer);
            if(item.addtlRenderers!=null)foreach(var renderer in item.addtlRenderers)HideRenderer(item,renderer);
            // Re-applies the override on every call in case something else turned the renderers
            // back on.
            foreach(var pair in _hiddenRenderers)if(pair.Key!=null)pair.Key.forceRenderingOff=true;
        }
        void HideRenderer(Item item,Renderer renderer){
            // Ignores renderers that are neither on the item's own transform nor under it.
            if(renderer==null||renderer.transform==null||(renderer.transform!=item.transform&&!renderer.transform.IsChildOf(item.transform)))return;
            // The original value is recorded only on the first hide, so later calls never
            // overwrite it with the already-forced true.
            if(!_hiddenRenderers.ContainsKey(renderer))_hiddenRenderers.Add(renderer,renderer.forceRenderingOff);
            renderer.forceRenderingOff=true;
        }
        void RestoreHeldRenderers(){
            foreach(var pair in _hiddenRenderers)if(pair.Key!=null)pair.Key.forceRenderingOff=pair.Value;
            _hiddenRenderers.Clear();
            _hiddenItem=null;
        }

        /// <summary>
        /// With a model already built, only the camera reference is updated. Materials left without
        /// a model, as when the model object was destroyed with its scene, are cleared before
        /// rebuilding.
        /// </summary>
        void EnsureModel(Transform camera) {
            if (_model != null) { _camera = camera; return; }
            if (_materials.Count > 0) DestroyModelAssets(); _camera = camera;
            _model = new GameObject("Original mountaineer pickaxe (local visual)");
            _model.transform.SetParent(camera, false);
            // The mount component receives RefreshRenderPose as its ApplyPose callback, so the
            // pose is applied again after other updates.
            _model.AddComponent<ToolHandMountLateUpdate>().ApplyPose = RefreshRenderPose;
            // These two handlers are added once per built model and removed in DestroyModelAssets.
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
            RenderPipelineManager.endCameraRendering += AfterCamera;
            // Prefers a copy of the game's own tool model; if that fails, a pickaxe is assembled
            // from primitives below.
            if (ChestModelPool.TryInstantiateTool(SourceModel, _model.transform, out var source)) {
                _sourceMesh=source.transform;
                _sourceBounds=default;
                bool first=true;
                // The bounds are seeded from the first vertex so the model origin is not forced
                // inside them; with no vertices they stay default.
                foreach(var v in ReadMeshVertices(_model.transform)){if(first){_sourceBounds=new Bounds(v,Vector3.zero);first=false;}else _sourceBounds.Encapsulate(v);}
                // Stores the handle child's pose relative to the model root, which third-person
                // placement later subtracts so that handle sits in the hand.
                foreach(var handle in source.GetComponentsInChildren<Transform>(true))if(handle.name=="Melee_TwoHanded_Handle"){_nativeGripPosition=_model.transform.InverseTransformPoint(handle.position);_nativeGripRotation=Quaternion.Inverse(_model.transform.rotation)*handle.rotation;break;}
                _chipMaterial=Material("Source pickaxe contact fragments",new Color(.7f,.6f,.4f),false);
                // The source path returns here, before the AudioSource is created, so _audio stays
                // null for it.
                SetVisualLayer(_model, camera.GetComponent<Camera>()); return;
            }
            // Fallback model: a handle along local +Y, the pick arm towards -X and the adze
            // towards +X, with the head at about y = 0.43.
            var lacquer = Material("Pickaxe lacquered shaft", new Color(.53f,.31f,.13f), false);
            var grip = Material("Pickaxe woven grip", new Color(.05f,.24f,.28f), false);
            var steel = Material("Pickaxe brushed steel", new Color(.49f,.65f,.71f), true);
            var edge = Material("Pickaxe cutting edge", new Color(.83f,.93f,.95f), true);
            var safety = Material("Pickaxe safety band", new Color(1f,.62f,.12f), false);
            _chipMaterial = Material("Pickaxe impact chips", new Color(.72f,.59f,.37f), false);
            Part("Octagonal handle", PrimitiveType.Cylinder, new Vector3(0,.13f,0), new Vector3(.045f,.34f,.045f), Quaternion.identity, lacquer);
            Part("Lower grip", PrimitiveType.Cylinder, new Vector3(0,-.105f,0), new Vector3(.061f,.125f,.061f), Quaternion.identity, grip);
            // Five bands 0.047 apart, from y = -0.21 up to about -0.022.
            for (int i=0;i<5;i++) Part("Grip wrap "+i, PrimitiveType.Cylinder, new Vector3(0,-.21f+i*.047f,0), new Vector3(.064f,.007f,.064f), Quaternion.identity, safety);
            Part("Handle pommel", PrimitiveType.Sphere, new Vector3(0,-.23f,0), new Vector3(.073f,.075f,.073f), Quaternion.identity, steel);
            Part("Head ferrule", PrimitiveType.Cube, new Vector3(0,.43f,0), new Vector3(.16f,.13f,.12f), Quaternion.Euler(0,0,-4), steel);
            Part("Safety collar", PrimitiveType.Cylinder, new Vector3(0,.33f,0), new Vector3(.075f,.025f,.075f), Quaternion.identity, safety);
            Part("Pick arm", PrimitiveType.Cube, new Vector3(-.19f,.43f,0), new Vector3(.29f,.087f,.105f), Quaternion.Euler(0,0,7), steel);
            Part("Adze arm", PrimitiveType.Cube, new Vector3(.18f,.43f,0), new Vector3(.25f,.08f,.105f), Quaternion.Euler(0,0,-8), steel);
            Wedge("Curved pick point", new Vector3(-.31f,.42f,0), new Vector3(-.17f,-.17f,0), .07f, .095f, edge);
            Wedge("Broad adze blade", new Vector3(.28f,.42f,0), new Vector3(.12f,-.11f,0), .12f, .20f, edge);
            Part("Head bolt front", PrimitiveType.Sphere, new Vector3(0,.43f,-.068f), new Vector3(.045f,.045f,.022f), Quaternion.identity, safety);
            Part("Head bolt rear", PrimitiveType.Sphere, new Vector3(0,.43f,.068f), new Vector3(.045f,.045f,.022f), Quaternion.identity, safety);
            // spatialBlend 0 makes the source play as non-positional 2D sound.
            _audio = _model.AddComponent<AudioSource>(); _audio.playOnAwake=false; _audio.spatialBlend=0; _audio.volume=1; _audio.dopplerLevel=0;
            SetVisualLayer(_model, camera.GetComponent<Camera>());
        }
        /// <summary>
        /// Maps each vertex into the model's local space by chaining the surface's local-to-world
        /// matrix with the model's world-to-local matrix. Skinned meshes are baked in their current
        /// pose, falling back to the shared mesh when the bake has no vertices. The temporary baked
        /// mesh is destroyed in every case.
        /// </summary>
        internal static Vector3[] ReadMeshVertices(Transform model){var vertices=new List<Vector3>();void add(Transform surface,Mesh mesh){var matrix=model.worldToLocalMatrix*surface.localToWorldMatrix;foreach(var vertex in mesh.vertices)vertices.Add(matrix.MultiplyPoint3x4(vertex));}foreach(var filter in model.GetComponentsInChildren<MeshFilter>(true))if(filter.sharedMesh!=null)add(filter.transform,filter.sharedMesh);foreach(var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)){var baked=new Mesh();try{renderer.BakeMesh(baked,false);var mesh=baked.vertexCount>0?baked:renderer.sharedMesh;if(mesh!=null)add(renderer.transform,mesh);}finally{UnityEngine.Object.Destroy(baked);}}return vertices.ToArray();}
        internal static Transform SourceMesh(Transform axe) => axe.Find(SourceMeshName);
        /// <summary>
        /// Returns both points in world space; the shaft point is ShaftAxis lifted to the tip's
        /// height. Returns false with both points zero when the named child is missing.
        /// </summary>
        internal static bool GetHeadPoints(Transform axe, out Vector3 shaft, out Vector3 point) {
            var mesh=SourceMesh(axe); shaft=point=default;
            if(mesh==null)return false;
            shaft=mesh.TransformPoint(ShaftAxis+Vector3.up*PointTip.y);point=mesh.TransformPoint(PointTip);
            return true;
        }
        /// <summary>
        /// Rolls the source mesh about its local up axis, through ShaftAxis, by up to -90 degrees
        /// around the hit. prepare ramps from 0 to 1 over ages 0..hitTime-0.05 and recover falls
        /// from 1 to 0 over hitTime+0.06..hitTime+0.22. Their product holds the full roll across
        /// the contact.
        /// </summary>
        Bounds SetStrikeRoll(float now){
            Quaternion roll=Quaternion.identity;
            if(_combo.Swinging){
                float hitTime=PeakFortnite.Core.SourceMeleeTiming.HitTime(_combo.Variant), age=_combo.Age(now);
                float prepare=Mathf.SmoothStep(0,1,Mathf.InverseLerp(0,hitTime-.05f,age));
                float recover=Mathf.SmoothStep(1,0,Mathf.InverseLerp(hitTime+.06f,hitTime+.22f,age));
                roll=Quaternion.AngleAxis(-90*prepare*recover,Vector3.up);
            }
            // Rotating about a pivot p is x' = R·x + (p − R·p), so this offset keeps ShaftAxis
            // fixed while the rest of the mesh turns.
            var offset=ShaftAxis-roll*ShaftAxis;
            _sourceMesh.SetLocalPositionAndRotation(offset,roll);
            // Third person and no roll both return the unrolled bounds.
            if(_thirdPerson||roll==Quaternion.identity)return _sourceBounds;
            var extents=_sourceBounds.extents;
            float x=Mathf.Abs((roll*Vector3.right).x), z=Mathf.Abs((roll*Vector3.right).z);
            // Axis-aligned box of the box rolled about Y: x-extent = |cos|·ex + |sin|·ez and
            // z-extent swapped. At 90 degrees cos is 0, so the X and Z extents simply trade
            // places; the centre is rolled and shifted by the same offset.
            return new(offset+roll*_sourceBounds.center,2*new Vector3(x*extents.x+z*extents.z,extents.y,z*extents.x+x*extents.z));
        }
        void UpdateMount(Transform camera, bool observer = false) {
            _camera = camera;
            Transform hand = null;
            // The view counts as detached for an observer camera, or when the camera rig is active
            // and the camera sits at least 0.7 m from its pivot.
            bool detached = observer || (ToolCameraRig.IsActive && Vector3.Distance(ToolCameraRig.CameraPosition, ToolCameraRig.PivotPosition) >= .7f);
            var local = Character.localCharacter;
            // The right-hand bone is used only when detached and the ragdoll provides it;
            // otherwise the model stays on the camera.
            if (detached && local != null && local.refs != null && local.refs.ragdoll != null && local.refs.ragdoll.partDict.TryGetValue(BodypartType.Hand_R, out Bodypart part) && part != null) hand = part.transform;
            bool thirdPerson = hand != null; Transform mount = thirdPerson ? hand : camera;
            // Re-parenting and the layer reset run only when the mount or mode changes, or the
            // model's parent was changed elsewhere.
            if (_mount != mount || _thirdPerson != thirdPerson || _model.transform.parent != mount) {
                _mount = mount; _thirdPerson = thirdPerson; _model.transform.SetParent(mount, false);
                SetVisualLayer(_model, camera.GetComponent<Camera>());
            }
        }
        /// <summary>
        /// Entry point for the late-update component and for restoring after an observer camera; it
        /// does nothing unless the tool is active and the model exists.
        /// </summary>
        internal void RefreshRenderPose() {
            if (_disposed || !_canAct || !Equipped || _model == null || MainCamera.instance == null) return;
            UpdateMount(MainCamera.instance.transform);
            AnimateModel(Time.unscaledTime);
        }
        void BeforeCamera(ScriptableRenderContext context, Camera camera) {
            // Only game cameras are handled, and only while the model is shown in first-person
            // mode.
            if (!_canAct || !Equipped || _model == null || !_model.activeInHierarchy || _thirdPerson || MainCamera.instance == null || camera.cameraType != CameraType.Game) return;
            // The main camera gets the first-person pickaxe skin, which AfterCamera hides again
            // once that camera has rendered.
            if (camera.transform == MainCamera.instance.transform) { ToolPoseRig.ShowFirstPersonPickaxeSkin(); return; }
            _observerCamera = camera;
            // Any other game camera sees the body revealed and the pickaxe posed in the hand for
            // the duration of that camera's render. On an exception the reveal is undone before
            // rethrowing.
            try { _observerBody = ToolCameraRig.RevealBodyForCamera(_character); UpdateMount(MainCamera.instance.transform, true); AnimateModel(Time.unscaledTime); }
            catch { RestoreAfterObserver(); throw; }
        }
        /// <summary>
        /// Matching the stored observer camera ensures only the camera that triggered the reveal
        /// ends it.
        /// </summary>
        void AfterCamera(ScriptableRenderContext context, Camera camera) { if(MainCamera.instance!=null&&camera.transform==MainCamera.instance.transform)ToolPoseRig.HideFirstPersonPickaxeSkin(); if(_observerCamera==camera)RestoreAfterObserver(); }
        void RestoreAfterObserver() {
            _observerCamera=null;
            _observerBody?.Dispose();
            _observerBody=null;
            // Puts the model back into its main-view pose after the observer render.
            RefreshRenderPose();
        }
        /// <summary>
        /// Creates a collider-free primitive under the model with unlit-style settings: no shadows
        /// cast or received and no light probes.
        /// </summary>
        void Part(string name, PrimitiveType primitive, Vector3 position, Vector3 scale, Quaternion rotation, Material material) {
            var part=ObjectWithNoCollider(primitive); part.name=name; part.transform.SetParent(_model.transform, false);
            part.transform.localPosition=position; part.transform.localRotation=rotation; part.transform.localScale=scale;
            var renderer=part.GetComponent<Renderer>(); renderer.sharedMaterial=material;
            renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false; renderer.lightProbeUsage=LightProbeUsage.Off;
        }
        /// <summary>
        /// Builds a tapered blade from six points: four corners of a height × width rectangle at
        /// start, and two points at start+delta squeezed to 0.32 of the width. The 24 indices form
        /// 8 triangles with no shared vertices, so RecalculateNormals gives flat facets.
        /// </summary>
        void Wedge(string name, Vector3 start, Vector3 delta, float height, float width, Material material) {
            var wedge=new GameObject(name); wedge.transform.SetParent(_model.transform,false);
            Vector3 end=start+delta; var points=new[]{
                start+new Vector3(0,height/2,-width/2),start+new Vector3(0,-height/2,-width/2),start+new Vector3(0,height/2,width/2),start+new Vector3(0,-height/2,width/2),
                end+new Vector3(0,0,-width*.16f),end+new Vector3(0,0,width*.16f)};
            int[] order={0,1,4,2,5,3,0,4,5,0,5,2,1,3,5,1,5,4,0,2,3,0,3,1};
            var vertices=new Vector3[order.Length]; var triangles=new int[order.Length];
            for(int i=0;i<order.Length;i++){vertices[i]=points[order[i]];triangles[i]=i;}
            // The mesh is tracked in _meshes so DestroyModelAssets can free it.
            var mesh=new Mesh{name=name+" original mesh",vertices=vertices,triangles=triangles}; mesh.RecalculateNormals(); mesh.RecalculateBounds(); _meshes.Add(mesh);
            wedge.AddComponent<MeshFilter>().sharedMesh=mesh; var renderer=wedge.AddComponent<MeshRenderer>(); renderer.sharedMaterial=material;
            renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false;
        }
        Material Material(string name, Color color, bool metal) {
            // Tries shaders in order from the pipeline's unlit through to the built-in standard
            // shader, throwing if none is found.
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            if (shader == null) throw new InvalidOperationException("No shader is available for the local pickaxe model.");
            var material = new Material(shader) {name=name};
            // Whichever colour and surface properties the chosen shader exposes are set; missing
            // ones are skipped.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal ? .5f : 0);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", metal ? .35f : .1f);
            _materials.Add(material); return material;
        }
        /// <summary>
        /// The collider is disabled at once because Destroy only takes effect at the end of the
        /// frame.
        /// </summary>
        static GameObject ObjectWithNoCollider(PrimitiveType primitive) { var o=GameObject.CreatePrimitive(primitive); var c=o.GetComponent<Collider>(); if(c!=null){c.enabled=false; UnityEngine.Object.Destroy(c);} return o; }
        static void SetVisualLayer(GameObject model, Camera camera) {
            int layer = 0;
            // Uses layer 0 unless the camera culls it, then the lowest layer the camera renders.
            // Example: a culling mask of binary 1100 gives layer 2.
            if (camera != null && (camera.cullingMask & 1) == 0) for (int candidate=0;candidate<32;candidate++) if ((camera.cullingMask & (1<<candidate)) != 0) { layer=candidate; break; }
            foreach (var child in model.GetComponentsInChildren<Transform>(true)) child.gameObject.layer=layer;
        }
        void AnimateModel(float now) {
            // The source model is normalised so the default VisualScale of 1.65 gives 1; the
            // primitive model uses the clamped value directly.
            float scale=Mathf.Clamp(VisualScale,.5f,3f)/(_sourceMesh!=null?1.65f:1f);
            // Walking bob scales with movement input magnitude from 0 to 1; standing still gives
            // no bob.
            float step=_character!=null&&_character.input!=null?Mathf.Clamp01(_character.input.movementInput.magnitude):0f;
            var stance=new Vector3(.36f+Mathf.Sin(now*7)*.008f*step, -.37f+Mathf.Sin(now*14)*.009f*step, .8f); var pitch=new Vector3(-14,-12,-23);
            var first=_camera!=null?_camera.GetComponent<Camera>():null;
            // Keeps the model at least 0.6 m beyond the camera's near clip plane.
            if(first!=null)stance.z=Mathf.Max(stance.z,first.nearClipPlane+.6f);
            Pose? firstPersonPose=null;
            if(!_thirdPerson){
                // Takes forward.y clamped to 0..1. Example: 0.5 moves the grip to (0.16, -0.03)
                // and adds 17.5 degrees about the camera's forward axis.
                float lookDown=Mathf.Clamp01(_camera.forward.y);
                var gripPoint=new Vector3(.12f+lookDown*.08f,-.15f+lookDown*.24f,stance.z);
                var pickPitch=Quaternion.AngleAxis(lookDown*35,Vector3.forward)*FirstPersonGripRotation;
                firstPersonPose=new(_camera.TransformPoint(gripPoint),_camera.rotation*pickPitch);
            }
            // When the pose rig supplies a pose for the source model, it wins and the hand-built
            // stance below is skipped.
            if(_sourceMesh!=null&&ToolPoseRig.TryPickaxePose(firstPersonPose,first,SetStrikeRoll(now),out var skinnedPose,out float skinnedScale)){
                _model.transform.SetPositionAndRotation(skinnedPose.position,skinnedPose.rotation);
                ToolHandMountLateUpdate.SetWorldScale(_model.transform,skinnedScale);
                return;
            }
            // Keyframes: rest to backswing over the first 0.075 s, backswing to the contact pose
            // by hitAt, then back to rest by the end of the window; age is clamped into the
            // window.
            if (Swinging) {
                float window=PeakFortnite.Core.SourceMeleeTiming.SwingDuration(_combo.Variant), hitAt=PeakFortnite.Core.SourceMeleeTiming.HitTime(_combo.Variant);
                float age=Mathf.Clamp(_combo.Age(now),0,window);
                var backswing=new Vector3(-40,8,28); var contactPose=new Vector3(61,-27,-56);
                Vector3 swing=age<.075f?Vector3.Lerp(Vector3.zero,backswing,Mathf.SmoothStep(0,1,age/.075f)) : age<hitAt?Vector3.Lerp(backswing,contactPose,Mathf.SmoothStep(0,1,(age-.075f)/(hitAt-.075f))) : Vector3.Lerp(contactPose,Vector3.zero,Mathf.SmoothStep(0,1,(age-hitAt)/(window-hitAt)));
                // The stance moves forward and down in proportion to the swing's X rotation,
                // reaching the full shift at the 61-degree contact pose.
                pitch+=swing; stance+=new Vector3(-.08f,-.025f,.11f)*Mathf.Clamp01(swing.x/61f);
            }
            if (_thirdPerson) {
                // Only the swing's change from the resting pitch carries into the hand pose.
                var swingOffset = Swinging ? pitch - new Vector3(-14, -12, -23) : Vector3.zero;
                var held=Quaternion.Euler(new Vector3(-15,0,-5)+swingOffset);
                var rotation=_sourceMesh!=null?held*Quaternion.Inverse(_nativeGripRotation):held;
                _model.transform.localRotation=rotation;
                // Places the model so its scaled grip point (the handle child, or the lower-grip
                // centre on the primitive model) lands just in front of the hand bone.
                _model.transform.position=_mount.position+_mount.rotation*new Vector3(0,.015f,.025f)-_model.transform.rotation*((_sourceMesh!=null?_nativeGripPosition:new Vector3(0,-.105f,0))*scale);
            } else {
                // First person is set in camera-local space, with a 180-degree yaw so the head
                // faces away from the view.
                _model.transform.localPosition=stance; _model.transform.localRotation=Quaternion.Euler(pitch)*Quaternion.Euler(0,180,0);
            }
            // Scale is applied as a world scale after positioning, so it does not depend on the
            // parent's scale.
            ToolHandMountLateUpdate.SetWorldScale(_model.transform,scale);
        }
        void SpawnChips(Vector3 point, Vector3 normal, PeakFortnite.Core.BuildMaterial material) {
            // Trims to the 40 newest chips before adding six more, so at most 46 exist at once.
            while (_chips.Count > 40) { DestroyChip(_chips[0]); _chips.RemoveAt(0); }
            var color = material==PeakFortnite.Core.BuildMaterial.Metal?new Color(1,.82f,.37f):material==PeakFortnite.Core.BuildMaterial.Wood?new Color(.63f,.42f,.22f):new Color(.61f,.47f,.39f);
            // Both colour property names are set, so the shared chip material takes the
            // per-material tint whichever shader built it.
            var block=new MaterialPropertyBlock(); block.SetColor("_BaseColor",color); block.SetColor("_Color",color);
            // Chips start 0.035 m off the surface along the normal.
            for(int i=0;i<6;i++){var chip=ObjectWithNoCollider(PrimitiveType.Cube); chip.name="Pickaxe contact chip (local cosmetic)"; chip.transform.position=point+normal*.035f;
                float size=.022f+(float)_random.NextDouble()*.024f; chip.transform.localScale=new Vector3(size,size*.7f,size*.6f);
                var r=chip.GetComponent<Renderer>(); r.sharedMaterial=_chipMaterial; r.SetPropertyBlock(block); r.shadowCastingMode=ShadowCastingMode.Off;
                var sideways=new Vector3((float)_random.NextDouble()-.5f,(float)_random.NextDouble(),(float)_random.NextDouble()-.5f);
                // Speed along the normal is 1.3..2.3 m/s plus a random sideways push; lifetime is
                // 0.22..0.38 s.
                _chips.Add(new Chip{Object=chip,Velocity=normal*(1.3f+(float)_random.NextDouble())+sideways*1.7f,Angular=sideways*500,Started=Time.unscaledTime,Lifetime=.22f+(float)_random.NextDouble()*.16f});}
        }
        /// <summary>
        /// The step is capped at 0.05 s so a frame hitch cannot fling chips far.
        /// </summary>
        void UpdateChips(){float now=Time.unscaledTime;float dt=Mathf.Min(Time.unscaledDeltaTime,.05f);
            // Iterates backwards so RemoveAt does not skip entries; chips destroyed elsewhere are
            // dropped too.
            for(int i=_chips.Count-1;i>=0;i--){var c=_chips[i];if(c.Object==null||now-c.Started>=c.Lifetime){DestroyChip(c);_chips.RemoveAt(i);continue;}
                c.Velocity+=Vector3.down*5*dt;c.Object.transform.position+=c.Velocity*dt;c.Object.transform.Rotate(c.Angular*dt);
                // After 65 percent of its lifetime a chip shrinks by a factor of 1 − 10·dt per
                // frame, floored at zero.
                if(now-c.Started>c.Lifetime*.65f)c.Object.transform.localScale*=Mathf.Max(0,1-dt*10);}
        }
        static void DestroyChip(Chip chip){if(chip.Object!=null)UnityEngine.Object.Destroy(chip.Object);}
        /// <summary>
        /// Synthesises a mono clip at 22050 Hz, seeded by kind so the same kind always gives the
        /// same samples. Kind 0 is smoothed noise under a half-sine envelope. Other kinds mix noise
        /// with a tone of 190, 850 or 1760 Hz and a partial at 1.43 times that. These decay
        /// exponentially after a 1.5 ms attack ramp. Example: 0.2 s gives 4410 samples.
        /// </summary>
        AudioClip Sound(string name, int kind, float duration) {
            var data = new float[Mathf.RoundToInt(22050*duration)]; var random = new System.Random(4141+kind); float filtered=0;
            for(int i=0;i<data.Length;i++){float time=i/22050f,progress=time/duration, noise=(float)random.NextDouble()*2-1;filtered=filtered*.66f+noise*.34f;
                float value=kind==0?filtered*Mathf.Sin(Mathf.PI*progress)*.45f:(noise*(kind==1?.35f:.52f)+(Mathf.Sin(6.2831855f*(kind==1?190:kind==2?850:1760)*time)+Mathf.Sin(6.2831855f*(kind==1?190:kind==2?850:1760)*1.43f*time)*.35f)*.27f)*Mathf.Exp(-progress*(kind==3?5:9))*Mathf.Clamp01(time/.0015f);
                data[i]=Mathf.Clamp(value,-1,1);}
            var clip=AudioClip.Create(name,data.Length,1,22050,false);clip.SetData(data,0);return clip;
        }
        /// <summary>
        /// Plays only when the source exists and is active, with a random pitch between 0.97 and
        /// 1.03.
        /// </summary>
        void Play(AudioClip clip,float volume){ if(_audio!=null&&clip!=null&&_audio.gameObject.activeInHierarchy){_audio.pitch=.97f+(float)_random.NextDouble()*.06f; _audio.PlayOneShot(clip,volume);} }

        /// <summary>
        /// Sets Equipped directly rather than through SetEquipped, so no stow logic or messages
        /// run; a second call returns at once.
        /// </summary>
        public void Dispose() { if(_disposed)return; Equipped=false; _combo.Stop(); _buildHandsHidden=false; RestoreHeldRenderers(); DestroyModelAssets(); _disposed=true; }
        void DestroyModelAssets() {
            // Removing a handler that was never added has no effect, so this runs even when no
            // model was built.
            RenderPipelineManager.beginCameraRendering-=BeforeCamera; RenderPipelineManager.endCameraRendering-=AfterCamera;
            ToolPoseRig.HideFirstPersonPickaxeSkin();
            _observerCamera=null;_observerBody?.Dispose();_observerBody=null;
            foreach(var chip in _chips)DestroyChip(chip);_chips.Clear();
            // The model is deactivated first because Destroy only happens at the end of the frame.
            if(_model!=null){_model.SetActive(false);UnityEngine.Object.Destroy(_model);}
            foreach(var material in _materials)if(material!=null)UnityEngine.Object.Destroy(material);
            foreach(var mesh in _meshes)if(mesh!=null)UnityEngine.Object.Destroy(mesh);
            if(_swingClip!=null)UnityEngine.Object.Destroy(_swingClip);
            if(_woodClip!=null)UnityEngine.Object.Destroy(_woodClip);
            if(_stoneClip!=null)UnityEngine.Object.Destroy(_stoneClip);
            if(_metalClip!=null)UnityEngine.Object.Destroy(_metalClip);
            // Clearing these fields makes the next EnsureModel build a fresh model.
            _materials.Clear();_meshes.Clear();_model=null;_sourceMesh=null;_camera=null;_mount=null;_thirdPerson=false;_audio=null;_chipMaterial=null;_nativeGripPosition=Vector3.zero;_nativeGripRotation=Quaternion.identity;_swingClip=_woodClip=_stoneClip=_metalClip=null;
        }
    }
}
