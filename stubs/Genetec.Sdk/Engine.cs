// Part of the stand-in for the Genetec Security Center SDK: the client engine (log-on, entities,
// reports, alarm and group events). Replaces Genetec.Sdk.Engine and the Security Center server,
// whose state is read from the directory file (see Directory.cs).
using System;
using System.Collections.Concurrent;
using System.Threading;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Events;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Queries.Video;

namespace Genetec.Sdk;

public enum ConnectionStateCode { Connected, Disconnected, ServerShuttingDown, ServerRestarting, ServerLostDuringConnection }
public enum ReportType { Configuration, ConfigurationEntity, Thumbnail, VideoThumbnail }
/// <summary>
/// The SDK's EntityType and EventType have many more members; this stub knows only the kinds listed
/// here, and its PtzCommandType has no pan command.
/// </summary>
public enum EntityType { Camera, VideoUnit, Alarm }
public enum EventType { GroupMembershipChangedEvent, GroupMemberMergedEvent, GroupMembershipMemberAddedEvent, GroupMembershipMemberRemovedEvent }
public enum PtzCommandType { Tilt, TiltStop, Zoom, ZoomStop, Iris, Focus, FocusAuto, GoToPreset, GoToPresetTour, GoToPresetTourStop }

public class LoggedOnEventArgs : EventArgs
{
  public string UserName { get; internal set; }
  public string ServerName { get; internal set; }
}

public class LoggedOffEventArgs : EventArgs { }

public class LogonFailedEventArgs : EventArgs
{
  public string FormattedErrorMessage { get; internal set; }
}

public class LogonStatusChangedEventArgs : EventArgs
{
  public string ServerName { get; internal set; }
  public ConnectionStateCode Status { get; internal set; }
}

public interface IEngine : IDisposable
{
  event EventHandler<LoggedOnEventArgs> LoggedOn;
  event EventHandler<LoggedOffEventArgs> LoggedOff;
  event EventHandler<LogonFailedEventArgs> LogonFailed;
  event EventHandler<LogonStatusChangedEventArgs> LogonStatusChanged;
  event EventHandler<AlarmTriggeredEventArgs> AlarmTriggered;
  event EventHandler<EventReceivedEventArgs> EventReceived;
  /// <summary>
  /// This stub stores the certificate but never reads it, so log-on works with any value or none,
  /// while the SDK sends it to the server when logging on.
  /// </summary>
  string ClientCertificate { get; set; }
  bool IsConnected { get; }
  void BeginLogOn(string server, string userName, string password);
  void LogOff();
  Entity GetEntity(Guid guid);
  ReportManager ReportManager { get; }
}

public class Engine : IEngine
{
  readonly object stateLock = new object();   // held while state changes and events are raised
  readonly ConcurrentDictionary<Guid, Entity> entities = new ConcurrentDictionary<Guid, Entity>();
  DirectoryFile directory;
  volatile bool connected;
  int logonPending;
  bool disposed;
  string serverName;

  public Engine() { ReportManager = new ReportManager(this); }

  public event EventHandler<LoggedOnEventArgs> LoggedOn;
  public event EventHandler<LoggedOffEventArgs> LoggedOff;
  public event EventHandler<LogonFailedEventArgs> LogonFailed;
  public event EventHandler<LogonStatusChangedEventArgs> LogonStatusChanged;
  public event EventHandler<AlarmTriggeredEventArgs> AlarmTriggered;
  public event EventHandler<EventReceivedEventArgs> EventReceived;

  public string ClientCertificate { get; set; }
  public bool IsConnected => connected;
  public ReportManager ReportManager { get; }

  // The directory file; resolved on the first BeginLogOn.
  internal DirectoryFile Directory
  {
    get
    {
      lock (stateLock)
      {
        if (directory != null) return directory;
        directory = new DirectoryFile(DirectoryFile.DefaultPath());
        directory.Changed += OnDirectoryChanged;
        return directory;
      }
    }
  }

  internal DirectoryData Data => directory?.Current;

  /// <summary>
  /// Unlike the SDK, this stub opens no connection to the server: it reads the directory file, and
  /// the server argument is used only in the failure message and as the name when the file gives
  /// none.
  /// </summary>
  public void BeginLogOn(string server, string userName, string password)
  {
    if (disposed) throw new ObjectDisposedException(nameof(Engine));
    var dir = Directory;
    dir.StartPolling();
    if (Interlocked.Exchange(ref logonPending, 1) == 1) return;
    ThreadPool.QueueUserWorkItem(_ =>
    {
      try { LogOn(dir, server, userName, password); }
      finally { Interlocked.Exchange(ref logonPending, 0); }
    });
  }

  void LogOn(DirectoryFile dir, string server, string userName, string password)
  {
    lock (stateLock)
    {
      if (connected || disposed) return;
      var data = dir.ReadNow();
      var s = data?.Server;
      var error = s == null ? "Unable to reach server " + server + ": " + dir.LastError
        : !s.Running ? "Unable to reach server " + s.Name + ": the server is not running"
        : (s.UserName != null && !string.Equals(s.UserName, userName, StringComparison.OrdinalIgnoreCase)) || (s.Password != null && s.Password != password)
          ? "Logon failed: bad credentials (the user name or password is not valid)" : null;
      if (error != null)
      {
        Raise(LogonFailed, new LogonFailedEventArgs { FormattedErrorMessage = error });
        return;
      }
      serverName = string.IsNullOrEmpty(s.Name) ? server : s.Name;
      connected = true;
      Raise(LogonStatusChanged, new LogonStatusChangedEventArgs { ServerName = serverName, Status = ConnectionStateCode.Connected });
      Raise(LoggedOn, new LoggedOnEventArgs { UserName = userName, ServerName = serverName });
      RaiseDirectoryEvents(data);
    }
  }

  public void LogOff()
  {
    lock (stateLock)
    {
      if (!connected) return;
      connected = false;
      foreach (var e in entities.Values) e.IsDisposedInternal = true;
      entities.Clear();
      Raise(LogonStatusChanged, new LogonStatusChangedEventArgs { ServerName = serverName, Status = ConnectionStateCode.Disconnected });
      Raise(LoggedOff, new LoggedOffEventArgs());
    }
  }

  void OnDirectoryChanged(DirectoryData data)
  {
    lock (stateLock)
    {
      if (!connected) return;
      if (data == null || !data.Server.Running) { LogOff(); return; }
      RaiseDirectoryEvents(data);
    }
  }

  void RaiseDirectoryEvents(DirectoryData data)
  {
    foreach (var alarm in data.Alarms)
    {
      object sender = alarm.Camera.HasValue ? GetEntity(alarm.Camera.Value) : null;
      Raise(AlarmTriggered, new AlarmTriggeredEventArgs { AlarmGuid = alarm.Guid, TriggerEvent = alarm.TriggerEvent }, sender ?? this);
    }
    foreach (var ge in data.GroupEvents)
    {
      if (!Enum.TryParse(ge.EventType, true, out EventType type)) continue;
      Raise(EventReceived, new EventReceivedEventArgs { EventType = type, Event = ge.Event, SourceGuid = ge.SourceGuid, GroupId = ge.GroupId });
    }
  }

  void Raise<T>(EventHandler<T> handler, T args, object sender = null) => Safe.Run(() => handler?.Invoke(sender ?? this, args));

  // The Camera, VideoUnit or Alarm with this Guid, or null (also while not connected).
  // Entities stay known from the last directory read while the engine is logged off.
  public Entity GetEntity(Guid guid)
  {
    var data = Data;
    if (data == null) return null;
    var record = data.Find(guid);
    if (record == null)
    {
      if (entities.TryRemove(guid, out var gone)) gone.IsDisposedInternal = true;
      return null;
    }
    return entities.GetOrAdd(guid, g =>
      record is CameraData ? new Camera(this, g)
      : record is VideoUnitData ? (Entity)new VideoUnit(this, g)
      : new Alarm(this, g));
  }

  internal void EnsureConnected()
  {
    if (!connected) throw new InvalidOperationException("The engine is not connected to a Security Center server.");
  }

  public void Dispose()
  {
    directory?.Dispose();
    LogOff();
    disposed = true;
  }
}

public class ReportManager
{
  readonly Engine engine;
  internal ReportManager(Engine engine) { this.engine = engine; }

  /// <summary>
  /// The stub's ReportType has four members served by two query classes, while the SDK's enum lists
  /// many more report types.
  /// </summary>
  public ReportQuery CreateReportQuery(ReportType type)
  {
    switch (type)
    {
      case ReportType.Configuration:
      case ReportType.ConfigurationEntity: return new EntityConfigurationQuery(engine);
      case ReportType.Thumbnail:
      case ReportType.VideoThumbnail: return new VideoThumbnailQuery(engine);
      default: throw new NotSupportedException("Report type " + type + " is not supported by the stand-in.");
    }
  }
}
