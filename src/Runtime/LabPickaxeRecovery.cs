/*
 * Runs a scripted lab check of the two-handed pickaxe combo in the offline Airport scene and
 * reports the outcome through a static result string. Start checks preconditions, marks the result
 * pending and launches Run inside Observe, which turns any thrown exception into a FAIL result.
 * Run warps the scout onto a temporary runway and drives synthetic keyboard input for a standing
 * combo and then a walking combo. PrepareFrame records grip, camera, head and hit-point
 * measurements for each captured frame into CSV rows, and threshold checks run after the capture
 * finishes. Run's finally block restores the camera, bindings, keys, outfit and position, and
 * Probe reads the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using Zorro.Core;
namespace PeakFortnite.Runtime;
internal static class LabPickaxeRecovery
{
    /// <summary>
    /// Clip names compared with ToolPoseRig.ActiveClip to confirm the ready pose and the first
    /// swing clip.
    /// </summary>
    const string Idle="M_Melee_TwoHanded", Swing="TwoHanded_Loop_Swing1_InMotion_120fps";
    /// <summary>
    /// Null before any run, "PENDING" while Run is active, then the final PASS, CAPTURED or FAIL
    /// text.
    /// </summary>
    static string? _result;
    /// <summary>
    /// Read by OutwardExampleOffset; set only for the duration of a run started with
    /// outwardExample, and cleared in Run's finally.
    /// </summary>
    static bool _outwardExample;
    /// <summary>
    /// Returns at once; the real outcome arrives later through Probe. The flags choose the camera
    /// framing, the outfit, the capture name and which thresholds apply.
    /// </summary>
    internal static string Start(MonoBehaviour owner,BuildSession session,BuilderController controller,bool comparison=false,bool outwardExample=false,string? outfit=null,bool side=false)
    {
        LabAudioSilence.Validate();
        // The pending check makes a second call during a run throw instead of starting overlapping
        // coroutines; a failed precondition leaves the previous result untouched.
        if(_result=="PENDING" || SceneManager.GetActiveScene().name!="Airport" || !PhotonNetwork.OfflineMode || !session.Network.IsAuthority || !BuilderController.PlayerReady() || Keyboard.current==null)throw new InvalidOperationException("Pickaxe recovery requires the private offline Airport and lab keyboard");
        _result="PENDING";
        // Observe wraps Run so an exception thrown between yields becomes the stored result
        // instead of escaping into Unity's coroutine runner.
        owner.StartCoroutine(Observe(Run(owner,controller,comparison,outwardExample,outfit,side)));
        return "STARTED native standing and walking pickaxe recovery";
    }
    internal static string Probe()=>_result??"FAIL native pickaxe recovery was not started";
    // Identity outside the brief example; both swings sweep outward and home.
    internal static Vector3 OutwardExampleOffset(MeleeComboClock combo,Quaternion body)
    {
        // Returns zero outside example runs, so callers can add the offset unconditionally.
        if(!_outwardExample || combo==null)return Vector3.zero;
        // Ease maps the combo age within a window onto 0..1 with smoothing; for example, age .1475
        // in the window .065 to .23 gives an InverseLerp of .5, which SmoothStep leaves at .5.
        float age=combo.Age(Time.unscaledTime);float Ease(float from,float to)=>Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(from,to,age));
        Vector3 left=new(-.34f,0,.10f),right=new(.26f,0,.12f);
        // Variant 1 grows from zero to the left offset, variant 2 crosses from left to right, and
        // recovery fades the variant's end offset back to zero over the first .27 s.
        if(combo.Swinging && combo.Variant==1)return body*left*Ease(.065f,.23f);
        if(combo.Swinging)return body*Vector3.Lerp(left,right,Ease(.08f,.21f));
        if(combo.Recovering)return body*(combo.Variant==1?left:right)*(1-Ease(0,.27f));
        return Vector3.zero;
    }
    /// <summary>
    /// Steps the inner enumerator by hand because a yield cannot sit inside a try with a catch; the
    /// exception is recorded as FAIL and the coroutine ends, with the using disposing Run.
    /// </summary>
    static IEnumerator Observe(IEnumerator run)
    {
        using((IDisposable)run)
            while(true)
            {
                try{if(!run.MoveNext())break;}
                catch(Exception exception){_result="FAIL native pickaxe recovery: "+exception;break;}
                yield return run.Current;
            }
    }
    /// <summary>
    /// Applies a named native outfit and returns an action that reapplies the player's stored
    /// customization. The fit is found by the name "Fit_" plus outfit, and success is confirmed by
    /// comparing the main renderer mesh; on any failure the native data is reapplied before
    /// rethrowing.
    /// </summary>
    static Action PreviewOutfit(Character scout,string outfit)
    {
        var custom=scout.refs.customization;var fits=Singleton<Customization>.Instance.fits;
        int fit=Array.FindIndex(fits,option=>option!=null && option.name=="Fit_"+outfit);
        if(fit<0)throw new InvalidOperationException("Missing native outfit: "+outfit);
        var service=GameHandler.GetService<PersistentPlayerDataService>();var native=service.GetPlayerData(scout.photonView.Owner??PhotonNetwork.LocalPlayer);
        // The JSON round trip yields a separate copy, so changing currentOutfit does not touch the
        // native customizationData.
        var alternate=new PersistentPlayerData{customizationData=JsonUtility.FromJson<CharacterCustomizationData>(JsonUtility.ToJson(native.customizationData))};
        alternate.customizationData.currentOutfit=fit;
        // Binds CharacterCustomization's non-public OnPlayerDataChange to this scout's instance so
        // the same delegate can apply both the alternate and the native data.
        var apply=(Action<PersistentPlayerData>)HarmonyLib.AccessTools.Method(typeof(CharacterCustomization),"OnPlayerDataChange").CreateDelegate(typeof(Action<PersistentPlayerData>),custom);
        try{apply(alternate);if(custom.refs.mainRenderer.sharedMesh!=fits[fit].fitMesh)throw new InvalidOperationException("Native outfit mesh did not apply: "+outfit);}
        catch{apply(native);throw;}
        return()=>apply(native);
    }
    /// <summary>
    /// Drives the whole check as a coroutine: setup, two PressSwing sequences under capture,
    /// evidence checks, then restoration in finally whether or not a step threw.
    /// </summary>
    static IEnumerator<object?>Run(MonoBehaviour owner,BuilderController controller,bool comparison,bool outwardExample,string? outfit,bool side)
    {
        // Physically pressed keys are remembered because Hold replaces the whole keyboard state;
        // finally queues them back.
        var scout=Character.localCharacter;var camera=MainCamera.instance.GetComponent<Camera>();var keyboard=Keyboard.current!;var heldKeys=keyboard.allKeys.Where(key=>key.isPressed).Select(key=>key.keyCode).ToArray();
        // The swing map's overrides are saved as JSON so the temporary J binding can be undone
        // exactly.
        var swing=BuildBindings.GetAction("Fortnite_Swing");var oldOverrides=swing.actionMap.SaveBindingOverridesAsJson();
        var combo=controller.PickaxeCombo;var oldLook=scout.data.lookValues;var oldThird=ToolCameraRig.ThirdPersonEnabled;var oldOrbit=ToolCameraRig.LabOrbitYaw;
        var oldShoulder=ToolCameraRig.ShoulderOffset;var oldCenter=scout.Center;GameObject? runway=null;Action? restoreVariant=null;Transform? model=null;bool walking=false;
        // The expected camera angle is 75 degrees for the side view and 0 otherwise; minimum and
        // maximum accumulators start at extremes so the first sample replaces them.
        float maxError=0,minimumRightAlignment=1,minimumClearance=float.PositiveInfinity,maximumWristRoll=0,largestAxeStep=0,expectedCameraAngle=side?75:0,largestCameraError=0;
        float largestHeadTravel=0,largestHeadTurn=0,largestCollarError=0;int fewestHeadMeshes=int.MaxValue;Quaternion? previousAxe=null;Vector3 previousOrigin=default,previousBody=default,previousShaft=default,previousPoint=default;
        int previousStrikeSequence=0;float previousStrikeAge=0,previousScale=0,largestOriginStep=0,largestScaleStep=0;
        // phases and headSwingPhases are sets, so repeated frames add nothing; the final checks
        // expect six and four distinct entries.
        int validSamples=0,missingSamples=0;string? firstGripFailure=null;var phases=new HashSet<(bool walking,MeleePhase phase)>();var headSwingPhases=new HashSet<(bool walking,int variant)>();
        // One entry per (walking, variant); a later threshold crossing for the same key overwrites
        // the earlier one.
        var hitLeads=new Dictionary<(bool walking,int variant),(float first,float second,float contactTravel,float lead)>();
        // The header order must match the interpolated row written at the end of PrepareFrame.
        var rows=new List<string>{"frame,realtime_s,walking,grounded,move_input,sequence,phase,phase_age_s,clip,grip_error_m,left_x,left_y,left_z,right_x,right_y,right_z,axe_qx,axe_qy,axe_qz,axe_qw,right_forearm_alignment,right_wrist_roll_deg,body_clearance_m,axe_scale,body_relative_axe_step_m,torso_angle_deg,hip_drop_m,foot_error_m,camera_front_angle_deg,head_travel_m,head_turn_deg,head_mesh_count,collar_anchor_error_m,shaft_x,shaft_y,shaft_z,point_x,point_y,point_z,body_x,body_y,body_z,hit_point_lead_m"};
        try{
            _outwardExample=outwardExample;
            controller.StowTools();
            // The pose rig is released before the outfit mesh changes.
            if(outfit!=null){ToolPoseRig.Release();restoreVariant=PreviewOutfit(scout,outfit);}
            ToolCameraRig.ThirdPersonEnabled=true;swing.ApplyBindingOverride("<Keyboard>/j");
            // The runway sits 55, 18, 40 from the start, 1.4 below and 3 ahead of the warp point,
            // on the Map layer; SyncTransforms makes physics see it before the warp.
            var track=oldCenter+new Vector3(55,18,40);runway=GameObject.CreatePrimitive(PrimitiveType.Cube);runway.name="Private pickaxe comparison runway";runway.layer=LayerMask.NameToLayer("Map");runway.transform.SetPositionAndRotation(track+new Vector3(0,-1.4f,3),Quaternion.identity);runway.transform.localScale=new Vector3(12,.5f,20);Physics.SyncTransforms();
            // With the timeout ignored, the wait simply ends after 8 s, and the next line decides
            // whether landing succeeded.
            scout.photonView.RPC("WarpPlayerRPC",RpcTarget.All,track,false);yield return new WaitUntil(()=>!scout.warping && scout.data.isGrounded,TimeSpan.FromSeconds(8),()=>{},WaitTimeoutMode.Ignore);
            if(scout.warping || !scout.data.isGrounded)throw new InvalidOperationException("Scout did not land on the private runway");
            // Zero look values make the aim used for the camera angle point along world forward.
            scout.data.lookValues=Vector2.zero;yield return new WaitForSecondsRealtime(.2f);yield return WaitBriefly(()=>scout.data.isGrounded);
            controller.SelectPickaxe();yield return WaitBriefly(()=>combo.Phase==MeleePhase.Idle && ToolPoseRig.ActiveClip==Idle && ToolCameraRig.IsActive);
            if(comparison)ToolCameraRig.ShoulderOffset=new(0,.20f,-3);
            // Orbit yaw 180 frames the comparison view from the front; every other mode uses -105.
            ToolCameraRig.LabOrbitYaw=comparison && !side?180:-105;
            yield return new WaitForSecondsRealtime(.15f);
            model=GameObject.Find("Original mountaineer pickaxe (local visual)")?.transform;
            if(model==null || !ToolCameraRig.IsActive || combo.Phase!=MeleePhase.Idle)throw new InvalidOperationException("The native shoulder camera and original pickaxe did not become ready");
            // Queues a complete keyboard state: the listed keys are pressed and every other key is
            // released.
            void Hold(Key[] keys)=>InputSystem.QueueStateEvent(keyboard,new KeyboardState(keys));
            // Called by the capture for each frame it writes. Frames before the first swing
            // (Sequence 0) are skipped, so idle frames before input leave no rows.
            void PrepareFrame(int frame)
            {
                if(model==null || combo.Sequence==0)return;
                var clip=ToolPoseRig.ActiveClip;var grounded=scout.data.isGrounded;var moving=scout.input.movementInput.sqrMagnitude>.05f;
                bool valid=ToolPoseRig.MeasurePickaxeGrip(model,out var left,out var right,out float error);
                float rightAlignment=valid?ToolPoseRig.RightGripAlignment:0,wristRoll=valid?ToolPoseRig.RightWristRoll:180;
                float clearance=ToolPoseRig.PickaxeClearance(scout,model);
                var aim=Quaternion.Euler(0,scout.data.lookValues.x,0)*Vector3.forward;
                var toCamera=Vector3.ProjectOnPlane(camera.transform.position-ToolCameraRig.PivotPosition,Vector3.up);
                // A horizontal camera offset under .7 m (.49 squared) reports 180 degrees, which
                // fails the comparison framing check.
                float cameraAngle=toCamera.sqrMagnitude>=.49f?Vector3.Angle(aim,toCamera):180;
                float headTravel=ToolPoseRig.HeadTravel,headTurn=ToolPoseRig.HeadTurn,collarError=ToolPoseRig.CollarAnchorError;int headMeshes=ToolPoseRig.VisibleHeadMeshes;
                largestCameraError=Mathf.Max(largestCameraError,Mathf.Abs(cameraAngle-expectedCameraAngle));largestHeadTravel=Mathf.Max(largestHeadTravel,headTravel);
                largestHeadTurn=Mathf.Max(largestHeadTurn,headTurn);largestCollarError=Mathf.Max(largestCollarError,collarError);fewestHeadMeshes=Math.Min(fewestHeadMeshes,headMeshes);minimumClearance=Mathf.Min(minimumClearance,clearance);maximumWristRoll=Mathf.Max(maximumWristRoll,wristRoll);
                if(valid)
                {
                    maxError=Mathf.Max(maxError,error);minimumRightAlignment=Mathf.Min(minimumRightAlignment,rightAlignment);validSamples++;
                    // Phases count only when the scout is grounded and the movement input agrees
                    // with the walking flag, so frames still starting or stopping a walk are
                    // excluded.
                    if(grounded && walking==moving){phases.Add((walking,combo.Phase));if(combo.Phase==MeleePhase.Swing && headTravel>=.01f && headTurn>=1 && headMeshes>0)headSwingPhases.Add((walking,combo.Variant));}
                }
                else missingSamples++;
                // Only the first failure is kept: grip error over 2 mm, non-positive alignment or
                // wrist roll over 5 degrees; an invalid measurement also counts as a failure.
                if(!valid || error>.002f || rightAlignment<=0 || wristRoll>5)firstGripFailure??=$"frame {frame} {clip} at {combo.Age(Time.unscaledTime):F3} s, right forearm alignment {rightAlignment:F3}, wrist roll {wristRoll:F1}: {ToolPoseRig.Describe()}";
                var rotation=model.rotation;float scale=model.lossyScale.x;var position=model.position;var body=scout.Center;float age=combo.Age(Time.unscaledTime);
                bool hasHitLine=PickaxeTool.GetHeadPoints(model,out var point,out var toolTip);
                float? contactLead=null;
                if(hasHitLine && valid && grounded && walking==moving && combo.Phase==MeleePhase.Swing)
                {
                    float hitAge=SourceMeleeTiming.HitTime(combo.Variant);
                    // Detects consecutive qualifying frames in the same swing that straddle the
                    // variant's hit time; for example, previous age .18, current age .21 and hit
                    // time .20 give an interpolation of .667.
                    if(previousStrikeSequence==combo.Sequence && previousStrikeAge<hitAge && age>=hitAge)
                    {
                        // This is the body-relative movement of the head point between the two
                        // frames, so walking does not count as swing travel.
                        var displacement=point-body-(previousShaft-previousBody);
                        // Motion under 1 cm (1e-4 squared) has no reliable direction, so no lead
                        // is recorded.
                        if(displacement.sqrMagnitude>=1e-4f)
                        {
                            // The head-to-tip vector is interpolated to the hit time and projected
                            // on the travel direction; a positive lead means the tip points the
                            // way the head is moving.
                            var contact=Vector3.Lerp(previousPoint-previousShaft,toolTip-point,Mathf.InverseLerp(previousStrikeAge,age,hitAge));
                            contactLead=Vector3.Dot(contact,displacement.normalized);
                            hitLeads[(walking,combo.Variant)]=(previousStrikeAge,age,displacement.magnitude,contactLead.Value);
                        }
                    }
                    previousStrikeSequence=combo.Sequence;previousStrikeAge=age;previousShaft=point;previousPoint=toolTip;
                }
                else previousStrikeSequence=0;
                float bodyRelativeAxeStep=0;
                // Steps compare consecutive sampled frames; subtracting the body's movement keeps
                // walking from inflating the origin step.
                if(previousAxe.HasValue){largestAxeStep=Mathf.Max(largestAxeStep,Quaternion.Angle(previousAxe.Value,rotation));bodyRelativeAxeStep=(position-previousOrigin-(body-previousBody)).magnitude;largestOriginStep=Mathf.Max(largestOriginStep,bodyRelativeAxeStep);largestScaleStep=Mathf.Max(largestScaleStep,Mathf.Abs(scale-previousScale));}
                previousAxe=rotation;previousOrigin=position;previousBody=body;previousScale=scale;
                // Invariant formatting keeps decimal points regardless of locale; a null
                // contactLead leaves its column empty.
                rows.Add(FormattableString.Invariant($"{frame},{Time.realtimeSinceStartupAsDouble:F6},{walking},{grounded},{scout.input.movementInput.magnitude:F3},{combo.Sequence},{combo.Phase},{age:F6},{clip},{(valid?error:-1):F5},{left.x:F4},{left.y:F4},{left.z:F4},{right.x:F4},{right.y:F4},{right.z:F4},{rotation.x:F6},{rotation.y:F6},{rotation.z:F6},{rotation.w:F6},{rightAlignment:F4},{wristRoll:F2},{clearance:F5},{scale:F4},{bodyRelativeAxeStep:F4},{ToolPoseRig.RenderedTorsoAngle:F2},{ToolPoseRig.RenderedHipDrop:F5},{ToolPoseRig.RenderedFootError:F5},{cameraAngle:F3},{headTravel:F5},{headTurn:F2},{headMeshes},{collarError:F5},{point.x:F5},{point.y:F5},{point.z:F5},{toolTip.x:F5},{toolTip.y:F5},{toolTip.z:F5},{body.x:F5},{body.y:F5},{body.z:F5},{contactLead:F5}"));
            }
            // Taps J, plus W when walking, and holds it into the second swing, then releases it to
            // get the variant 2 recovery and idle. After recovery, walking must cover at least .55
            // m of horizontal travel and standing at most .18 m.
            IEnumerator<object?> PressSwing(bool move)
            {
                walking=move;
                var start=scout.Center;int before=combo.Sequence;
                Hold(move?new[]{Key.W,Key.J}:new[]{Key.J});
                yield return WaitBriefly(()=>combo.Sequence>before);
                if(combo.Sequence!=before+1 || combo.Phase!=MeleePhase.Swing || ToolPoseRig.ActiveClip!=Swing)throw new InvalidOperationException("One key tap did not start the original first swing");
                yield return WaitBriefly(()=>combo.Sequence>before+1);
                // J is released here so the second swing ends in its own recovery; W stays held
                // while walking.
                Hold(move?new[]{Key.W}:Array.Empty<Key>());
                if(combo.Sequence!=before+2 || combo.Phase!=MeleePhase.Swing || combo.Variant!=2)throw new InvalidOperationException("Held swing did not start the second swing");
                yield return WaitBriefly(()=>combo.Phase==MeleePhase.Recovery);
                if(combo.Phase!=MeleePhase.Recovery || combo.Variant!=2)throw new InvalidOperationException("Released swing did not select the second return to ready clip");
                yield return WaitBriefly(()=>combo.Phase==MeleePhase.Idle);
                if(combo.Sequence!=before+2 || combo.Phase!=MeleePhase.Idle || ToolPoseRig.ActiveClip!=Idle)throw new InvalidOperationException("Swing did not return to the original ready pose");
                float horizontal=Vector3.ProjectOnPlane(scout.Center-start,Vector3.up).magnitude;
                if(move?horizontal<.55f:horizontal>.18f)throw new InvalidOperationException($"Unexpected {(move?"walking":"standing")} travel {horizontal:F2} m");
                yield return new WaitForSecondsRealtime(.18f);
            }
            // The capture name reflects the mode, and the using disposes the capture when Run
            // exits by any path.
            using var capture=LabPickaxeCapture.Start(owner,camera,side?"pickaxe-strike-side":(outfit!=null?"pickaxe-outfit-"+outfit:(comparison?(outwardExample?"pickaxe-clearance-example":"pickaxe-clearance-control"):"pickaxe-side-standing-walking")),165,PrepareFrame);
            yield return WaitBriefly(()=>capture.FramesWritten>=9);
            // The nested enumerator is stepped by hand so its yields pass through this coroutine
            // and its exceptions reach Observe.
            using(var firstStep=PressSwing(false))while(firstStep.MoveNext())yield return firstStep.Current;
            // walking is set before W is held so the frames between the two combos are attributed
            // to the walking run.
            walking=true;Hold(new[]{Key.W});yield return WaitBriefly(()=>scout.input.movementInput.y>.5f);
            yield return new WaitForSecondsRealtime(.16f);
            using(var secondStep=PressSwing(true))while(secondStep.MoveNext())yield return secondStep.Current;
            Hold(Array.Empty<Key>());yield return WaitBriefly(()=>capture.Finished);
            // The events CSV is written beside the recording before the checks, so failure
            // messages can point to it.
            var events=Path.ChangeExtension(capture.Path,".events.csv");File.WriteAllLines(events,rows);
            if(comparison && largestCameraError>1)throw new InvalidOperationException($"Expected camera {expectedCameraAngle:F0} degrees from straight ahead, with largest framing error {largestCameraError:F2} degrees. Events: {events}");
            if(largestCollarError>0.001f)throw new InvalidOperationException($"Rendered head and collar spacing changed by {largestCollarError:F4} m. Events: {events}");
            // Four entries means head follow was seen in both variants while standing and while
            // walking.
            if(fewestHeadMeshes<1 || headSwingPhases.Count!=4)throw new InvalidOperationException($"Head follow expected during both swings while standing and walking; smallest visible head mesh count {fewestHeadMeshes}; verified {string.Join(",",headSwingPhases)}; peak {largestHeadTravel:F4} m, {largestHeadTurn:F1} degrees. Events: {events}");
            var hitLeadSummary=string.Join("\n",hitLeads.OrderBy(hit=>hit.Key.walking).ThenBy(hit=>hit.Key.variant)
                .Select(hit=>FormattableString.Invariant($"HIT_POINT_LEAD {(hit.Key.walking?"walking":"standing")} swing {hit.Key.variant}: {hit.Value.lead:F4} m across {hit.Value.contactTravel:F4} m of body-relative shaft travel between {hit.Value.first:F4} and {hit.Value.second:F4} s")));
            // Every run needs all four leads; the 5 cm minimum lead applies only to the comparison
            // control without an outfit.
            if(hitLeads.Count!=4 || (comparison && !outwardExample && outfit==null && hitLeads.Values.Any(hit=>hit.lead<.05f)))throw new InvalidOperationException("Expected the narrow point to lead at both contacts while standing and walking. Events: "+events+"\n"+hitLeadSummary);
            // Six phase entries means three distinct phases seen while standing and while walking;
            // the 12 mm clearance minimum is skipped in comparison runs.
            if(!capture.Complete || capture.Failure!=null || phases.Count!=6 || validSamples<30 || firstGripFailure!=null || (!comparison && minimumClearance<.012f))throw new InvalidOperationException($"Incomplete recovery evidence: {string.Join(",",phases)}, {validSamples} grip samples, {missingSamples} unavailable, clearance {minimumClearance:F3} m, largest swing step {largestAxeStep:F1} degrees. {firstGripFailure} {capture.Failure}. Events: {events}");
            LabAudioSilence.Validate();
            var outcome=side?"CAPTURED native pickaxe strike side":outfit!=null?"PASS native pickaxe collar "+outfit:(comparison?"CAPTURED native pickaxe clearance "+(outwardExample?"example":"control"):"PASS native pickaxe recovery");var turnEvidence=comparison?$"; camera within {largestCameraError:F2} degrees of {(side?"the side angle":"straight ahead")}":"";
            _result=$"{outcome}: standing and walking each completed both swings and recovery; {validSamples} two-hand samples, {missingSamples} unavailable, maximum palm contact error {maxError:F5} m, minimum right forearm alignment {minimumRightAlignment:F3}, maximum wrist roll {maximumWristRoll:F2} degrees, minimum body clearance {minimumClearance:F3} m, largest axe step {largestAxeStep:F1} degrees, largest body-relative origin step {largestOriginStep:F3} m, largest scale step {largestScaleStep:F3}, head traveled up to {largestHeadTravel:F4} m and turned up to {largestHeadTurn:F1} degrees, minimum visible head mesh count {fewestHeadMeshes}, largest head-to-collar spacing error {largestCollarError:F5} m, {capture.RepeatedFrames} repeated frames{turnEvidence}\n"+hitLeadSummary+"\nRECORDING "+capture.Path+"\nCAPTURE_TIMELINE "+capture.TimelinePath+"\nEVENT_TIMELINE "+events;
        }
        finally
        {
            // This runs after success and after any exception, so every override made above is
            // undone in both cases.
            _outwardExample=false;
            controller.StowTools();ToolCameraRig.Release();
            if(restoreVariant!=null){ToolPoseRig.Release();restoreVariant();}
            ToolCameraRig.ThirdPersonEnabled=oldThird;ToolCameraRig.LabOrbitYaw=oldOrbit;ToolCameraRig.ShoulderOffset=oldShoulder;scout.data.lookValues=oldLook;
            // Passing true removes the current overrides before loading the saved set; the keys
            // held before the run are queued back.
            swing.actionMap.LoadBindingOverridesFromJson(oldOverrides,true);InputSystem.QueueStateEvent(keyboard,new KeyboardState(heldKeys));
            if(runway!=null)
            {
                // The warp back is skipped while a warp is already in progress; the runway is
                // destroyed either way.
                if(!scout.warping)scout.photonView.RPC("WarpPlayerRPC",RpcTarget.All,oldCenter,false);
                UnityEngine.Object.Destroy(runway);
            }
        }
    }
    /// <summary>
    /// The 3 s timeout is ignored rather than raised, so each caller checks its own condition after
    /// the wait.
    /// </summary>
    internal static WaitUntil WaitBriefly(Func<bool> test)=>new(test,TimeSpan.FromSeconds(3),()=>{},WaitTimeoutMode.Ignore);
}
