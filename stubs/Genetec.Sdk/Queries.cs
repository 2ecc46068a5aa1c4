// Part of the stand-in for the Genetec Security Center SDK: report queries (entity configuration and
// video thumbnails). Replaces Genetec.Sdk.Queries; answers come from the directory file and from
// placeholder pictures.
using System;
using System.Collections.Generic;
using System.Data;

namespace Genetec.Sdk.Queries;

public abstract class ReportQuery
{
  internal ReportQuery(Engine engine) { Engine = engine; }
  internal Engine Engine { get; }
}

public class QueryCompletedEventArgs : EventArgs
{
  internal QueryCompletedEventArgs(bool success, DataTable data) { Success = success; Data = data; }
  public bool Success { get; }
  public DataTable Data { get; }
}

public class EntityConfigurationQuery : ReportQuery
{
  internal EntityConfigurationQuery(Engine engine) : base(engine) { }

  // Entity types to report; empty means all.
  public ICollection<EntityType> EntityTypeFilter { get; } = new HashSet<EntityType>();

  // One row per directory entity of the filtered types: Guid, Name, EntityType.
  public QueryCompletedEventArgs Query()
  {
    var table = new DataTable("EntityConfiguration");
    table.Columns.Add("Guid", typeof(Guid));
    table.Columns.Add("Name", typeof(string));
    table.Columns.Add("EntityType", typeof(string));
    var data = Engine.Data;
    if (!Engine.IsConnected || data == null) return new QueryCompletedEventArgs(false, table);
    void Add(IEnumerable<EntityData> items, EntityType type)
    {
      if (EntityTypeFilter.Count > 0 && !EntityTypeFilter.Contains(type)) return;
      foreach (var e in items) table.Rows.Add(e.Guid, e.Name, type.ToString());
    }
    Add(data.Cameras, EntityType.Camera);
    Add(data.VideoUnits, EntityType.VideoUnit);
    Add(data.Alarms, EntityType.Alarm);
    return new QueryCompletedEventArgs(true, table);
  }
}
