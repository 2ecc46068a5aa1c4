/*
 * Runs one video download request for a user and file name from start to finish on background
 * tasks. Download starts a task that checks the SDK connection and the time range, then resets the
 * request's database row. It exports the recording with VideoExporter, converts it with
 * VideoConverter, moves the result into the user's download folder and marks the row successful
 * with its URL. Success, a failure after the start checks, and StopDownload each start a single
 * cleaning timer. After the configured minutes, that timer removes the row and the downloaded file
 * and raises IsToDelete. Two cancellation sources keep the download apart from the cleaning timer.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Media;
using GenetecVideoManager.Utility;

namespace GenetecVideoManager.Services
{
    public class VideoDownloader
    {
        private Logger _logger;
        private Engine _sdkEngine;
        private Camera _camera;

        /// <summary>
        /// Both are created inside the download task and stay null until export starts, which is
        /// why the stop and delete methods use null checks on them.
        /// </summary>
        private VideoExporter _exporter;
        private VideoConverter _converter;

        public int UserID { get; private set; }
        public string FileName { get; private set; }
        /// <summary>
        /// Set to true synchronously in Download and back to false on each finishing path of the
        /// task, in StopDownload and in ManageDownloadFault.
        /// </summary>
        public bool IsDownloading { get; private set; }

        /// <summary>
        /// Non-null once Download has run; it is never cleared, so each instance accepts one
        /// download.
        /// </summary>
        private CancellationTokenSource _ctsDownload;
        /// <summary>
        /// Holds the cleaning timer's source; while it is non-null StartCleaningTask does nothing,
        /// even after cancellation, until RestartCleaningTask clears it.
        /// </summary>
        private CancellationTokenSource _ctsDeleteDownload;
        /// <summary>
        /// Raised when the timer fires, by StopAll, or when the start checks fail; nothing in this
        /// class reads it.
        /// </summary>
        public bool IsToDelete { get; private set; }

        public VideoDownloader(Engine sdkEngine, Camera camera, int userID, string filename)
        {
            _logger = Logger.Instance;
            _sdkEngine = sdkEngine;
            _camera = camera;
            UserID = userID;
            FileName = filename;
        }

        public void Download(DateTimeRange dateTimeRange)
        {
            if (_ctsDownload != null)
            {
                return;
            }

            _ctsDownload = new CancellationTokenSource();
            // Set before the task starts, so a request handled meanwhile finds the download running.
            IsDownloading = true;
            // Returns at once; TaskDownload queues the work on the thread pool.
            TaskDownload(dateTimeRange, _ctsDownload.Token);
        }

        public void StopDownload()
        {
            try
            {
                _exporter?.StopExport();
                _converter?.StopConvertion();
                // Any step that throws skips the rest of this block, yet the draft status and the
                // flag reset below are still applied.
                _ctsDownload.Cancel();

                //Register Delete Task to Cancel/Clean Download
                StartCleaningTask();
                // The cleaning timer starts before the file is deleted, and the row it will later
                // remove is set to draft below.
                DeleteDownloadedFile();
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error on stop download. UserID: {UserID} - Filename: {FileName}", null, ex);
            }

            // Writes draft status with progress 0 and the message Download cancelled; database
            // errors are logged.
            RegisterStopDownloadOnDB();
            IsDownloading = false;
        }

        /// <summary>
        /// Unlike StopDownload, this writes nothing to the database and deletes no file; it cancels
        /// the timer and flags the instance for removal at once.
        /// </summary>
        public void StopAll()
        {
            try
            {
                _exporter?.StopExport();
                _converter?.StopConvertion();

                if (_ctsDownload != null)
                {
                    if (!_ctsDownload.Token.IsCancellationRequested)
                    {
                        _ctsDownload.Cancel();
                    }
                }

                StopCleaningTask();
                IsToDelete = true;
            }
            catch (Exception ex)
            {
                _logger.Warning("Error on StopAll.", null, ex);
            }
        }

        public void DeleteFileAndRecordOnDB()
        {
            // StopAll and the file deletion run on a pool thread, and the method returns at once.
            Task.Run(() =>
            {
                StopAll();
                DeleteDownloadedFile();
            });

        }

        public void DeleteDownloadedFile()
        {
            string downloadedFilePath = VideoDownloadHelper.GetDownloadedFilePath(UserID, FileName);
            VideoDownloadHelper.DeleteFile(downloadedFilePath);
        }

        public void DeleteHistoryFile()
        {
            // Removes the intermediate export and convert files; either object may still be null
            // if the download ended before creating it.
            _exporter?.DeleteExportedFile();
            _converter?.DeleteConvertedFile();
        }

        public void StartCleaningTask()
        {
            // CompareExchange installs a new source only when the field is null, so two threads
            // racing here start one timer; the losing thread's source is discarded.
            if (Interlocked.CompareExchange(ref _ctsDeleteDownload, new CancellationTokenSource(), null) != null)
            {
                return;
            }

            int MinutesForCancellationDownload = VideoDownloadHelper.GetMinutesForCancellationDownload();
            _logger.Debug($"Start cleaning task. UserID: {UserID} - Filename: {FileName} - File will be delete in {MinutesForCancellationDownload} minutes.");
            // Example: with DeleteDownloadMinutes at 30, the downloaded file and its row are
            // removed 30 minutes from now unless the timer is cancelled first.
            TaskCleaning(MinutesForCancellationDownload, _ctsDeleteDownload.Token);
        }

       

        public void StopCleaningTask()
        {
            try
            {
                _logger.Debug($"Stop cleaning task. UserID: {UserID} - Filename: {FileName}");
                // Cancelling leaves the source in the field, so StartCleaningTask stays blocked
                // until RestartCleaningTask clears it.
                _ctsDeleteDownload?.Cancel();
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error on Stop Cleaning Task. UserID: {UserID} - Filename: {FileName}.", null, ex);
            }
        }

        public void RestartCleaningTask()
        {
            _logger.Debug($"Restart cleaning task. UserID: {UserID} - Filename: {FileName}");
            StopCleaningTask();
            // Clearing the field lets the next call install a fresh source, so the full delay
            // starts again from now.
            _ctsDeleteDownload = null;
            StartCleaningTask();
        }

        private void TaskCleaning(int minutes, CancellationToken cancellationToken)
        {

            Task.Factory.StartNew(() =>
            {
                // The delay holds a thread for the whole wait and is not tied to the token, so a
                // cancel during the wait is seen only afterwards by the check below; the token
                // given to StartNew only prevents a start that is already cancelled.
                Task.Delay(TimeSpan.FromMinutes(minutes)).Wait();

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                _logger.Debug($"Delete Download on DB and Folder. UserID: {UserID} - Filename: {FileName}");
                RemoveDownloadOnDB();
                DeleteDownloadedFile();
                IsToDelete = true;

            }, cancellationToken);
        }

        private void DisposeResource()
        {
            try
            {
                // Errors from disposal are discarded so the finally block in TaskDownload does not
                // throw.
                _exporter?.DisposeExporter();
                _converter?.DisposeConverter();
            }
            catch
            {

            }
        }

        private void TaskDownload(DateTimeRange dateTimeRange, CancellationToken cancellationToken)
        {
            // The token passed to Task.Run only prevents the start if it is already cancelled; a
            // running download is halted through the exporter and converter stop calls.
            Task.Run(() =>
            {
                try
                {
                    // Validate Conditions for Start Download
                    if (!_sdkEngine.IsConnected)
                    {
                        // In this case and the null-range case nothing is written to the database;
                        // the instance is only flagged for removal and stops counting as downloading.
                        _logger.Debug("GenetecSdk is not connected. No media downloaded.");
                        IsToDelete = true;
                        IsDownloading = false;
                        return;
                    }

                    if (dateTimeRange == null)
                    {
                        _logger.Debug("DateTimeRange for download is not valid. No media downloaded.");
                        IsToDelete = true;
                        IsDownloading = false;
                        return;
                    }

                    // Removing an earlier file first keeps a leftover from a previous run from
                    // passing the readiness check below.
                    DeleteDownloadedFile();

                    RegisterStartDownloadOnDB();

                    //Export
                    _exporter = new VideoExporter(_sdkEngine, _camera, dateTimeRange, UserID, FileName);
                    // Export and Convert block this task until they finish; a false result from
                    // either sends the request to the shared failure path.
                    if (!_exporter.Export())
                    {
                        ManageDownloadFault();
                        return;
                    }

                    //Convert
                    _converter = new VideoConverter(UserID, FileName);
                    if (!_converter.Convert())
                    {
                        ManageDownloadFault();
                        return;
                    }

                    // A missing converted file is only logged during the move, so the existence
                    // check below is what turns it into a failure.
                    MoveConvertedFileIntoDownloadFolder();
                    string downloadedFilePath = VideoDownloadHelper.GetDownloadedFilePath(UserID, FileName);

                    //Verify if file was copied in downloaded folder
                    if (!CheckIfDownloadFileIsReady())
                    {
                        _logger.Debug("File '" + downloadedFilePath + "' not found. File cannot be downloaded.");
                        ManageDownloadFault();
                        return;
                    }

                    //Update DownloadLog
                    RegisterDownloadSuccessOnDB();

                    // The flag is cleared only after the row has been marked ready, so the row
                    // already holds the URL when IsDownloading turns false.
                    IsDownloading = false;
                    _logger.Debug("File '" + downloadedFilePath + "' is ready for download.");

                    //Register Deletes Download
                    StartCleaningTask();

                }
                catch (Exception ex)
                {
                    _logger.Warning($"Error on download file. UserID: {UserID} - Filename: {FileName}.", null, ex);
                    // StopDownload sets the row to draft first, so the failure step that follows
                    // leaves it as draft, because RegisterDownloadFailureOnDB changes only
                    // in-progress or success rows; its second StartCleaningTask call returns
                    // early.
                    StopDownload();
                    ManageDownloadFault();
                }
                finally
                {
                    // Runs on every path, including the early returns, and releases the exporter
                    // and converter created by this run.
                    DisposeResource();
                }

            }, cancellationToken);
        }

        private void ManageDownloadFault()
        {
            // Marks the row failed if it is still in progress or successful, removes intermediate
            // files, clears the flag and starts the cleaning timer.
            _logger.Debug($"Download is over. UserID: {UserID} - File: '{FileName}'");
            RegisterDownloadFailureOnDB();
            DeleteHistoryFile();
            IsDownloading = false;
            StartCleaningTask();
        }

        private void RegisterStartDownloadOnDB()
        {
            DownloadDataAccess downloadDataAccess = new DownloadDataAccess();

            DataTable dt = downloadDataAccess.Get(UserID, FileName);

            // An existing row for the same user and file is removed before inserting, so a
            // repeated request starts from a new record.
            if (dt != null && dt.Rows.Count > 0)
            {
                downloadDataAccess.Delete(UserID, FileName);
            }

            downloadDataAccess.Insert(UserID, FileName);
        }

        private void RegisterStopDownloadOnDB()
        {
            try
            {
                DownloadDataAccess downloadDataAccess = new DownloadDataAccess();
                downloadDataAccess.Update(UserID, FileName, 0, string.Empty, (int)DownloadStatus.Draft, "Download cancelled");
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error on Register StopDownload On DB.", null, ex);
            }
        }

        private void RegisterDownloadFailureOnDB()
        {
            DownloadDataAccess downloadDataAccess = new DownloadDataAccess();

            DataTable dt = downloadDataAccess.Get(UserID, FileName);

            if (dt == null || dt.Rows.Count == 0)
            {
                return;
            }

            DataRow dataRow = dt.Rows[0];

            if (dataRow != null && !(dataRow["StatusID"] is DBNull))
            {
                // StatusID is compared as text with the enum's integer value; a draft row, such as
                // one left by StopDownload, is not overwritten.
                if (dataRow["StatusID"].ToString() == $"{(int)DownloadStatus.InProgress}" ||
                    dataRow["StatusID"].ToString() == $"{(int)DownloadStatus.Success}")
                {
                    downloadDataAccess.Update(UserID, FileName, 0, string.Empty, (int)DownloadStatus.Error, "Error on download");
                }
            }
        }

        private void RegisterDownloadSuccessOnDB()
        {
            DownloadDataAccess downloadDataAccess = new DownloadDataAccess();

            DataTable dt = downloadDataAccess.Get(UserID, FileName);

            if (dt == null || dt.Rows.Count == 0)
            {
                return;
            }

            // The URL is built before the status check and is used only when the row is still in
            // progress.
            string downloadUrl = VideoDownloadHelper.GetDownloadUrl(UserID, FileName);

            DataRow dataRow = dt.Rows[0];

            if (dataRow != null && !(dataRow["StatusID"] is DBNull))
            {
                // Only an in-progress row, as left at 99 by the converter, becomes success with
                // 100 and the URL; a row that StopDownload set to draft meanwhile is not changed.
                if (dataRow["StatusID"].ToString() == $"{(int)DownloadStatus.InProgress}")
                {
                    downloadDataAccess.Update(UserID, FileName, 100, downloadUrl, (int)DownloadStatus.Success, "Ready for download");
                }
            }
        }

        private void RemoveDownloadOnDB()
        {
            try
            {
                DownloadDataAccess downloadDataAccess = new DownloadDataAccess();
                // Errors are logged so the timer task still goes on to delete the file.
                downloadDataAccess.Delete(UserID, FileName);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error on Remove Download On DB.", null, ex);
            }
        }




        private bool CheckIfDownloadFileIsReady()
        {
            string downloadedFilePath = VideoDownloadHelper.GetDownloadedFilePath(UserID, FileName);

            // A null path, returned when the file name resolves outside the download folder,
            // counts as not ready.
            if (!string.IsNullOrWhiteSpace(downloadedFilePath) && File.Exists(downloadedFilePath))
            {
                return true;
            }

            return false;
        }

        private void MoveConvertedFileIntoDownloadFolder()
        {
            string downloadFolderPath = VideoDownloadHelper.GetDownloadFolderPath(UserID);
            string OutputFilePath = VideoDownloadHelper.GetConvertedFilePath(UserID, FileName);
            string DownloadedFilePath = VideoDownloadHelper.GetDownloadedFilePath(UserID, FileName);

            _logger.Debug("Move file '" + OutputFilePath + "' into folder '" + downloadFolderPath + "'");

            if (File.Exists(OutputFilePath))
            {
                // The existing target is deleted first because File.Move throws when the
                // destination already exists.
                if (File.Exists(DownloadedFilePath))
                {
                    _logger.Debug("File '" + DownloadedFilePath + "' already exists, will be replaced with the new one.");
                    File.Delete(DownloadedFilePath);
                }

                //Move File Converted to Download Folder
                File.Move(OutputFilePath, DownloadedFilePath);

                //Delete Exported & Converted File
                _exporter.DeleteExportedFile();
                // After the move the converted file is gone, so this call finds no file and
                // returns without effect.
                _converter.DeleteConvertedFile();
            }
            else
            {
                _logger.Debug("File '" + OutputFilePath + "' not found. No file moved into folder '" + downloadFolderPath + "'");
            }
        }

    }
}
