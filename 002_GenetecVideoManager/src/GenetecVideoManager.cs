/*
 * Runs a Windows service that links a Genetec SDK engine to browser players over a web socket
 * server. OnStart starts the REST server, clears old snapshots, recovers downloads, begins a
 * background logon retry loop and builds the stream and PTZ managers. The socket server only
 * starts listening after the first successful logon, which also loads the camera list. Each socket
 * message runs on its own task and goes to the bookmark, playback, download, snapshot, PTZ or
 * live-video handlers. Per-camera maps of sessions, control locks and last PTZ commands are shared
 * across these threads and guarded by sessionLock.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Media;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Queries.Video;
using GenetecVideoManager.DataModel;
using GenetecVideoManager.Managers;
using GenetecVideoManager.Rest;
using GenetecVideoManager.Services;
using GenetecVideoManager.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketEngine;
using SuperWebSocket;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommandType = GenetecVideoManager.DataModel.CommandType;

namespace GenetecVideoManager
{
    public partial class GenetecVideoManager : ServiceBase
    {
        /// <summary>
        /// One engine is shared by every handler, both managers and the download repository. The
        /// private Dispose sets this static field to null, so nothing may touch it after OnStop has
        /// run.
        /// </summary>
        static Engine _sdkEngine = new Engine();

        /// <summary>
        /// Created and configured in the constructor, but it only accepts connections once
        /// StartWebSocketServer wraps it in a bootstrap after the first successful logon.
        /// </summary>
        private WebSocketServer WebSocketServer;
        /// <summary>
        /// Non-null once the socket server has been started; StartWebSocketServer checks it so that
        /// later logons after a reconnect do not start the server a second time.
        /// </summary>
        private IBootstrap Bootstrap;
        /// <summary>
        /// Cameras found by the configuration query on each logon, keyed by Guid. Entries are only
        /// ever added, and the live and playback request handlers refuse any camera that is not in
        /// here.
        /// </summary>
        private Dictionary<Guid, Camera> CameraList;
        /// <summary>
        /// Sessions currently watching each camera. Lock status broadcasts (taken, renewed,
        /// expired, released) go to exactly this list for the camera concerned.
        /// </summary>
        private Dictionary<Guid, List<WebSocketSession>> CameraSockets;
        private Dictionary<Guid, AudioVideoSourceFilter> CameraVideoSource;
        /// <summary>
        /// Maps a SessionID to the one camera that session watches. A session is tied to at most
        /// one camera: asking for another camera moves it out of the old camera's socket list.
        /// </summary>
        private Dictionary<string, Guid> WebSocketSessionCamera;
        /// <summary>
        /// Every open session, whatever camera it watches; OnEngineLoggedOff walks this list to
        /// tell each player that the connection was interrupted.
        /// </summary>
        private List<WebSocketSession> WebSocketSessionList;
        /// <summary>
        /// SessionID that is currently driving a camera's PTZ. While an entry exists, PTZ commands
        /// from any other session for that camera are dropped without a reply. One-shot commands
        /// release it at once; start commands hold it until a stop or the auto-stop.
        /// </summary>
        private Dictionary<Guid, String> CameraCommandLock;
        /// <summary>
        /// Time of the latest start pan/tilt or zoom per camera. An entry exists only while an
        /// auto-stop watcher task runs for that camera, and its presence is what keeps a second
        /// watcher from starting.
        /// </summary>
        private Dictionary<Guid, DateTime> LastCameraCommandTime;
        /// <summary>
        /// Last PTZ command handled per camera, used to skip a start command that repeats the same
        /// direction or speeds as the one already running.
        /// </summary>
        private Dictionary<Guid, PlayerCommand> LastCameraCommand;
        /// <summary>
        /// Cancels the logon retry loop started by ServerLogOn; each loop gets a new source, and
        /// LoggedOn or a Connected status cancels the current one.
        /// </summary>
        private CancellationTokenSource reconnectCancelTokenSource;
        /// <summary>
        /// True while a logon retry loop is running; the loop itself sets it back to false only
        /// when it sees its cancellation.
        /// </summary>
        private bool engineConnecting = false;
        /// <summary>
        /// One control lock per camera, created on demand by CheckForLock the first time any
        /// session sends a lock-checked command for that camera.
        /// </summary>
        private Dictionary<Guid, LockManager> LockManagers;
        /// <summary>
        /// Guards the session, camera, lock and command maps above: messages, session events,
        /// lock expirations and auto-stop tasks change them from different threads.
        /// </summary>
        private object sessionLock = new object();
        /// <summary>
        /// Set while the socket server is configured; any error reading the TLS settings leaves it
        /// false.
        /// </summary>
        private bool _cfgUseTLS;
        /// <summary>
        /// Kept at this value when WebSocketServerPort is missing or not an integer.
        /// </summary>
        private int _cfgWebSocketTcpPort = 8099;
        /// <summary>
        /// Only positive integers from configuration replace it; ServerLogOn multiplies it by 1000,
        /// so 300 becomes a 300000 ms wait between logon attempts.
        /// </summary>
        private int _cfgGenetecServerReconnectInterval = 300; /* seconds -> 5 minutes*/
        /// <summary>
        /// Task that runs the REST server; OnStop disposes it after asking the server to stop.
        /// </summary>
        private Task _serverTask;
        /// <summary>
        /// Created once in OnStart and cancelled in OnStop; it ends the TaskCount loop and keeps
        /// the REST server task from starting if cancelled before it is scheduled.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Both managers are null until InitManagers runs in OnStart, which is why some callers
        /// reach them through the null-conditional operator.
        /// </summary>
        private VideoStreamManager videoStreamManager;
        private PtzManager ptzManager;

        #region Execution

        /// <summary>
        /// Public Constructor for WindowsService.
        /// - InitializeComponent() - designer created initialization function.
        /// </summary>
        public GenetecVideoManager()
        {
            // All shared maps are created before InitializeWebSocketServer subscribes the handlers
            // that read and write them.
            CameraList = new Dictionary<Guid, Camera>();
            CameraSockets = new Dictionary<Guid, List<WebSocketSession>>();
            CameraVideoSource = new Dictionary<Guid, AudioVideoSourceFilter>();
            WebSocketSessionCamera = new Dictionary<string, Guid>();
            WebSocketSessionList = new List<WebSocketSession>();
            CameraCommandLock = new Dictionary<Guid, String>();
            LastCameraCommandTime = new Dictionary<Guid, DateTime>();
            LastCameraCommand = new Dictionary<Guid, PlayerCommand>();
            LockManagers = new Dictionary<Guid, LockManager>();
            InitializeComponent();
            // Only configures the socket server here; it starts listening in StartWebSocketServer
            // once the engine has logged on.
            InitializeWebSocketServer();
        }

        /// <summary>
        /// Runs the service start-up outside the service control manager, for example from a
        /// console host.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            this.OnStart(args);
            // A timeout of -1 is Timeout.Infinite, so the calling thread blocks for good and
            // OnStop is never reached by this path.
            Thread.Sleep(-1);
        }

        /// <summary>
        /// Dispatch when the service starts.
        /// </summary>
        /// <param name="args">Command line arguments</param>
        protected override void OnStart(string[] args)
        {
            // A second OnStart reuses the existing token source rather than replacing it.
            if (_cancellationToken == null)
            {
                _cancellationToken = new CancellationTokenSource();
            }
            // The REST server is started before the engine logon begins, so it runs independently
            // of whether the Genetec server is reachable.
            InitRestServer();

            // Overrides the default width of 480 pixels used for thumbnail queries; a value that
            // is not an integer is ignored and the default stays.
            string snapshotWidthConfig = ConfigurationManager.AppSettings["SnapshotWidthSizeInPixel"];
            if (!string.IsNullOrWhiteSpace(snapshotWidthConfig))
            {
                try
                {
                    _snapshotWidth = int.Parse(snapshotWidthConfig);
                }
                catch { }
            }
            // Snapshot leftovers from a previous run are removed before any handler can write new
            // ones, since every snapshot file is deleted once it has been read.
            CleanSnapshotFolder();
            // Download recovery runs before InitializeEngine starts logging on, so RecoverDownload
            // receives the engine while its logon has not yet begun.
            InitDownloadFunction();
            InitializeEngine();
            // The managers are built right after the logon loop has been started in the
            // background, so they are created with an engine that may still be connecting.
            InitManagers();
            // Starts the periodic logging of manager counts, stopped by cancelling the same token
            // in OnStop.
            TaskCount(_cancellationToken.Token);
        }

        /// <summary>
        /// Dispatch when the service shuts down.
        /// </summary>
        protected override void OnStop()
        {
            // Each shutdown step may throw; the empty catch means one failure skips the remaining
            // steps in this block but never prevents the log-off and disposal below.
            try
            {
                DownloadRepository.StopAll();
                _cancellationToken.Cancel();
                GenetecWebServer.StopServer();
                _serverTask.Dispose();
            }
            catch { }
            _sdkEngine.LogOff();
            // Calls the private parameterless Dispose, which unsubscribes the engine events,
            // disposes the engine and then disposes the service base.
            Dispose();
        }
        #endregion


        

        #region Rest Server

        /// <summary>
        /// Returns without starting anything if OnStart has not yet created the token source.
        /// </summary>
        private void InitRestServer()
        {
            if (_cancellationToken == null)
            {
                return;
            }

            try
            {
                Logger.Instance.Debug($"||GenetecVideoManager||OnStart||Try start rest server");

                // StartServer runs on a pool task; the token only prevents scheduling if already
                // cancelled, it does not stop a running server, which OnStop does through
                // StopServer. Exceptions thrown inside StartServer stay in the task and do not
                // reach the catch below.
                _serverTask = Task.Factory.StartNew(() =>
                {
                    GenetecWebServer.StartServer();
                }, _cancellationToken.Token);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"||{nameof(GenetecVideoManager)}||{nameof(OnStart)}||Error on start rest server. Ex: {ex}");
            }
        }
        #endregion

        #region Download Functions

        /// <summary>
        /// The download folder structure is created only when the configuration is valid, but the
        /// clean-up steps after it run either way.
        /// </summary>
        private void InitDownloadFunction()
        {
            try
            {
                var isValidConfigs = VideoDownloadHelper.ValidateConfigs();
                if (isValidConfigs)
                {
                    VideoDownloadHelper.CreateBaseFolderStructureForDownload();
                }
                else
                {
                    Logger.Instance.Info($"There are some download configurations not valid.");
                }
                // The order matters: export and convert folders are emptied, unfinished downloads
                // are removed from the database, finished files on disk are reconciled with the
                // database, and only then is the periodic cleaning task started. An exception in
                // any step skips the ones after it.
                VideoDownloadHelper.CleanExportBaseFolder();
                VideoDownloadHelper.CleanConvertBaseFolder();
                VideoDownloadHelper.CleanOldDownloadNotCompletedOnDB();
                ManageOldDownloadCompleted();
                DownloadRepository.StartCleaningTask();
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"Error on download function initialize.", null, ex);
            }
        }

        /// <summary>
        /// Expects one sub-folder per user under DownloadBasePath, named by the integer user id,
        /// each holding finished download files.
        /// </summary>
        private void ManageOldDownloadCompleted()
        {
            try
            {
                var downloadPathBase = ConfigurationManager.AppSettings["DownloadBasePath"];
                if (string.IsNullOrWhiteSpace(downloadPathBase) || !Directory.Exists(downloadPathBase))
                {
                    return;
                }

                var directories = Directory.GetDirectories(downloadPathBase);
                if (directories == null || !directories.Any())
                {
                    return;
                }

                // Example: a file base\42\clip_a.mp4 gives validDownloads[42] = ["clip_a"].
                // Folders whose names are not integers are skipped, and users whose folders are
                // empty are left out of the map.
                Dictionary<int, List<string>> validDownloads = new Dictionary<int, List<string>>();
                foreach (var dir in directories)
                {
                    var directoryName = new DirectoryInfo(dir).Name;
                    var isValidUser = int.TryParse(directoryName, out int user);
                    if (isValidUser)
                    {
                        var validDownload = Directory.GetFiles(dir);
                        List<string> validDownloadFilenames = new List<string>();
                        foreach (var file in validDownload)
                        {
                            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(file);
                            validDownloadFilenames.Add(filenameWithoutExtension);
                        }
                        if (!validDownloads.ContainsKey(user) && validDownloadFilenames.Count > 0)
                        {
                            validDownloads.Add(user, validDownloadFilenames);
                        }
                    }
                }
                // Receives the map of user ids to download names found on disk, built from file
                // names without extensions.
                DownloadRepository.DeleteNoMatchingDownload(validDownloads);

                // The folders are read again after the delete call so that the recovery pass works
                // from the folder state as it is after that call.
                directories = Directory.GetDirectories(downloadPathBase);
                foreach (var dir in directories)
                {
                    var directoryName = new DirectoryInfo(dir).Name;
                    var isValidUser = int.TryParse(directoryName, out int user);
                    if (isValidUser)
                    {
                        var validDownload = Directory.GetFiles(dir);
                        foreach (var file in validDownload)
                        {
                            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(file);
                            // Each file found is recovered by its user id and its file name
                            // without extension, for example (42, "clip_a").
                            DownloadRepository.RecoverDownload(_sdkEngine, user, filenameWithoutExtension);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"Error on Manage Old Download Completed.", null, ex);
            }
        }

        #endregion Download Functions

        #region Snapshot

        /// <summary>
        /// Deletes every file directly inside VideoManagerSharedPath, where DoSnapshot writes its
        /// temporary snapshot files; sub-folders are not touched.
        /// </summary>
        private void CleanSnapshotFolder()
        {
            try
            {
                string videoManagerSharedPath = ConfigurationManager.AppSettings["VideoManagerSharedPath"];
                if (string.IsNullOrWhiteSpace(videoManagerSharedPath))
                {
                    Logger.Instance.Warning($"missing VideoManagerSharedPath config");
                    return;
                }

                if (!Directory.Exists(videoManagerSharedPath))
                {
                    return;
                }

                string[] filesToDelete = Directory.GetFiles(videoManagerSharedPath);
                if (filesToDelete == null || filesToDelete.Count() == 0)
                {
                    return;
                }

                // Files are deleted one by one; the first delete that throws stops the rest and is
                // logged by the catch below.
                filesToDelete.ToList().ForEach(x => { File.Delete(x); });
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("Error on cleaning snapshot folder.", null, ex);
            }
        }
        #endregion

        #region Managers
        private void InitManagers()
        {
            // Both managers share the static engine; the stream manager serves live and playback
            // sessions and the PTZ manager hands out per-camera PTZ providers.
            videoStreamManager = new VideoStreamManager(_sdkEngine);
            ptzManager = new PtzManager(_sdkEngine);
        }
        #endregion Managers

        #region Genetec Engine

        private void InitializeEngine()
        {
            Logger.Instance.Info($"Logging on...");

            // Handlers are attached before the first logon attempt so that no logon event can be
            // missed.
            _sdkEngine.LoggedOff += OnEngineLoggedOff;
            _sdkEngine.LoggedOn += OnEngineLoggedOn;
            _sdkEngine.LogonFailed += OnEngineLogonFailed;
            _sdkEngine.LogonStatusChanged += OnEngineLogonStatusChanged;

            NameValueCollection appSettings = ConfigurationManager.AppSettings;

            if (!string.IsNullOrWhiteSpace(appSettings["CameraServerCertificate"]))
            {
                // A client certificate is set only when one is configured; otherwise the engine
                // keeps its own default.
                _sdkEngine.ClientCertificate = appSettings["CameraServerCertificate"];
            }

            if (!string.IsNullOrWhiteSpace(appSettings["GenetecServerReconnectInterval"]))
            {
                try
                {
                    // Zero, negative or non-numeric values keep the default of 300 seconds; a
                    // valid value is parsed twice, once to check it and once to store it.
                    if (int.Parse(appSettings["GenetecServerReconnectInterval"]) > 0)
                        _cfgGenetecServerReconnectInterval = int.Parse(appSettings["GenetecServerReconnectInterval"]);
                    else
                        Logger.Instance.Warning("GenetecServerReconnectInterval should be greater than 0 seconds, using 5 minutes as default");
                }
                catch
                {
                    Logger.Instance.Warning("unable to read GenetecServerReconnectInterval config, using 5 minutes as default");
                }
            }
            else
                Logger.Instance.Warning("unable to read GenetecServerReconnectInterval config, using 5 minutes as default");


            ServerLogOn();
        }

        /// <summary>
        /// Starts one background loop that calls BeginLogOn, waits for the reconnect interval, and
        /// repeats until a logon or a Connected status cancels it.
        /// </summary>
        private void ServerLogOn()
        {
            // A loop is already trying, so repeated disconnect events do not start parallel logon
            // loops.
            if (engineConnecting)
            {
                return;
            }
            if (reconnectCancelTokenSource != null)
            {
                reconnectCancelTokenSource.Dispose();
            }
            // Each loop gets a fresh source, so cancelling an earlier loop cannot affect this one.
            reconnectCancelTokenSource = new CancellationTokenSource();
            // The token is captured locally, so when a later call replaces the field this loop
            // still watches its own token.
            var reconnectCancelToken = reconnectCancelTokenSource.Token;
            engineConnecting = true;
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    if (reconnectCancelToken.IsCancellationRequested)
                    {
                        // The flag is cleared only here, so ServerLogOn can start a new loop only
                        // after the running one has seen its cancellation.
                        engineConnecting = false;
                        return;
                    }

                    NameValueCollection appSettings = ConfigurationManager.AppSettings;

                    try
                    {
                        // Settings are read on every attempt; the stored password is decrypted
                        // before being passed to BeginLogOn, which only begins the logon and
                        // reports the result through the engine events.
                        var password = Crypter.Decrypt(appSettings["CameraServerPassword"]);
                        _sdkEngine.BeginLogOn(appSettings["CameraServerUrl"], appSettings["CameraServerUsername"], password);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warning("Server logon failed", null, ex);
                    }

                    // Waits the reconnect interval, but returns early when the token is cancelled,
                    // so the next pass of the loop exits at once instead of after the full wait.
                    reconnectCancelToken.WaitHandle.WaitOne(_cfgGenetecServerReconnectInterval * 1000);
                }
            });
        }

        /// <summary>
        /// Cancelling the retry loop first stops further logon attempts; the camera list is then
        /// refreshed, adding only new cameras, and the socket server is started, which happens
        /// once.
        /// </summary>
        private void OnEngineLoggedOn(object sender, Genetec.Sdk.LoggedOnEventArgs e)
        {
            if (reconnectCancelTokenSource != null)
            {
                reconnectCancelTokenSource.Cancel();
            }
            Logger.Instance.Info(e.UserName + " has logged on to " + e.ServerName);
            UpdateCameraList();
            StartWebSocketServer();
        }

        private void OnEngineLogonFailed(object sender, Genetec.Sdk.LogonFailedEventArgs e)
        {
            Logger.Instance.Warning("Server logon failed: " + e.FormattedErrorMessage);
        }

        private void OnEngineLogonStatusChanged(object sender, Genetec.Sdk.LogonStatusChangedEventArgs e)
        {
            Logger.Instance.Info("Server: " + e.ServerName + ". Status changed to " + e.Status.ToString());

            // These four states all mean the connection was lost, so the retry loop is
            // (re)started; if one is already running the call returns at once.
            if (e.Status == ConnectionStateCode.Disconnected || e.Status == ConnectionStateCode.ServerShuttingDown ||
                e.Status == ConnectionStateCode.ServerRestarting || e.Status == ConnectionStateCode.ServerLostDuringConnection)
            {
                ServerLogOn();
            }
            else if (e.Status == ConnectionStateCode.Connected && reconnectCancelTokenSource != null)
            {
                // A Connected status also ends the retry loop, even when LoggedOn was not raised.
                reconnectCancelTokenSource.Cancel();
            }
        }

        private void OnEngineLoggedOff(object sender, Genetec.Sdk.LoggedOffEventArgs e)
        {
            Logger.Instance.Warning("Logged off from server");

            lock (sessionLock)
            {
                // Every open session is told the connection is interrupted; the sessions stay open
                // and keep their camera bindings for when the engine logs on again.
                foreach (var session in WebSocketSessionList)
                {
                    WebSocketSendMessage(session, PlayerMessageType.Error, ErrorType.ConnectionInterrupted.ToString());
                }
            }

            /* Try to logon again*/
            ServerLogOn();
        }
        #endregion

        #region Web Socket

        private void InitializeWebSocketServer()
        {
            try
            {
                // Passed to Setup here; StartWebSocketServer builds its own root config with the
                // same setting for the bootstrap.
                RootConfig rootConfig = new RootConfig { DisablePerformanceDataCollector = true };

                WebSocketServer = new WebSocketServer();
                // Handlers are attached before Setup so they are in place from the first
                // connection.
                WebSocketServer.NewMessageReceived += WebSocketMessageReceived;
                WebSocketServer.NewSessionConnected += WebSocketSessionConnected;
                WebSocketServer.SessionClosed += WebSocketSessionSessionClosed;

                string certificateFilePath = null;
                string certificatePassword = null;

                try
                {
                    // Convert.ToBoolean returns false for a missing key and throws for text that
                    // is not true or false, which the catch turns into plain connections.
                    _cfgUseTLS = Convert.ToBoolean(ConfigurationManager.AppSettings["IsEnabledTLSForWebSocket"]);

                    if (_cfgUseTLS)
                    {
                        certificateFilePath = ConfigurationManager.AppSettings["PfxCertificateName"];
                        // The PFX password is decrypted only when one is configured; otherwise it
                        // stays null, which later makes the TLS check fall back to plain
                        // connections.
                        certificatePassword = string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["PfxCertificatePassword"]) ? null : Crypter.Decrypt(ConfigurationManager.AppSettings["PfxCertificatePassword"]);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warning("unable to read TLS Section", null, ex);
                    _cfgUseTLS = false;
                }

                // Default connection limit, kept when WebSocketServerMaxConnections is missing or
                // not an integer.
                var maxConnections = 1000;
                try
                {

                    // int.Parse throws on a missing or non-numeric key, and the catch keeps the
                    // default port of 8099.
                    _cfgWebSocketTcpPort = int.Parse(ConfigurationManager.AppSettings["WebSocketServerPort"]);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warning($"unable to read WebSocketServerPort key", null, ex);
                }

                try
                {
                    maxConnections = int.Parse(ConfigurationManager.AppSettings["WebSocketServerMaxConnections"]);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warning($"unable to read WebSocketServerMaxConnections key", null, ex);
                }


                // Plain TCP configuration listening on all interfaces; the TLS branch below
                // replaces it only when both certificate path and password are set.
                ServerConfig serverConfig = new ServerConfig
                {
                    Name = ServiceName,
                    Ip = "Any",
                    Port = _cfgWebSocketTcpPort,
                    Mode = SocketMode.Tcp,
                    MaxConnectionNumber = maxConnections
                };

                if (_cfgUseTLS)
                {
                    if (!string.IsNullOrEmpty(certificateFilePath) && !string.IsNullOrEmpty(certificatePassword))
                    {
                        // Same port and limit as the plain configuration, plus TLS 1.2 and the PFX
                        // certificate; the server Name set here differs from the plain one.
                        serverConfig = new ServerConfig
                        {
                            Name = "WCM",
                            Ip = "Any",
                            Port = _cfgWebSocketTcpPort,
                            Mode = SocketMode.Tcp,
                            MaxConnectionNumber = maxConnections,
                            Security = "Tls12", //System.Security.Authentication.SslProtocols enum
                            Certificate = new CertificateConfig
                            {
                                FilePath = certificateFilePath,
                                Password = certificatePassword
                            }
                        };
                    }
                    else
                    {
                        Logger.Instance.Warning($"Invalid TLS Configuration, TLS will not be enabled, check configuration.");
                    }

                }

                // Setup only applies the configuration; no connection is accepted until the
                // bootstrap is started after logon. Any failure here is logged and the server may
                // be left unset.
                WebSocketServer.Setup(rootConfig, serverConfig);
            }

            catch (Exception)
            {
                Logger.Instance.Warning("Web socket server initialization failed");
            }
        }

        /// <summary>
        /// Runs on every LoggedOn event; only the first call creates and starts the bootstrap, so
        /// reconnects reuse the same listening server.
        /// </summary>
        private void StartWebSocketServer()
        {
            if (Bootstrap != null)
            {
                return;
            }
            Bootstrap = new DefaultBootstrap(new RootConfig { DisablePerformanceDataCollector = true }, new IWorkItem[] { WebSocketServer });
            Bootstrap.Start();
            // Logs the port and whether TLS was enabled, read from the values chosen during setup.
            Logger.Instance.Info($"Web socket server started listening to port: {_cfgWebSocketTcpPort}{(_cfgUseTLS ? " - TLS enabled" : "")}");
        }

        /// <summary>
        /// Thumbnail width in pixels for every snapshot query; OnStart may replace it from
        /// SnapshotWidthSizeInPixel.
        /// </summary>
        private int _snapshotWidth = 480;

        private void WebSocketMessageReceived(WebSocketSession session, string value)
        {
            // Each message is handled on its own task so the socket receive loop is never blocked;
            // messages from the same session can therefore run at the same time, which is why the
            // shared maps are guarded by sessionLock.
            Task.Factory.StartNew(() =>
            {
                MessageReceivedTask(session, value);
            });
        }

        /// <summary>
        /// Reads one JSON message from a player: a BookmarkCommand has BookmarkOperation, a
        /// PlayerCommand has Type, and anything else is a VideoRequest for the live video.
        /// </summary>
        private void MessageReceivedTask(WebSocketSession session, string value)
        {
            try
            {
                // Parsing throws for text that is not a JSON object; the catch below logs the raw
                // message and the player gets no reply.
                var message = JObject.Parse(value);

                // Keys are matched ignoring case, and BookmarkOperation is tested first, so a
                // message carrying both keys is treated as a bookmark command.
                if (message.GetValue("BookmarkOperation", StringComparison.OrdinalIgnoreCase) != null)
                {
                    ManageBookmarkOperations(session, message.ToObject<BookmarkCommand>());
                    return;
                }

                if (message.GetValue("Type", StringComparison.OrdinalIgnoreCase) != null)
                {
                    ManagePlayerCommand(session, message.ToObject<PlayerCommand>());
                    return;
                }

                var request = message.ToObject<VideoRequest>();
                // Registers the session on the camera, or replies CameraNotConfigured when the id
                // is empty, invalid or unknown; the same checks guard the stream start below.
                ManageVideoRequest(session, request);

                if (Guid.TryParse(request.CameraId, out Guid cameraId) && CameraList.ContainsKey(cameraId))
                {
                    // Live video is started only for cameras loaded into CameraList at logon.
                    videoStreamManager.StartLive(session, cameraId);

                    // The session is registered with the PTZ manager for every camera, PTZ or not,
                    // but only PTZ cameras get their preset and preset tour lists sent back.
                    var ptzCoordsProvider = ptzManager.AddSession(cameraId, session.SessionID);
                    if (CameraList[cameraId].IsPtz)
                    {
                        WebSocketSendMessage(session, PlayerMessageType.PresetList, ptzCoordsProvider.GetPresets());
                        WebSocketSendMessage(session, PlayerMessageType.PresetTourList, ptzCoordsProvider.GetPresetTours());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("Web socket message not handled: {0}", null, ex, value);
            }
        }

        private void ManagePlayerCommand(WebSocketSession session, PlayerCommand command)
        {
            // Looked up once for all playback controls; it is null when the session has no stream,
            // and those commands then do nothing, with no reply.
            var videoStreamProvider = videoStreamManager.GetVideoStreamProvider(session.SessionID);

            switch (command.Type)
            {
                case CommandType.Download:
                case CommandType.CancelDownload:
                    // Both download and cancel go through the same camera and file name checks.
                    ManageDownloadCommand(session, command);
                    break;

                case CommandType.Playback:
                    var startTimeVideo = GetCommandDateUtc(command);
                    // Registers the session on the camera and sends the current lock status before
                    // playback starts at the command's first date, or at now when it has none.
                    ManagePlaybackVideoRequest(session, new VideoRequest { CameraId = command.CameraId, UserID = command.UserID }, startTimeVideo);
                    if (Guid.TryParse(command.CameraId, out Guid cameraId) && CameraList.ContainsKey(cameraId))
                    {
                        // Playback is started only for cameras in CameraList, the same check
                        // ManagePlaybackVideoRequest applies before replying with an error.
                        videoStreamManager.StartPlayback(session, cameraId, startTimeVideo);
                    }
                    break;

                case CommandType.PlaybackSeek:
                    videoStreamProvider?.Seek(GetCommandDateUtc(command));
                    break;

                case CommandType.PlaybackStart:
                    videoStreamProvider?.Start();
                    break;

                case CommandType.PlaybackPause:
                    videoStreamProvider?.Pause();
                    break;

                case CommandType.PlaybackStop:
                    videoStreamProvider?.Stop();
                    break;

                case CommandType.Speed:
                    // Parsed with the invariant culture, so "0.5" means half speed on any server
                    // locale; a value that is not a number throws and is logged by
                    // MessageReceivedTask's catch.
                    videoStreamProvider?.SetSpeed(Convert.ToSingle(command.Data, System.Globalization.CultureInfo.InvariantCulture));
                    break;

                case CommandType.SeekBackOneMin:
                    // Moves the playback position one minute back from where it is, unlike
                    // PlaybackSeek, which jumps to an absolute date.
                    videoStreamProvider?.SeekBy(TimeSpan.FromMinutes(-1));
                    break;

                case CommandType.SeekForwardOneMin:
                    videoStreamProvider?.SeekBy(TimeSpan.FromMinutes(1));
                    break;

                case CommandType.PreviousFrame:
                    videoStreamProvider?.StepFrame(false);
                    break;

                case CommandType.NextFrame:
                    videoStreamProvider?.StepFrame(true);
                    break;

                case CommandType.Snapshot:
                    // An unknown camera makes DoSnapshot reply with an error, and the Snapshot
                    // message that follows then carries an empty string.
                    var snapshotTmpName = DoSnapshot(session, GetCamera(command.CameraId), GetCommandDateUtc(command));
                    // GetSnapshotString reads the temporary file, deletes it and returns base64
                    // text, or an empty string when there is no file.
                    WebSocketSendMessage(session, PlayerMessageType.Snapshot, GetSnapshotString(snapshotTmpName));
                    break;

                case CommandType.None:
                case CommandType.Bookmark:
                    // Bookmarks arrive as BookmarkCommand messages instead, so a Bookmark player
                    // command is only logged.
                    Logger.Instance.Debug("Command \"{0}\" not handled", null, null, command.Type);
                    break;

                default:
                    // Everything else (PTZ movements, focus, iris, wiper, presets and ManualLock)
                    // needs a resolvable camera and goes through the control lock.
                    var camera = GetCamera(command.CameraId);
                    if (camera == null)
                    {
                        WebSocketSendMessage(session, PlayerMessageType.Error, ErrorType.CameraNotConfigured.ToString());
                        break;
                    }

                    // A refused ManualLock still goes on, so that a supervisor can take the lock over.
                    if (CheckForLock(session, command, camera.Guid) || command.Type == CommandType.ManualLock)
                    {
                        ManagePtzCommand(session, command, camera);
                    }
                    break;
            }
        }

        /// <summary>
        /// The command's first date parameter in UTC, or now when it has none.
        /// </summary>
        private static DateTime GetCommandDateUtc(PlayerCommand command)
        {
            // ToUniversalTime treats an unspecified kind as local, so 10:00 sent without a zone on
            // a UTC+2 server becomes 08:00 UTC.
            return command.DatesParameters?.FirstOrDefault()?.Value.ToUniversalTime() ?? DateTime.UtcNow;
        }

        /// <summary>
        /// Turns a snapshot file into base64 text for the player and removes the file; a missing
        /// file, including an empty name from a failed DoSnapshot, gives an empty string.
        /// </summary>
        private string GetSnapshotString(string snapshotTmpName)
        {
            string res = string.Empty;
            if (!File.Exists(snapshotTmpName))
            {
                return res;
            }

            try
            {
                // The image is decoded and saved again as BMP, so the base64 text is always BMP
                // whatever format the file holds.
                using (var ms = new MemoryStream())
                using (var snap = new Bitmap(snapshotTmpName))
                {
                    snap.Save(ms, ImageFormat.Bmp);
                    res = Convert.ToBase64String(ms.ToArray());
                }
                // Deleted only after the Bitmap is disposed, since the Bitmap keeps the file open
                // while it lives; when conversion fails the file stays until CleanSnapshotFolder
                // runs at the next start.
                File.Delete(snapshotTmpName);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("Error on read snapshotTmp and convert to string.", null, ex);
            }
            return res;
        }

        private void ManageDownloadCommand(WebSocketSession session, PlayerCommand command)
        {
            Logger.Instance.Debug($"Receive CameraPalyerCommand '{command.Type}' request by camera '{command.CameraId}'");

            // CancelDownload also needs a valid camera, because this check runs before the command
            // type is looked at.
            var camera = GetCamera(command.CameraId);

            if (camera == null)
            {
                WebSocketSendMessage(session, PlayerMessageType.Error, ErrorType.CameraNotConfigured.ToString());
                return;
            }

            var user = command.UserID;
            // StringParameters are positional: index 0 is the file name, 1 the start date and 2
            // the end date of the range.
            var fileName = command?.StringParameters?.ElementAtOrDefault(0)?.Value ?? string.Empty;

            //fileName validation
            if (string.IsNullOrWhiteSpace(fileName))
            {
                WebSocketSendMessage(session, PlayerMessageType.DownloadError, $"Invalid fileName parameter");
                return;
            }
            //replace dot in filename with underscore and remove all characters that are not letter, digit, dash and underscore
            fileName = fileName.Replace('.', '_');
            // Example: "my.clip 01" first becomes "my_clip 01" and then "my_clip01"; cancel uses
            // the same cleaned name, so it matches the name the download was started with.
            fileName = Regex.Replace(fileName, "[^0-9a-zA-Z-_]+", "");


            if (command.Type == CommandType.Download)
            {
                var start = command?.StringParameters?.ElementAtOrDefault(1)?.Value ?? string.Empty;
                var end = command?.StringParameters?.ElementAtOrDefault(2)?.Value ?? string.Empty;

                //date validation
                if (string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end))
                {
                    WebSocketSendMessage(session, PlayerMessageType.DownloadError, $"Invalid date parameters");
                    return;
                }
                // Both dates are parsed with the server's current culture and local time zone.
                if (!DateTime.TryParse(start, out var startDt) || !DateTime.TryParse(end, out var endDt))
                {
                    WebSocketSendMessage(session, PlayerMessageType.DownloadError, $"Invalid date parameters");
                    return;
                }

                var timeSpan = endDt - startDt;
                // Example: a range of 23 h 59 min is accepted, while exactly 24 h gives TotalDays
                // = 1 and is refused.
                if (timeSpan.TotalDays >= 1)
                {
                    var msg = "Export range for g64 must be shorter than 1 days.";
                    Logger.Instance.Debug($"{msg} StartTime: {startDt} - EndTime: {endDt}");
                    WebSocketSendMessage(session, PlayerMessageType.DownloadError, msg);
                    return;
                }

                //configuration validation
                if (!VideoDownloadHelper.ValidateConfigs())
                {
                    var msg = "There are some configurations not valid. No media downloaded.";
                    Logger.Instance.Debug($"{msg}");
                    WebSocketSendMessage(session, PlayerMessageType.DownloadError, msg);
                    return;
                }

                //user and filename validation
                if (!VideoDownloadHelper.ValidateDownloadFields(user, fileName))
                {
                    var msg = "User or Filename not valid. No media downloaded.";
                    Logger.Instance.Debug($"{msg}");
                    WebSocketSendMessage(session, PlayerMessageType.DownloadError, msg);
                    return;
                }

                if (!_sdkEngine.IsConnected)
                {
                    var msg = "GenetecSdk is not connected. No media downloaded.";
                    Logger.Instance.Debug($"{msg}");
                    WebSocketSendMessage(session, PlayerMessageType.DownloadError, msg);
                    return;
                }

                // The download itself runs in the repository; this method returns once it has been
                // handed over, and progress is reported by the repository on the same session.
                DownloadRepository.StartDownload(session, _sdkEngine, camera, user, fileName, VideoDownloadHelper.GetDateTimeRange(startDt, endDt));
            }
            else if (command.Type == CommandType.CancelDownload)
            {
                // The reply is sent as soon as StopDownload returns, without checking its outcome.
                DownloadRepository.StopDownload(user, fileName);
                WebSocketSendMessage(session, PlayerMessageType.DownloadCancelled, "DownloadCancelled");
            }

        }

        /// <summary>
        /// Returns null, after logging, for a Guid that does not parse or that the engine does not
        /// resolve; an entity of another type makes the cast throw.
        /// </summary>
        private Camera GetCamera(string cameraGuidString)
        {
            if (!Guid.TryParse(cameraGuidString, out Guid cameraGuid))
            {
                Logger.Instance.Warning("Request not valid: CameraId=\"{0}\" is not a valid Guid", null, null, cameraGuidString);
                return null;
            }

            Camera camera = (Camera)_sdkEngine.GetEntity(cameraGuid);
            if (camera == null)
            {
                Logger.Instance.Warning("Unable to retrieve Camera with Guid: " + cameraGuidString);
                return null;
            }

            return camera;
        }

        /// <summary>
        /// Returns the path of a temporary file under VideoManagerSharedPath holding one thumbnail
        /// taken just before the given UTC time, or an empty string when none could be obtained.
        /// </summary>
        private string DoSnapshot(WebSocketSession session, Camera camera, DateTime snapshotDateTimeUtc)
        {
            try
            {
                if (camera == null)
                {
                    Logger.Instance.Warning($"Camera '{camera?.Guid}' is not available in Genetec. No actions performed.");
                    WebSocketSendMessage(session, PlayerMessageType.Error, ErrorType.CameraNotConfigured.ToString());
                    return string.Empty;
                }

                Logger.Instance.Debug($"Receive DoSnapshot request by camera '{camera?.Guid}' at utcTime '{snapshotDateTimeUtc}'");

                string videoManagerSharedPath = ConfigurationManager.AppSettings["VideoManagerSharedPath"];
                if (string.IsNullOrWhiteSpace(videoManagerSharedPath))
                {
                    Logger.Instance.Warning($"missing VideoManagerSharedPath config");
                    return string.Empty;
                }

                string snapshotBackwardOffset = ConfigurationManager.AppSettings["BackwardOffsetSnapshotSeconds"];
                double backoffSeconds = 1;
                // TryParse sets the out value to 0 on failure, so the default of 1 second has to
                // be set again here.
                if (!double.TryParse(snapshotBackwardOffset, out backoffSeconds))
                {
                    backoffSeconds = 1;
                }

                var snapshotTimeout = ConfigurationManager.AppSettings["QuerySnapshotTimeoutMilliseconds"];
                int snapshotTimeoutMilliseconds = 60000;
                // Same pattern for the timeout: a missing or non-numeric value puts back 60000 ms.
                if (string.IsNullOrWhiteSpace(snapshotTimeout) || !int.TryParse(snapshotTimeout, out snapshotTimeoutMilliseconds))
                {
                    snapshotTimeoutMilliseconds = 60000;
                }

                var query = _sdkEngine.ReportManager
                            .CreateReportQuery(Genetec.Sdk.ReportType.VideoThumbnail)
                            as VideoThumbnailQuery;

                // The queried window ends at the requested time and starts backoffSeconds earlier;
                // with the default of 1 s, a request at 12:00:10Z asks for 12:00:09Z to 12:00:10Z,
                // at width _snapshotWidth.
                query.AddTimestampRange(
                    camera.Guid,
                    snapshotDateTimeUtc.AddSeconds(backoffSeconds * -1),
                    snapshotDateTimeUtc,
                    1,
                    _snapshotWidth);

                // Blocks this message task until the query completes or the timeout passes.
                var queryCompleted = query.Query(snapshotTimeoutMilliseconds);
                var dataTable = queryCompleted.Data;

                if (!queryCompleted.Success || dataTable == null || dataTable.Rows.Count <= 0)
                {
                    Logger.Instance.Warning($"No snapshot available for camera: " + camera.Guid);
                    return string.Empty;
                }

                // Problems found in the rows are only gathered here and logged once, if no row
                // produced a file.
                List<string> log = new List<string>();

                string snapshotTmpName = string.Empty;
                foreach (DataRow row in dataTable.Rows)
                {
                    if (row.HasErrors)
                    {
                        log.AddOrUpdate("Snapshot query has errors");
                        continue;
                    }

                    if (row.ItemArray[2] == null)
                    {
                        log.AddOrUpdate("No snapshot available for camera: " + camera.Guid);
                        continue;
                    }

                    // The bytes are read from the third column of the row; an empty array is
                    // skipped and the next row is tried.
                    if (row.ItemArray[2] is byte[] jpgSnapshot)
                    {
                        if (jpgSnapshot.Length == 0)
                        {
                            log.AddOrUpdate("Snapshot length==0 for camera: " + camera.Guid);
                            continue;
                        }

                        try
                        {
                            // check if VideoManagerSharedPath exists
                            if (!Directory.Exists(videoManagerSharedPath))
                            {
                                Logger.Instance.Info("VideoManagerSharedPath '" + videoManagerSharedPath + "' not found. Creating new one");
                                Directory.CreateDirectory(videoManagerSharedPath);
                            }

                            // Path.GetTempFileName creates a file in the system temp folder; only
                            // its name is taken, and the snapshot is written under the shared
                            // path.
                            snapshotTmpName = Path.Combine(videoManagerSharedPath, Path.GetFileName(Path.GetTempFileName()));

                            Logger.Instance.Debug("SnapshotTmpName: " + snapshotTmpName);

                            File.WriteAllBytes(snapshotTmpName, jpgSnapshot);
                            // The first row that is written successfully ends the loop, so at most
                            // one file is created per call.
                            break;
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Warning($"DoSnapshot - Error: {ex}");
                            continue;
                        }
                    }
                }

                // A file name is returned only when the write succeeded; otherwise the gathered
                // messages are logged.
                if (!string.IsNullOrWhiteSpace(snapshotTmpName))
                {
                    return snapshotTmpName;
                }

                if (log.Any())
                {
                    Logger.Instance.Warning("unable to retrieve snapshot for camera: " + camera.Guid + ", error details: " + string.Join("\n", log));
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("Error on execute DoSnapshot by camera: " + camera.Guid, null, ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Lets the command through when the camera is free or this session holds its lock, taking
        /// or renewing the 10 s lock; a manual lock held by this session needs no renewal. Refuses it,
        /// with a LOCKED status to the sender, when another session holds the lock.
        /// </summary>
        private bool CheckForLock(WebSocketSession session, PlayerCommand command, Guid cameraId)
        {
            lock (sessionLock)
            {
                // The expiration handler is attached when the manager is created, so every
                // camera's lock can broadcast UNLOCKED when it runs out.
                if (!LockManagers.ContainsKey(cameraId))
                {
                    var newLockManager = new LockManager(cameraId);
                    newLockManager.SetExpirationHandler(OnExpirationDatetimeReached);
                    LockManagers.Add(cameraId, newLockManager);
                }

                var lockManager = LockManagers[cameraId];
                // A session holding a manual lock passes without renewing it, so its manual lock
                // is not turned back into a temporary one.
                if (lockManager.ManualLock && lockManager.SessionID == session.SessionID)
                {
                    return true;
                }

                // An expired lock, or one held by this same session, is taken or renewed, which
                // also broadcasts the new lock status to the camera's sessions.
                if (!lockManager.IsStillInLock() || lockManager.SessionID == session.SessionID)
                {
                    GetTemporaryLock(cameraId, session, command, lockManager);
                    return true;
                }

                Logger.Instance.Info($"{nameof(CheckForLock)} - Command {command.Type} refused to SessionID {session.SessionID} - CameraId {cameraId} is locked by SessionID {lockManager.SessionID}");
                // Only the refused sender is told who holds the lock; other sessions on the camera
                // get nothing.
                dynamic lockStatusMsg = new System.Dynamic.ExpandoObject();
                lockStatusMsg.LockStatus = "LOCKED";
                lockStatusMsg.LockedBy = lockManager.UserFirstName + " " + lockManager.UserLastName;
                WebSocketSendMessage(session, PlayerMessageType.LockStatus, lockStatusMsg);
                return false;
            }
        }

        /// <summary>
        /// Called inside CheckForLock's sessionLock; SendLockStatus takes the same lock again,
        /// which is allowed since the lock is re-entrant on one thread.
        /// </summary>
        private void GetTemporaryLock(Guid cameraId, WebSocketSession session, PlayerCommand command, LockManager lockManager)
        {
            lockManager.AquireOrRenewLock(session.SessionID, command.FirstName, command.LastName);
            Logger.Instance.Info($"{nameof(CheckForLock)} - Acquired lock by SessionID {session.SessionID} - CameraId {cameraId}. Expiration datetime: {lockManager.ExpirationDatetime}");
            // The session that took the lock gets YOU_OWN_LOCK, every other session on the camera
            // gets LOCKED with the holder's name.
            SendLockStatus(lockManager, session, "LOCKED", "YOU_OWN_LOCK");
        }

        /// <summary>
        /// For each session on the camera, sessions other than the given one get
        /// notOwnerLockStatus; the given session, and the others too when notOwnerLockStatus is
        /// empty, get ownerLockStatus. An empty or null status sends nothing to that group.
        /// </summary>
        private void SendLockStatus(LockManager lockManager, WebSocketSession session, string notOwnerLockStatus, string ownerLockStatus)
        {
            lock (sessionLock)
            {
                if (CameraSockets.ContainsKey(lockManager.CameraId))
                {
                    CameraSockets[lockManager.CameraId].ForEach((socketSession) =>
                    {
                        // Example: a closing session passes ("UNLOCKED", null), so the remaining
                        // viewers get UNLOCKED and the closing session gets nothing.
                        if (socketSession.SessionID != session.SessionID && !String.IsNullOrEmpty(notOwnerLockStatus))
                        {
                            dynamic lockStatusMsg = new System.Dynamic.ExpandoObject();
                            lockStatusMsg.LockStatus = notOwnerLockStatus;
                            lockStatusMsg.LockedBy = lockManager.UserFirstName + " " + lockManager.UserLastName;
                            WebSocketSendMessage(socketSession, PlayerMessageType.LockStatus, lockStatusMsg);
                        }
                        else if (!string.IsNullOrEmpty(ownerLockStatus))
                        {
                            dynamic lockStatusMsg = new System.Dynamic.ExpandoObject();
                            lockStatusMsg.LockStatus = ownerLockStatus;
                            lockStatusMsg.LockedBy = lockManager.UserFirstName + " " + lockManager.UserLastName;
                            WebSocketSendMessage(socketSession, PlayerMessageType.LockStatus, lockStatusMsg);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Raised by a LockManager when its lock expires; every session on that camera is told
        /// UNLOCKED, without a LockedBy field.
        /// </summary>
        private void OnExpirationDatetimeReached(object sender, EventArgs e)
        {
            LockManager lockManager = sender as LockManager;
            lock (sessionLock)
            {
                if (CameraSockets.ContainsKey(lockManager.CameraId))
                {
                    CameraSockets[lockManager.CameraId].ForEach((socketSession) =>
                    {
                        dynamic lockStatusMsg = new System.Dynamic.ExpandoObject();
                        lockStatusMsg.LockStatus = "UNLOCKED";
                        WebSocketSendMessage(socketSession, PlayerMessageType.LockStatus, lockStatusMsg);
                    });
                }
            }
        }

        private void ManageVideoRequest(WebSocketSession session, VideoRequest req)
        {
            // Each failed check is logged and answered with CameraNotConfigured, and nothing is
            // registered.
            if (String.IsNullOrEmpty(req.CameraId))
            {
                Logger.Instance.Warning("Web Socket - video request not valid: missing CameraId");
                WebSocketSendMessage(session, PlayerMessageType.Error, ErrorType.CameraNotConfigured.ToString());
                return;
            }

            if (!Guid.TryParse(req.CameraId, out Guid cameraId))
            {
                Logger.Instance.Warning("Web Socket - video request not valid: CameraId=\"{0}\" is not a valid Guid", null, null, req.CameraId);
                WebSocketSendMessage(session, PlayerMessageType.Error, ErrorType.CameraNotConfigured.ToString());
                return;
            }

            if (!CameraList.ContainsKey(cameraId))
            {
                Logger.Instance.Warning("Camera \"" + req.CameraId + "\" not configured");
                WebSocketSendMessage(session, PlayerMessageType.Error, ErrorType.CameraNotConfigured.ToString());
                return;
            }

            lock (sessionLock)
            {
                if (!CameraSockets.ContainsKey(cameraId))
                {
                    CameraSockets.Add(cameraId, new List<WebSocketSession>());
                }

                // A session already in the camera's list is not added twice, so repeated live
                // requests leave one entry.
                if (CameraSockets[cameraId].Find((x) => { return x.SessionID == session.SessionID; }) == null)
                {
                    CameraSockets[cameraId].Add(session);
                }

                if (!WebSocketSessionCamera.ContainsKey(session.SessionID))
                {
                    WebSocketSessionCamera.Add(session.SessionID, cameraId);
                }
                else if (WebSocketSessionCamera[session.SessionID] != cameraId)
                {
                    Guid currCameraId = WebSocketSessionCamera[session.SessionID];
                    RemoveSocketFromCamera(currCameraId, session.SessionID);

                    WebSocketSessionCamera[session.SessionID] = cameraId;
                }
            }
        }

        /// <summary>
        /// Same registration as ManageVideoRequest, plus a lock status reply for a session seen for
        /// the first time.
        /// </summary>
        private void ManagePlaybackVideoRequest(WebSocketSession session, VideoRequest req, DateTime startTimeVideo)
        {
            if (String.IsNullOrEmpty(req.CameraId))
            {
                Logger.Instance.Warning("Web Socket - video request not valid: missing CameraId");
                WebSocketSendMessage(session, PlayerMessageType.Error, ErrorType.CameraNotConfigured.ToString());
                return;
            }

            if (!Guid.TryParse(req.CameraId, out Guid cameraId))
            {
                Logger.Instance.Warning("Web Socket - video request not valid: CameraId=\"{0}\" is not a valid Guid", null, null, req.CameraId);
                WebSocketSendMessage(session, PlayerMessageType.Error, ErrorType.CameraNotConfigured.ToString());
                return;
            }

            if (!CameraList.ContainsKey(cameraId))
            {
                Logger.Instance.Warning("Camera \"" + req.CameraId + "\" not configured");
                WebSocketSendMessage(session, PlayerMessageType.Error, ErrorType.CameraNotConfigured.ToString());
                return;
            }

            lock (sessionLock)
            {
                if (!CameraSockets.ContainsKey(cameraId))
                {
                    CameraSockets.Add(cameraId, new List<WebSocketSession>());
                }

                if (CameraSockets[cameraId].Find((x) => { return x.SessionID == session.SessionID; }) == null)
                {
                    CameraSockets[cameraId].Add(session);
                }

                if (!WebSocketSessionCamera.ContainsKey(session.SessionID))
                {
                    WebSocketSessionCamera.Add(session.SessionID, cameraId);
                    // The first-time session is told LOCKED with the holder's name or UNLOCKED; a
                    // session that switches cameras gets no status here.
                    if (LockManagers.ContainsKey(cameraId) && LockManagers[cameraId].IsStillInLock())
                    {
                        dynamic lockStatusMsg = new System.Dynamic.ExpandoObject();
                        lockStatusMsg.LockStatus = "LOCKED";
                        lockStatusMsg.LockedBy = LockManagers[cameraId].UserFirstName + " " + LockManagers[cameraId].UserLastName;
                        WebSocketSendMessage(session, PlayerMessageType.LockStatus, lockStatusMsg);
                    }
                    else
                    {
                        dynamic lockStatusMsg = new System.Dynamic.ExpandoObject();
                        lockStatusMsg.LockStatus = "UNLOCKED";
                        WebSocketSendMessage(session, PlayerMessageType.LockStatus, lockStatusMsg);
                    }
                }
                else if (WebSocketSessionCamera[session.SessionID] != cameraId)
                {
                    Guid currCameraId = WebSocketSessionCamera[session.SessionID];
                    RemoveSocketFromCamera(currCameraId, session.SessionID);

                    WebSocketSessionCamera[session.SessionID] = cameraId;
                }
            }
        }

        /// <summary>
        /// Handle Command requests on websocket session
        /// Possible Commands:
        /// - StartPanTilt
        /// - StopPanTilt
        ///
        /// - StartZoom
        /// - StopZoom
        ///
        /// - GoToPreset
        ///
        /// - StartPresetTour
        /// - StopPresetTour
        ///
        /// - WiperStart
        /// - WiperStop
        ///
        /// - FocusAuto
        /// - FocusNear
        /// - FocusFar
        ///
        /// - IrisAuto
        /// - IrisClose
        /// - IrisOpen
        ///
        /// </summary>
        private void ManagePtzCommand(WebSocketSession session, PlayerCommand command, Camera camera)
        {
            try
            {
                PlayerCommand currCommand;
                lock (sessionLock)
                {
                    // Another session is driving this camera, so the command is dropped without a
                    // reply, and LastCameraCommand is left unchanged.
                    if (CameraCommandLock.ContainsKey(camera.Guid) && CameraCommandLock[camera.Guid] != session.SessionID)
                    {
                        return;
                    }

                    // Takes the hold for this session, or keeps it if this session already has it;
                    // the last command is read under the same lock so the duplicate checks below
                    // see a consistent value.
                    AddCameraCommandLock(camera.Guid, session);
                    currCommand = LastCameraCommand.ContainsKey(camera.Guid) ? LastCameraCommand[camera.Guid] : null;
                }

                // Null when the PTZ manager has no provider for this camera; most actions then do
                // nothing, while the stop commands build a fresh provider so a stop still reaches
                // the camera.
                var ptzCoordsProvider = ptzManager?.GetPtzCoordsProvider(camera.Guid);
                switch (command.Type)
                {
                    case CommandType.WiperStart:
                        // One-shot actions release the hold right away, so other sessions can send
                        // commands at once.
                        ptzCoordsProvider?.StartWiper();
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                    case CommandType.WiperStop:
                        ptzCoordsProvider?.StopWiper();
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                    case CommandType.FocusAuto:
                        ptzCoordsProvider?.AutoFocus();
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                    case CommandType.FocusNear:
                        ptzCoordsProvider?.NearFocus();
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                    case CommandType.FocusFar:
                        ptzCoordsProvider?.FarFocus();
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                    case CommandType.IrisAuto:
                        ptzCoordsProvider?.AutoIris();
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                    case CommandType.IrisClose:
                        ptzCoordsProvider?.CloseIris();
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                    case CommandType.IrisOpen:
                        ptzCoordsProvider?.OpenIris();
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                    case CommandType.StartPanTilt:

                        var horizontalSpeedParameter = command?.Parameters?.FirstOrDefault(x => x.Key == CommandParameterType.HorizontalSpeed.ToString());
                        if (horizontalSpeedParameter == null)
                        {
                            Logger.Instance.Warning("Command \"{0}\" not valid for camera \"{1}\": missing \"{2}\" parameter", null, null, CommandType.StartPanTilt, camera.Guid, CommandParameterType.HorizontalSpeed);
                            RemoveCameraCommandLock(camera.Guid);
                            return;
                        }

                        var verticalSpeedParameter = command?.Parameters?.FirstOrDefault(x => x.Key == CommandParameterType.VerticalSpeed.ToString());
                        if (verticalSpeedParameter == null)
                        {
                            Logger.Instance.Warning("Command \"{0}\" not valid for camera \"{1}\": missing \"{2}\" parameter", null, null, CommandType.StartPanTilt, camera.Guid, CommandParameterType.VerticalSpeed);
                            RemoveCameraCommandLock(camera.Guid);
                            return;
                        }

                        // A repeat of the running pan/tilt with the same speeds returns without
                        // sending anything or refreshing the auto-stop time, so after
                        // AutoPanTiltStopInterval the camera stops and the cleared last command
                        // lets the next repeat move it again.
                        if (currCommand != null && currCommand.Type == CommandType.StartPanTilt)
                        {
                            var currHorSpeedParameter = currCommand.Parameters?.Find(x => x.Key == CommandParameterType.HorizontalSpeed.ToString());
                            var currVerSpeedParameter = currCommand.Parameters?.Find(x => x.Key == CommandParameterType.VerticalSpeed.ToString());
                            if (currHorSpeedParameter != null && currVerSpeedParameter != null && currHorSpeedParameter.Value == horizontalSpeedParameter.Value && currVerSpeedParameter.Value == verticalSpeedParameter.Value)
                            {
                                return;
                            }
                        }

                        // Signs pick the direction and the value is passed on as is: vertical 5
                        // and horizontal -3 call Up(5) and Left(-3); both zero sends no movement
                        // but still starts the auto-stop.
                        if (verticalSpeedParameter.Value > 0)
                        {
                            ptzCoordsProvider?.Up(verticalSpeedParameter.Value);
                        }

                        if (verticalSpeedParameter.Value < 0)
                        {
                            ptzCoordsProvider?.Down(verticalSpeedParameter.Value);
                        }

                        if (horizontalSpeedParameter.Value > 0)
                        {
                            ptzCoordsProvider?.Right(horizontalSpeedParameter.Value);
                        }

                        if (horizontalSpeedParameter.Value < 0)
                        {
                            ptzCoordsProvider?.Left(horizontalSpeedParameter.Value);
                        }

                        // Starts the watcher that stops the camera when no fresh start command
                        // comes, or refreshes the time when a watcher already runs; the PTZ hold
                        // is kept until then.
                        StartAutoStopCommandTask(camera, command.Type);
                        break;

                    case CommandType.StopPanTilt:

                        if (ptzCoordsProvider == null)
                        {
                            ptzCoordsProvider = new PtzCoordsProvider(_sdkEngine, camera.Guid);
                        }

                        ptzCoordsProvider?.StopPanTilt();
                        RemoveCameraCommandLock(camera.Guid);

                        break;

                    case CommandType.StartZoom:

                        // The first parameter keyed ZoomIn or ZoomOut decides the direction, and
                        // its value is the speed.
                        var zoomInParameter = command?.Parameters?.FirstOrDefault(x => x.Key == CommandParameterType.ZoomIn.ToString() || x.Key == CommandParameterType.ZoomOut.ToString());
                        if (zoomInParameter == null)
                        {
                            Logger.Instance.Warning("Command \"{0}\" not valid for camera \"{1}\": missing \"{2}\" or {3} parameter", null, null, CommandType.StartZoom, camera.Guid, CommandParameterType.ZoomIn, CommandParameterType.ZoomOut);
                            RemoveCameraCommandLock(camera.Guid);
                            return;
                        }

                        int type = zoomInParameter.Key == CommandParameterType.ZoomIn.ToString() ? 0 : 1;
                        int speed = zoomInParameter.Value;

                        // Only the direction is compared with the running zoom, so a new speed in
                        // the same direction is dropped while that zoom is still active.
                        if (currCommand != null && currCommand.Type == CommandType.StartZoom)
                        {
                            var currZoomInParameter = currCommand.Parameters?.Find(x => x.Key == CommandParameterType.ZoomIn.ToString() || x.Key == CommandParameterType.ZoomOut.ToString());
                            if (currZoomInParameter != null && currZoomInParameter.Key == zoomInParameter.Key)
                            {
                                return;
                            }
                        }


                        if (type == 0)
                        {
                            ptzCoordsProvider?.ZoomIn(speed);
                        }
                        else
                        {
                            ptzCoordsProvider?.ZoomOut(speed);
                        }

                        StartAutoStopCommandTask(camera, command.Type);
                        break;

                    case CommandType.StopZoom:

                        if (ptzCoordsProvider == null)
                        {
                            ptzCoordsProvider = new PtzCoordsProvider(_sdkEngine, camera.Guid);
                        }
                        // Stopping also ends the PTZ hold, so another session can take over
                        // straight away.
                        ptzCoordsProvider?.StopZoom();
                        RemoveCameraCommandLock(camera.Guid);

                        break;

                    case CommandType.GoToPreset:

                        var presetParameter = command?.Parameters?.FirstOrDefault(x => x.Key == CommandParameterType.PresetNumber.ToString());
                        if (presetParameter == null)
                        {
                            Logger.Instance.Warning("Command \"{0}\" not valid for camera \"{1}\": missing \"{2}\" parameter", null, null, CommandType.GoToPreset, camera.Guid, CommandParameterType.PresetNumber);
                            RemoveCameraCommandLock(camera.Guid);
                            return;
                        }

                        ptzCoordsProvider?.GoToPreset(presetParameter.Value);
                        RemoveCameraCommandLock(camera.Guid);

                        break;

                    case CommandType.StartPresetTour:

                        var presetTourNumberParameter = command?.Parameters?.FirstOrDefault(x => x.Key == CommandParameterType.PresetTourNumber.ToString());
                        if (presetTourNumberParameter == null)
                        {
                            Logger.Instance.Warning("Command \"{0}\" not valid for camera \"{1}\": missing \"{2}\" parameter", null, null, CommandType.StartPresetTour, camera.Guid, CommandParameterType.PresetTourNumber);
                            RemoveCameraCommandLock(camera.Guid);
                            return;
                        }

                        ptzCoordsProvider?.StartPresetTour(presetTourNumberParameter.Value);
                        RemoveCameraCommandLock(camera.Guid);

                        break;

                    case CommandType.StopPresetTour:

                        if (ptzCoordsProvider == null)
                        {
                            ptzCoordsProvider = new PtzCoordsProvider(_sdkEngine, camera.Guid);
                        }

                        ptzCoordsProvider?.StopPresetTour();
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                    case CommandType.Snapshot:
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                    case CommandType.Bookmark:
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                    case CommandType.ManualLock:
                        // Toggles or takes the manual lock; CheckForLock ran first for this
                        // command, so a LockManager for the camera is already in place.
                        SwapManualLock(session, camera.Guid, command.FirstName, command.LastName, command.IsSupervisor);
                        RemoveCameraCommandLock(camera.Guid);
                        break;

                }

                // Reached only when the switch did not return early; any command type is stored,
                // so a stop in between makes the next identical start count as new.
                lock (sessionLock)
                {
                    if (!LastCameraCommand.ContainsKey(camera.Guid))
                    {
                        LastCameraCommand.Add(camera.Guid, command);
                    }
                    else
                    {
                        LastCameraCommand[camera.Guid] = command;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing command releases the hold so the camera is not blocked for other
                // sessions.
                RemoveCameraCommandLock(camera.Guid);
                Logger.Instance.Warning("Send command \"{0}\" failed for camera \"{1}\": {2}", null, null, command.Type, camera.Guid, ex.Message);
            }
        }

        /// <summary>
        /// The first session to take a camera's hold keeps it; a second call does not change the
        /// owner.
        /// </summary>
        private void AddCameraCommandLock(Guid cameraGuid, WebSocketSession session)
        {
            lock (sessionLock)
            {
                if (CameraCommandLock.ContainsKey(cameraGuid))
                {
                    return;
                }

                CameraCommandLock.Add(cameraGuid, session.SessionID);
            }
        }

        /// <summary>
        /// Releases the hold whoever owns it; callers check ownership where that matters.
        /// </summary>
        private void RemoveCameraCommandLock(Guid cameraGuid)
        {
            lock (sessionLock)
            {
                if (CameraCommandLock.ContainsKey(cameraGuid))
                {
                    CameraCommandLock.Remove(cameraGuid);
                }
            }
        }

        /// <summary>
        /// Called from StartAutoStopCommandTask while sessionLock is already held, which the
        /// re-entrant lock allows.
        /// </summary>
        private void RefreshLastCameraCommandTime(Guid cameraGuid)
        {
            lock (sessionLock)
            {
                if (!LastCameraCommandTime.ContainsKey(cameraGuid))
                {
                    LastCameraCommandTime.Add(cameraGuid, DateTime.UtcNow);
                }
                else
                {
                    LastCameraCommandTime[cameraGuid] = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Only the first start command on a camera launches a watcher; later starts just move its
        /// last-command time forward.
        /// </summary>
        private void StartAutoStopCommandTask(Camera camera, CommandType startCommandType)
        {
            lock (sessionLock)
            {
                if (!LastCameraCommandTime.ContainsKey(camera.Guid))
                {
                    Logger.Instance.Debug("StartAutoStopCommandTask");
                    RefreshLastCameraCommandTime(camera.Guid);

                    // The stop to send is fixed by the start that launched the watcher, so a zoom
                    // start that only refreshes a running pan/tilt watcher is stopped with
                    // StopPanTilt.
                    var stopCommandType = startCommandType == CommandType.StartZoom ? CommandType.StopZoom : CommandType.StopPanTilt;
                    Task.Factory.StartNew(() =>
                    {
                        NameValueCollection appSettings = ConfigurationManager.AppSettings;
                        DateTime now;
                        TimeSpan diff;
                        // Example with an interval of 2 s: start at 0 s, refresh at 1.5 s; the
                        // wake at 2 s sees 0.5 s and sleeps again, the wake at 4 s sees 2.5 s and
                        // goes on to stop the camera.
                        do
                        {
                            // The interval is in seconds and may be fractional: 0.5 sleeps 500 ms.
                            Thread.Sleep(Convert.ToInt32(double.Parse(appSettings["AutoPanTiltStopInterval"]) * 1000));

                            lock (sessionLock)
                            {
                                if (!LastCameraCommandTime.ContainsKey(camera.Guid))
                                {
                                    return;
                                }

                                now = DateTime.UtcNow;
                                diff = now.Subtract(LastCameraCommandTime[camera.Guid]);
                            }
                        } while (diff.TotalSeconds <= Convert.ToDouble(appSettings["AutoPanTiltStopInterval"]));

                        lock (sessionLock)
                        {
                            // The entry is removed before the stop is sent, so a start arriving
                            // now launches a new watcher.
                            LastCameraCommandTime.Remove(camera.Guid);
                        }
                        try
                        {
                            // Uses the manager's provider when there is one, otherwise builds one
                            // just for this stop.
                            var ptzCoordsProvider = ptzManager?.GetPtzCoordsProvider(camera.Guid);
                            if (ptzCoordsProvider == null)
                            {
                                ptzCoordsProvider = new PtzCoordsProvider(_sdkEngine, camera.Guid);
                            }

                            if (stopCommandType == CommandType.StopZoom)
                            {
                                ptzCoordsProvider?.StopZoom();
                            }
                            else
                            {
                                ptzCoordsProvider?.StopPanTilt();
                            }
                        }
                        catch { }
                        finally
                        {
                            // Runs even when the stop call throws, so the PTZ hold is always given
                            // back.
                            RemoveCameraCommandLock(camera.Guid);
                            // The camera has stopped, so the same start command moves it again.
                            lock (sessionLock)
                            {
                                LastCameraCommand.Remove(camera.Guid);
                            }
                        }
                    });
                }
                else
                {
                    RefreshLastCameraCommandTime(camera.Guid);
                }
            }
        }

        private void WebSocketSessionConnected(WebSocketSession session)
        {
            Logger.Instance.Info("Web socket session open: sessionId={0}", null, null, session.SessionID);
            lock (sessionLock)
            {
                // Only the full session list is updated here; the session joins a camera's list
                // when it first asks for video.
                WebSocketSessionList.Add(session);
            }
        }

        private void WebSocketSessionSessionClosed(WebSocketSession session, CloseReason reason)
        {
            Logger.Instance.Info("Web socket session closed: sessionId={0}, reason={1}", null, null, session.SessionID, reason.ToString());
            lock (sessionLock)
            {
                // Unbinds the session from its camera first, which also releases a PTZ hold it had
                // there.
                if (WebSocketSessionCamera.ContainsKey(session.SessionID))
                {
                    Guid cameraGuid = WebSocketSessionCamera[session.SessionID];
                    RemoveSocketFromCamera(cameraGuid, session.SessionID);

                    WebSocketSessionCamera.Remove(session.SessionID);
                }

                int wsIndex = WebSocketSessionList.FindIndex(s => s.SessionID == session.SessionID);
                if (wsIndex >= 0)
                {
                    WebSocketSessionList.RemoveAt(wsIndex);
                }

                // Every lock this session held, on any camera and temporary or manual, is released
                // and the other viewers of that camera are told UNLOCKED.
                foreach (LockManager lockManager in LockManagers.Values)
                {
                    if (lockManager.SessionID == session.SessionID)
                    {
                        lockManager.ReleaseLock();
                        Logger.Instance.Info($"Lock owned by SessionID {session.SessionID} - CameraId {lockManager.CameraId} has been released");
                        SendLockStatus(lockManager, session, "UNLOCKED", null);
                    }
                }
            }

            // Stream and PTZ providers are removed after the lock is left, so this work does not
            // hold up other threads waiting on sessionLock.
            videoStreamManager.RemoveVideoStreamProvider(session.SessionID);
            ptzManager.RemovePtzCoordsProvider(session.SessionID);
        }

        /// <summary>
        /// Removes the session from one camera's viewer list and, when that session held the
        /// camera's PTZ command hold, releases it too.
        /// </summary>
        private void RemoveSocketFromCamera(Guid cameraGuid, String sessionId)
        {
            lock (sessionLock)
            {
                if (CameraSockets.ContainsKey(cameraGuid))
                {
                    int csIndex = CameraSockets[cameraGuid].FindIndex(x => x.SessionID == sessionId);
                    if (csIndex >= 0)
                    {
                        CameraSockets[cameraGuid].RemoveAt(csIndex);

                        if (CameraCommandLock.ContainsKey(cameraGuid) && CameraCommandLock[cameraGuid] == sessionId)
                            RemoveCameraCommandLock(cameraGuid);
                    }

                }
            }
        }
        #endregion

        #region Camera list
        /// <summary>
        /// Update camera list
        /// </summary>
        private void UpdateCameraList()
        {
            Logger.Instance.Info("Retrieving camera list...");

            try
            {
                // Counts only cameras added by this call; the log line compares it with the total
                // held.
                int cameraNumber = 0;
                // Build a query
                var query = _sdkEngine.ReportManager
                            .CreateReportQuery(Genetec.Sdk.ReportType.ConfigurationEntity)
                            as EntityConfigurationQuery;

                if (query != null)
                {
                    // The configuration query is limited to camera entities and runs synchronously
                    // on the logon event's thread.
                    query.EntityTypeFilter.Add(EntityType.Camera);

                    // Execute query
                    var queryCompleted = query.Query();

                    // Retrieve entities
                    foreach (DataRow r in queryCompleted.Data.Rows)
                    {
                        // The first column of each row holds the entity Guid, resolved to a Camera
                        // through the engine.
                        Camera camera = (Camera)_sdkEngine.GetEntity((Guid)r[0]);
                        // Cameras already known are kept as they are; nothing is ever removed from
                        // the list.
                        if (!CameraList.ContainsKey(camera.Guid))
                        {
                            cameraNumber++;
                            Logger.Instance.Debug(String.Format("Retrieved new camera: {0} - {1} - {2}", camera.Guid, camera.Name, camera.Description));
                            CameraList.Add(camera.Guid, camera);
                        }
                    }
                }
                Logger.Instance.Info(String.Format("Total cameras={0}, new cameras={1}", CameraList.Count, cameraNumber));
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("Retrieval of cameras list failed", null, ex);
            }
        }
        #endregion


        #region Service management

        /// <summary>
        /// Every reply is a PlayerMessage envelope with Type and Data, serialised by Json.NET.
        /// </summary>
        private void WebSocketSendMessage(WebSocketSession webSocket, PlayerMessageType type, object data)
        {
            try
            {
                // Closed sessions are skipped, and a failed send is logged without throwing, so a
                // broadcast loop goes on to the other sessions.
                if (webSocket.Connected)
                    webSocket.Send(JsonConvert.SerializeObject(new PlayerMessage { Type = type, Data = data }));
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("WebSocket - Send {0} message failed", null, ex, type);
            }
        }

        /// <summary>
        /// Separate from the designer's Dispose(bool): it unsubscribes and disposes the engine
        /// before base.Dispose, which in turn calls Dispose(true) to release the components.
        /// </summary>
        private void Dispose()
        {
            UnsubscribeEngine();
            _sdkEngine.Dispose();
            _sdkEngine = null;
            base.Dispose();
        }

        /// <summary>
        /// Handles the three ManualLock cases: promote this session's temporary lock, release this
        /// session's manual lock, or take the lock when it is free or the sender is a supervisor.
        /// </summary>
        private void SwapManualLock(WebSocketSession webSocketSession, Guid cameraId, String firstName, String lastName, bool isSupervisor)
        {
            if (LockManagers.ContainsKey(cameraId))
            {
                LockManager lockManager = LockManagers[cameraId];
                // The usual path: CheckForLock has just given or renewed a temporary lock for this
                // session, which is now made manual and broadcast as YOU_OWN_MANUAL_LOCK to the
                // owner and LOCKED to others.
                if (lockManager.IsStillInLock() && lockManager.SessionID == webSocketSession.SessionID && !(lockManager.ManualLock))
                {
                    lockManager.SetManualLock(webSocketSession.SessionID, firstName, lastName);

                    SendLockStatus(lockManager, webSocketSession, "LOCKED", "YOU_OWN_MANUAL_LOCK");
                    Logger.Instance.Info($"{nameof(SwapManualLock)} - Acquired manual lock by SessionID {webSocketSession.SessionID} - CameraId {cameraId}");
                }
                else if (lockManager.IsStillInLock() && lockManager.SessionID == webSocketSession.SessionID && lockManager.ManualLock)
                {
                    // The status goes out before ReleaseLock, so the messages still carry the
                    // holder's name; every session, the owner included, gets UNLOCKED.
                    SendLockStatus(lockManager, webSocketSession, "UNLOCKED", "UNLOCKED");
                    Logger.Instance.Info($"{nameof(SwapManualLock)} - Released manual lock by SessionID {webSocketSession.SessionID} - CameraId {cameraId}");
                    lockManager.ReleaseLock();
                }
                else if (!lockManager.IsStillInLock() || isSupervisor)
                {
                    lockManager.SetManualLock(webSocketSession.SessionID, firstName, lastName);
                    SendLockStatus(lockManager, webSocketSession, "LOCKED", "YOU_OWN_MANUAL_LOCK");
                    Logger.Instance.Info($"{nameof(SwapManualLock)} - Acquired manual lock by SessionID {webSocketSession.SessionID} - CameraId {cameraId}");
                }
            }
        }

        private void UnsubscribeEngine()
        {
            // Detaches the same four handlers that InitializeEngine attached, before the engine is
            // disposed.
            _sdkEngine.LoggedOn -= OnEngineLoggedOn;
            _sdkEngine.LoggedOff -= OnEngineLoggedOff;
            _sdkEngine.LogonFailed -= OnEngineLogonFailed;
            _sdkEngine.LogonStatusChanged -= OnEngineLogonStatusChanged;
        }
        #endregion

        #region Commands

        private void ManageBookmarkOperations(WebSocketSession session, BookmarkCommand command)
        {
            Logger.Instance.Debug($"ManageBookmarkOperations - BookmarkOperation '{command.BookmarkOperation}' request by camera '{command.CameraId}'");

            // All bookmark operations need a camera the engine can resolve; otherwise the player
            // gets CameraNotConfigured.
            var camera = GetCamera(command.CameraId);
            if (camera == null)
            {
                Logger.Instance.Debug($"ManageBookmarkOperations - Camera '{command.CameraId}' not found. No actions performed.");
                WebSocketSendMessage(session, PlayerMessageType.Error, ErrorType.CameraNotConfigured.ToString());
                return;
            }

            switch (command.BookmarkOperation)
            {
                case BookmarkOperationEnum.Create:
                    AddBookmark(session, command, camera);
                    break;

                case BookmarkOperationEnum.Delete:
                    DeleteBookmark(session, command, camera);
                    break;

                case BookmarkOperationEnum.Update:
                    UpdateBookmark(session, command, camera);
                    break;

                // An unknown operation does nothing and sends no reply.
                default:
                    break;
            }
        }

        /// <summary>
        /// Replaces a bookmark by deleting the old one and adding the new one; failures reply
        /// [false, "nodata", ""] as an UpdateBookmark message.
        /// </summary>
        private void UpdateBookmark(WebSocketSession session, BookmarkCommand command, Camera camera)
        {
            try
            {
                if (command.OldBookmarkInfo == null)
                {
                    Logger.Instance.Debug($"UpdateBookmark - OldBookmarkInfo is not valid. No actions performed.");
                    WebSocketSendMessage(session, PlayerMessageType.UpdateBookmark, new List<object> { false, "nodata", string.Empty });
                    return;
                }

                // This parse only validates the new date and formats the reply; AddBookmark parses
                // the same text again.
                if (string.IsNullOrWhiteSpace(command.BookmarkDate) || !DateTime.TryParse(command.BookmarkDate, out DateTime dt))
                {
                    Logger.Instance.Debug($"AddBookmark - BookmarkDate '{command.BookmarkDate}' is not valid date. No actions performed.");
                    WebSocketSendMessage(session, PlayerMessageType.UpdateBookmark, new List<object> { false, "nodata", string.Empty });
                    return;
                }
                var utcBookmarkDate = dt.ToUniversalTime();

                var oldBookmarkInfo = command.OldBookmarkInfo;
                if (string.IsNullOrWhiteSpace(oldBookmarkInfo.BookmarkDate) || !DateTime.TryParse(oldBookmarkInfo.BookmarkDate, out DateTime oldDt))
                {
                    Logger.Instance.Debug($"UpdateBookmark - OldBookmarkDate '{oldBookmarkInfo.BookmarkDate}' is not valid date. No actions performed.");
                    WebSocketSendMessage(session, PlayerMessageType.UpdateBookmark, new List<object> { false, "nodata", string.Empty });
                    return;
                }
                var oldUtcBookmarkDate = oldDt.ToUniversalTime();

                Logger.Instance.Debug($"{nameof(UpdateBookmark)} - Update OldBookmark '{oldBookmarkInfo.BookmarkName}' in OldUtcBookmarkDate '{oldUtcBookmarkDate}'" +
                                      $" with NewBookmark '{command.BookmarkName}' in UtcBookmarkDate '{utcBookmarkDate}'");

                // isUpdate true keeps delete and add from sending their own replies, so the player
                // gets a single UpdateBookmark message.
                if (DeleteBookmark(session, oldBookmarkInfo, camera, true))
                {
                    var res = AddBookmark(session, command, camera, true);
                    if (!res.Item1)
                    {
                        // When the new bookmark cannot be added, the old one is added again from
                        // OldBookmarkInfo; the outcome of that re-add is not checked.
                        AddBookmark(session, oldBookmarkInfo, camera, true);
                        WebSocketSendMessage(session, PlayerMessageType.UpdateBookmark, new List<object> { false, "nodata", string.Empty });
                        return;
                    }

                    // Reply: success flag, temporary file name, base64 image and the new date as
                    // parsed, in local time, as yyyy-MM-dd HH:mm:ss; GetSnapshotString has already
                    // deleted the file named here.
                    WebSocketSendMessage(session, PlayerMessageType.UpdateBookmark, new List<object> { res.Item1, res.Item2, res.Item3, dt.ToString("yyyy-MM-dd HH:mm:ss") });
                }
                else
                {
                    WebSocketSendMessage(session, PlayerMessageType.UpdateBookmark, new List<object> { false, "nodata", string.Empty });
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"{nameof(UpdateBookmark)} - Error: {ex}");
                WebSocketSendMessage(session, PlayerMessageType.UpdateBookmark, new List<object> { false, "nodata", string.Empty });
            }
        }

        /// <summary>
        /// Returns (success, temporary file name, base64 image); when isUpdate is false it also
        /// replies to the player itself, with ["nodata", ""] on any failure.
        /// </summary>
        private Tuple<bool, string, string> AddBookmark(WebSocketSession session, BookmarkCommand command, Camera camera, bool isUpdate = false)
        {
            string snapshotTmpName = string.Empty;
            string snapshotString = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(command.BookmarkDate) || !DateTime.TryParse(command.BookmarkDate, out DateTime dt))
                {
                    Logger.Instance.Debug($"AddBookmark - BookmarkDate '{command.BookmarkDate}' is not valid date. No actions performed.");
                    if (!isUpdate)
                    {
                        WebSocketSendMessage(session, PlayerMessageType.Bookmark, new List<string> { "nodata", string.Empty });
                    }
                    return new Tuple<bool, string, string>(false, snapshotTmpName, snapshotString);
                }
                var utcBookmarkDate = dt.ToUniversalTime();
                // A snapshot at the bookmark time is required: without one no bookmark is created.
                snapshotTmpName = DoSnapshot(session, camera, utcBookmarkDate);
                if (string.IsNullOrEmpty(snapshotTmpName))
                {
                    Logger.Instance.Debug("Sendig socket message type 'Bookmark' with snapshotTmpName: nodata");
                    if (!isUpdate)
                    {
                        WebSocketSendMessage(session, PlayerMessageType.Bookmark, new List<string> { "nodata", string.Empty });
                    }
                    return new Tuple<bool, string, string>(false, snapshotTmpName, snapshotString);
                }

                Logger.Instance.Debug($"{nameof(ManageBookmarkOperations)} - Add new Bookmark '{command.BookmarkName}' in utcBookmarkDate '{utcBookmarkDate}'");
                // The bookmark is created at the UTC time with the given name, before protection
                // is added and before the image is encoded.
                camera.AddBookmark(utcBookmarkDate, command.BookmarkName);


                if (command.IsProtected)
                {
                    // Protection failures are logged inside AddVideoProtection and do not make the
                    // bookmark fail.
                    AddVideoProtection(command, camera);
                }

                // Reads and deletes the temporary file, so the name sent below no longer points to
                // an existing file.
                snapshotString = GetSnapshotString(snapshotTmpName);

                List<string> messageContent = new List<string>();
                messageContent.Add(snapshotTmpName);
                messageContent.Add(snapshotString);

                Logger.Instance.Info("Sendig socket message type 'Bookmark' with snapshotTmpName: " + snapshotTmpName);

                if (!isUpdate)
                {
                    WebSocketSendMessage(session, PlayerMessageType.Bookmark, messageContent);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"{nameof(AddBookmark)} - Error: {ex}");
                if (!isUpdate)
                {
                    WebSocketSendMessage(session, PlayerMessageType.Bookmark, new List<string> { "nodata", string.Empty });
                }
                return new Tuple<bool, string, string>(false, snapshotTmpName, snapshotString);
            }
            return new Tuple<bool, string, string>(true, snapshotTmpName, snapshotString);
        }

        /// <summary>
        /// Bookmarks are found by their UTC date only; the name is used for logging.
        /// </summary>
        private bool DeleteBookmark(WebSocketSession session, BookmarkCommand command, Camera camera, bool isUpdate = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(command.BookmarkDate) || !DateTime.TryParse(command.BookmarkDate, out DateTime dt))
                {
                    Logger.Instance.Debug($"DeleteBookmark - BookmarkDate '{command.BookmarkDate}' is not valid date. No actions performed.");
                    if (!isUpdate)
                    {
                        WebSocketSendMessage(session, PlayerMessageType.DeleteBookmark, false);
                    }
                    return false;
                }
                var utcBookmarkDate = dt.ToUniversalTime();

                // Protection is removed first, using the protection range carried by the command,
                // so the footage is no longer protected before the bookmark goes.
                if (command.IsProtected)
                {
                    RemoveVideoProtection(command, camera);
                }

                Logger.Instance.Debug($"{nameof(DeleteBookmark)} - Delete Bookmark '{command.BookmarkName}' in utcBookmarkDate '{utcBookmarkDate}'");
                // A failure here is caught below and reported as false, which also makes
                // UpdateBookmark skip adding the new bookmark.
                camera.DeleteCameraBookmark(utcBookmarkDate);

                if (!isUpdate)
                {
                    WebSocketSendMessage(session, PlayerMessageType.DeleteBookmark, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"{nameof(DeleteBookmark)} - Error: {ex}");
                if (!isUpdate)
                {
                    WebSocketSendMessage(session, PlayerMessageType.DeleteBookmark, false);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both protection dates must parse; otherwise nothing is removed and the bookmark deletion
        /// still goes ahead.
        /// </summary>
        private void RemoveVideoProtection(BookmarkCommand command, Camera camera)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(command.StartDateProtection) || !DateTime.TryParse(command.StartDateProtection, out DateTime start))
                {
                    Logger.Instance.Debug($"DeleteBookmark - StartDateProtection '{command.StartDateProtection}' is not valid date. No actions performed.");
                    return;
                }
                var utcStartDateProtection = start.ToUniversalTime();

                if (string.IsNullOrWhiteSpace(command.EndDateProtection) || !DateTime.TryParse(command.EndDateProtection, out DateTime end))
                {
                    Logger.Instance.Debug($"DeleteBookmark - EndDateProtection '{command.EndDateProtection}' is not valid date. No actions performed.");
                    return;
                }
                var utcEndDateProtection = end.ToUniversalTime();

                Logger.Instance.Debug($"{nameof(RemoveVideoProtection)} - Remove Video protection on camera '{camera.Guid}' " +
                    $"from utcStartDateProtection '{utcStartDateProtection}' " +
                    $"to utcEndDateProtection '{utcEndDateProtection}'");
                camera.RemoveVideoProtection(utcStartDateProtection, utcEndDateProtection);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"{nameof(RemoveVideoProtection)} - Error: {ex}");
            }
        }

        /// <summary>
        /// Both dates must parse and ProtectionDays must be positive; otherwise no protection is
        /// added and the bookmark stays.
        /// </summary>
        private void AddVideoProtection(BookmarkCommand command, Camera camera)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(command.StartDateProtection) || !DateTime.TryParse(command.StartDateProtection, out DateTime start))
                {
                    Logger.Instance.Debug($"AddVideoProtection - StartDateProtection '{command.StartDateProtection}' is not valid date. No actions performed.");
                    return;
                }
                var utcStartDateProtection = start.ToUniversalTime();

                if (string.IsNullOrWhiteSpace(command.EndDateProtection) || !DateTime.TryParse(command.EndDateProtection, out DateTime end))
                {
                    Logger.Instance.Debug($"AddVideoProtection - EndDateProtection '{command.EndDateProtection}' is not valid date. No actions performed.");
                    return;
                }
                var utcEndDateProtection = end.ToUniversalTime();

                if (command.ProtectionDays <= 0)
                {
                    Logger.Instance.Debug($"{nameof(AddVideoProtection)} - ProtectionDays '{command.ProtectionDays}' is not valid. No protection added.");
                    return;
                }

                Logger.Instance.Debug($"{nameof(AddVideoProtection)} - Add Video protection on camera '{camera.Guid}'" +
                    $" from utcStartDateProtection '{utcStartDateProtection}'" +
                    $" to utcEndDateProtection '{utcEndDateProtection}'" +
                    $" and ProtectionDays '{command.ProtectionDays}'");
                // ProtectionDays becomes whole days: 7 gives a TimeSpan of 7 days.
                camera.AddVideoProtection(utcStartDateProtection, utcEndDateProtection, new TimeSpan(command.ProtectionDays, 0, 0, 0));
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"{nameof(AddVideoProtection)} - Error: {ex}");
            }
        }
        #endregion

        #region Tasks
        /// <summary>
        /// Background loop that logs the managers' PTZ and video counts every 5 seconds until
        /// OnStop cancels the token.
        /// </summary>
        private void TaskCount(CancellationToken cancellationToken)
        {
            Task.Factory.StartNew(() =>
            {
                // Starting 5 seconds in the past makes the first pass log at once.
                DateTime startDt = DateTime.Now.AddSeconds(-5);
                while (!cancellationToken.IsCancellationRequested)
                {
                    DateTime now = DateTime.Now;
                    if ((now - startDt).TotalSeconds >= 5)
                    {
                        startDt = now;
                        Logger.Instance.Debug("-------------------------- START TASK COUNT --------------------------");

                        if (ptzManager != null)
                        {
                            ptzManager.LogPtzCount();
                            ptzManager.LogPtzSessionCount();
                        }

                        if (videoStreamManager != null)
                        {
                            videoStreamManager.LogVideoCount();
                            videoStreamManager.LogVideoSessionCount();
                        }

                        Logger.Instance.Debug("----------------------------------------------------------------------");
                    }

                    // Polls once a second; the wait does not watch the token, so the loop ends up
                    // to one second after cancellation.
                    Task.Delay(1000).Wait();
                }

                Logger.Instance.Debug($"TaskCount cancelled");
            }, cancellationToken);
        }

        #endregion
    }
}
