/*
 * Converts one exported video file, chosen by user ID and file name, into the configured output
 * format and reports the outcome to the download log. Convert first deletes any earlier converted
 * file and resolves the input and output paths through VideoDownloadHelper. It then picks the
 * converter type, attaches the two event handlers and starts the conversion. After that it blocks
 * until the finish handler sets the completion flag or about two minutes pass. Only the finish
 * handler can set the returned result to true. StopConvertion and DisposeConverter act on the same
 * converter field and do nothing until Convert has created it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Genetec.Sdk.Media.Export;
using GenetecVideoManager.Utility;

namespace GenetecVideoManager.Services
{
    public class VideoConverter
    {
        private Logger _logger;
        private G64ConverterBase _converter;
        /// <summary>
        /// Set by OnConversionFinished, even after that handler fails, and polled by the wait loop
        /// in Convert; nothing in this class sets it back to false.
        /// </summary>
        private bool isCompleted;
        /// <summary>
        /// Starts false and becomes true only when the finish result maps to the in-progress
        /// status, that is Success or PartialSuccess; Convert returns this value.
        /// </summary>
        private bool isValidConversion;

        public int UserID { get; private set; }
        public string FileName { get; private set; }

        public VideoConverter(int userID, string fileName)
        {
            _logger = Logger.Instance;
            UserID = userID;
            FileName = fileName;
        }

        public bool Convert()
        {
            try
            {
                //Delete Converted File
                DeleteConvertedFile();

                //Verify File is available
                string InputFilePath = VideoDownloadHelper.GetExportedFilePath(UserID, FileName);

                // A missing input file, or a null path returned because the file name resolves
                // outside the export folder, ends the call before any converter exists; on a fresh
                // instance the flag returned is false.
                if (string.IsNullOrWhiteSpace(InputFilePath) || !File.Exists(InputFilePath))
                {
                    return isValidConversion;
                }

                string OutputFilePath = VideoDownloadHelper.GetConvertedFilePath(UserID, FileName);

                //Convert video
                VideoDownloadHelper.ConverterTypes converterTypes = VideoDownloadHelper.GetConvertFormat();
                // GetConvertFormat returns only Mp4 or Asf, so the default branch only repeats the
                // Mp4 case.
                switch (converterTypes)
                {
                    case VideoDownloadHelper.ConverterTypes.Mp4:
                        _converter = new G64ToMp4Converter();
                        break;
                    case VideoDownloadHelper.ConverterTypes.Asf:
                        _converter = new G64ToAsfConverter();
                        break;
                    default:
                        _converter = new G64ToMp4Converter();
                        break;
                }

                //Events
                _converter.ProgressChanged += OnConversionProgressChanged;
                _converter.ConversionFinished += OnConversionFinished;

                // Both handlers are attached before Initialize and ConvertAsync, so events raised
                // as soon as the conversion starts still reach them.
                _converter.Initialize(InputFilePath, VideoDownloadHelper.IsConvertAudio(), OutputFilePath);

                _logger.Debug($"Start Convertion. UserID: {UserID} - FilePath: {OutputFilePath}", null, null);
                // Waiting on the task blocks the calling thread; the loop below also covers a
                // finish event that arrives after the task has returned.
                _converter.ConvertAsync().Wait();

                //Wait limit time for convert, if occured events or if anwser is false
                for (int time = 1; (!isCompleted) && (time < 120); time++)
                {
                    // The counter runs from 1 to 119, so the wait is at most 119 one-second
                    // delays; if no finish event comes, Convert returns the flag as it stands,
                    // false on a fresh instance.
                    Task.Delay(1000).Wait();
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Error on Convertion video '" + FileName + "'.", null, ex);
                isValidConversion = false;
                // An exception before the converter is assigned leaves the field null, and this
                // stop call then does nothing.
                StopConvertion();
            }

            return isValidConversion;
        }

        public void StopConvertion()
        {
            try
            {
                // The null check covers a stop request that arrives before Convert has assigned a
                // converter.
                _converter?.CancelConversion(true);
            }
            catch (Exception ex)
            {
                _logger.Warning("Error on stopping convertion file '" + FileName + "'", null, ex);
            }
        }

        public void DeleteConvertedFile()
        {
            string convertedFilePath = VideoDownloadHelper.GetConvertedFilePath(UserID, FileName);
            // DeleteFile skips a null or missing path and logs errors instead of throwing, so
            // calling this when no converted file exists has no effect.
            VideoDownloadHelper.DeleteFile(convertedFilePath);
        }

        public void DisposeConverter()
        {
            try
            {
                // Errors from Dispose are discarded so they do not escape into the cleanup that
                // calls this.
                _converter?.Dispose();
            }
            catch
            {

            }
        }
      

        #region Events

        private void OnConversionProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                // Maps the converter's 0 to 100 percent onto 50 to 100 using integer division; for
                // example 40 gives 70, 41 also gives 70, and 45 gives 72.
                int ProgressionValue = (e.ProgressPercentage / 2) + 50;

                // Only multiples of ten are written to the database, so 72 is dropped while 70 is
                // stored, possibly twice for neighbouring inputs.
                if (ProgressionValue % 10 != 0)
                {
                    return;
                }

                // 100 is never stored from here; the finish handler writes 99 on success, and the
                // downloader writes 100 when the file is ready.
                if (ProgressionValue == 100)
                {
                    return;
                }

                DownloadDataAccess downloadDataAccess = new DownloadDataAccess();
                downloadDataAccess.Update(UserID, FileName, ProgressionValue, string.Empty, (int)DownloadStatus.InProgress, "Convertion in progress");

            }
            catch (Exception ex)
            {
                _logger.Warning($"Error on Convertion video. FileName: '{FileName}' - UserID: {UserID}.", null, ex);
                // A failed progress write cancels the whole conversion rather than only skipping
                // that update.
                StopConvertion();
            }
        }

        private void OnConversionFinished(object sender, ConversionFinishedEventArgs e)
        {
            try
            {
                // Detaching the progress handler first keeps a late progress event from
                // overwriting the final row written below.
                _converter.ProgressChanged -= OnConversionProgressChanged;

                // The defaults describe a failure, and each case below overrides only what
                // differs. Non-blank SDK error text replaces the fixed message wherever a case
                // checks for it.
                string Message = "Error on convertion";
                int StatusId = (int)DownloadStatus.Error;
                int ProgressionValue = 0;

                switch (e.Result)
                {
                    case ConversionResult.Unknown:
                        Message = string.IsNullOrWhiteSpace(e.ErrorMessage) ? "Unknow Error." : e.ErrorMessage;
                        break;
                    case ConversionResult.Success:
                        // Success keeps the row in progress at 99 instead of finishing it; the
                        // downloader later requires this in-progress status before it writes
                        // success with 100.
                        ProgressionValue = 99;
                        StatusId = (int)DownloadStatus.InProgress;
                        Message = "Conversion was successful.";
                        break;
                    case ConversionResult.Cancelled:
                        // A cancelled conversion returns the row to draft with progress 0 and does
                        // not count as valid.
                        StatusId = (int)DownloadStatus.Draft;
                        Message = "Conversion was Cancelled.";
                        break;
                    case ConversionResult.IncompleteArchive:
                        Message = string.IsNullOrWhiteSpace(e.ErrorMessage) ? "Video not available." : e.ErrorMessage;
                        break;
                    case ConversionResult.FileNotFound:
                        Message = string.IsNullOrWhiteSpace(e.ErrorMessage) ? "File Not Found." : e.ErrorMessage;
                        break;
                    case ConversionResult.FileIsEncrypted:
                        Message = string.IsNullOrWhiteSpace(e.ErrorMessage) ? "Encrypted File." : e.ErrorMessage;
                        break;
                    case ConversionResult.CodecNotSupoported:
                        Message = string.IsNullOrWhiteSpace(e.ErrorMessage) ? "Codec Not Supported." : e.ErrorMessage;
                        break;
                    case ConversionResult.Error:
                        Message = string.IsNullOrWhiteSpace(e.ErrorMessage) ? "Error occured on conversion." : e.ErrorMessage;
                        break;
                    case ConversionResult.PartialSuccess:
                        ProgressionValue = 99;
                        StatusId = (int)DownloadStatus.InProgress;
                        Message = string.IsNullOrWhiteSpace(e.ErrorMessage) ? "Conversion was Partially Successful." : e.ErrorMessage;
                        break;
                    default:
                        Message = string.IsNullOrWhiteSpace(e.ErrorMessage) ? "Error on conversion." : e.ErrorMessage;
                        break;
                }

                // The in-progress status doubles as the success marker, so only Success and
                // PartialSuccess make Convert return true.
                if (StatusId == (int)DownloadStatus.InProgress)
                {
                    isValidConversion = true;
                }

                // Single quotes are replaced with spaces before the message is stored and logged.
                Message = Message.Replace('\'',' ');

                //Update DownloadLog
                DownloadDataAccess downloadDataAccess = new DownloadDataAccess();
                downloadDataAccess.Update(UserID, FileName, ProgressionValue, string.Empty, StatusId, Message);              

                _logger.Debug($"End Convertion video. Filename: '{FileName}' - UserID: {UserID}. " +
                    $"ProgressionValue: '{ProgressionValue}%' - Message: '{Message}'");

            }
            catch (Exception ex)
            {
                _logger.Warning($"Error on Convert video. FileName: '{FileName}' - UserID: {UserID}.", null, ex);
                // A failure while writing the final row clears the result, even after a successful
                // conversion.
                isValidConversion = false;
            }

            // Set outside the try block so the wait loop in Convert ends even when this handler
            // fails.
            isCompleted = true;
        }

        #endregion
    }
}
