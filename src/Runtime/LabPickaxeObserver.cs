/*
 * Runs a lab check of the held pickaxe pose. Start checks preconditions, adds this component and
 * runs Run through Observe, which turns any exception into a FAIL result and destroys the
 * component at the end. For a first-person view and then a shoulder view, Run selects the pickaxe,
 * injects keyboard state to trigger a swing, and arms a capture by setting an expected phase and
 * label. LateUpdate waits for the combo clock to reach that phase and calls Capture, which renders
 * one frame through a separate camera. SampleCamera, hooked to beginCameraRendering, snapshots
 * grip, visibility and head state during that render and also feeds per-frame FirstPersonTrace
 * rows that are written to CSV. Run's finally block restores the camera, bindings, keyboard and
 * position, and Probe returns the static result string.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Zorro.Core;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime;

/// <summary>A separate private camera observing the scout's native two-hand pickaxe idle and swing clips.</summary>
[DefaultExecutionOrder(1000)]
internal sealed class LabPickaxeObserver : MonoBehaviour
{
    /// <summary>
    /// Clip names compared with ToolPoseRig.ActiveClip; Capture picks one of the three from the
    /// expected phase.
    /// </summary>
    private const string Idle = "M_Melee_TwoHanded";
    private const string Swing = "TwoHanded_Loop_Swing1_InMotion_120fps";
    private const string Recovery = "TwoHanded_Loop_Swing1_2Idle_InMotion_120fps";
    /// <summary>
    /// Body material property; Capture and SampleCamera treat a value below .01 as a fully visible
    /// body.
    /// </summary>
    private static readonly int VertexGhost = Shader.PropertyToID("_VertexGhost");
    /// <summary>
    /// Static so Probe can still report after the component is destroyed; "PENDING" while a run is
    /// active makes a second Start throw.
    /// </summary>
    private static string _result;
    private Camera _observer;
    private Character _scout;
    private Transform _axe;
    private Renderer[] _axeRenderers;
    private MeleeComboClock _combo;
    private Renderer _body;
    private Material _bodyMaterial;
    /// <summary>
    /// A non-null label arms one capture in LateUpdate, which clears it afterwards; Verify treats a
    /// label that is still set as a timeout.
    /// </summary>
    private string _label;
    private MeleePhase _phase;
    private float _minimumPhaseAge;
    /// <summary>
    /// Reset by Capture and set by the first observer render after that, so the snapshot fields
    /// below come from exactly one render per capture.
    /// </summary>
    private bool _receivedCamera;
    /// <summary>
    /// The fields down to _axeParent are written by SampleCamera during the observer render and
    /// checked by Capture once LabSceneCapture.Run returns.
    /// </summary>
    private bool _measuredGrip;
    private bool _visibleBody;
    private bool _visibleAxe;
    private float _error;
    private float _headTravel;
    private float _headTurn;
    private float _collarError;
    private int _headMeshes;
    private Vector3 _left;
    private Vector3 _right;
    private Vector3 _axePosition;
    private Quaternion _axeRotation;
    private Transform _axeParent;
    /// <summary>
    /// First error raised in a render callback or LateUpdate; once it is set, no further captures
    /// run and Verify rethrows it inside Run.
    /// </summary>
    private string _failure;
    private int _samples;
    private float _maximumError;
    private float _maximumCollarError;
    private readonly System.Collections.Generic.List<string> _captures = new();
    /// <summary>
    /// Non-null only while Run traces a first-person segment; LateUpdate and SampleCamera both read
    /// it.
    /// </summary>
    private FirstPersonTrace _firstPerson;
    private bool _receivedFirstPerson;
    /// <summary>
    /// The skin check runs once per component, in the first traced first-person render.
    /// </summary>
    private bool _validatedFirstPersonSkin;

    /// <summary>
    /// Throws unless no run is pending, the active scene is the required one, Photon runs offline
    /// with local authority, the player is ready and a keyboard exists. Returns at once; the
    /// outcome is read later through Probe.
    /// </summary>
    internal static string Start(MonoBehaviour owner, BuildSession session, BuilderController controller)
    {
        LabAudioSilence.Validate();
        if (_result == "PENDING" || SceneManager.GetActiveScene().name != "Airport" || !PhotonNetwork.OfflineMode ||
            !session.Network.IsAuthority || !BuilderController.PlayerReady() ||
            Keyboard.current is null)
        {
            throw new InvalidOperationException("Pickaxe observer check requires the private offline Airport and lab keyboard.");
        }
        _result = "PENDING";
        var observer = owner.gameObject.AddComponent<LabPickaxeObserver>();
        // The coroutine runs on the owner, and Run is wrapped by Observe so that its exceptions
        // become a FAIL result.
        owner.StartCoroutine(observer.Observe(observer.Run(controller)));
        return "STARTED native pickaxe observer";
    }

    /// <summary>
    /// Before any Start, _result is null and this not-started message is returned.
    /// </summary>
    internal static string Probe() => _result ?? "FAIL native pickaxe observer was not started";

    /// <summary>
    /// Steps the inner iterator by hand, because C# does not allow yield return inside a try that
    /// has a catch clause.
    /// </summary>
    private IEnumerator Observe(IEnumerator run)
    {
        try
        {
            // Disposing the iterator runs any finally blocks it still has open when the loop
            // exits.
            using (run as IDisposable)
            {
                while (true)
                {
                    // Only MoveNext is guarded, so an exception ends the loop with a FAIL result
                    // while the yield stays outside the catch.
                    try { if (!run.MoveNext()) break; }
                    catch (Exception error) { _result = "FAIL native pickaxe observer: " + error; break; }
                    yield return run.Current;
                }
            }
        }
        finally { Destroy(this); }
    }

    /// <summary>
    /// Runs both camera views in one pass, arming captures and traces; Observe records any throw
    /// from here as the failure.
    /// </summary>
    private IEnumerator Run(BuilderController controller)
    {
        _scout = Character.localCharacter;
        _combo = controller.PickaxeCombo;
        _body = _scout.refs.mainRenderer;
        _bodyMaterial = _body.materials.FirstOrDefault(material => material is not null &&
            material.HasProperty(VertexGhost));
        var keyboard = Keyboard.current;
        // Keys held right now are saved so the finally block can put the keyboard back after the
        // injected states.
        var keys = keyboard.allKeys.Where(key => key.isPressed).Select(key => key.keyCode).ToArray();
        // Each queued state replaces the whole keyboard state, so unlisted keys count as released
        // and Queue() releases every key.
        void Queue(params Key[] pressedKeys) =>
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(pressedKeys), -1);
        // Arms LateUpdate. A minimum age delays the capture until the phase has lasted that many
        // seconds on the combo clock.
        void Expect(MeleePhase phase, string label, float minimumAge = 0)
        {
            _phase = phase; _minimumPhaseAge = minimumAge; _label = "pickaxe-observer-" + label;
        }
        // Called after a WaitFor, which does not throw on timeout. A recorded failure wins over a
        // still-pending label.
        void Verify()
        {
            if (_failure is not null) throw new InvalidOperationException(_failure);
            if (_label is not null) throw new TimeoutException("Missing observer capture " + _label);
        }
        var swingAction = BuildBindings.GetAction("Fortnite_Swing");
        // Bindings are saved as JSON before the override to J, so the finally block can restore
        // the map exactly.
        var savedSwingBinding = swingAction.actionMap.SaveBindingOverridesAsJson();
        var originalLook = _scout.data.lookValues;
        var originalPosition = _scout.Center;
        var originalThirdPerson = ToolCameraRig.ThirdPersonEnabled;
        var originalOrbitYaw = ToolCameraRig.LabOrbitYaw;
        GameObject stage = null;
        GameObject observerObject = null;
        var moved = false;
        Action cameraState = null;
        // Index 0 is first person and index 1 is the shoulder view; the value is assigned to
        // ThirdPersonEnabled.
        bool[] views = { false, true };
        int viewIndex = 0;
        string viewMode = null;
        try
        {
        controller.StowTools();
        // Rebinds the swing action to J so that Queue(Key.J) drives the swing through native
        // input.
        swingAction.ApplyBindingOverride("<Keyboard>/j");
        var origin = originalPosition + new Vector3(55, 18, 40);
        stage = GameObject.CreatePrimitive(PrimitiveType.Cube);
        stage.name = "Private pickaxe observer runway";
        stage.layer = LayerMask.NameToLayer("Map");
        // The slab is centred 1.4 m below origin and is .5 m thick, so its top lies 1.15 m below
        // origin; for an origin y of 20 the top is at 18.85.
        stage.transform.SetPositionAndRotation(origin + Vector3.down * 1.4f, Quaternion.identity);
        stage.transform.localScale = new(12, .5f, 20);
        // Pushes the new collider's transform to physics before the warp, so the landing check can
        // find the slab.
        Physics.SyncTransforms();
        _scout.photonView.RPC("WarpPlayerRPC", RpcTarget.All, origin, false);
        // Marks that a warp was sent, so the finally block only warps back in that case.
        moved = true;
        // The wait can time out after 8 s, so the state is checked again just below.
        yield return WaitFor(() => !_scout.warping && _scout.data.isGrounded, 8);
        if (_scout.warping || !_scout.data.isGrounded) throw new InvalidOperationException("Scout did not land on the private observer runway.");
        // Zeroed look values level the view, and the .25 s wait lets that settle before any camera
        // setup.
        _scout.data.lookValues = Vector2.zero; yield return new WaitForSecondsRealtime(.25f);

        observerObject = new GameObject("Private simulated Scout observer");
        _observer = ChestValidationCapture.StudioCamera(observerObject);
        _observer.nearClipPlane = .05f; _observer.fieldOfView = 44; _observer.useOcclusionCulling = false;
        // Returns a restore action, which the outer finally block invokes.
        cameraState = ChestValidationCapture.DisableEyeBlink();
        for (viewIndex = 0; viewIndex < views.Length; viewIndex++)
        {
            var shoulder = views[viewIndex];
            viewMode = shoulder ? "local-shoulder" : "local-first-person";
            ToolCameraRig.ThirdPersonEnabled = shoulder;
            ToolCameraRig.LabOrbitYaw = 0;
            controller.SelectPickaxe();
            // Waits for the idle clip, with the camera rig active only in the shoulder view.
            yield return WaitFor(() => _combo.Phase == MeleePhase.Idle && ToolPoseRig.ActiveClip == Idle &&
                ToolCameraRig.IsActive == shoulder, 3);
            // The visual axe is looked up by object name; a missing object gives null and the
            // check below throws.
            _axe = GameObject.Find("Original mountaineer pickaxe (local visual)")?.transform;
            if (_axe is null || _combo.Phase != MeleePhase.Idle || ToolPoseRig.ActiveClip != Idle ||
                ToolCameraRig.IsActive != shoulder)
                throw new InvalidOperationException("Original held pickaxe and selected camera mode did not become ready.");
            _axeRenderers = _axe.GetComponentsInChildren<Renderer>();
            // Subscribed once per view and removed in the matching finally block, so SampleCamera
            // never runs outside a take.
            RenderPipelineManager.beginCameraRendering += SampleCamera;
            try
            {
                // With no minimum age, the first LateUpdate in Idle takes the ready capture.
                Expect(MeleePhase.Idle, viewMode + "-ready");
                yield return WaitFor(() => _label == null, 3); Verify();

                if (!shoulder)
                {
                    var trace = new FirstPersonTrace
                    {
                        Camera = MainCamera.instance.GetComponent<Camera>(),
                        Started = Time.realtimeSinceStartupAsDouble,
                        Target = RenderTexture.GetTemporary(320, 180, 24, RenderTextureFormat.ARGB32),
                        Segment = "idle"
                    };
                    // The CSV sits next to the ready capture just taken, with only the extension
                    // changed.
                    var verticalPath = Path.ChangeExtension(LabSceneCapture.LastPath, ".vertical.csv");
                    _firstPerson = trace;
                    var start = _scout.Center;
                    try
                    {
                        // Collects .6 s of idle rows. The Segment is null while W takes effect,
                        // which pauses both rendering and sampling.
                        yield return new WaitForSecondsRealtime(.6f);
                        Queue(Key.W); trace.Segment = null;
                        yield return WaitFor(() => _scout.input.movementInput.y > .5f, 3);
                        if (_scout.input.movementInput.y <= .5f)
                            throw new InvalidOperationException("Native forward movement did not start.");
                        // Switching to "walking" makes the next Add treat it as a new segment,
                        // with a zero step.
                        trace.Segment = "walking"; yield return new WaitForSecondsRealtime(.6f);
                    }
                    finally
                    {
                        // Runs even when the wait throws: it releases keys, stops tracing, frees
                        // the texture and still writes the rows for diagnosis.
                        Queue();
                        _firstPerson = null;
                        RenderTexture.ReleaseTemporary(trace.Target);
                        File.WriteAllLines(verticalPath, trace.Rows);
                    }
                    if (_failure is not null) throw new InvalidOperationException(_failure);
                    // Only horizontal travel counts; vertical motion is dropped by projecting onto
                    // the ground plane.
                    var walkDistance = Vector3.ProjectOnPlane(_scout.Center - start, Vector3.up).magnitude;
                    // Needs at least ten samples in each segment and at least .45 m of walking.
                    if (trace.IdleSamples < 10 || trace.WalkingSamples < 10 || walkDistance < .45f)
                        throw new InvalidOperationException(
                            $"First-person trace expected idle and forward phases ({trace.IdleSamples}/{trace.WalkingSamples} samples, {walkDistance:F2} m travel). {verticalPath}");
                    _captures.Add($"FIRST_PERSON_VERTICAL {trace.IdleSamples} idle, {trace.WalkingSamples} walking samples; " +
                                  $"largest absolute idle steps (axe, left, right) {trace.IdlePeakStep:F4} m; walking {trace.WalkingPeakStep:F4} m; " +
                                  $"maximum rise (axe, left, right) {trace.PeakUp:F4} m; maximum drop {trace.PeakDown:F4} m; " +
                                  $"{trace.LargeSteps} frames at or above 25 mm. First-person skin visibility restored.\nVERTICAL_CSV {verticalPath}");
                    yield return new WaitForSecondsRealtime(.2f);
                }
                // Snapshot of the swing counter; the take must advance it by exactly one.
                var sequence = _combo.Sequence;
                Expect(MeleePhase.Swing, viewMode + "-swing", .17f);
                Queue(Key.J); yield return WaitFor(() => _combo.Sequence > sequence, 3);
                // J is released as soon as the counter moves, so at most one swing is started.
                Queue(); if (_combo.Sequence != sequence + 1 || _combo.Phase != MeleePhase.Swing)
                    throw new InvalidOperationException("Native input did not start exactly one swing.");
                yield return WaitFor(() => _label == null, 3); Verify();
                Expect(MeleePhase.Recovery, viewMode + "-recovery", .15f);
                yield return WaitFor(() => _label == null, 3); Verify();
                // The recovery capture can fire before the clip returns to idle, so idle is
                // awaited separately.
                yield return WaitFor(() => _combo.Phase == MeleePhase.Idle && ToolPoseRig.ActiveClip == Idle, 3);
                if (_combo.Sequence != sequence + 1 || _combo.Phase != MeleePhase.Idle || ToolPoseRig.ActiveClip != Idle)
                    throw new InvalidOperationException("One observer take must contain exactly one native swing and return to ready.");

                if (!shoulder)
                {
                    var trace = new FirstPersonTrace
                    {
                        Camera = MainCamera.instance.GetComponent<Camera>(),
                        Target = RenderTexture.GetTemporary(320, 180, 24, RenderTextureFormat.ARGB32),
                        Segment = "strike"
                    };
                    var strikePath = Path.ChangeExtension(LabSceneCapture.LastPath, ".strike.csv");
                    _firstPerson = trace;
                    // New baseline after the first swing; J stays held until the counter has moved
                    // by two, which also needs a chained swing with Variant 2.
                    sequence = _combo.Sequence;
                    try
                    {
                        Queue(Key.J); yield return WaitFor(() => _combo.Sequence >= sequence + 2, 3);
                        Queue(); if (_combo.Sequence != sequence + 2 || _combo.Variant != 2 || !_combo.Swinging)
                            throw new InvalidOperationException("First-person native input did not chain the second swing.");
                        // Waits until both swings end, which must leave the clock in recovery.
                        yield return WaitFor(() => !_combo.Swinging, 3);
                        if (_combo.Sequence != sequence + 2 || !_combo.Recovering)
                            throw new InvalidOperationException("The first-person strike trace did not finish both swings.");
                    }
                    finally
                    {
                        Queue();
                        _firstPerson = null;
                        RenderTexture.ReleaseTemporary(trace.Target);
                        File.WriteAllLines(strikePath, trace.StrikeRows);
                    }
                    if (_failure is not null) throw new InvalidOperationException(_failure);
                    // An infinite entry means no sample of that variant fell inside the hit window
                    // in AddStrike.
                    if (trace.ClosestHit.Any(float.IsInfinity))
                        throw new InvalidOperationException(
                            $"The local camera did not sample both first-person impact approaches. {strikePath}");
                    // Invariant culture keeps decimal points stable in the report.
                    _captures.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"FIRST_PERSON_STRIKES point lead dot {trace.StrikeApproach[0].x:F3}/{trace.StrikeApproach[1].x:F3}, " +
                        $"point depth relative to shaft {trace.StrikeApproach[0].y:F3}/{trace.StrikeApproach[1].y:F3} m " +
                        $"at {trace.ClosestHit[0] * 1000:F1}/{trace.ClosestHit[1] * 1000:F1} ms from source contact.\nSTRIKE_CSV {strikePath}"));
                }
            }
            finally { RenderPipelineManager.beginCameraRendering -= SampleCamera; }
            // Stowing between views makes the next SelectPickaxe start from no held tool, and the
            // yield lets that apply for one frame.
            controller.StowTools();
            yield return null;
        }

        LabAudioSilence.Validate();
        // Set only after both views pass; any earlier throw leaves the FAIL text from Observe
        // instead.
        _result = $"PASS native pickaxe observer: full Scout through a separate eye-height camera while the local Scout used first person and shoulder views; {_samples} rendered phases, maximum two-hand grip error {_maximumError:F5} m and head-to-collar spacing error {_maximumCollarError:F5} m. Simulated local observer.\n" + string.Join("\n", _captures);
        }
        finally
        {
            // Restores in order: camera state, tools and rig, look, bindings, keyboard, observer
            // object, position and slab.
            cameraState?.Invoke();
            controller.StowTools(); ToolCameraRig.Release();
            ToolCameraRig.ThirdPersonEnabled = originalThirdPerson; ToolCameraRig.LabOrbitYaw = originalOrbitYaw;
            _scout.data.lookValues = originalLook;
            swingAction.actionMap.LoadBindingOverridesFromJson(savedSwingBinding, true);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys), -1);
            if (observerObject) Destroy(observerObject);
            // No return warp is sent while another warp is in progress.
            if (moved && !_scout.warping)
                _scout.photonView.RPC("WarpPlayerRPC", RpcTarget.All, originalPosition, false);
            if (stage) Destroy(stage);
        }
    }

    /// <summary>
    /// Runs late through DefaultExecutionOrder(1000). It first renders the traced first-person
    /// frame, then fires an armed capture.
    /// </summary>
    private void LateUpdate()
    {
        // While a segment is set, each frame submits a render of the main camera into the trace
        // texture. The callback flag is checked right after the submit, which expects the render
        // to run during the call.
        if (_firstPerson?.Segment is not null && _failure is null)
        {
            try
            {
                var request = new RenderPipeline.StandardRequest { destination = _firstPerson.Target };
                _receivedFirstPerson = false;
                var bodyRenderingWasOff = _body.forceRenderingOff;
                RenderPipeline.SubmitRenderRequest(_firstPerson.Camera, request);
                if (!_receivedFirstPerson)
                    throw new InvalidOperationException("First-person trace render did not invoke the local camera callback.");
                // The body's forceRenderingOff must come back unchanged, and the first-person skin
                // must be disabled again after the render.
                if (_body.forceRenderingOff != bodyRenderingWasOff ||
                    (PickaxeViewSkin()?.enabled ?? false))
                    throw new InvalidOperationException("The first-person body and skin scope did not restore after the local camera render.");
            }
            catch (Exception error) { _failure = error.ToString(); }
        }
        // The && binds tighter than ||. With a minimum age of .17 and a phase age of .10, this
        // returns and the check runs again next frame.
        if (_label is null || _combo.Phase != _phase || _minimumPhaseAge > 0 && _combo.Age(Time.unscaledTime) < _minimumPhaseAge) return;
        if (_failure is not null) return;
        try { Capture(); }
        catch (Exception error) { _failure = error.ToString(); }
        finally { _label = null; }
    }
    /// <summary>
    /// Handles two cameras. The traced first-person camera gets checked once per submitted request,
    /// and the observer camera gets snapshotted once per capture.
    /// </summary>
    private void SampleCamera(ScriptableRenderContext context, Camera camera)
    {
        if (_firstPerson?.Segment is not null && ReferenceEquals(camera, _firstPerson.Camera) && !_receivedFirstPerson)
        {
            _receivedFirstPerson = true;
            // The head must be hidden in first person; any visible head mesh is a failure.
            if (ToolPoseRig.VisibleHeadMeshes != 0)
            {
                _failure = "The local first-person render exposed world head meshes.";
                return;
            }
            if (!_validatedFirstPersonSkin)
            {
                var skin = PickaxeViewSkin();
                // The separate skin must be enabled with a mesh named with the " pickaxe view"
                // suffix, while the original body renderer is forced off.
                if (skin is null || skin.sharedMesh is null || !skin.enabled || skin.forceRenderingOff ||
                    !_body.forceRenderingOff || !skin.sharedMesh.name.EndsWith(" pickaxe view", StringComparison.Ordinal))
                {
                    _failure = "The local camera did not activate its separate first-person skin and suppress its original world skin.";
                    return;
                }
                _validatedFirstPersonSkin = true;
            }

            // The wrists must be measurable with at most 2 mm of grip error.
            if (!ToolPoseRig.MeasurePickaxeGrip(_axe, out var left, out var right, out var error) || error > .002f)
            {
                _failure = $"Local first-person camera did not expose a valid two-hand grip (error {error:F5} m).";
                return;
            }
            if (_firstPerson.Segment == "strike")
                _firstPerson.AddStrike(_combo, _axe);
            else
            {
                var cameraTransform = camera.transform;
                // Packs the camera-space heights of the axe, left wrist and right wrist into x, y
                // and z.
                _firstPerson.Add(new Vector3(cameraTransform.InverseTransformPoint(_axe.position).y,
                    cameraTransform.InverseTransformPoint(left).y, cameraTransform.InverseTransformPoint(right).y),
                    _scout.input.movementInput.y);
            }
        }
        // Only the first observer render after Capture resets the flag is recorded.
        if (!ReferenceEquals(camera, _observer) || _receivedCamera) return;
        _receivedCamera = true;
        _measuredGrip = ToolPoseRig.MeasurePickaxeGrip(_axe, out _left, out _right, out _error);
        // The body counts as visible only when it is enabled, not forced off, the first-person
        // skin is not enabled, and the ghost value is below .01.
        _visibleBody = _body.enabled && !_body.forceRenderingOff && PickaxeViewSkin()?.enabled != true &&
                       (_bodyMaterial is null || _bodyMaterial.GetFloat(VertexGhost) < .01f);
        // The axe counts as visible if any renderer is enabled, active, on a layer in the culling
        // mask, and has its bounds centre inside the frame margin.
        _visibleAxe = _axeRenderers.Any(renderer => renderer.enabled && !renderer.forceRenderingOff &&
            renderer.gameObject.activeInHierarchy && (camera.cullingMask & (1 << renderer.gameObject.layer)) != 0 &&
            InFrame(renderer.bounds.center));
        _headTravel = ToolPoseRig.HeadTravel;
        _headTurn = ToolPoseRig.HeadTurn;
        _headMeshes = ToolPoseRig.VisibleHeadMeshes;
        _collarError = ToolPoseRig.CollarAnchorError;
        _axePosition = _axe.position;
        _axeRotation = _axe.rotation;
        _axeParent = _axe.parent;
    }

    private SkinnedMeshRenderer PickaxeViewSkin() =>
        _body.transform.Find("Pickaxe first-person skin")?.GetComponent<SkinnedMeshRenderer>();

    /// <summary>
    /// Viewport z is the depth in front of the camera. The x and y values must leave a 3% margin,
    /// so (.5, .5, 4.5) passes and x = .98 fails.
    /// </summary>
    private bool InFrame(Vector3 point)
    {
        var viewport = _observer.WorldToViewportPoint(point);
        return viewport.z > _observer.nearClipPlane && viewport.x is > .03f and < .97f && viewport.y is > .03f and < .97f;
    }

    private void Capture()
    {
        // Swing maps to the swing clip, Recovery to the recovery clip, and any other phase to the
        // idle clip.
        var pose = _phase == MeleePhase.Swing ? Swing : _phase == MeleePhase.Recovery ? Recovery : Idle;
        if (ToolPoseRig.ActiveClip != pose || !_scout.data.isGrounded)
            throw new InvalidOperationException($"Expected grounded {pose}, found {ToolPoseRig.ActiveClip}.");
        var head = _scout.Head; var center = _scout.Center;
        // A front-left three-quarter view reveals thumb, index, and butt while keeping the blade readable.
        var side = new Vector3(-.62f, 0, .78f);
        // The direction (-.62, 0, .78) has length close to 1, so the camera sits about 4.5 m from
        // the head before it turns to the body centre.
        _observer.transform.position = head + side.normalized * 4.5f;
        _observer.transform.LookAt(center);
        var mainCamera = MainCamera.instance.GetComponent<Camera>();
        // The observer must be a different camera at least 2 m from the main camera, and the axe
        // must have renderers.
        if (ReferenceEquals(_observer, mainCamera) || Vector3.Distance(_observer.transform.position, mainCamera.transform.position) < 2 ||
            _axeRenderers.Length == 0)
            throw new InvalidOperationException("A distinct observer camera and source axe are required.");
        // These values are recorded before the render so the checks after it can prove the capture
        // left the local pose unchanged.
        var originalAxe = new Pose(_axe.position, _axe.rotation);
        var originalAxeParent = _axe.parent;
        var originalGhost = _bodyMaterial is null ? 0 : _bodyMaterial.GetFloat(VertexGhost);
        var originalHeadMeshes = ToolPoseRig.VisibleHeadMeshes;
        var measured = ToolPoseRig.MeasurePickaxeGrip(_axe, out var measuredLeft, out var measuredRight, out _);
        _receivedCamera = false;
        LabSceneCapture.Run(_observer, _label);
        var path = LabSceneCapture.LastPath;
        var leftFoot = _scout.refs.ragdoll.partDict[BodypartType.Foot_L].transform.position;
        var rightFoot = _scout.refs.ragdoll.partDict[BodypartType.Foot_R].transform.position;
        var hip = _scout.refs.ragdoll.partDict[BodypartType.Hip].transform;
        // If the grip was not measurable before the render, this check is skipped. Otherwise both
        // wrists must be back within 1 mm.
        var poseRestored = !measured || ToolPoseRig.MeasurePickaxeGrip(_axe, out var restoredLeft, out var restoredRight, out _) &&
            Vector3.Distance(restoredLeft, measuredLeft) <= .001f && Vector3.Distance(restoredRight, measuredRight) <= .001f;
        var axeRestored = ReferenceEquals(_axe.parent, originalAxeParent) && Vector3.Distance(_axe.position, originalAxe.position) <= .001f &&
            Quaternion.Angle(_axe.rotation, originalAxe.rotation) <= .25f;
        var ghostRestored = _bodyMaterial is null || Mathf.Approximately(_bodyMaterial.GetFloat(VertexGhost), originalGhost);
        // The head mesh count must be unchanged, and visible head meshes are allowed only while
        // the shoulder rig is active.
        var headRestored = ToolPoseRig.VisibleHeadMeshes == originalHeadMeshes &&
            (ToolCameraRig.IsActive || originalHeadMeshes == 0);
        // During a swing the head must move at least 10 mm and turn at least 1 degree; every phase
        // needs collar error of at most 1 mm.
        var headPose = _headMeshes > 0 && _collarError <= .001f &&
            (_phase != MeleePhase.Swing || _headTravel >= .010f && _headTurn >= 1);
        // Beyond visibility and framing, the axe must not hang from the hip and must stay within
        // 1.8 m of the centre. In the shoulder view, the axe pose seen by the observer must match
        // the pose from before the render.
        if (!_receivedCamera || !_measuredGrip || _error > .002f || !_visibleBody || !_visibleAxe ||
            !InFrame(_left) || !InFrame(_right) || !InFrame(head) || !InFrame(leftFoot) || !InFrame(rightFoot) ||
            ReferenceEquals(_axeParent, hip) || Vector3.Distance(_axePosition, center) > 1.8f ||
            !poseRestored || !axeRestored || !ghostRestored || !headRestored || !headPose ||
            ToolCameraRig.IsActive && (Vector3.Distance(_axePosition, originalAxe.position) > .001f ||
                Quaternion.Angle(_axeRotation, originalAxe.rotation) > .25f))
            throw new InvalidOperationException($"{_label}: observer frame={_receivedCamera}, wrists measured={_measuredGrip}, grip error={_error:F5} m, " +
                $"body={_visibleBody}, axe={_visibleAxe}, left={InFrame(_left)}, right={InFrame(_right)}, eye={InFrame(head)}, " +
                $"feet={InFrame(leftFoot)}/{InFrame(rightFoot)}, axe distance={Vector3.Distance(_axePosition, center):F2} m, " +
                $"head meshes={_headMeshes}, travel={_headTravel:F4} m, turn={_headTurn:F2} degrees, neck spacing error={_collarError:F5} m, " +
                $"local grip/axe/body/head restored={poseRestored}/{axeRestored}/{ghostRestored}/{headRestored}. {path}");
        // The maxima cover only passing captures, because a failure has already thrown above.
        _maximumError = Mathf.Max(_maximumError, _error); _maximumCollarError = Mathf.Max(_maximumCollarError, _collarError); _samples++;
        _captures.Add("OBSERVER_CAPTURE " + path);
        if (_phase == MeleePhase.Swing)
            _captures.Add($"OBSERVER_HEAD {_label}: {_headMeshes} visible meshes, travel {_headTravel:F4} m, turn {_headTurn:F2} degrees");
    }

    /// <summary>
    /// On timeout the empty callback only ends the wait, so every caller checks its condition again
    /// afterwards.
    /// </summary>
    internal static WaitUntil WaitFor(Func<bool> condition, int seconds = 3) => new(condition, TimeSpan.FromSeconds(seconds), () => { });

    /// <summary>
    /// Collects per-frame camera-space samples. Rows holds idle and walking heights with per-frame
    /// steps, and StrikeRows holds strike geometry.
    /// </summary>
    private sealed class FirstPersonTrace
    {
        internal readonly System.Collections.Generic.List<string> Rows = new()
        {
            "frame,seconds,segment,forward_input,axe_y_m,left_wrist_y_m,right_wrist_y_m,axe_step_y_m,left_step_y_m,right_step_y_m"
        };
        internal readonly System.Collections.Generic.List<string> StrikeRows = new()
        {
            "frame,sequence,variant,phase_age_s,hit_age_s,lead_dot,point_x,point_y,point_depth_m,shaft_x,shaft_y,shaft_depth_m"
        };
        internal string Segment;
        internal string PreviousSegment;
        internal Vector3 PreviousY;
        internal Vector3 IdlePeakStep;
        internal Vector3 WalkingPeakStep;
        internal Vector3 PeakUp;
        internal Vector3 PeakDown;
        internal int IdleSamples;
        internal int WalkingSamples;
        internal int LargeSteps;
        internal double Started;
        internal RenderTexture Target;
        internal Camera Camera;
        /// <summary>
        /// Indexed by Variant minus 1. The x value is the lead dot and y is the edge depth minus
        /// the head centre depth, taken nearest the hit time.
        /// </summary>
        internal readonly Vector2[] StrikeApproach = new Vector2[2];
        /// <summary>
        /// Starts infinite so the first sample inside the window always replaces it.
        /// </summary>
        internal readonly float[] ClosestHit = { float.PositiveInfinity, float.PositiveInfinity };
        /// <summary>
        /// -1 marks that no previous strike sample exists, so the first sample only seeds the
        /// history.
        /// </summary>
        private int _previousStrikeSequence = -1;
        private float _previousStrikeAge;
        private Vector3 _previousShaft;

        /// <summary>
        /// Samples only while swinging. The head centre's camera-space motion between two frames of
        /// the same swing gives a direction, and the lead dot compares the centre-to-edge direction
        /// with it, where 1 means the edge leads.
        /// </summary>
        internal void AddStrike(MeleeComboClock combo, Transform axe)
        {
            if (!combo.Swinging) return;
            if (!PickaxeTool.GetHeadPoints(axe, out var center, out var edge))
                throw new InvalidOperationException("The first-person strike has no original axe head.");
            var camera = Camera.transform;
            var point = camera.InverseTransformPoint(center);
            var age = combo.Age(Time.unscaledTime);
            // A new sequence or a non-increasing age only updates the history without adding a
            // row.
            if (combo.Sequence == _previousStrikeSequence && age > _previousStrikeAge)
            {
                var shaft = point - _previousShaft;
                // Motion below .1 mm (squared 1e-8) is skipped to avoid normalizing a near-zero
                // vector.
                if (shaft.sqrMagnitude > 1e-8f)
                {
                    var lead = Vector3.Dot(camera.InverseTransformDirection(edge - center).normalized, shaft.normalized);
                    // Negative before the variant's hit time and positive after it.
                    var hitAge = age - SourceMeleeTiming.HitTime(combo.Variant);
                    var edgeView = Camera.WorldToViewportPoint(edge);
                    var centerView = Camera.WorldToViewportPoint(center);
                    StrikeRows.Add(FormattableString.Invariant(
                        $"{Time.frameCount},{combo.Sequence},{combo.Variant},{age:F6},{hitAge:F6},{lead:F5},{edgeView.x:F5},{edgeView.y:F5},{edgeView.z:F5},{centerView.x:F5},{centerView.y:F5},{centerView.z:F5}"));
                    // The window runs from 55 ms before the hit to 15 ms after it; only the sample
                    // closest to zero is kept for each variant.
                    if (hitAge is >= -.055f and <= .015f)
                    {
                        var index = combo.Variant - 1;
                        if (Mathf.Abs(hitAge) < Mathf.Abs(ClosestHit[index]))
                        {
                            ClosestHit[index] = hitAge;
                            StrikeApproach[index] = new(lead, edgeView.z - centerView.z);
                        }
                    }
                }
            }
            // The history is updated even when no row is written, so the next frame compares
            // against this one.
            _previousStrikeSequence = combo.Sequence;
            _previousStrikeAge = age;
            _previousShaft = point;
        }

        /// <summary>
        /// The step is zero on the first sample of a segment. An idle axe height of .42 followed by
        /// .43 gives a step of .01.
        /// </summary>
        internal void Add(Vector3 y, float forwardInput)
        {
            var step = PreviousSegment == Segment ? y - PreviousY : Vector3.zero;
            PreviousSegment = Segment; PreviousY = y;
            var magnitude = new Vector3(Mathf.Abs(step.x), Mathf.Abs(step.y), Mathf.Abs(step.z));
            // Both peaks start at zero, so PeakUp holds per-component rises and PeakDown holds
            // drops.
            PeakUp = Vector3.Max(PeakUp, step); PeakDown = Vector3.Min(PeakDown, step);
            // A frame counts as large when any of the three steps is at least 25 mm.
            if (Mathf.Max(magnitude.x, magnitude.y, magnitude.z) >= .025f) LargeSteps++;
            // Any segment other than "idle" is counted as walking.
            if (Segment == "idle")
            {
                IdleSamples++;
                IdlePeakStep = Vector3.Max(IdlePeakStep, magnitude);
            }
            else
            {
                WalkingSamples++;
                WalkingPeakStep = Vector3.Max(WalkingPeakStep, magnitude);
            }
            Rows.Add(FormattableString.Invariant(
                $"{Time.frameCount},{Time.realtimeSinceStartupAsDouble - Started:F6},{Segment},{forwardInput:F4},{y.x:F5},{y.y:F5},{y.z:F5},{step.x:F5},{step.y:F5},{step.z:F5}"));
        }
    }
}
