/*
 * Exposes HTTP GET endpoints on an EmbedIO Web API controller. They take a user id and a file name
 * from the route, pass them to DownloadRepository and answer with plain text. Each download
 * endpoint checks its inputs first and returns early with a descriptive message when a check
 * fails; only when every check passes does it call the repository and answer "OK". All three share
 * IsPlainFileName, so a route value cannot name a parent or nested path. StartDownload also
 * requires the file to already exist on disk and turns any exception into a logged warning, while
 * the delete and stop endpoints let repository exceptions escape.
 */
namespace GenetecVideoManager.Rest
{
    using System.IO;

    using global::EmbedIO;
    using global::EmbedIO.Routing;
    using global::EmbedIO.WebApi;

    using global::GenetecVideoManager.Services;
    using global::GenetecVideoManager.Utility;

    public sealed class GenetecController : WebApiController
    {
        /// <summary>
        /// Returns the fixed text "echo" and touches no other state, so a caller can use it to see
        /// that the server answers.
        /// </summary>
        [Route(HttpVerbs.Get, "/echo")]
        public string Get() => "echo";


        /// <summary>
        /// Deletes the mediafile 
        /// </summary>
        [Route(HttpVerbs.Get, "/video/delete/{userID}/{fileName}")]
        public string DeleteVideo(int userID, string fileName)
        {
            Logger.Instance.Debug("||GenetecController||DeleteVideo||" + 
                string.Format("Receive Rest request DeleteVideo. UserID: '{0}' - FileName: '{1}'", userID, fileName));
            // Starts as "Error", but every return path below assigns its own message, so the
            // caller never receives this bare initial value.
            var stateMsg = "Error";
            if (string.IsNullOrWhiteSpace(fileName))
            {
                stateMsg = "FileName is null or empty. No media deleted.";
                Logger.Instance.Debug(stateMsg);
                return stateMsg;
            }

            // Checked after the blank test, so a whitespace-only name gets the empty-name message.
            // "a.mp4" passes, while "sub/a.mp4" or ".." gets the not-valid message.
            if (!IsPlainFileName(fileName))
            {
                stateMsg = string.Format("FileName not valid. FileName: '{0}'. No media deleted.", fileName);
                Logger.Instance.Debug(stateMsg);
                return stateMsg;
            }

            // Zero and negative ids are rejected. This check runs last, so a request that fails
            // both a name check and the id check reports only the name problem.
            if (userID <= 0)
            {
                stateMsg = string.Format("UserID not valid. UserID: '{0}'. No media deleted.",
                    userID);
                Logger.Instance.Debug(stateMsg);
                return stateMsg;
            }

            // Any result of this call is ignored and an exception from it is not caught here; the
            // endpoint answers "OK" whenever the call returns.
            DownloadRepository.CancellDownloadFile(userID, fileName);

            stateMsg = "OK";
            return stateMsg;
        }

        /// <summary>
        /// Cancels the donwload of mediafile 
        /// </summary>
        [Route(HttpVerbs.Get, "/video/stop/{userID}/{fileName}")]
        public string CancelDownload(int userID, string fileName)
        {
            Logger.Instance.Debug("||GenetecController||CancelDownload||" + 
                string.Format("Receive Rest request CancelDownload. UserID: '{0}' - FileName: '{1}'", userID, fileName));
            var stateMsg = "Error";
            if (string.IsNullOrWhiteSpace(fileName))
            {
                stateMsg = "FileName is null or empty. No media deleted.";
                Logger.Instance.Debug(stateMsg);
                return stateMsg;
            }

            if (!IsPlainFileName(fileName))
            {
                stateMsg = string.Format("FileName not valid. FileName: '{0}'. No media deleted.", fileName);
                Logger.Instance.Debug(stateMsg);
                return stateMsg;
            }

            if (userID <= 0)
            {
                stateMsg = string.Format("UserID not valid. UserID: '{0}'. No media deleted.",
                    userID);
                Logger.Instance.Debug(stateMsg);
                return stateMsg;
            }

            // As in DeleteVideo, the answer is "OK" once StopDownload returns, and an exception
            // from it propagates out of this method.
            DownloadRepository.StopDownload(userID, fileName);

            stateMsg = "OK";
            return stateMsg;
        }

        /// <summary>
        /// Start the donwloaded
        /// </summary>
        [Route(HttpVerbs.Get, "/video/download/{userID}/{fileName}")]
        public string StartDownload(int userID, string fileName)
        {
            Logger.Instance.Debug("||GenetecController||StartDownload||" + 
                string.Format("Receive Rest request StartDownload. UserID: '{0}' - FileName: '{1}'", userID, fileName));
            var stateMsg = "Error";
            // Until the last step stateMsg is still "Error", so an exception anywhere in this
            // block is logged and the caller receives "Error".
            try
            {
                // This check runs first here, so a null name is refused by IsPlainFileName with
                // the not-valid message rather than the empty-name one.
                if (!IsPlainFileName(fileName))
                {
                    stateMsg = string.Format("FileName not valid. FileName: '{0}'. No media deleted.", fileName);
                    Logger.Instance.Debug(stateMsg);
                    return stateMsg;
                }

                // The file must already exist at the path VideoDownloadHelper builds for this user
                // and name; the user id has not been validated yet when this path is built.
                if (!File.Exists(VideoDownloadHelper.GetDownloadedFilePath(userID, fileName)))
                {
                    // Appends to the initial value, giving "Error. File not found", and returns
                    // without logging.
                    return stateMsg += ". File not found";
                }

                // Only reached for names that exist as files, since the existence check above runs
                // first.
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    stateMsg = "FileName is null or empty. No media deleted.";
                    Logger.Instance.Debug(stateMsg);
                    return stateMsg;
                }

                if (userID <= 0)
                {
                    stateMsg = string.Format("UserID not valid. UserID: '{0}'. No media deleted.", userID);
                    Logger.Instance.Debug(stateMsg);
                    return stateMsg;
                }

                // Called only after every check has passed; the answer becomes "OK" once it
                // returns.
                DownloadRepository.RestartCleanigTaskForDownloader(userID, fileName);

                stateMsg = "OK";
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Warning("||GenetecController||StartDownload||Error on Start download file. " +
                    string.Format("UserID: '{0}' - FileName: '{1}'. ", userID, fileName) +
                    string.Format("Exception: {0}", ex), null, null);
            }

            return stateMsg;
        }

        /// <summary>
        /// Accepts only a bare file name. Null, "." and ".." are refused, as is any character from
        /// Path.GetInvalidFileNameChars, which includes '/' on every platform, so no directory part
        /// can be supplied. For example, "clip.mp4" passes and "../clip.mp4" fails.
        /// </summary>
        private static bool IsPlainFileName(string fileName)
        {
            return fileName != null
                && fileName != "."
                && fileName != ".."
                && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }
}
