/*
 * Exports one camera's time range to a file in the user's export folder through the SDK
 * MediaExporter, blocking until the export ends. While it runs, progress is written to the user's
 * UI_Downloads row, and the export covers only the 0 to 50 percent part of that progress. The
 * statistics handler cancels the export once two or more gigabytes have been transferred.
 * EndExport maps the SDK result to a status and message and reports whether the export succeeded.
 */
using System;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Media;
using Genetec.Sdk.Media.Export;
using GenetecVideoManager.Utility;

namespace GenetecVideoManager.Services
{
  public class VideoExporter
  {
    public int UserID { get; private set; }
    public string FileName { get; private set; }

    private readonly Engine _sdkEngine;
    private MediaExporter _mediaExporter;
    private Camera _camera;
    private DateTimeRange _dateTimeRange;      
    private Logger _logger;
    /// <summary>
    /// Holds the most recent transfer size in gigabytes, updated by each statistics event.
    /// </summary>
    private double _gigabyteTransfered;

    

    public VideoExporter(Engine sdkEngine, Camera camera, DateTimeRange dateTimeRange, int userID, string fileName)
    {
      _logger = Logger.Instance;
      _sdkEngine = sdkEngine;
      _camera = camera;
      this._dateTimeRange = dateTimeRange;
        
      UserID = userID;
      FileName = fileName;

    }

    /// <summary>
    /// Runs in order: delete any earlier file, set up the exporter with folder, format and the
    /// statistics handler, start the export, wait for it, then record the outcome. It returns true
    /// only for a Success result when recording does not throw. Any exception returns false and
    /// cancels the export.
    /// </summary>
    public bool Export()
    {
      bool result = false;
      try
      {
        DeleteExportedFile();
        _mediaExporter = new MediaExporter();       
        
        _mediaExporter.Initialize(_sdkEngine, VideoDownloadHelper.GetExportFolderPath(UserID));
        _mediaExporter.SetExportFileFormat(VideoDownloadHelper.GetExportFormat());      
        _mediaExporter.StatisticsReceived += OnExportStatisticsReceived;

        _logger.Debug($"Start Export. UserID: {UserID} - FilePath: {VideoDownloadHelper.GetExportedFilePath(UserID, FileName)}");

        var cameraExportConfig = new CameraExportConfig(_camera.Guid,
                                                          new DateTimeRange[] { _dateTimeRange });

        var exportTask = _mediaExporter.ExportAsync(cameraExportConfig, PlaybackMode.Smooth, FileName, VideoDownloadHelper.IsUseWatermark());
      

        // Wait blocks the calling thread, and a failure inside the task surfaces here wrapped in
        // an AggregateException, which the catch below handles.
        exportTask.Wait();

        result = EndExport(exportTask.Result);
      }
      catch (Exception ex)
      {
        _logger.Warning("Error on Exporting video '" + FileName + "'. Exception: " + ex.Message, null, null);
        result = false;
        StopExport();
      }

      return result;
    }

    /// <summary>
    /// Does nothing if Export has not yet created the exporter; errors from cancelling are logged.
    /// </summary>
    public void StopExport()
    {
      try
      {
        if (_mediaExporter == null)
        {
          return;
        }

        _mediaExporter.CancelExport(true);
      }
      catch (Exception e)
      {
        _logger.Warning("Error on stopping export file '" + FileName + "'", null, e);
      }
    }

    public void DeleteExportedFile()
    {
      VideoDownloadHelper.DeleteFile(VideoDownloadHelper.GetExportedFilePath(UserID, FileName));
    }

    public void DisposeExporter()
    {
      try
      {

        // Errors during disposal are swallowed.
        _mediaExporter?.Dispose();
      }
      catch { }
    }

    private bool EndExport(ExportEndedResult endResult)
    {
      bool result = false;

      try
      {
        // Unsubscribing first means no further progress writes can overwrite the final status
        // recorded below.
        _mediaExporter.StatisticsReceived -= OnExportStatisticsReceived;

        var resultMessage = "Error on export";
        int status = (int)VideoDownloadStatus.Failed;
        int progress = 0;

        // Success sets progress to 50 with status Downloading, and Cancelled sets status
        // Cancelled. Every other result leaves status Failed and progress 0, with a message chosen
        // per case, or the SDK error text when there is one.
        switch (endResult.Results)
        {
          case ExportResults.Success:
            progress = 50; //Export concluded, still have FFMPEG Export
            resultMessage = "Export was successful.";
            status = (int)VideoDownloadStatus.Downloading;
            result = true;
            break;
          case ExportResults.Cancelled:
            status = (int)VideoDownloadStatus.Cancelled;
            resultMessage = "Export Cancelled.";
            break;
          case ExportResults.NoDataAvailable:
            resultMessage = "There was not video available for the specified time range.";
            break;
          case ExportResults.ArchiverUnavailable:
            resultMessage = "The archiver is currently unavailable.";
            break;
          case ExportResults.ArchiverDisconnected:
            resultMessage = "Lost connection to archiver during export.";
            break;
          case ExportResults.EntityNotFound:
            resultMessage = "The entity with the specified GUID was not found on the server.";
            break;
          case ExportResults.AccessDenied:
            resultMessage = "User not have the privilege from exporting the specified video(s).";
            break;
          default:
            resultMessage = string.IsNullOrWhiteSpace(endResult.ErrorMessage) ? "Error on export. " :
                            endResult.ErrorMessage;
            break;
        }

        // Single quotes become spaces, so can't is stored as can t.
        resultMessage = resultMessage.Replace('\'', ' ');

        var downloadDataAccess = new DownloadDataAccess();
        downloadDataAccess.Update(UserID, FileName, progress, "", status, resultMessage);
        
        _logger.Debug($"End Export video. Filename: '{FileName}' - UserID: {UserID}. " +
                             $"ProgressionValue: '{progress}%' - Message: '{resultMessage}'");
      }
      catch (Exception e)
      {
        _logger.Warning($"Error on Export video. FileName: '{FileName}' - UserID: {UserID}.", null, e);
        result = false;
      }

      return result;
    }

    private void OnExportStatisticsReceived(object sender, ExportStatisticsEventArgs e)
    {
      try
      {
        // Once two or more gigabytes are reached the export is cancelled, but the handler still
        // goes on to write progress for this event.
        _gigabyteTransfered = e.TotalBytesTransfered / VideoDownloadHelper.GigabyteValue;//convert from Bytes to Gigabyte
        if(_gigabyteTransfered >= 2)
        {
          _logger.Debug($"GB limit reached. Export cancelled.");
          StopExport();
        }

        // The percentage is truncated to an int and then halved. Example: 47.9 becomes 47 and then
        // 23, which is skipped; 41 becomes 20, which is written. Only the values 0, 10, 20, 30, 40
        // and 50 reach the database, and several events can write the same value.
        int progression = (int)e.ExportPercentComplete / 2;  //0-50 (export end), 50-100 FFMPEG Export
        if (progression % 10 != 0)
          return;

        DownloadDataAccess dda = new DownloadDataAccess();

        dda.Update(UserID, FileName, progression, string.Empty, (int)VideoDownloadStatus.Downloading, "Export in progress");
      }
      catch (Exception ex)
      {
        // Any error while handling statistics is logged and cancels the export.
        _logger.Warning($"Error on Export video. FileName: '{FileName}' - UserID: {UserID}.", null, ex);
        StopExport();
      }      
    }
  }
}
