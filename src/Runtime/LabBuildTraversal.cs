/*
 * Runs an automated test that drives the local player's own movement, jumping and collision
 * through a course of build pieces in an offline Airport scene and reports PASS or FAIL through a
 * shared result string. Start checks the scene and session, then starts Observe around RunMatrix,
 * which calls Run for each frame-rate cap and turn direction. While a course runs, a Harmony
 * postfix on CharacterInput.Sample calls Drive, which reads the static target and flags that Run
 * sets. Run places each floor and ramp through session requests while the player is in motion. Its
 * finally block puts back the player's pose and the world snapshot, so each course starts from the
 * same state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace PeakFortnite.Runtime
{
    internal static class LabBuildTraversal
    {
        /// <summary>
        /// Harmony owner id, used both to patch and to remove only this class's postfix from
        /// CharacterInput.Sample.
        /// </summary>
        const string PatchId = "peakfortnite.lab.traversal";
        const int Turns = 3;
        /// <summary>
        /// Indexed by rotation quarter-turn 0..3, going clockwise seen from above, so that adding 1
        /// turns right and subtracting 1 turns left.
        /// </summary>
        static readonly Vector3[] Headings =
        {
            Vector3.forward,
            Vector3.right,
            Vector3.back,
            Vector3.left
        };
        /// <summary>
        /// State shared between Run, which writes it, and the Drive postfix, which reads it every
        /// input sample; _player also marks whose input Drive may override.
        /// </summary>
        static Character _player;
        static Vector3 _target;
        static bool _moving;
        static bool _jump;
        /// <summary>
        /// Null until Start runs, "PENDING" while a matrix is running, then a PASS or FAIL report
        /// read by Probe.
        /// </summary>
        static string _result;

        /// <summary>
        /// Returns at once; the result arrives later through Probe. Seeing "PENDING" rejects a
        /// second start while one is running, and an empty world with no pieces is required because
        /// the check after each course expects zero pieces.
        /// </summary>
        internal static string Start(MonoBehaviour owner,BuildSession session,BuilderController controller)
        {
            LabAudioSilence.Validate();
            if(_result=="PENDING"||!Application.isBatchMode||SceneManager.GetActiveScene().name!="Airport"||
                !BuilderController.PlayerReady()||!session.Initialized||!session.Network.IsAuthority||
                session.World.Pieces.Count!=0||
                (session.Network.InRoom&&!PhotonNetwork.OfflineMode))
                throw new InvalidOperationException(
                    "A fresh private offline Airport with a ready local player is required");
            _result="PENDING";
            owner.StartCoroutine(Observe(RunMatrix(session,controller)));
            return "STARTED native build traversal";
        }

        internal static string Probe()
            { return _result??"FAIL traversal was not started"; }

        /// <summary>
        /// Steps the wrapped coroutine by hand so that an exception from any nested step, including
        /// Require in Run, becomes a FAIL result instead of escaping into Unity. The exception also
        /// runs the iterator's finally blocks, so frame-rate and world restoration still happen.
        /// </summary>
        static IEnumerator Observe(IEnumerator course)
        {
            try
            {
                while(true)
                {
                    bool more;
                    try
                    {
                        more=course.MoveNext();
                    }
                    catch(Exception error)
                    {
                        _result="FAIL traversal: "+error.Message;
                        more=false;
                    }
                    if(!more) yield break;
                    yield return course.Current;
                }
            }
            finally
            {
                (course as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Harmony postfix: the parameter names __instance and __0 bind to the patched instance and
        /// its first argument. It only acts when that argument is true and the input belongs to the
        /// player under test.
        /// </summary>
        static void Drive(CharacterInput __instance,bool __0)
        {
            if(!_moving||!__0||_player==null||__instance!=_player.input)
                return;
            // Only horizontal offset matters. Yaw comes from Atan2(x,z) in degrees, so a target
            // straight along +x gives 90 and one along +z gives 0.
            Vector3 direction=(_target-_player.Center);
            direction.y=0f;
            _player.data.lookValues=new Vector2(Mathf.Atan2(direction.x,direction.z)*
                Mathf.Rad2Deg,0f);
            __instance.lookInput=Vector2.zero;
            // Holds forward until the player is within about 0.16 m (the square root of 0.025) of
            // the target horizontally, so the player stops on the target instead of circling it.
            __instance.movementInput=direction.sqrMagnitude>0.025f?
                Vector2.up:Vector2.zero;
            if(_jump)
            {
                // Once the game reports a charging or active jump, the request is used up and
                // cleared, so only one jump fires per request.
                if(_player.data.chargingJump||_player.data.isJumping)
                { _jump=false; return; }
                // Presses jump only when grounded within the last 0.2 s, at least 0.3 s after the
                // last jump, and with a jump left; otherwise it waits for a later sample.
                if(_player.data.sinceGrounded<=0.2f&&
                   _player.data.sinceJump>=0.3f&&
                   _player.data.jumpsRemaining>0)
                    __instance.jumpWasPressed=true;
            }
        }

        /// <summary>
        /// Runs four courses: caps 144 and 60, each turning right and then left. Each course must
        /// leave no pieces or visuals behind before the next starts. The caller's frame-rate cap is
        /// put back even on failure.
        /// </summary>
        static IEnumerator RunMatrix(BuildSession session,BuilderController controller)
        {
            var results=new List<string>();
            int originalCap=Application.targetFrameRate;
            try
            {
                foreach(int cap in new[]{144,60})
                {
                    Application.targetFrameRate=cap;
                    foreach(int turn in new[]{1,-1})
                    {
                        // Disposing Run's iterator runs its finally block even if this loop stops
                        // early or throws.
                        using(IDisposable cleanup=(IDisposable)Run(
                            session,controller,turn,cap,results))
                        {
                            IEnumerator course=(IEnumerator)cleanup;
                            while(course.MoveNext()) yield return course.Current;
                            if(session.World.Pieces.Count!=0||
                               session.Visuals.Count!=0)
                                throw new InvalidOperationException(
                                    "Traversal left test geometry after restoring its snapshot");
                            yield return null;
                        }
                    }
                }
                _result="PASS native traversal: four courses of three "+
                    "consecutive 90-degree turns, 24 host-placed pieces with "+
                    "native jumps and source collision.\n"+string.Join("\n",results);
            }
            finally
            {
                Application.targetFrameRate=originalCap;
            }
        }

        /// <summary>
        /// Runs one course: it finds a spot where the whole course fits and is clear, moves the
        /// player there, then climbs a first ramp and three jump-floor-turn cycles. The result line
        /// is appended to results.
        /// </summary>
        static IEnumerator Run(BuildSession session,BuilderController controller,
            int turnDirection,int cap,List<string> results)
        {
            string direction=turnDirection==1?"right":"left";
            var player=Character.localCharacter;
            Vector3 originalPosition=player.Center;
            Vector2 originalLook=player.data.lookValues;
            var origin=session.Origin;
            int actor=session.Network.LocalActor;
            var snapshot=session.World.Snapshot();
            var bodies=player.refs.ragdoll.partList
                .Select(part=>part.Rig).Distinct().ToArray();
            var bodyPositions=bodies.Select(rig=>rig.position).ToArray();
            var bodyVelocities=bodies.Select(rig=>rig.linearVelocity).ToArray();
            // Headings for the approach plus each turn. For turnDirection 1 the rotations are
            // 0,1,2,3 (forward, right, back, left); for -1, (4-i)%4 gives 0,3,2,1 (forward, left,
            // back, right).
            int[] rotations=Enumerable.Range(0,Turns+1)
                .Select(index=>(4+turnDirection*index)%4).ToArray();
            var headings=rotations.Select(rotation=>Headings[rotation]).ToArray();
            // Failures include the course, cap, player offset from the origin, ground state and
            // the session notice, to show where the run stopped.
            void Require(bool ok,string message)
            {
                if(!ok) throw new InvalidOperationException(
                    $"{direction} course at cap {cap}: {message}. "+
                    $"Player at {(player.Center-origin).ToString("F2")}, "+
                    $"grounded={player.data.isGrounded}, jumping={player.data.isJumping}. "+
                    session.Notice);
            }
            // True when the player is at least reach past the piece center along heading, above a
            // fixed height over that center, and standing on the piece with that id.
            bool Climbing(int id,Vector3 center,Vector3 heading,float reach)
            {
                return Vector3.Dot(player.Center-center,heading)>=reach&&
                    player.Center.y>=center.y+2.4959998f&&OnPiece(player,id);
            }

            var harmony=new Harmony(PatchId);
            var sample=AccessTools.Method(typeof(CharacterInput),"Sample");
            try
            {
                controller.StowTools();
                _player=player;
                harmony.Patch(sample,postfix:new HarmonyMethod(
                    AccessTools.Method(typeof(LabBuildTraversal),"Drive")));
                // Grid indices of the player's cell, using 5.12 units per cell; for example an x
                // offset of 12.0 gives 12/5.12 = 2.34, floored to 2.
                int x=Mathf.FloorToInt((originalPosition.x-origin.x)/5.12f);
                int z=Mathf.FloorToInt((originalPosition.z-origin.z)/5.12f);
                PieceSpec approach=null;
                PieceSpec[] floors=null;
                PieceSpec[] turnRamps=null;
                var terrainOffset=Vector3.zero;
                // Searches 7 by 8 cells around the player, nearest first by grid distance to the
                // cell two steps ahead in z, and takes the first one where the entire course can
                // be built.
                foreach(var local in Enumerable.Range(-3,7)
                    .SelectMany(dx=>Enumerable.Range(-2,8),
                        (dx,dz)=>new{dx,dz})
                    .OrderBy(a=>Mathf.Abs(a.dx)+Mathf.Abs(a.dz-2))
                    .Select(a=>new GridCell(x+a.dx,0,z+a.dz)))
                {
                    var candidate=new PieceSpec(local,PieceKind.Ramp,0,
                        BuildMaterial.Wood,-1,true);
                    // The approach ramp must rest on terrain, and a downward ray must hit terrain
                    // near its top end within 1.7 units.
                    if(!session.TerrainGrounded(candidate)) continue;
                    var roof=origin+PieceVisuals.CellPosition(local)+
                        new Vector3(2.56f,.3f,-.65f);
                    if(!Physics.Raycast(roof+Vector3.up,Vector3.down,1.7f,
                        BuildSession.TerrainMask,QueryTriggerInteraction.Ignore))
                        continue;
                    // A scratch world with the session's options checks that every piece of the
                    // course can be placed without touching the real world.
                    var world=new BuildWorld(session.World.Options);
                    if(!world.TryPlace(actor,candidate,out _,out _)) continue;
                    var floorSpecs=new PieceSpec[Turns];
                    var rampSpecs=new PieceSpec[Turns];
                    var cell=local;
                    var point=roof+Vector3.up;
                    bool clearCourse=true;
                    for(int course=0;course<Turns;course++)
                    {
                        // Each landing floor is one cell further along the current heading and one
                        // level up. The turn ramp sits next to it along the next heading at the
                        // floor's level.
                        var floor=Ahead(cell,headings[course],1);
                        cell=Ahead(floor,headings[course+1],0);
                        var landing=new PieceSpec(floor,PieceKind.Floor,0,
                            BuildMaterial.Wood,-1,false);
                        var ramp=new PieceSpec(cell,PieceKind.Ramp,
                            rotations[course+1],BuildMaterial.Wood,-1,false);
                        var from=Center(origin,floor)+Vector3.up*1.1f;
                        var to=Center(origin,cell)+
                            headings[course+1]*1.7919999f+Vector3.up*4.364f;
                        // Linecasts from the previous waypoint to the landing and from the landing
                        // to the top of the new ramp reject courses that pass through obstacles.
                        if(Physics.Linecast(point,from,Physics.AllLayers,
                               QueryTriggerInteraction.Ignore)||
                           Physics.Linecast(from,to,Physics.AllLayers,
                               QueryTriggerInteraction.Ignore)||
                           !world.TryPlace(actor,landing,out _,out _)||
                           !world.TryPlace(actor,ramp,out _,out _)) { clearCourse=false; break; }
                        floorSpecs[course]=landing;
                        rampSpecs[course]=ramp;
                        point=to;
                    }
                    if(!clearCourse) continue;
                    approach=candidate;
                    floors=floorSpecs;
                    turnRamps=rampSpecs;
                    // The player's new x/z is the approach ramp's top point, and the height is
                    // kept; the body loop below moves every rig by this offset minus the original
                    // center.
                    terrainOffset=new Vector3(roof.x,originalPosition.y,roof.z);
                    break;
                }
                Require(approach!=null,
                    "No grounded Airport course with room for four ramps and three landings");
                for(int index=0;index<bodies.Length;index++)
                {
                    bodies[index].position=bodyPositions[index]+terrainOffset-
                        originalPosition;
                    // Both rigidbody and transform are set, and SyncTransforms then makes the
                    // raycasts and collisions of this step see the move.
                    bodies[index].transform.position=bodies[index].position;
                    bodies[index].linearVelocity=Vector3.zero;
                }
                Physics.SyncTransforms();
                // The approach ramp goes straight into the session world; the floors and turn
                // ramps later go through session.Request.
                Require(session.World.TryPlace(actor,approach,out BuildPiece approachPiece,out string placeError),
                    "Grounded approach ramp rejected: "+placeError);
                session.Reconcile();
                yield return new WaitForSeconds(.35f);

                _moving=true;
                // Real time and frame count are taken here so the achieved frame rate can be
                // reported per course.
                double first=Time.realtimeSinceStartupAsDouble;
                int frame=Time.frameCount;
                var heights=new float[Turns];
                var current=approach;
                int activeRampId=approachPiece.Id;
                for(int index=0;index<Turns;index++)
                {
                    var currentCenter=Center(origin,current.Cell);
                    var floor=floors[index];
                    var turnRamp=turnRamps[index];
                    _target=Center(origin,floor.Cell);
                    double approachDeadline=
                        Time.realtimeSinceStartupAsDouble+9.0;
                    // Waits up to 9 s for the player to climb the current ramp, and for the last
                    // jump to be at least 0.3 s old, so Drive may press jump again.
                    while(!(Climbing(activeRampId,currentCenter,headings[index],1.024f)&&
                            player.data.sinceJump>=0.3f)&&
                          Time.realtimeSinceStartupAsDouble<approachDeadline)
                        yield return null;
                    Require(Climbing(activeRampId,currentCenter,headings[index],1.024f)&&
                        player.data.sinceJump>=0.3f,
                        $"Native movement did not climb the source ramp at {current.Cell}");

                    _jump=true;
                    double jumpDeadline=Time.realtimeSinceStartupAsDouble+1.0;
                    while(!player.data.isJumping&&
                          Time.realtimeSinceStartupAsDouble<jumpDeadline)
                        yield return null;
                    Require(player.data.isJumping,
                        $"Native jump {index+1} did not start on the source ramp {current.Cell}; "+
                        $"pending={_jump}, charging={player.data.chargingJump}, "+
                        $"remaining={player.data.jumpsRemaining}, "+
                        $"since ground/jump={player.data.sinceGrounded:F2}/{player.data.sinceJump:F2}s");
                    _jump=false;
                    heights[index]=player.Center.y-origin.y;

                    // The next id is read before the request, so the piece this request creates
                    // can be found by id.
                    int floorId=session.World.Snapshot().NextId;
                    Require(session.Request(new BuildCommand{Op="place",Spec=floor}),
                        "Floor request failed during the jump");
                    double floorDeadline=Time.realtimeSinceStartupAsDouble+1.0;
                    // The floor must commit within 1 s, while the player is still in the air from
                    // the jump.
                    while(!session.World.Pieces.ContainsKey(floorId)&&
                          Time.realtimeSinceStartupAsDouble<floorDeadline)
                        yield return null;
                    Require(session.World.Pieces.TryGetValue(floorId,out BuildPiece floorPiece)&&
                        PieceGeometry.Matches(floorPiece,floor,0),
                        "Floor did not commit during the jump");
                    double landingDeadline=Time.realtimeSinceStartupAsDouble+4.0;
                    while(!OnPiece(player,floorId)&&
                          Time.realtimeSinceStartupAsDouble<landingDeadline)
                        yield return null;
                    Require(OnPiece(player,floorId),"Player did not land on the newly placed floor");

                    var turnCenter=Center(origin,turnRamp.Cell);
                    // Steers to a point 1.8944 units past the turn ramp center along the new
                    // heading, so the player turns and walks up the ramp.
                    _target=turnCenter+headings[index+1]*1.8944f;
                    int turnId=session.World.Snapshot().NextId;
                    Require(session.Request(new BuildCommand{Op="place",Spec=turnRamp}),
                        "Turning ramp request failed");
                    double turnDeadline=Time.realtimeSinceStartupAsDouble+7.0;
                    // The ramp is requested after landing, and up to 7 s are allowed to commit it
                    // and climb past 0.9216 units along the new heading.
                    while(!Climbing(turnId,turnCenter,headings[index+1],.92160004f)&&
                          Time.realtimeSinceStartupAsDouble<turnDeadline)
                        yield return null;
                    Require(session.World.Pieces.TryGetValue(turnId,out BuildPiece turnPiece)&&
                        PieceGeometry.Matches(turnPiece,turnRamp,0),
                        "Turning ramp did not commit");
                    Require(Climbing(turnId,turnCenter,headings[index+1],.92160004f),
                        "Player did not climb the new ramp after the turn");
                    current=turnRamp;
                    activeRampId=turnId;
                }
                double elapsed=Time.realtimeSinceStartupAsDouble-first;
                // Frames per real second over the whole course, for example 540 frames in 9.0 s
                // gives 60.0.
                double measured=(Time.frameCount-frame)/elapsed;
                results.Add($"{direction} at {cap} FPS cap ({measured:F1} measured), "+
                    $"jump heights {string.Join(", ",heights.Select(h=>h.ToString("F2")))} m; "+
                    "all three landings and ramps climbed.");
            }
            finally
            {
                // Clears the Drive state first, so the postfix stops steering before it is removed
                // and the player is put back.
                _moving=false;
                _jump=false;
                _player=null;
                harmony.Unpatch(sample,HarmonyPatchType.Postfix,PatchId);
                player.data.lookValues=originalLook;
                for(int index=0;index<bodies.Length;index++)
                {
                    bodies[index].position=bodyPositions[index];
                    bodies[index].transform.position=bodyPositions[index];
                    bodies[index].linearVelocity=bodyVelocities[index];
                }
                // The snapshot takes the world's current time, so only the pieces go back to their
                // earlier state.
                snapshot.Now=session.World.Now;
                // Restoring the snapshot removes every piece this course placed; RunMatrix then
                // checks that pieces and visuals are empty.
                if(!session.World.ApplySnapshot(snapshot,out string restoreError))
                    throw new InvalidOperationException(
                        "Could not restore the traversal world: "+restoreError);
                session.Reconcile();
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Moves one cell along an axis heading, since each heading has components of -1, 0 or 1,
        /// and adds rise to the level.
        /// </summary>
        static GridCell Ahead(GridCell cell,Vector3 heading,int rise)
            { return new GridCell(cell.X+(int)heading.x,cell.Y+rise,cell.Z+(int)heading.z); }
        /// <summary>
        /// Horizontal center of a cell: its corner position plus half of the 5.12 cell size in x
        /// and z.
        /// </summary>
        static Vector3 Center(Vector3 origin,GridCell cell)
            { return origin+PieceVisuals.CellPosition(cell)+new Vector3(2.56f,0f,2.56f); }
        /// <summary>
        /// True only when the player is grounded and a 2-unit downward terrain ray hits a collider
        /// whose parent tag has this piece id. A collider without a tag gives false.
        /// </summary>
        static bool OnPiece(Character player,int id)
        {
            if(!player.data.isGrounded||!Physics.Raycast(player.Center,Vector3.down,
                out RaycastHit hit,2f,BuildSession.TerrainMask,QueryTriggerInteraction.Ignore))
                return false;
            return hit.collider.GetComponentInParent<BuildPieceTag>()?.PieceId==id;
        }
    }
}
