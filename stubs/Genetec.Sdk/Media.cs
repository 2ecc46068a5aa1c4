// Part of the stand-in for the Genetec Security Center SDK: media (time ranges, a camera's live and
// playback video source, PTZ control). Replaces Genetec.Sdk.Media; frames are placeholder pictures
// and PTZ commands are written to the journal.
using System;
using System.Threading;

namespace Genetec.Sdk.Media;

public class DateTimeRange
{
  public DateTime StartTime { get; set; }
  public DateTime EndTime { get; set; }
}

public enum PlaybackMode { Smooth, Fast }

public class FrameReceivedEventArgs : EventArgs
{
  internal FrameReceivedEventArgs(byte[] jpeg, DateTime frameTimeUtc, bool isPlayback)
  { Jpeg = jpeg; FrameTimeUtc = frameTimeUtc; IsPlayback = isPlayback; }
  public byte[] Jpeg { get; }
  public DateTime FrameTimeUtc { get; }
  public bool IsPlayback { get; }
}

// A camera's video source: live frames (time = now) or playback from the archive, one frame per
// FrameIntervalMs of the directory file, raised on a background timer, never overlapping.
public class AudioVideoSourceFilter : IDisposable
{
  enum Mode { Stopped, Live, Playback }

  readonly Engine engine;
  readonly object frameLock = new object();
  readonly Timer timer;
  Mode mode;
  DateTime position;
  bool paused;
  float speed = 1f;
  bool disposed;

  public AudioVideoSourceFilter(Engine engine, Guid cameraGuid)
  {
    this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
    CameraGuid = cameraGuid;
    timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
  }

  public event EventHandler<FrameReceivedEventArgs> FrameReceived;

  public Guid CameraGuid { get; }
  public int Width { get; set; } = 480;
  public bool IsPlayback { get { lock (frameLock) return mode == Mode.Playback; } }
  public bool IsPaused { get { lock (frameLock) return paused; } }
  public float Speed { get { lock (frameLock) return speed; } }
  public DateTime CurrentTimeUtc { get { lock (frameLock) return mode == Mode.Live ? DateTime.UtcNow : position; } }

  int Interval => engine.Data?.FrameInterval ?? 250;

  public void StartLive() => Start(Mode.Live, DateTime.UtcNow);

  public void StartPlayback(DateTime startUtc)
  {
    lock (frameLock) { speed = 1f; }
    Start(Mode.Playback, Journal.Utc(startUtc));
  }

  void Start(Mode newMode, DateTime at)
  {
    lock (frameLock)
    {
      if (disposed) throw new ObjectDisposedException(nameof(AudioVideoSourceFilter));
      mode = newMode;
      position = at;
      paused = false;
      timer.Change(Interval, Timeout.Infinite);
    }
  }

  public void Seek(DateTime timeUtc)
  {
    lock (frameLock)
    {
      if (mode == Mode.Stopped) { Start(Mode.Playback, Journal.Utc(timeUtc)); return; }
      mode = Mode.Playback;
      position = Journal.Utc(timeUtc);
    }
  }

  public void Pause() { lock (frameLock) paused = true; }
  public void Resume() { lock (frameLock) paused = false; }

  public void SetSpeed(float value)
  {
    if (float.IsNaN(value) || float.IsInfinity(value)) throw new ArgumentOutOfRangeException(nameof(value));
    lock (frameLock) speed = value;
  }

  // Pauses playback, moves one frame interval and raises exactly that frame.
  public void StepFrame(bool forward)
  {
    lock (frameLock)
    {
      if (disposed) throw new ObjectDisposedException(nameof(AudioVideoSourceFilter));
      if (mode != Mode.Playback)
      {
        position = mode == Mode.Live ? DateTime.UtcNow : position;
        mode = Mode.Playback;
        timer.Change(Interval, Timeout.Infinite);
      }
      paused = true;
      position = position.AddMilliseconds(forward ? Interval : -Interval);
      RaisePlaybackFrame();
    }
  }

  public void Stop()
  {
    lock (frameLock) { mode = Mode.Stopped; if (!disposed) timer.Change(Timeout.Infinite, Timeout.Infinite); }
  }

  void Tick()
  {
    lock (frameLock)
    {
      if (disposed || mode == Mode.Stopped) return;
      try
      {
        var camera = engine.IsConnected ? engine.Data?.FindCamera(CameraGuid) : null;
        if (paused) { }
        else if (mode == Mode.Live) { if (camera?.IsOnline == true) Raise(camera.Name, DateTime.UtcNow, false); }
        else
        {
          RaisePlaybackFrame();
          var next = position.AddMilliseconds(Interval * (double)speed);
          position = next > DateTime.UtcNow ? DateTime.UtcNow : next;
        }
      }
      finally { if (!disposed && mode != Mode.Stopped) timer.Change(Interval, Timeout.Infinite); }
    }
  }

  // A playback frame exists while connected, for a known camera, between ArchiveStart and now.
  void RaisePlaybackFrame()
  {
    var camera = engine.IsConnected ? engine.Data?.FindCamera(CameraGuid) : null;
    if (camera != null && position <= DateTime.UtcNow && !(position < camera.ArchiveStart)) Raise(camera.Name, position, true);
  }

  void Raise(string name, DateTime time, bool playback) =>
    Safe.Run(() => FrameReceived?.Invoke(this, new FrameReceivedEventArgs(Picture.Jpeg(name, time, Width), time, playback)));

  public void Dispose()
  {
    lock (frameLock)
    {
      if (disposed) return;
      mode = Mode.Stopped;
      disposed = true;
      timer.Dispose();
    }
  }
}
