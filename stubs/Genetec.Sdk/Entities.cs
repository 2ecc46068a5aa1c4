// Part of the stand-in for the Genetec Security Center SDK: the directory entities (cameras, video
// units, alarms). Replaces Genetec.Sdk.Entities; every property reads the directory file's current
// state, so a change in the file shows at once.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Genetec.Sdk.Entities;

public abstract class Entity
{
  internal Entity(Engine engine, Guid guid) { Engine = engine; Guid = guid; }

  internal Engine Engine { get; }
  internal volatile bool IsDisposedInternal;

  public Guid Guid { get; }
  public string Name => Record?.Name;
  public string Description => Record?.Description;
  public bool IsDisposed => IsDisposedInternal;

  internal EntityData Record => Engine.Data?.Find(Guid);
}

public class GeographicalLocation
{
  public GeographicalLocation(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
  public double Latitude { get; }
  public double Longitude { get; }
}

public class PtzCapabilities
{
  readonly PtzData data;
  internal PtzCapabilities(PtzData data) { this.data = data; }

  public int NumberOfPresets => data.NumberOfPresets;
  public int PresetBase => data.PresetBase;
  public int NumberOfPresetTours => data.NumberOfPresetTours;
  public int PresetTourBase => data.PresetTourBase;

  // True when the camera lists the command (all commands when it lists none).
  public bool IsSupportedCommand(PtzCommandType command) =>
    data.SupportedCommands == null ||
    data.SupportedCommands.Exists(c => string.Equals(c, command.ToString(), StringComparison.OrdinalIgnoreCase));
}

public class Camera : Entity
{
  internal Camera(Engine engine, Guid guid) : base(engine, guid) { }

  CameraData Data => Record as CameraData;

  public int? LogicalId => Data?.LogicalId;
  public bool IsPtz => Data?.IsPtz ?? false;
  public bool IsOnline => Data?.IsOnline ?? false;
  public bool IsGhostCamera => Data?.IsGhostCamera ?? false;
  public bool HiddenFromUI => Data?.HiddenFromUI ?? false;

  public GeographicalLocation GeographicalLocation
  {
    get
    {
      var d = Data;
      return d?.Latitude != null && d.Longitude != null ? new GeographicalLocation(d.Latitude.Value, d.Longitude.Value) : null;
    }
  }

  public PtzCapabilities PtzCapabilities => Data?.Ptz == null ? null : new PtzCapabilities(Data.Ptz);

  public string GetPtzPresetName(int id)
  {
    var names = Data?.Ptz?.PresetNames;
    return names != null && names.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out var name) ? name : null;
  }

  /// <summary>
  /// In this stub, this method and the three below only append a line to the journal beside the
  /// directory file and change nothing the entities read back, while the SDK sends each request to
  /// the server.
  /// </summary>
  public void AddBookmark(DateTime timeUtc, string name) =>
    Send("BOOKMARK_ADD", Journal.Time(timeUtc) + " " + name);

  public void DeleteCameraBookmark(DateTime timeUtc) =>
    Send("BOOKMARK_DELETE", Journal.Time(timeUtc));

  public void AddVideoProtection(DateTime startUtc, DateTime endUtc, TimeSpan duration) =>
    Send("PROTECTION_ADD", Journal.Time(startUtc) + " " + Journal.Time(endUtc) + " " +
      duration.TotalDays.ToString("0.###", CultureInfo.InvariantCulture));

  public void RemoveVideoProtection(DateTime startUtc, DateTime endUtc) =>
    Send("PROTECTION_REMOVE", Journal.Time(startUtc) + " " + Journal.Time(endUtc));

  void Send(string kind, string details)
  {
    if (IsDisposed) throw new InvalidOperationException("The camera entity was released when the engine logged off.");
    Engine.EnsureConnected();
    Journal.Write(Engine.Directory, kind, Guid, details);
  }
}

public class VideoUnit : Entity
{
  internal VideoUnit(Engine engine, Guid guid) : base(engine, guid) { }

  VideoUnitData Data => Record as VideoUnitData;

  public string IPAddress => Data?.IPAddress;
  public string Manufacturer => Data?.Manufacturer;
  // A copy of the unit's camera Guids as the directory lists them now.
  public ICollection<Guid> Cameras => new List<Guid>(Data?.Cameras ?? new List<Guid>());
}

public class Alarm : Entity
{
  internal Alarm(Engine engine, Guid guid) : base(engine, guid) { }

  AlarmData Data => Record as AlarmData;

  public bool IsActive => Data?.IsActive ?? false;
  public DateTime CreatedOn => Data?.CreatedOn ?? DateTime.MinValue;
}
