// Part of the stand-in for the Genetec Security Center SDK: the server's state. Replaces the
// Security Center directory with a JSON file (GENETEC_SDK_STANDIN, else genetec-sdk.json beside the
// program) that is re-read when it changes, and the server's audit trail with a journal file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace Genetec.Sdk;

internal sealed class ServerData
{
  public string Name = "SC-STANDIN";
  public string UserName;
  public string Password;
  public bool Running = true;
}

internal sealed class PtzData
{
  public int NumberOfPresets;
  public int PresetBase = 1;
  public int NumberOfPresetTours;
  public int PresetTourBase;
  public List<string> SupportedCommands;
  public Dictionary<string, string> PresetNames { get; set; }
}

internal class EntityData
{
  public Guid Guid;
  public string Name;
  public string Description;
}

internal sealed class CameraData : EntityData
{
  public int? LogicalId;
  public bool IsPtz;
  public bool IsOnline = true;
  public bool IsGhostCamera;
  public bool HiddenFromUI;
  public double? Latitude;
  public double? Longitude;
  public DateTime? ArchiveStart;
  public PtzData Ptz;
}

internal sealed class VideoUnitData : EntityData
{
  public string IPAddress;
  public string Manufacturer;
  public List<Guid> Cameras = new List<Guid>();
}

internal sealed class AlarmData : EntityData
{
  public bool IsActive;
  public DateTime CreatedOn;
  public Guid? Camera;
  public string TriggerEvent;
}

internal sealed class GroupEventData
{
  public string EventType;
  public Guid SourceGuid;
  public Guid GroupId;
  public string Event;
}

internal sealed class DirectoryData
{
  public ServerData Server = new ServerData();
  public int FrameIntervalMs = 250;
  public int ExportFrameDelayMs = 20;
  public List<CameraData> Cameras = new List<CameraData>();
  public List<VideoUnitData> VideoUnits = new List<VideoUnitData>();
  public List<AlarmData> Alarms = new List<AlarmData>();
  public List<GroupEventData> GroupEvents = new List<GroupEventData>();

  public int FrameInterval => Math.Max(10, FrameIntervalMs);

  public EntityData Find(Guid guid)
  {
    foreach (var c in Cameras) if (c.Guid == guid) return c;
    foreach (var v in VideoUnits) if (v.Guid == guid) return v;
    foreach (var a in Alarms) if (a.Guid == guid) return a;
    return null;
  }

  public CameraData FindCamera(Guid guid) => Find(guid) as CameraData;
}

// The directory file, polled for changes every 500 ms once started.
internal sealed class DirectoryFile : IDisposable
{
  static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
  {
    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
    NullValueHandling = NullValueHandling.Ignore,
    ObjectCreationHandling = ObjectCreationHandling.Replace,
  };

  readonly object readLock = new object();
  Timer timer;
  DateTime stampTime;
  long stampLength = -1;

  public DirectoryFile(string path)
  {
    Path = path;
    JournalPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)),
      System.IO.Path.GetFileNameWithoutExtension(path) + ".journal.log");
  }

  public string Path { get; }
  public string JournalPath { get; }

  public DirectoryData Current { get; private set; }

  public string LastError { get; private set; }

  // Raised on the poll thread after a change (null: the file is gone).
  public event Action<DirectoryData> Changed;

  public static string DefaultPath()
  {
    var env = Environment.GetEnvironmentVariable("GENETEC_SDK_STANDIN");
    return string.IsNullOrWhiteSpace(env)
      ? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "genetec-sdk.json")
      : env;
  }

  public static DirectoryData ReadOnce(string path)
  {
    try { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }
    catch { return null; }
  }

  static DirectoryData Parse(string json)
  {
    // Null values are ignored, so absent or null lists keep their empty defaults.
    return JsonConvert.DeserializeObject<DirectoryData>(json, Settings) ?? new DirectoryData();
  }

  public void StartPolling()
  {
    lock (readLock) timer ??= new Timer(_ => Poll(), null, 500, 500);
  }

  // Reads the file now, whatever its time stamp. Returns null when it cannot be read.
  public DirectoryData ReadNow()
  {
    lock (readLock) { TryRead(force: true); return Current; }
  }

  void Poll()
  {
    if (!Monitor.TryEnter(readLock)) return;
    bool changed = false;
    var data = Current;
    try { changed = TryRead(force: false); data = Current; }
    catch { }
    finally { Monitor.Exit(readLock); }
    if (changed) Changed?.Invoke(data);
  }

  // Returns true when the state changed (new content, or the file went missing).
  bool TryRead(bool force)
  {
    var info = new FileInfo(Path);
    if (!info.Exists)
    {
      var wasThere = Current != null;
      Current = null;
      LastError = "directory file " + Path + " not found";
      stampLength = -1;
      return wasThere;
    }
    if (!force && info.LastWriteTimeUtc == stampTime && info.Length == stampLength) return false;
    try
    {
      Current = Parse(File.ReadAllText(Path));
      stampTime = info.LastWriteTimeUtc;
      stampLength = info.Length;
      LastError = null;
      return true;
    }
    catch (Exception ex)
    {
      // A half-written file: keep the last good state and try again on the next poll.
      LastError = "directory file " + Path + " could not be read: " + ex.Message;
      return false;
    }
  }

  public void Dispose()
  {
    lock (readLock) { timer?.Dispose(); timer = null; }
  }
}

internal static class Safe
{
  // A handler's exception must not stop the stand-in's threads: it is written to stderr.
  public static void Run(Action a)
  {
    try { a(); }
    catch (Exception ex) { Console.Error.WriteLine("Genetec.Sdk stand-in: an event handler threw: " + ex); }
  }
}

// What reaches the server, one line each: time, kind, camera, details.
internal static class Journal
{
  static readonly object WriteLock = new object();

  public static DateTime Utc(DateTime t) => DateTime.SpecifyKind(t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t, DateTimeKind.Utc);
  public static string Time(DateTime t) => Utc(t).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

  public static void Write(DirectoryFile dir, string kind, Guid camera, string details)
  {
    var line = Time(DateTime.UtcNow) + " " + kind + " " + camera + " " + details + Environment.NewLine;
    lock (WriteLock) File.AppendAllText(dir.JournalPath, line);
  }
}
