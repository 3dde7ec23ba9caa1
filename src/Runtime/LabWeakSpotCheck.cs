/*
 * Runs a one-shot, in-game check of a wall's weak spot, and reports the outcome as a string that
 * callers poll through Probe. Start checks that the scene is ready and marks the run pending, then
 * runs the Run coroutine through Observe, which turns any thrown exception into a FAIL result. Run
 * places one wall, waits for it to finish constructing, picks a weak spot, and checks its sound
 * and on-screen outline. It then strikes the spot while recording frames, checks the restored spot
 * and repair, and always restores the world snapshot at the end. CaptureMarkerSize, Capture and
 * ImpactRecording move renderers onto layer 31 so an offscreen camera sees only the objects under
 * test.
 */
using Photon.Pun;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime {
internal static class LabWeakSpotCheck {
    /// <summary>
    /// Null before any run, "PENDING" while a run is active, and then a PASS or FAIL line. It stays
    /// "PENDING" if the coroutine is stopped before finishing.
    /// </summary>
    private static string _result;
    internal static string Probe() => _result ?? "FAIL native weak spot check not started";

    internal static string Start(MonoBehaviour owner,BuildSession session) {
        LabAudioSilence.Validate();
        // Rejects a second start while one is pending. It also needs an empty world, so the placed
        // wall is the only piece and the snapshot restore removes it cleanly.
        if(_result=="PENDING"||!session.Initialized||!session.Network.IsAuthority||!PhotonNetwork.OfflineMode||!BuilderController.PlayerReady()||SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null||session.World.Pieces.Count!=0)throw new System.InvalidOperationException("Weak spot test needs an empty private offline scene with graphics");
        // The result is set to PENDING before the coroutine starts, so a repeated Start in the
        // same frame already throws.
        _result="PENDING";owner.StartCoroutine(Observe(Run(session)));return"STARTED native weak spot test";
    }
    private static IEnumerator Observe(IEnumerator run){
        // Steps the iterator by hand because a yield cannot sit inside a try with a catch.
        // Disposing the iterator through using also runs Run's finally block if the run ends
        // early.
        using((System.IDisposable)run)while(true){try{if(!run.MoveNext())break;}catch(System.Exception exception){_result="FAIL native weak spot: "+exception.Message;break;}yield return run.Current;}
    }

    private static IEnumerator Run(BuildSession session){
        // The snapshot is taken before anything changes so the finally block can undo the placed
        // wall.
        int checks=0;var world=session.World;var snapshot=world.Snapshot();
        // Counts every check and, on failure, appends the session's current notice to the message.
        void Pass(bool pass,string reason){checks++;if(!pass)throw new System.InvalidOperationException(reason+"; "+session.Notice);}
        try{
            // Converts fixed world coordinates to a grid cell, floor for x/z by 5.12 and round for
            // y by 3.84. For example, origin.x 1000 gives (1040-1000)/5.12 = 7.81, which floors to
            // 7.
            var origin=session.Origin;var spec=new PieceSpec(new GridCell(Mathf.FloorToInt((1040-origin.x)/5.12f),Mathf.RoundToInt((-40-origin.y)/3.84f),Mathf.FloorToInt((1040-origin.z)/5.12f)),PieceKind.Wall,0,BuildMaterial.Wood,-1,true);
            // An id of 0 marks a failed placement. Reconcile runs first so the wall's visual
            // exists before Visuals is checked.
            var id=world.TryPlace(session.Network.LocalActor,spec,out var placed,out var placeReason)?placed.Id:0;session.Reconcile();Pass(id>0&&session.Visuals.ContainsKey(id),"Deterministic wall setup failed: "+placeReason);
            // A squared distance above 9 means the wall's position is more than 3 units from the
            // head.
            var player=Character.localCharacter;var piece=session.World.Pieces[id];var wall=session.Visuals[id];Pass(player!=null&&(wall.transform.position-player.Head).sqrMagnitude>9,"Wall overlaps the player");
            System.Func<Vector3,bool> Hit=point=>session.Request(new BuildCommand{Op="damage",PieceId=id,Point=point});
            System.Func<bool> Present=()=>world.Pieces.ContainsKey(id);
            System.Func<bool> Visible=()=>session.LocalWeakSpotView!=null;
            var collider=wall.GetComponentInChildren<MeshCollider>();
            // The random state is saved once so that every Next call reseeds from it and draws the
            // same sequence.
            var randomState=Random.state;var reach=PickaxeTool.Reach;
            // Walks each triangle's centroid in world space and keeps points within reach and at
            // least minimum away from avoid. A point is accepted only when the validated ray lands
            // on this wall's own collider. Otherwise the blocking object's name is kept for the
            // error message.
            Vector3 Point(Vector3 avoid,float minimum){
                var head=player.Head;var vertices=collider.sharedMesh.vertices;var triangles=collider.sharedMesh.triangles;
                var rejection="no ray";
                for(int sourceIndex=0;sourceIndex<triangles.Length;sourceIndex+=3){
                    var c=(vertices[triangles[sourceIndex]]+vertices[triangles[sourceIndex+1]]+vertices[triangles[sourceIndex+2]])/3;
                    var point=collider.transform.TransformPoint(c);
                    if(Vector3.Distance(point,head)>PickaxeTool.Reach||Vector3.Distance(point,avoid)<minimum||!HarvestTargets.ValidatePoint(head,point,PickaxeTool.Reach,out var hit))continue;
                    if(hit.collider==collider&&Vector3.Distance(avoid,hit.point)>=minimum)return hit.point;
                    rejection=hit.collider!=null?hit.collider.name:hit.renderer!=null?hit.renderer.name:"no surface";
                }
                throw new System.InvalidOperationException($"No valid metal contact: head {head}, bounds {collider.bounds}, obstruction {rejection}");
            }
            // This must hold before the wait below, otherwise the wait would pass without proving
            // that construction ever started.
            Pass(piece.IsConstructing,"Metal spawn did not synchronize");
            yield return new WaitUntil(()=>!piece.IsConstructing);
            Pass(piece.Health<425,"Functional baby wall stayed pristine");
            // With avoid at +infinity and minimum at -infinity, the distance filters in Point
            // never reject anything.
            float t=Time.realtimeSinceStartup;var firstRay=Point(Vector3.positiveInfinity,Mathf.NegativeInfinity);
            // Repeats the ray to obtain the RaycastHit that weak spot selection needs.
            Pass(HarvestTargets.ValidatePoint(player.Head,firstRay,PickaxeTool.Reach,out var restoredHit),"No valid metal contact");
            // Reseeding before each call makes the restored pick reproducible against the first
            // one. Step 75 relies on this.
            System.Func<BuildWeakSpot,BuildWeakSpot> Next=previous=>{Random.state=randomState;return BuildWeakSpot.Next(piece,player,restoredHit,previous,reach,t,0);};
            var first=Next(null);
            // Requires the spot to face within about 69 degrees of the hit normal (dot >= .35) and
            // to lie more than one radius from the struck point.
            Pass(first!=null&&first.PieceId==id&&Vector3.Dot(first.Normal,restoredHit.normal)>=.35f&&(first.Point-restoredHit.point).sqrMagnitude>BuildWeakSpot.Radius*BuildWeakSpot.Radius,"Next weak spot is not off-center on the struck face");
            yield return new WaitUntil(Visible);
            var crackAudio=SFX_Player.instance.GetAllAudioSources();
            Pass(crackAudio.Any(s=>s.clip.name=="crack_test_02"),"Weak crack did not use the configured metal crack sound");
            Pass(!crackAudio.Any(s=>s.clip.name.StartsWith("Crack_Spawn_",System.StringComparison.OrdinalIgnoreCase)),"Weak crack used a Bomb_console sound");
            var audio=crackAudio.Where(s=>s.spatialBlend==1&&s.outputAudioMixerGroup==SFX_Player.instance.defaultMixerGroup).ToArray();
            Pass(audio.Length!=0,"Weak crack did not use its configured source");
            var marker=session.LocalWeakSpotView;
            // The mesh name is used only in the failure message below.
            var markerPoint=marker.transform.position;var markerView=player.Head-markerPoint;var markerSize=CaptureMarkerSize(marker.gameObject,markerPoint,markerView,"weak-spot-screen");var mesh=wall.GetComponentsInChildren<MeshFilter>().Select(x=>x.sharedMesh.name).FirstOrDefault(n=>n.StartsWith("Sm_Weakpoint",System.StringComparison.OrdinalIgnoreCase))??"not found";
            Pass(markerSize.x>=12&&markerSize.y>=6,$"Weak spot outline was not clearly rendered on the wall at {markerSize} px using {mesh}");
            // The recording camera is aimed at the first weak spot along its normal.
            using(var recording=new ImpactRecording(wall,first.Point,first.Normal)){
                // Frames 0 to 5 are recorded before the hit, one per rendered frame, with the wall
                // only.
                while(recording.Frame<6){recording.Sample(recording.Frame,null,null);yield return null;}
                Pass(Hit(markerPoint)&&session.LocalWeakSpotImpact!=null,"Pickaxe weak hit did not create impact visualization");
                var impact=session.LocalWeakSpotImpact;
                // Frames 6 to 23 also include the impact object so the effect appears in the file.
                while(recording.Frame<24){recording.Sample(recording.Frame,null,impact);yield return null;}
                var weakAudio=SFX_Player.instance.GetAllAudioSources().Where(s=>s.clip.name=="crit_impact_secondpassNew_01"&&s.clip.channels==2&&s.spatialBlend==1&&s.outputAudioMixerGroup==SFX_Player.instance.defaultMixerGroup).ToArray();
                Pass(weakAudio.Length!=0,"Weak hit did not use its configured impact sound");
            }
            yield return new WaitUntil(Visible);
            var restored=Next(first);
            Pass(restored!=null&&restored.Normal==first.Normal,"Restored weak spot was not the same serialized presentation");
            Pass(Hit(restored.Point)&&Present(),"Restored weak shot did not repair the same wall");
            Pass(piece.Health<425&&!piece.IsRepairing,"Restored weak-wall repair was not final");
            _result="PASS native weak spot repair: "+checks+" checks";
        }finally{
            // The snapshot's clock is moved to the current time so that restoring the pieces does
            // not rewind the world time. Visuals are reconciled only if the snapshot actually
            // applied.
            session.ResetWeakSpots();snapshot.Now=world.Now;
            if(world.ApplySnapshot(snapshot,out _))session.Reconcile();
        }
    }

    /// <summary>
    /// Renders the marker, decodes the saved image, and measures the bounding box of cyan-like
    /// pixels (green at least 110, green and blue well above red). A box from x 100 to 111 gives a
    /// width of 12. If no pixel matches, the result is zero.
    /// </summary>
    private static Vector2Int CaptureMarkerSize(GameObject effect,Vector3 point,Vector3 view,string label){
        Capture(null,effect,point,view,label);
        // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
        // image.
        var pixels=new Texture2D(2,2,TextureFormat.RGB24,false);
        try{
            if(!pixels.LoadImage(File.ReadAllBytes(ChestValidationCapture.CapturePath(label))))throw new InvalidDataException("Cannot decode the rendered weak point");
            int minX=pixels.width,maxX=-1,minY=pixels.height,maxY=-1;
            var colors=pixels.GetPixels32();
            for(int y=0;y<pixels.height;y++)for(int x=0;x<pixels.width;x++){var c=colors[y*pixels.width+x];if(c.g>=110&&c.g-c.r>=40&&c.b-c.r>=45){minX=Mathf.Min(x,minX);maxX=Mathf.Max(x,maxX);minY=Mathf.Min(y,minY);maxY=Mathf.Max(y,maxY);}}
            return maxX<0?Vector2Int.zero:new Vector2Int(maxX-minX+1,maxY-minY+1);
        }finally{Object.Destroy(pixels);}
    }

    private static int Capture(GameObject wall,GameObject effect,Vector3 point,Vector3 view,string label){
        // Each renderer's object is stored with its original layer so the finally block can put it
        // back.
        var nodes=(wall!=null?wall.GetComponentsInChildren<Renderer>():System.Array.Empty<Renderer>())
            .Concat(effect.GetComponentsInChildren<Renderer>()).Select(r=>r.gameObject).Distinct().Select(node=>(node,node.layer)).ToArray();
        try{
            // Layer 31 matches the int.MinValue culling mask passed below, because only bit 31 is
            // set.
            foreach(var (node,_) in nodes)node.layer=31;
            return ChestValidationCapture.Run(effect,label,wall!=null?view+Vector3.up*.1f:view,3,720,500,2.35f,int.MinValue,new Bounds(point,new Vector3(.85f,.85f,.85f)));
        }finally{foreach(var (node,layer) in nodes)if(node!=null)node.layer=layer;}
    }

    /// <summary>
    /// Renders a fixed offscreen view each frame and appends raw RGB24 frames of 960x540, which is
    /// 1,555,200 bytes each, to a .rgb file. Frame counts how many frames have been written so far.
    /// </summary>
    private sealed class ImpactRecording:System.IDisposable{
        private const int Width=960,Height=540,Layer=31;
        private readonly GameObject _wall;
        /// <summary>
        /// The root owns the camera and light, and destroying it in Dispose removes both.
        /// </summary>
        private readonly GameObject _root=new GameObject("Private weak spot recording camera");
        private readonly Camera _camera;
        private readonly RenderTexture _target;
        private readonly Texture2D _pixels=new Texture2D(Width,Height,TextureFormat.RGB24,false);
        private readonly RenderPipeline.StandardRequest _request;
        private readonly System.Action _restoreBlink;
        private readonly FileStream _stream;
        private byte[] _previous;
        private bool _disposed;
        internal string Path{get;}
        internal int Frame{get;private set;}
        internal int Repeated{get;private set;}
        internal ImpactRecording(GameObject wall,Vector3 point,Vector3 normal){
            _wall=wall;
            _camera=ChestValidationCapture.StudioCamera(_root);
            // The int.MinValue culling mask shows only layer 31, where Sample moves the recorded
            // objects.
            _camera.aspect=16/9f;_camera.orthographic=false;_camera.fieldOfView=43;_camera.cullingMask=int.MinValue;_camera.useOcclusionCulling=false;
            _camera.clearFlags=CameraClearFlags.SolidColor;_camera.backgroundColor=new Color(.035f,.045f,.06f);
            // The camera is placed 3.1 units out along the normal, tilted slightly upward, looking
            // back at the point.
            _camera.transform.position=point+(normal+Vector3.up*.15f).normalized*3.1f;
            _camera.transform.LookAt(point);
            var light=_root.AddComponent<Light>();light.type=LightType.Directional;light.intensity=1.1f;light.cullingMask=int.MinValue;
            _target=RenderTexture.GetTemporary(Width,Height,24,RenderTextureFormat.ARGB32);
            _request=new RenderPipeline.StandardRequest{destination=_target};
            // A throwing constructor never reaches the caller's using, so resources are released
            // here first.
            if(!RenderPipeline.SupportsRenderRequest(_camera,_request)){Dispose();throw new System.InvalidOperationException("Native offscreen recording unavailable");}
            try{
                Path=System.IO.Path.ChangeExtension(ChestValidationCapture.CapturePath("weak-spot-"+System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")),".rgb");
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                // CreateNew fails instead of overwriting, and the millisecond timestamp keeps
                // names distinct.
                _stream=new FileStream(Path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
                _restoreBlink=ChestValidationCapture.DisableEyeBlink();
            }catch{Dispose();throw;}
        }
        /// <summary>
        /// Requests for an earlier frame are ignored. Gaps are filled by repeating the previous
        /// frame, or the current one if none exists yet. For example, Frame 3 and frame 5 write two
        /// repeats and then the new frame, leaving Frame at 6 and Repeated up by 2.
        /// </summary>
        internal void Sample(int frame,WeakSpotPresentation marker,WeakSpotPresentation impact){
            if(frame<Frame)return;
            var nodes=new[]{_wall,marker!=null?marker.gameObject:null,impact!=null?impact.gameObject:null}.Where(root=>root!=null)
                .SelectMany(root=>root.GetComponentsInChildren<Renderer>()).Select(r=>r.gameObject).Distinct().Select(node=>(node,node.layer)).ToArray();
            // The active render texture is saved because ReadPixels reads from
            // RenderTexture.active.
            var previous=RenderTexture.active;
            try{
                foreach(var (node,_) in nodes)node.layer=Layer;
                RenderPipeline.SubmitRenderRequest(_camera,_request);
                RenderTexture.active=_target;_pixels.ReadPixels(new Rect(0,0,Width,Height),0,0,false);
                var frameBytes=_pixels.GetRawTextureData();
                while(Frame<frame){_stream.Write(_previous??frameBytes,0,frameBytes.Length);Frame++;Repeated++;}
                _stream.Write(frameBytes,0,frameBytes.Length);_previous=frameBytes;Frame++;
            }finally{RenderTexture.active=previous;foreach(var (node,layer) in nodes)if(node!=null)node.layer=layer;}
        }
        public void Dispose(){
            // The guard makes Dispose safe to call twice, which matters because the constructor's
            // failure paths also call it.
            if(_disposed)return;_disposed=true;
            _stream?.Dispose();_restoreBlink?.Invoke();
            if(_target!=null)RenderTexture.ReleaseTemporary(_target);
            Object.Destroy(_pixels);Object.Destroy(_root);
        }
    }
}}
