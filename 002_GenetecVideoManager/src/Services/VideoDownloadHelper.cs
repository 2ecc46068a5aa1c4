/*
 * Static helpers that turn application settings into folder paths, file names, format choices and
 * timeouts for the export, convert and download steps. Each of the three base folders named in the
 * settings holds one subfolder per user ID. The getters for those subfolders create them on demand
 * under a shared lock. File paths combine the user's folder, the file name and an extension taken
 * from the configured format. CombineInFolder checks each one and returns null when the name would
 * resolve outside that folder. Cleanup methods empty the base folders and remove unfinished
 * download rows from the database.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Genetec.Sdk.Media;
using Genetec.Sdk.Media.Export;
using GenetecVideoManager.Utility;

namespace GenetecVideoManager.Services
{
    public static class VideoDownloadHelper
    {
        public enum ConverterTypes
        {
            Mp4,
            Asf
        }

        /// <summary>
        /// Binary multiples: 1024, 1,048,576 and 1,073,741,824 bytes.
        /// </summary>
        public const long KilobyteValue = 1024L;
        public const long MegabyteValue = KilobyteValue * 1024L;
        public const long GigabyteValue = MegabyteValue * 1024L;
        private static Logger _logger = Logger.Instance;
        /// <summary>
        /// Shared by CreateFolder and DeleteFolderWithFile, so creating and recursively deleting
        /// folders through this class happen one at a time across threads.
        /// </summary>
        private static object _myLock = new object();

        public static bool ValidateDownloadFields(int userID, string filename)
        {
            //ValidateCamera
            if (string.IsNullOrWhiteSpace(filename))
            {
                // A blank file name fails first; the user check below is reached only with a
                // non-blank name.
                _logger.Debug("FileName is null or empty. No media downloaded.");
                return false;
            }
        
            //ValidateUser
            if (userID <= 0)
            {
                // User IDs must be positive; 0 and negative values fail.
                _logger.Debug($"UserID not valid. UserID: '{userID}'");
                return false;
            }
          
            return true;
        }

        /// <summary>
        /// Validate configuration on App.Config
        /// </summary>
        public static bool ValidateConfigs()
        {
            // Checks six required settings in a fixed order and stops at the first blank one, so
            // only that one is logged per call.
            try
            {
                //Base Folder for Export Files
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["ExportPath"]))
                {
                    _logger.Debug($"ExportBaseFolderPath not valid. Check config 'ExportPath'.");
                    return false;
                }

                //Base Folder for Convert Files
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["ConvertPath"]))
                {
                    _logger.Debug($"ConvertFolderBasePath not valid. Check config 'ConvertPath'.");
                    return false;
                }

                //Base Folder for Download Files
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["DownloadBasePath"]))
                {
                    _logger.Debug($"DownloadFolderBasePath not valid. Check config 'DownloadBasePath'.");
                    return false;
                }

                //Base URL for Download Files
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["DownloadBaseUrl"]))
                {
                    _logger.Debug($"DownloadBaseUrl not valid. Check config 'DownloadBaseUrl'.");
                    return false;
                }

                //Rest Url
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["RestUrl"]))
                {
                    _logger.Debug($"RestUrl not valid. Check config 'RestUrl'.");
                    return false;
                }

                //ConnectionString to Database
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["ConnectionString"]))
                {
                    _logger.Debug($"ConnectionString not valid. Check config 'ConnectionString'.");
                    return false;
                }

                //DeleteDownloadMinutes
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["DeleteDownloadMinutes"]))
                {
                    // A blank DeleteDownloadMinutes is only logged;
                    // GetMinutesForCancellationDownload falls back to 60, and validation still
                    // passes.
                    _logger.Debug($"Config 'DeleteDownloadMinutes' is empty or not valid. Default: 60 min.");
                }

                return true;
            }
            catch (Exception ex)
            {
                // An exception while reading the settings is logged and reported as false by the
                // return below.
                _logger.Warning("Error on validate Download configurations.", null, ex);
            }
            return false;
        }

        public static void CreateBaseFolderStructureForDownload()
        {
            // A missing setting gives a null path here; CreateFolder logs the failure for that
            // folder, and the other folders are still attempted.
            string ExportFolderPath = ConfigurationManager.AppSettings["ExportPath"];
            string ConvertFolderPath = ConfigurationManager.AppSettings["ConvertPath"];
            string DownloadFolderPath = ConfigurationManager.AppSettings["DownloadBasePath"];

            CreateFolder(ExportFolderPath);
            CreateFolder(ConvertFolderPath);
            CreateFolder(DownloadFolderPath);
        }

        public static void DeleteFile(string filePath)
        {
            try
            {
                // A blank or missing path is a silent no-op; delete errors are logged rather than
                // thrown, so callers cannot tell whether the file is gone.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return;
                }

                File.Delete(filePath);

                _logger.Debug("File '" + filePath + "' was deleted.");

            }
            catch (Exception ex)
            {
                _logger.Warning("Error on deleting file: " + filePath, null, ex);
            }
        }

        private static void CreateFolder(string path)
        {
            // CreateDirectory also builds missing parent folders; the lock keeps this from
            // overlapping a recursive delete in DeleteFolderWithFile.
            lock (_myLock)
            {
                try
                {
                    if (!Directory.Exists(path))
                    {
                        _logger.Debug("Folder '" + path + "' not found. Create new one.");
                        Directory.CreateDirectory(path);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warning("Error on creating folder " + path + ". No actions performed.", null, ex);
                }
            }
        }

        private static void DeleteFolderWithFile(string folderPath)
        {
            lock (_myLock)
            {
                try
                {
                    if (Directory.Exists(folderPath))
                    {
                        // The true argument removes all files and subfolders as well; a failure,
                        // such as a file still open elsewhere, is logged, and the folder may
                        // remain.
                        Directory.Delete(folderPath, true);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warning("Error on deleting folder " + folderPath + ".", null, ex);
                }
            }
        }

        public static string GetExportFolderPath(int userID)
        {
            // Example: with ExportPath set to exports and userID 42, this returns exports\42 and
            // creates that folder first if needed; every call repeats the existence check.
            string BaseExportFolder = ConfigurationManager.AppSettings["ExportPath"];
            string ExportFolder = Path.Combine(BaseExportFolder, userID.ToString());

            CreateFolder(ExportFolder);

            return ExportFolder;
        }

        public static string GetConverterFolderPath(int userID)
        {
            // Same layout as the export folder, under ConvertPath.
            string BaseExportFolder = ConfigurationManager.AppSettings["ConvertPath"];
            string ConvertedFolder = Path.Combine(BaseExportFolder, userID.ToString());

            CreateFolder(ConvertedFolder);

            return ConvertedFolder;
        }


        public static string GetDownloadFolderPath(int userID)
        {
            // Same layout under DownloadBasePath; this folder holds the finished files that the
            // download URL points to.
            string BaseDownloadFolder = ConfigurationManager.AppSettings["DownloadBasePath"];
            string DownloadFolder = Path.Combine(BaseDownloadFolder, userID.ToString());

            CreateFolder(DownloadFolder);

            return DownloadFolder;
        }

        public static bool IsUseWatermark()
        {
            string UseWatermarkConfig = ConfigurationManager.AppSettings["UseWatermark"];

            bool isUseWatermark = false;
            if (!string.IsNullOrWhiteSpace(UseWatermarkConfig))
            {
                // bool.TryParse accepts true or false in any letter case; any other text, such as
                // yes or 1, leaves the result false.
                bool.TryParse(UseWatermarkConfig, out isUseWatermark);
            }

            return isUseWatermark;
        }

        public static bool IsConvertAudio()
        {
            string ConvertAudioConfig = ConfigurationManager.AppSettings["ConvertAudio"];

            bool isConvertAudio = false;
            if (!string.IsNullOrWhiteSpace(ConvertAudioConfig))
            {
                // Same parsing rule as IsUseWatermark: only true, in any case, turns audio
                // conversion on; the result goes straight into the converter's Initialize call.
                bool.TryParse(ConvertAudioConfig, out isConvertAudio);
            }

            return isConvertAudio;
        }

        public static bool IsDisplayCameraName()
        {
            string DisplayCameraNameConfig = ConfigurationManager.AppSettings["DisplayCameraName"];

            bool isDisplayCameraName = false;
            if (!string.IsNullOrWhiteSpace(DisplayCameraNameConfig))
            {
                // Same parsing rule as IsUseWatermark; blank or unparsable text gives false.
                bool.TryParse(DisplayCameraNameConfig, out isDisplayCameraName);
            }

            return isDisplayCameraName;
        }

        public static bool IsDisplayDateTime()
        {
            string DisplayDateTime = ConfigurationManager.AppSettings["DisplayDateTime"];

            bool isDisplayDateTime = false;
            if (!string.IsNullOrWhiteSpace(DisplayDateTime))
            {
                // Same parsing rule as IsUseWatermark; blank or unparsable text gives false.
                bool.TryParse(DisplayDateTime, out isDisplayDateTime);
            }

            return isDisplayDateTime;
        }

        public static MediaExportFileFormat GetExportFormat()
        {
            string ExportFormat = ConfigurationManager.AppSettings["ExportFormat"];

            MediaExportFileFormat mediaExportFileFormat = MediaExportFileFormat.G64;
            if (!string.IsNullOrWhiteSpace(ExportFormat))
            {
                // Only G64X, compared without regard to case, switches the format; any other
                // non-blank value, including a misspelling, keeps G64 without a log entry.
                if (ExportFormat.ToUpper() == $"{MediaExportFileFormat.G64X.ToString().ToUpper()}")
                {
                    mediaExportFileFormat = MediaExportFileFormat.G64X;
                }
            }
            else
            {
                _logger.Debug($"Missing ExportFormat config. Default is {mediaExportFileFormat}");
            }

            return mediaExportFileFormat;
        }

        public static ConverterTypes GetConvertFormat()
        {
            string ConvertFormat = ConfigurationManager.AppSettings["ConvertFormat"];
            ConverterTypes converterTypes = ConverterTypes.Mp4;

            if (!string.IsNullOrWhiteSpace(ConvertFormat))
            {
                // Only Asf in any case selects ASF; every other value falls back to Mp4, and only
                // a blank setting is logged, as a warning.
                if(ConvertFormat.ToUpper() == $"{ConverterTypes.Asf.ToString().ToUpper()}")
                {
                    converterTypes = ConverterTypes.Asf;
                }
            }
            else
            {
                _logger.Warning($"Missing ConvertFormat config. Default is {converterTypes.ToString().ToUpper()}");
            }

            return converterTypes;
        }

        public static string GetExportedFilePath(int userID, string filename)
        {
            MediaExportFileFormat mediaExportFileFormat = VideoDownloadHelper.GetExportFormat();
            string ExportedFolderPath = VideoDownloadHelper.GetExportFolderPath(userID);

            // Example: file name clip1 with the G64X format gives exports\42\clip1.g64x; the
            // extension is the enum name in lower case, and the result is null if the name escapes
            // the folder.
            string ExportedFilePath = CombineInFolder(ExportedFolderPath, $"{filename}.{mediaExportFileFormat.ToString().ToLower()}");

            return ExportedFilePath;
        }

        public static string GetConvertedFilePath(int userID, string filename)
        {
            ConverterTypes ConvertFormat = VideoDownloadHelper.GetConvertFormat();
            string ConvertedFolderPath = VideoDownloadHelper.GetConverterFolderPath(userID);

            // Converted and downloaded files share this name and extension and differ only by base
            // folder, which lets the downloader move one directly onto the other.
            string ConvertedFilePath = CombineInFolder(ConvertedFolderPath, $"{filename}.{ConvertFormat.ToString().ToLower()}");

            return ConvertedFilePath;
        }

        public static string GetDownloadedFilePath(int userID, string filename)
        {
            ConverterTypes ConvertFormat = VideoDownloadHelper.GetConvertFormat();
            string DownloadFolder = VideoDownloadHelper.GetDownloadFolderPath(userID);

            // Uses the convert format's extension because the downloaded file is the converted
            // file after it has been moved.
            string DownloadedFilePath = CombineInFolder(DownloadFolder, $"{filename}.{ConvertFormat.ToString().ToLower()}");

            return DownloadedFilePath;
        }

        private static string CombineInFolder(string folder, string fileName)
        {
            string combinedPath = Path.Combine(folder, fileName);
            // Both sides are made absolute, and the folder gets exactly one trailing separator, so
            // a sibling such as 42x does not pass as inside 42. Example: folder exports\42 with
            // file name ..\43\clip.mp4 resolves into exports\43 and yields null. A rooted file
            // name also fails, since Path.Combine then returns the file name itself.
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(combinedPath);

            // The prefix comparison ignores case; on success the combined path is returned, not
            // the normalized full path.
            if (!fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Debug("File name '" + fileName + "' resolves outside folder '" + folder + "'.");
                // Callers receive null and treat it like a missing file: the existence checks that
                // follow fail.
                return null;
            }

            return combinedPath;
        }

        public static DateTimeRange GetDateTimeRange(DateTime localStartTime, DateTime localEndTime)
        {
            // ToUniversalTime treats values of unspecified kind as local time and leaves values
            // already marked as UTC unchanged.
            DateTimeRange dateTimeRange = new DateTimeRange()
            {
                StartTime = localStartTime.ToUniversalTime(),
                EndTime = localEndTime.ToUniversalTime()
            };

            return dateTimeRange;
        }

        public static string GetDownloadUrl(int userID, string filename)
        {
            string DownloadBaseUrl = ConfigurationManager.AppSettings["DownloadBaseUrl"];

            // Only one trailing slash is removed, so the joined URL has a single slash before the
            // handler name when the base ends in one.
            if (DownloadBaseUrl.EndsWith("/"))
            {
                DownloadBaseUrl = DownloadBaseUrl.Substring(0, DownloadBaseUrl.Length - 1);
            }

            // Example: base /videos/, user 7, file clip 1 and MP4 give
            // /videos/download.ashx?file=7/clip%201.mp4. EscapeDataString also encodes any slash
            // inside the file name, while the user ID and extension are inserted as they are.
            DownloadBaseUrl += $"/download.ashx?file={userID}/{Uri.EscapeDataString(filename)}.{GetConvertFormat().ToString().ToLower()}";

            return DownloadBaseUrl;
        }

        public static void CleanExportBaseFolder()
        {
            try
            {
                string ExportFolderPath = ConfigurationManager.AppSettings["ExportPath"];

                if (!Directory.Exists(ExportFolderPath))
                {
                    return;
                }

                // Only subfolders are removed, each with its contents; files placed directly in
                // the base folder remain.
                string[] folders = Directory.GetDirectories(ExportFolderPath);

                if (folders == null || folders.Count() == 0)
                {
                    return;
                }

                // Each folder is deleted under the shared lock, and a folder that fails is logged
                // without stopping the rest.
                folders.ToList().ForEach(x => DeleteFolderWithFile(x));
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error on Cleaning ExportBaseFolder.", null, ex);
            }
        }

        public static void CleanConvertBaseFolder()
        {
            try
            {
                string ConvertFolderPath = ConfigurationManager.AppSettings["ConvertPath"];

                if (!Directory.Exists(ConvertFolderPath))
                {
                    return;
                }

                // Same procedure as CleanExportBaseFolder, applied to the per-user convert
                // folders.
                string[] folders = Directory.GetDirectories(ConvertFolderPath);

                if (folders == null || folders.Count() == 0)
                {
                    return;
                }

                folders.ToList().ForEach(x => DeleteFolderWithFile(x));
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error on Cleaning ConvertBaseFolder.", null, ex);
            }
        }

        public static void CleanDownloadBaseFolder()
        {
            try
            {
                string DownloadFolderPath = ConfigurationManager.AppSettings["DownloadBasePath"];

                if (!Directory.Exists(DownloadFolderPath))
                {
                    return;
                }

                // Same procedure as CleanExportBaseFolder, applied to the per-user download
                // folders, which removes finished files as well.
                string[] folders = Directory.GetDirectories(DownloadFolderPath);

                if (folders == null || folders.Count() == 0)
                {
                    return;
                }

                folders.ToList().ForEach(x => DeleteFolderWithFile(x));

            }
            catch (Exception ex)
            {
                _logger.Warning($"Error on Cleaning DownloadBaseFolder.", null, ex);
            }
        }

        public static void CleanOldDownloadNotCompletedOnDB()
        {
            try
            {
                DownloadDataAccess downloadDataAccess = new DownloadDataAccess();

                // Removes rows left as draft, error or in progress; the success status is not
                // passed, so finished downloads keep their rows here.
                downloadDataAccess.DeleteByStatusID((int)DownloadStatus.Draft);
                downloadDataAccess.DeleteByStatusID((int)DownloadStatus.Error);
                downloadDataAccess.DeleteByStatusID((int)DownloadStatus.InProgress);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error on clean old not completed download on DB.", null, ex);
            }
        }

        public static int GetMinutesForCancellationDownload()
        {
            int minutes = 60;

            try
            {
                string MinutesConfig = ConfigurationManager.AppSettings["DeleteDownloadMinutes"];

                if (string.IsNullOrWhiteSpace(MinutesConfig))
                {
                    _logger.Debug($"Config 'DeleteDownloadMinutes' is empty. Default: 60 min.");
                    return minutes;
                }

                // int.TryParse sets the output to 0 when it fails, so the default is restored
                // here. Any text that parses, such as 0 or a negative number, is returned as it
                // stands.
                if (!int.TryParse(MinutesConfig, out minutes))
                {
                    _logger.Debug($"Config 'DeleteDownloadMinutes' not valid. Default: 60 min.");
                    minutes = 60;
                }
            }
            catch
            {

            }


            // An exception while reading the setting returns whatever minutes holds at that point,
            // which is 60 unless parsing had already finished.
            return minutes;
        }

        public static int GetMinutesForCancellationVideoDownloader()
        {
            // Same rules as GetMinutesForCancellationDownload, but with the ClearTaskMinutes key
            // and a default of 10 minutes.
            int minutes = 10;

            try
            {
                string MinutesConfig = ConfigurationManager.AppSettings["ClearTaskMinutes"];

                if (string.IsNullOrWhiteSpace(MinutesConfig))
                {
                    _logger.Debug($"Config 'ClearTaskMinutes' is empty. Default: 10 min.");
                    return minutes;
                }

                if (!int.TryParse(MinutesConfig, out minutes))
                {
                    _logger.Debug($"Config 'ClearTaskMinutes' not valid. Default: 10 min.");
                    minutes = 10;
                }
            }
            catch
            {

            }


            return minutes;
        }
    }
}
