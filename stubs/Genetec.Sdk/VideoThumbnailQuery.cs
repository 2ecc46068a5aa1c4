// Part of the stand-in for the Genetec Security Center SDK: the video thumbnail report. Replaces
// Genetec.Sdk.Queries.Video; thumbnails are placeholder pictures.
using System;
using System.Collections.Generic;
using Genetec.Sdk.Queries;
using System.Data;
using System.Diagnostics;

namespace Genetec.Sdk.Queries.Video;

public class VideoThumbnailQuery : ReportQuery
{
  readonly List<(Guid camera, DateTime start, DateTime end, int count, int width)> ranges =
    new List<(Guid, DateTime, DateTime, int, int)>();

  internal VideoThumbnailQuery(Engine engine) : base(engine) { }

  public void AddTimestampRange(Guid camera, DateTime startUtc, DateTime endUtc, int count, int width)
  {
    if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
    ranges.Add((camera, startUtc, endUtc, count, width));
  }

    // Rows of (Camera Guid, Timestamp, Thumbnail JPEG): count per range, spread from start to end
  // (a single one at the end). Offline or unknown cameras, and a range that ends before the
  // camera's ArchiveStart (no recorded video), give no rows.
  public QueryCompletedEventArgs Query(int timeoutMs)
  {
    var table = new DataTable("VideoThumbnail");
    table.Columns.Add("Camera", typeof(Guid));
    table.Columns.Add("Timestamp", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
    table.Columns.Add("Thumbnail", typeof(byte[]));
    var data = Engine.Data;
    if (!Engine.IsConnected || data == null) return new QueryCompletedEventArgs(false, table);
    var clock = Stopwatch.StartNew();
    foreach (var r in ranges)
    {
      var camera = data.FindCamera(r.camera);
      if (camera == null || !camera.IsOnline || r.end < camera.ArchiveStart) continue;
      var span = r.end - r.start;
      for (int i = 0; i < r.count; i++)
      {
        if (timeoutMs > 0 && clock.ElapsedMilliseconds > timeoutMs) return new QueryCompletedEventArgs(false, table);
        var t = r.count == 1 ? r.end : r.start + TimeSpan.FromTicks(span.Ticks / (r.count - 1) * i);
        t = Journal.Utc(t);
        table.Rows.Add(r.camera, t, Picture.Jpeg(camera.Name, t, r.width));
      }
    }
    return new QueryCompletedEventArgs(true, table);
  }
}
