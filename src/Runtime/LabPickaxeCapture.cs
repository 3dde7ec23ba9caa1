/*
 * Records a fixed number of frames from the main camera into a raw RGB file and a CSV timeline,
 * paced at 30 frames per second of real time. Start checks the camera and label, adds the
 * component, and opens an offscreen target and two new files; if opening fails, the component is
 * disposed. Each LateUpdate renders into one shared byte buffer, and the first call is only a
 * warm-up. When real time runs ahead, the last buffer is written again as repeated frames, so
 * frame indices follow elapsed time. Finish closes and releases everything once, whether on
 * completion, error, disposal or destruction.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

[DefaultExecutionOrder(1_000)]
internal sealed class LabPickaxeCapture : MonoBehaviour, IDisposable
{
  internal const int Width = 960, Height = 540, FramesPerSecond = 30;
  /// <summary>
  /// Three bytes per pixel with no padding: 960 * 540 * 3 = 1,555,200 bytes per frame.
  /// </summary>
  private const int BytesPerFrame = Width * Height * 3;
  private static readonly Rect CaptureRect = new Rect(0f, 0f, Width, Height);
  private Camera _camera;
  private RenderTexture _target;
  private Texture2D _pixels;
  private RenderPipeline.StandardRequest _request;
  private FileStream _video;
  private StreamWriter _timeline;
  private byte[] _frame;
  private int _frameCount;
  private int _sourceFrame;
  private double _started;
  private double _sourceTime;
  private bool _warmed;
  private Action<int> _onRender;
  internal string Path { get; private set; }
  internal string TimelinePath { get; private set; }
  internal int FramesWritten { get; private set; }
  internal int RepeatedFrames { get; private set; }
  internal bool Finished { get; private set; }
  /// <summary>
  /// Disposing before the last frame leaves Finished true but Complete false.
  /// </summary>
  internal bool Complete => Finished && Failure == null && FramesWritten == _frameCount;
  internal Exception Failure { get; private set; }

  internal static LabPickaxeCapture Start(MonoBehaviour owner, Camera camera, string label,
    int frameCount, Action<int> onRender = null)
  {
    LabAudioSilence.Validate();
    // The camera must be the main camera, must not already render to a texture, and needs a real
    // graphics device to draw offscreen.
    if (owner == null || camera == null || MainCamera.instance == null
        || camera.transform != MainCamera.instance.transform
        || camera.targetTexture != null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
      throw new InvalidOperationException(
        "Pickaxe recording requires the native graphics-capable lab camera");
    if (frameCount <= 0) throw new ArgumentOutOfRangeException(nameof(frameCount));
    // The label may only hold letters, digits, underscores and hyphens, 1 to 90 of them, because
    // it becomes part of the file names.
    if (label == null || !Regex.IsMatch(label, @"^[A-Za-z0-9_-]{1,90}$"))
      throw new ArgumentException("Invalid private capture label", nameof(label));
    var capture = owner.gameObject.AddComponent<LabPickaxeCapture>();
    try
    {
      capture.Open(camera, label, frameCount);
      capture._onRender = onRender;
      return capture;
    }
    catch
    {
      // Releases whatever Open already created and removes the component before rethrowing.
      capture.Dispose();
      throw;
    }
  }

  private void Open(Camera camera, string label, int frameCount)
  {
    _camera = camera;
    _frameCount = frameCount;
    _target = RenderTexture.GetTemporary(Width, Height, 24, RenderTextureFormat.ARGB32);
    _pixels = new Texture2D(Width, Height, TextureFormat.RGB24, false);
    _request = new RenderPipeline.StandardRequest { destination = _target };
    if (!RenderPipeline.SupportsRenderRequest(camera, _request))
      throw new InvalidOperationException(
        "Native render pipeline does not support an offscreen StandardRequest");
    // Only the directory is taken from that path; the file names are the label plus a UTC
    // timestamp to the millisecond.
    string directory = System.IO.Path.GetDirectoryName(ChestValidationCapture.CapturePath(label));
    string stamp = label + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff",
      CultureInfo.InvariantCulture);
    Path = System.IO.Path.Combine(directory, stamp + ".rgb");
    TimelinePath = System.IO.Path.Combine(directory, stamp + ".csv");
    Directory.CreateDirectory(directory);
    // CreateNew makes opening fail rather than overwrite an existing file with the same stamp.
    _video = new FileStream(Path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
    _timeline = new StreamWriter(new FileStream(TimelinePath, FileMode.CreateNew,
      FileAccess.Write, FileShare.None));
    _timeline.WriteLine("frame,nominal_seconds,render_seconds,unity_frame,repeated");
    _frame = new byte[BytesPerFrame];
  }

  private void LateUpdate()
  {
    try
    {
      // The first call renders once and writes nothing, so the clock starts on the following
      // frame.
      if (!_warmed)
      {
        Render();
        _warmed = true;
        return;
      }
      double now = Time.realtimeSinceStartupAsDouble;
      if (FramesWritten == 0) _started = now;
      double elapsed = now - _started;
      // Example: at 0.25 s elapsed, 0.25 * 30 = 7.5 gives 7; with 5 frames written, frames 5 and 6
      // repeat the old buffer and frame 7 is rendered. The clamp keeps the index within the last
      // frame.
      int due = (int)Math.Min(_frameCount - 1, elapsed * FramesPerSecond);
      // The game is faster than 30 fps and this slot is already written, so nothing is rendered.
      if (due < FramesWritten) return;
      while (FramesWritten < due)
        WriteFrame(repeated: true);
      // The callback receives the index of the frame about to be rendered.
      _onRender?.Invoke(FramesWritten);
      Render();
      _sourceTime = elapsed;
      _sourceFrame = Time.frameCount;
      WriteFrame(repeated: false);
      if (FramesWritten == _frameCount) Finish();
    }
    catch (Exception error) { Finish(error); }
  }

  private void Render()
  {
    if (_camera == null || _camera.targetTexture != null)
      throw new InvalidOperationException(
        "The native camera became unavailable for pickaxe recording");
    RenderTexture previous = RenderTexture.active;
    try
    {
      RenderPipeline.SubmitRenderRequest(_camera, _request);
      RenderTexture.active = _target;
      _pixels.ReadPixels(CaptureRect, 0, 0, false);
      _pixels.GetRawTextureData<byte>().CopyTo(_frame);
    }
    finally
    {
      // Resetting the target keeps the check at the top of Render passing on later frames.
      if (_camera != null) _camera.targetTexture = null;
      RenderTexture.active = previous;
    }
  }

  private void WriteFrame(bool repeated)
  {
    _video.Write(_frame, 0, _frame.Length);
    _timeline.WriteLine(FormattableString.Invariant($"{FramesWritten},{FramesWritten / (double)FramesPerSecond:F6},{_sourceTime:F6},{_sourceFrame},{(repeated ? 1 : 0)}"));
    ++FramesWritten;
    if (repeated) ++RepeatedFrames;
  }

  private void Finish(Exception error = null)
  {
    // Finish runs only once; later calls from Dispose or OnDestroy return here.
    if (Finished) return;
    Finished = true;
    Failure = error;
    enabled = false;
    // An error while closing is kept only if no earlier failure was recorded.
    try { _video?.Dispose(); } catch (Exception e) { Failure ??= e; }
    try { _timeline?.Dispose(); } catch (Exception e) { Failure ??= e; }
    if (_target != null) RenderTexture.ReleaseTemporary(_target);
    if (_pixels != null) Destroy(_pixels);
    _frame = null;
  }
  /// <summary>
  /// OnDestroy calls Finish again, which then does nothing.
  /// </summary>
  public void Dispose() { Finish(); Destroy(this); }
  private void OnDestroy() { Finish(); }
}
