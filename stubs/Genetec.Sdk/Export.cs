// Part of the stand-in for the Genetec Security Center SDK: video export and G64 conversion.
// Replaces Genetec.Sdk.Media.Export. The "G64" file holds one placeholder JPEG per second of video,
// each stored as 8-byte ticks (UTC) + 4-byte length + JPEG bytes; the converters copy the JPEGs
// behind a small header naming the container (it is not a playable video).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Genetec.Sdk.Media.Export;

public enum MediaExportFileFormat { G64, G64X }
public enum ExportResults { Success, Cancelled, NoDataAvailable, ArchiverUnavailable, ArchiverDisconnected, EntityNotFound, AccessDenied, Failed }
public enum ConversionResult { Unknown, Success, Cancelled, IncompleteArchive, FileNotFound, FileIsEncrypted, CodecNotSupoported, Error, PartialSuccess }

public class CameraExportConfig
{
  public CameraExportConfig(Guid camera, DateTimeRange[] ranges) { Camera = camera; Ranges = ranges ?? new DateTimeRange[0]; }
  public Guid Camera { get; }
  public DateTimeRange[] Ranges { get; }
}

public class ExportEndedResult
{
  internal ExportEndedResult(ExportResults results, string errorMessage = null) { Results = results; ErrorMessage = errorMessage; }
  public ExportResults Results { get; }
  public string ErrorMessage { get; }
}

public class ExportStatisticsEventArgs : EventArgs
{
  internal ExportStatisticsEventArgs(long bytes, double percent) { TotalBytesTransfered = bytes; ExportPercentComplete = percent; }
  public long TotalBytesTransfered { get; }
  public double ExportPercentComplete { get; }
}

public class ConversionFinishedEventArgs : EventArgs
{
  internal ConversionFinishedEventArgs(ConversionResult result, string errorMessage = null) { Result = result; ErrorMessage = errorMessage; }
  public ConversionResult Result { get; }
  public string ErrorMessage { get; }
}

internal static class Progress
{
  // After step done of total: each multiple of 10 passed (exactly), then the step's own percentage.
  public static void Report(int done, int total, Action<double> report)
  {
    for (int k = (done - 1) * 10 / total + 1; k <= done * 10 / total; k++)
      if (k * total != done * 10) report(k * 10);
    report(done * 100.0 / total);
  }

  public static void Delete(string path)
  {
    try { if (File.Exists(path)) File.Delete(path); } catch { }
  }
}

public class MediaExporter : IDisposable
{
  Engine engine;
  string folder;
  MediaExportFileFormat format;
  volatile bool cancel, deleteOnCancel;
  int running;

  public event EventHandler<ExportStatisticsEventArgs> StatisticsReceived;

  public void Initialize(Engine engine, string folder)
  {
    this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
    this.folder = Directory.CreateDirectory(folder).FullName;
  }

  public void SetExportFileFormat(MediaExportFileFormat fileFormat) => format = fileFormat;

  public void CancelExport(bool deleteFile)
  {
    if (running == 0) return;
    deleteOnCancel = deleteFile;
    cancel = true;
  }

  // Writes <folder>/<fileName>.g64 or .g64x (mode and watermark are not used).
  public Task<ExportEndedResult> ExportAsync(CameraExportConfig config, PlaybackMode mode, string fileName, bool watermark)
  {
    if (engine == null) throw new InvalidOperationException("MediaExporter is not initialized.");
    if (Interlocked.Exchange(ref running, 1) == 1) throw new InvalidOperationException("An export is already running.");
    cancel = false;
    var path = Path.Combine(folder, fileName + "." + format.ToString().ToLowerInvariant());
    return Task.Run(() =>
    {
      ExportEndedResult result;
      try { result = Export(config, path); }
      catch (Exception ex) { Progress.Delete(path); result = new ExportEndedResult(ExportResults.Failed, ex.Message); }
      finally { running = 0; }
      var r = config.Ranges;
      var span = r.Length == 0 ? "- -" : Journal.Time(r[0].StartTime) + " " + Journal.Time(r[r.Length - 1].EndTime);
      try { Journal.Write(engine.Directory, "EXPORT", config.Camera, span + " " + path + " " + result.Results); } catch { }
      return result;
    });
  }

  ExportEndedResult Export(CameraExportConfig config, string path)
  {
    if (!engine.IsConnected) return new ExportEndedResult(ExportResults.Failed, "The engine is not connected to a Security Center server.");
    var data = engine.Data;
    var camera = data?.FindCamera(config.Camera);
    if (camera == null) return new ExportEndedResult(ExportResults.EntityNotFound, "Camera " + config.Camera + " is not in the directory.");

    // One frame per second of archived video: between ArchiveStart (if any) and now.
    var now = DateTime.UtcNow;
    var frames = new List<DateTime>();
    foreach (var r in config.Ranges)
    {
      var start = Journal.Utc(r.StartTime);
      var end = Journal.Utc(r.EndTime);
      if (camera.ArchiveStart > start) start = camera.ArchiveStart.Value;
      for (var t = start; t < end && t < now; t = t.AddSeconds(1)) frames.Add(t);
    }
    if (frames.Count == 0)
    {
      Progress.Delete(path);
      return new ExportEndedResult(ExportResults.NoDataAvailable, "No video is archived in the requested range.");
    }

    long bytes = 0;
    using (var file = new BinaryWriter(File.Create(path)))
    {
      for (int i = 0; i < frames.Count && !cancel; i++)
      {
        if (!engine.IsConnected) throw new IOException("The connection to the server was lost during the export.");
        Thread.Sleep(Math.Max(0, data.ExportFrameDelayMs));
        var jpeg = Picture.Jpeg(camera.Name, frames[i], 480);
        file.Write(frames[i].Ticks);
        file.Write(jpeg.Length);
        file.Write(jpeg);
        file.Flush();
        bytes += 12 + jpeg.Length;
        Progress.Report(i + 1, frames.Count, p => Safe.Run(() => StatisticsReceived?.Invoke(this, new ExportStatisticsEventArgs(bytes, p))));
      }
    }
    if (!cancel) return new ExportEndedResult(ExportResults.Success);
    if (deleteOnCancel) Progress.Delete(path);
    return new ExportEndedResult(ExportResults.Cancelled, "The export was cancelled.");
  }

  public void Dispose() => CancelExport(false);
}

public abstract class G64ConverterBase : IDisposable
{
  string input, output;
  volatile bool cancel, deleteOnCancel;

  public event ProgressChangedEventHandler ProgressChanged;
  public event EventHandler<ConversionFinishedEventArgs> ConversionFinished;

  protected abstract string Container { get; }

  public void Initialize(string inputFile, bool convertAudio, string outputFile)
  {
    input = inputFile ?? throw new ArgumentNullException(nameof(inputFile));
    output = outputFile ?? throw new ArgumentNullException(nameof(outputFile));
  }

  public void CancelConversion(bool deleteOutput)
  {
    deleteOnCancel = deleteOutput;
    cancel = true;
  }

  public Task ConvertAsync()
  {
    if (input == null) throw new InvalidOperationException("The converter is not initialized.");
    cancel = false;
    return Task.Run(() =>
    {
      ConversionFinishedEventArgs end;
      try { end = Convert(); }
      catch (Exception ex) { Progress.Delete(output); end = new ConversionFinishedEventArgs(ConversionResult.Error, ex.Message); }
      Safe.Run(() => ConversionFinished?.Invoke(this, end));
    });
  }

  ConversionFinishedEventArgs Convert()
  {
    if (!File.Exists(input)) return new ConversionFinishedEventArgs(ConversionResult.FileNotFound, "File " + input + " not found.");
    var frames = ReadFrames(File.ReadAllBytes(input), out var error);
    if (frames == null) return new ConversionFinishedEventArgs(ConversionResult.Error, "File " + input + " is not a G64 export: " + error);
    int delay = Math.Max(0, (DirectoryFile.ReadOnce(DirectoryFile.DefaultPath())?.ExportFrameDelayMs ?? 20) / 2);

    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
    RaiseProgress(0);
    using (var file = new BinaryWriter(File.Create(output)))
    {
      file.Write(Encoding.ASCII.GetBytes("GENETEC-SDK-STANDIN " + Container + " frames=" + frames.Count + "\n"));
      for (int i = 0; i < frames.Count && !cancel; i++)
      {
        Thread.Sleep(delay);
        file.Write(frames[i]);
        Progress.Report(i + 1, frames.Count, p => RaiseProgress((int)Math.Round(p)));
      }
    }
    if (!cancel) return new ConversionFinishedEventArgs(ConversionResult.Success);
    if (deleteOnCancel) Progress.Delete(output);
    return new ConversionFinishedEventArgs(ConversionResult.Cancelled, "The conversion was cancelled.");
  }

  // The exporter's layout: records of 8-byte ticks + 4-byte length + JPEG (FF D8 ...).
  static List<byte[]> ReadFrames(byte[] content, out string error)
  {
    var frames = new List<byte[]>();
    for (int pos = 0; pos < content.Length;)
    {
      long ticks = content.Length - pos < 12 ? -1 : BitConverter.ToInt64(content, pos);
      int length = ticks < 0 ? 0 : BitConverter.ToInt32(content, pos + 8);
      if (ticks < 0 || ticks > DateTime.MaxValue.Ticks || length < 2 || length > content.Length - pos - 12
          || content[pos + 12] != 0xFF || content[pos + 13] != 0xD8)
      {
        error = "bad frame record at byte " + pos;
        return null;
      }
      var jpeg = new byte[length];
      Buffer.BlockCopy(content, pos + 12, jpeg, 0, length);
      frames.Add(jpeg);
      pos += 12 + length;
    }
    error = "no frames";
    return frames.Count == 0 ? null : frames;
  }

  void RaiseProgress(int percent) => Safe.Run(() => ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(percent, null)));

  public void Dispose() => CancelConversion(false);
}

public class G64ToMp4Converter : G64ConverterBase
{
  protected override string Container => "mp4";
}

public class G64ToAsfConverter : G64ConverterBase
{
  protected override string Container => "asf";
}
