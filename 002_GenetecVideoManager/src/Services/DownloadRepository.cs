/*
 * Keeps one process-wide list of VideoDownloader objects, at most one per user id and file name,
 * and guards it with a single lock. StartDownload either reuses or replaces the entry for a pair
 * and reports back over the client's WebSocket. StartCleaningTask runs a background loop that
 * periodically drops downloaders flagged IsToDelete. DeleteNoMatchingDownload reconciles database
 * rows with the files reported for each user. StopAll cancels that loop and stops every
 * downloader.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Media;
using GenetecVideoManager.DataModel;
using GenetecVideoManager.Utility;
using Newtonsoft.Json;
using SuperWebSocket;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GenetecVideoManager.Services
{
  public static class DownloadRepository
  {
    /// <summary>
    /// Guards Downloaders. Every method that reads or changes the list takes this lock;
    /// DeleteNoMatchingDownload does not touch the list and does not take it.
    /// </summary>
    private static object _myDownloadLock = new object();
    /// <summary>
    /// Both add paths look up the user and file pair under the lock first, so each pair appears
    /// here at most once.
    /// </summary>
    private static List<VideoDownloader> Downloaders = new List<VideoDownloader>();
    private static CancellationTokenSource _ctsCleaning;

    /// <summary>
    /// Handles three cases. With no entry, it creates and starts a downloader. If the entry is
    /// still downloading, it only tells the client. Otherwise it stops the old entry and replaces
    /// it with a fresh downloader.
    /// </summary>
    public static void StartDownload(WebSocketSession session, Engine sdkEngine, Camera camera, int userID, string filename, DateTimeRange dateTimeRange)
    {
      lock (_myDownloadLock)
      {
        var downloader = Downloaders.FirstOrDefault(x => x.UserID == userID && x.FileName == filename);

        if (downloader == null)
        {
          downloader = new VideoDownloader(sdkEngine, camera, userID, filename);
          downloader.Download(dateTimeRange);
          Downloaders.Add(downloader);
          SendMessage(session, PlayerMessageType.DownloadStarted, "DownloadStarted");
          return;
        }

        if (downloader.IsDownloading)
        {
          SendMessage(session, PlayerMessageType.Downloading, "Download in progress");
          return;
        }

        //Stop old dowloader in case he is not downloading but stop not released
        downloader.StopAll();

        Downloaders.Remove(downloader);
        var newDownloader = new VideoDownloader(sdkEngine, camera, userID, filename);
        newDownloader.Download(dateTimeRange);
        Downloaders.Add(newDownloader);
        SendMessage(session, PlayerMessageType.DownloadStarted, "DownloadStarted");
      }

    }

    /// <summary>
    /// Only asks the downloader to stop; the entry stays in the list until Clean removes it once it
    /// reports IsToDelete.
    /// </summary>
    public static void StopDownload(int userID, string filename)
    {
      lock (_myDownloadLock)
      {
        var downloader = Downloaders.FirstOrDefault(x => x.UserID == userID && x.FileName == filename);

        if (downloader != null)
        {
          downloader.StopDownload();
        }
      }
    }

    public static void StopAllDownloads()
    {
      lock (_myDownloadLock)
      {
        Downloaders.ForEach(x => x.StopAll());
      }
    }

    public static void StopAll()
    {
      try
      {
        // Cancelling ends the cleaning loop at its next check, which comes within about a second
        // because of the one-second pause.
        if (!_ctsCleaning.Token.IsCancellationRequested)
          _ctsCleaning.Cancel();

        StopAllDownloads();
      }
      catch (Exception ex)
      {
        Logger.Instance.Warning("Error on StopAll.", null, ex);
      }
    }

    /// <summary>
    /// Registers a downloader that has no camera and only runs its cleaning task, so the pair is
    /// tracked again without any download. It does nothing if the pair is already tracked.
    /// </summary>
    public static void RecoverDownload(Engine sdkEngine, int userID, string filename)
    {
      lock (_myDownloadLock)
      {
        var downloader = Downloaders.FirstOrDefault(x => x.UserID == userID && x.FileName == filename);

        if (downloader != null)
          return;

        var newDownloader = new VideoDownloader(sdkEngine, null, userID, filename);

        newDownloader.StartCleaningTask();

        Downloaders.Add(newDownloader);
      }
    }

    /// <summary>
    /// files maps each user id to the file names found for that user. In the first pass, each
    /// database row whose Filename is not in the list is deleted. In the second pass, each listed
    /// file that has no row is deleted from disk. Example: for user 5 with list [a, c] and rows a
    /// and b, row b is deleted and file c is removed.
    /// </summary>
    public static void DeleteNoMatchingDownload(Dictionary<int, List<string>> files)
    {
      Logger.Instance.Debug($"Start deleting NoMatchingDownload");
      DownloadDataAccess dd = new DownloadDataAccess();

      foreach (KeyValuePair<int, List<string>> entry in files)
      {
        List<string> fileNames = entry.Value;
        int userID = entry.Key;

        var downloadData = dd.Get(userID);

        if (downloadData != null && downloadData.Rows.Count > 0)
        {
          foreach (System.Data.DataRow row in downloadData.Rows)
          {
            // Rows with a DBNull filename are skipped.
            if (row["Filename"] != DBNull.Value && fileNames.FirstOrDefault(x => x == row["Filename"].ToString()) == null)
            {
              //Delete on DB not matching UserID and Filename
              Logger.Instance.Debug($"Delete download on DB. UserID: {userID} - Filename: {row["Filename"].ToString()}");
              dd.Delete(userID, row["Filename"].ToString());
            }
          }
        }

        var filesToDelete = new List<string>();
        foreach (var filename in fileNames)
        {
          downloadData = dd.Get(userID, filename);

          // A null table is treated the same as a table with no rows, so the file is marked for
          // deletion.
          if (downloadData == null || downloadData.Rows.Count == 0)
          {
            var file = VideoDownloadHelper.GetDownloadedFilePath(userID, filename);
            filesToDelete.Add(file);
          }
        }

        if (filesToDelete != null && filesToDelete.Count > 0)
          //Delete file for not matching UserID and Filename
          filesToDelete.ForEach(x =>
          {
            // Each file has its own try block, so one failed delete is logged and the remaining
            // files are still processed.
            try
            {
              if (File.Exists(x))
              {
                Logger.Instance.Debug($"Delete download. File: {x}");
                File.Delete(x);
              }
            }
            catch (Exception e)
            {
              Logger.Instance.Warning($"Error on deleting file {x}", null, e);
            }
          });
      }
    }

    /// <summary>
    /// Does nothing when the user and file pair is not tracked.
    /// </summary>
    public static void CancellDownloadFile(int userID, string filename)
    {
      lock (_myDownloadLock)
      {
        var downloader = Downloaders.FirstOrDefault(x => x.UserID == userID && x.FileName == filename);

        if (downloader != null)
          downloader.DeleteFileAndRecordOnDB();
      }
    }

    public static void RestartCleanigTaskForDownloader(int userID, string filename)
    {
      lock (_myDownloadLock)
      {
        var downloader = Downloaders.FirstOrDefault(x => x.UserID == userID && x.FileName == filename);

        if (downloader != null)
          downloader.RestartCleaningTask();
      }
    }

    /// <summary>
    /// Runs once; later calls return because the token source already exists. The loop checks once
    /// a second and calls Clean once cleanMinutes have passed. Because clean starts cleanMinutes in
    /// the past, the first Clean runs at once. Example: with 5 minutes, Clean runs at start and
    /// then about every 5 minutes.
    /// </summary>
    public static void StartCleaningTask()
    {
      if (_ctsCleaning != null)
        return;

      Logger.Instance.Debug("Start cleaning task for Downloaders");

      _ctsCleaning = new CancellationTokenSource();
      int cleanMinutes = VideoDownloadHelper.GetMinutesForCancellationVideoDownloader();
      int countExceptions = 0;

      Task.Run(() =>
      {
        DateTime clean = DateTime.Now.AddMinutes(-cleanMinutes);

        while (!_ctsCleaning.Token.IsCancellationRequested)
        {
          try
          {
            DateTime now = DateTime.Now;

            TimeSpan ts = now - clean;
            if (ts.TotalMinutes >= cleanMinutes)
            {
              Clean();
              clean = now;
              // A successful Clean resets the failure count. Reaching 50 failures with no success
              // in between cancels the token and ends the loop.
              countExceptions = 0;
            }
          }
          catch (Exception ex)
          {
            Logger.Instance.Warning("Error on CleaningTask.", null, ex);
            countExceptions++;
          }

          if (countExceptions == 50)
          {
            _ctsCleaning.Cancel();
          }

          Task.Delay(1000).Wait();
        }
      }, _ctsCleaning.Token);
    }

    /// <summary>
    /// Serializes a PlayerMessage of type and data to JSON. With a null or disconnected session the
    /// message is logged and dropped, and send errors are logged rather than thrown.
    /// </summary>
    public static void SendMessage(WebSocketSession session, PlayerMessageType type, object data)
    {
      try
      {
        if (!IsConnected(session))
        {
          Logger.Instance.Debug($"SendMessage - Socket is null or not connected. No message forwarded. TypeMessage: {type.ToString()}");
          return; //No message forwarded
        }

        string serializedMessage = JsonConvert.SerializeObject(new PlayerMessage() { Type = type, Data = data });
        session.Send(serializedMessage);
      }
      catch (Exception ex)
      {
        Logger.Instance.Warning($"SendMessage - Send message failed. TypeMessage: {type.ToString()}", null, ex);
      }
    }

    public static bool IsConnected(WebSocketSession session)
    {
      return session != null && session.Connected;
    }

    /// <summary>
    /// Copies the flagged entries with ToList before removing them, so the list is never changed
    /// while it is being enumerated.
    /// </summary>
    private static void Clean()
    {
      lock (_myDownloadLock)
      {
        try
        {
          var itemsToDelete = Downloaders.Where(x => x.IsToDelete).ToList();

          if (itemsToDelete != null && itemsToDelete.Count > 0)
          {
            itemsToDelete.ForEach(x =>
            {
              Downloaders.Remove(x);
            });
          }
        }
        catch (Exception ex)
        {
          Logger.Instance.Warning("Error on cleaning Downloaders.", null, ex);
        }
      }
    }
  }
}
