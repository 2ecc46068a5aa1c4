/*
 * Runs as a Windows service that logs on to a Genetec server through the SDK engine and keeps an
 * asset registry in step with the server's cameras. It also publishes per-camera diagnostic
 * status, signal-lost alarms and snapshot operative statuses to the configured broker queues.
 * OnStart hooks the engine and broker events, begins the logon and starts a 30-second timer that
 * retries logon while disconnected. Each logon starts a diagnostic loop and an alignment loop. The
 * alignment loop rebuilds cameraList, sends create, update and delete requests, and starts the
 * snapshot loop. The snapshot loop reads cameraList and the alarm dictionary that the diagnostic
 * loop fills. Logoff cancels all three loops through their token sources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Events;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Queries.Video;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.GenetecAdapter.Config;
using Braroro.Elvovia.TC.GenetecAdapter.Model;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Geography;
using Braroro.Elvovia.TC.Libs.DataModels.Queries;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Alarm = Braroro.Elvovia.TC.Libs.DataModels.Alarm;

namespace Braroro.Elvovia.TC.GenetecAdapter
{
    /// <summary>
    /// Service entry type. The service control manager drives it through OnStart and OnStop. Work
    /// runs on background tasks and SDK or timer callbacks, so every shared field below can be
    /// touched from several threads.
    /// </summary>
    public class GenetecAdapter : ServiceBase
    {
        /// <summary>
        /// Marks the one alarm kind this class creates. UpdateAlarmsForCamera finds the alarm to
        /// open or close by this code, and the snapshot loop finds open ones by it.
        /// </summary>
        private const string DefaultAlarmCodeForOffline = "Camera Signal Lost";

        /// <summary>
        /// The one SDK engine for the instance. It is created with the object, logged on in OnStart
        /// and Reconnection, logged off in OnStop and disposed in Dispose.
        /// </summary>
        private readonly IEngine                sdkEngine = new Engine();
        private readonly IGenetecAdapterConfig config;
        private readonly IStatusMap            statusMap;
        private readonly ICrypter              security;
        private readonly IMessageBroker        messageBroker;
        private readonly ICameraConfig         cameraConfig;
        /// <summary>
        /// Reset to null on each logon. StartCaptureSnapshotTask creates it only while it is null,
        /// so each logon gets at most one snapshot loop. StopTasks cancels it.
        /// </summary>
        private CancellationTokenSource captureSnapshotCancelTokenSource;
        /// <summary>
        /// Works like the snapshot source: it is reset on logon, StartDiagnosticStatusTask creates
        /// it only when null, and StopTasks cancels it.
        /// </summary>
        private CancellationTokenSource sendingDiagnosticStatusCancelTokenSource;
        /// <summary>
        /// Reset on logon and cancelled by StopTasks. StartGenetecAlignmentTask creates it when
        /// null but does not return when one already exists.
        /// </summary>
        private CancellationTokenSource updateCamerasCancelTokenSource;
        /// <summary>
        /// Reconnection timer. It is built in OnStart with the due time and period below, both in
        /// milliseconds, so the first connection check comes 30 seconds after start and then one
        /// every 30 seconds.
        /// </summary>
        private Timer timer;
        private System.ComponentModel.IContainer     components;

        /// <summary>
        /// Guards cameraList, the alignment pass that rebuilds it, and RemoveAsset's removals. The
        /// snapshot loop takes it together with lockSendDiagnosticStatus to copy a consistent
        /// camera set.
        /// </summary>
        private readonly object             lockCameraList             = new object();
        /// <summary>
        /// Guids of the non-ghost Genetec cameras found by the latest alignment pass. It is emptied
        /// at the start of each pass, so cameras gone from the server drop out. RemoveAsset also
        /// drops a camera when its create request is answered with an error or warning.
        /// </summary>
        private readonly List<Guid>         cameraList                 = new List<Guid>();
        private readonly int                cfgTimerPeriod             = 30000;
        private readonly int                cfgTimerDueTime            = 30000;
        /// <summary>
        /// Per camera Guid, the alarms built by UpdateAlarmsForCamera. That method adds a
        /// signal-lost alarm only when none is in the list and otherwise replaces it, so each list
        /// holds at most one. Its lists are changed under lockSendDiagnosticStatus, and
        /// SendDiagnosticToMessageBroker sends the whole list on every diagnostic pass.
        /// </summary>
        private readonly
            ConcurrentDictionary<Guid, List<Alarm>> cameraAlarmsDictionary     = new ConcurrentDictionary<Guid, List<Alarm>>();

        /// <summary>
        /// Asset requests waiting for a broker Response, keyed by request Uid. A request is added
        /// only after Send reports success and is removed by the first Response that carries its
        /// Uid.
        /// </summary>
        private readonly
            ConcurrentDictionary<string, Request>   assetAlignmentRequests     = new ConcurrentDictionary<string, Request>();
        /// <summary>
        /// Serializes the alarm update and diagnostic send for a camera. The snapshot loop holds it
        /// while it filters out cameras that have an open alarm.
        /// </summary>
        private readonly object             lockSendDiagnosticStatus    = new object();

        /// <summary>
        /// Takes all five collaborators, and a null argument throws ArgumentNullException naming
        /// it. Nothing connects or subscribes here; that waits for OnStart.
        /// </summary>
        public GenetecAdapter(IGenetecAdapterConfig config, IStatusMap statusMap, ICrypter security, IMessageBroker messageBroker, ICameraConfig cameraConfig)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.config        = config ?? throw new ArgumentNullException(nameof(config));
            this.statusMap     = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
            this.security      = security ?? throw new ArgumentNullException(nameof(security));
            this.cameraConfig  = cameraConfig ?? throw new ArgumentNullException(nameof(cameraConfig));

            InitializeComponent();
        }

        /// <summary>
        /// Runs the service start in-process without the service control manager. OnStart only
        /// queues its work and returns, so the calling thread is then blocked forever to keep the
        /// process alive.
        /// </summary>
        internal void TestStartup()
        {
            OnStart(null);

            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Queues its work on a task so the service control manager sees OnStart return at once.
        /// Logon is asynchronous, and its result arrives later through the LoggedOn or LogonFailed
        /// handlers.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Task.Factory.StartNew(() => 
            {
                // Created before the first logon attempt, so Reconnection keeps retrying even if
                // this first BeginLogOn never leads to a logon.
                timer = new Timer(Reconnection, null, cfgTimerDueTime, cfgTimerPeriod);

                // Starts with an empty camera list; the first alignment pass after logon fills it.
                cameraList.Clear();

                this.messageBroker.MessageReceived += MessageBrokerMessageReceived;

                // A subscription is made only when a response queue is configured; with a blank
                // name this step is skipped.
                if(!string.IsNullOrWhiteSpace(this.config.QueueResponseAssetManagement))
                {
                    this.messageBroker.Subscribe(this.config.QueueResponseAssetManagement);
                }

                // These handlers are attached before BeginLogOn so the logon outcome is not
                // missed. EventReceived is attached later, by the alignment pass.
                sdkEngine.LoggedOff += OnEngineLoggedOff;
                sdkEngine.LoggedOn += OnEngineLoggedOn;
                sdkEngine.LogonFailed += OnEngineLogonFailed;
                sdkEngine.LogonStatusChanged += OnEngineLogonStatusChanged;
                sdkEngine.AlarmTriggered += OnAlarmTriggered;

                var cert = config.GenetecServerCertificate;
                var sdkHost = config.GenetecServerHostName;
                var sdkUser = config.GenetecServerUsername;
                // The configured password is stored encrypted and passed through ICrypter just
                // before use. Reconnection decrypts it again on every attempt.
                var sdkPassword = security.Decrypt(config.GenetecServerPassword);

                // A client certificate is set on the engine only when one is configured.
                if (!string.IsNullOrWhiteSpace(cert))
                {
                    sdkEngine.ClientCertificate = cert;
                }

                sdkEngine.BeginLogOn(sdkHost, sdkUser, sdkPassword);
            });
        }

        /// <summary>
        /// Unhooks what OnStart and the alignment pass attached, including EventReceived, and logs
        /// off. Because LoggedOff is already unhooked, the loops are not cancelled by the logoff
        /// itself; base.Dispose() calls Dispose(true) below, which runs StopTasks and disposes the
        /// engine.
        /// </summary>
        protected override void OnStop()
        {
            // OnStart makes the reconnection timer and adds the broker handler again.
            this.timer?.Dispose();
            this.messageBroker.MessageReceived -= MessageBrokerMessageReceived;

            sdkEngine.EventReceived -= SdkEngine_EventReceived;
            sdkEngine.LoggedOff -= OnEngineLoggedOff;
            sdkEngine.LoggedOn -= OnEngineLoggedOn;
            sdkEngine.LogonFailed -= OnEngineLogonFailed;
            sdkEngine.LogonStatusChanged -= OnEngineLogonStatusChanged;
            sdkEngine.AlarmTriggered -= OnAlarmTriggered;

            sdkEngine.LogOff();

            base.Dispose();
        }

        /// <summary>
        /// Handles only Response messages whose Content is an Asset; everything else returns at
        /// once. A matching pending request is settled here. An Error or Warning answer to a Create
        /// request also drops the camera from cameraList and the alarm dictionary. The next
        /// alignment pass finds the camera missing from the registry and sends a new Create.
        /// </summary>
        private void MessageBrokerMessageReceived(object sender, MessageEventArgs e)
        {
            if (!(e.Message is Response response) ||
                !(response.Content is Asset asset))
            {
                return;
            }

            Logger.Debug($"getting response: {response.Status} for asset with externalId: {asset.ExternalId}");

            // A Response whose Uid matches no pending request is only logged.
            if (assetAlignmentRequests.ContainsKey(response.Uid))
            {
                var request = assetAlignmentRequests[response.Uid];

                switch (response.Status)
                {
                    case ResponseStatusType.Error:
                    case ResponseStatusType.Warning:
                        if (request.Type == RequestType.Create)
                        {
                            RemoveAsset(asset);
                        }
                        break;
                }

                // The entry is removed whatever the status, so each request is settled by its
                // first matching Response.
                assetAlignmentRequests.TryRemove(response.Uid, out _);
            }
        }

        /// <summary>
        /// The asset's ExternalId is read as the camera Guid, matching CreateAsset, which stores
        /// camera.Guid there. Text that is not a Guid makes the Guid constructor throw a
        /// FormatException before anything is removed. Both removals happen under lockCameraList,
        /// so a running alignment pass or snapshot copy never sees only one of them.
        /// </summary>
        private void RemoveAsset(Asset asset)
        {
            lock (lockCameraList)
            {
                Guid guid = new Guid(asset.ExternalId);

                if (cameraList.Contains(guid))
                {
                    cameraList.Remove(guid);
                }

                if (cameraAlarmsDictionary.ContainsKey(guid))
                {
                    cameraAlarmsDictionary.TryRemove(guid, out var removedValue);
                }
            }
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread every 30 seconds; the argument is the null
        /// state given in OnStart. It does nothing while the engine is connected and otherwise
        /// starts a fresh logon with the configured credentials.
        /// </summary>
        private void Reconnection(object sender)
        {
            if (!sdkEngine.IsConnected)
            {
                sdkEngine.BeginLogOn(config.GenetecServerHostName, config.GenetecServerUsername, security.Decrypt(config.GenetecServerPassword));
            }
        }

        /// <summary>
        /// The three sources are set to null without being cancelled, so each starter below and the
        /// first alignment pass build fresh sources and new loops. Loops from an earlier session
        /// end only through the logoff that ran StopTasks on their old sources. The diagnostic loop
        /// starts before the alignment loop.
        /// </summary>
        private void OnEngineLoggedOn(object sender, LoggedOnEventArgs e)
        {
            Logger.Info(e.UserName + " has logged on to " + e.ServerName);

            captureSnapshotCancelTokenSource      = null;
            sendingDiagnosticStatusCancelTokenSource = null;
            updateCamerasCancelTokenSource        = null;

            StartDiagnosticStatusTask();
            StartGenetecAlignmentTask();
        }

        private void OnEngineLogonFailed(object sender, LogonFailedEventArgs e)
        {
            Logger.Warn("Server logon failed: " + e.FormattedErrorMessage);
        }

        private void OnEngineLogonStatusChanged(object sender, LogonStatusChangedEventArgs e)
        {
            Logger.Info("Server: " + e.ServerName + ". Status changed to " + e.Status);
        }

        /// <summary>
        /// Cancels the loops. The reconnection timer starts a new logon, and the next LoggedOn
        /// starts new loops.
        /// </summary>
        private void OnEngineLoggedOff(object sender, LoggedOffEventArgs e)
        {
            Logger.Info("Logged off from server");

            StopTasks();
        }

        /// <summary>
        /// Only logs. The entity fetched is the SDK's own Alarm type, not the data-model Alarm
        /// aliased in the usings, and no data-model alarm is built from it. A sender that is not a
        /// Camera is ignored.
        /// </summary>
        private void OnAlarmTriggered(object sender, AlarmTriggeredEventArgs e)
        {
            var camera = sender as Camera;
            if (camera != null)
            {
                var alarm = (Genetec.Sdk.Entities.Alarm) sdkEngine.GetEntity(e.AlarmGuid);
                Logger.Info($"OnAlarmTriggered for camera {camera.Guid}: trigger event:{e.TriggerEvent}, Alarm name:{alarm.Name}, Description{alarm.Description}, IsActive{alarm.IsActive}, CreatedOn:{alarm.CreatedOn}");
            }
        }

        /// <summary>
        /// One alignment pass. It reads the server's video units and cameras, rebuilds cameraList
        /// and sorts the cameras into three lists. New means the camera is not in the registry.
        /// Changed means AreEqual is false, and the camera is sent with the registry Uid. Gone
        /// means it is in the registry but no longer on the server. The pass may then start the
        /// snapshot loop and hands the lists to UpdateAssetsWithOmnia on another task. Any
        /// exception ends only this pass, which is logged; the loop runs it again after the
        /// interval.
        /// </summary>
        private void GenetecDataAlignment()
        {
            try
            {
                Logger.Info("running GENETEC data alignment task...");

                List<CameraAsset> newCameras    = new List<CameraAsset>();
                List<CameraAsset> updateCameras = new List<CameraAsset>();
                List<string>      deleteCameras = new List<string>();

                // GetAll runs once here. The Where filter is deferred and runs again each time
                // omniaCameras is enumerated below. SystemUid is compared case-insensitively
                // through ToLower.
                IEnumerable<Asset> omniaCameras = statusMap.Asset.GetAll(AssetType.Cctvcam)
                                                           .Where(x => x.SystemUid.ToLower() == cameraConfig.SubSystemUid.ToLower());

                var videoUnits = new List<VideoUnit>();

                // The whole server read and list rebuild happen under lockCameraList, so the
                // snapshot loop never copies a half-built list and RemoveAsset waits for the pass
                // to finish.
                lock (lockCameraList)
                {
                    cameraList.Clear();

                    // Video units are read first so each camera can take its IP and manufacturer
                    // from the unit whose Cameras list holds its Guid. Column 0 of each
                    // configuration row is the entity Guid.
                    if (sdkEngine.ReportManager.CreateReportQuery(ReportType.Configuration) is EntityConfigurationQuery query)
                    {
                        query.EntityTypeFilter.Add(EntityType.VideoUnit);
                        var queryResult = query.Query();

                        foreach (DataRow row in queryResult.Data.Rows)
                        {
                            var videoUnit = (VideoUnit) sdkEngine.GetEntity((Guid) row[0]);
                            videoUnits.Add(videoUnit);
                        }

                        // The camera query runs only when the video unit query was created as an
                        // EntityConfigurationQuery.
                        query = sdkEngine.ReportManager.CreateReportQuery(ReportType.Configuration) as EntityConfigurationQuery;
                        if (query != null)
                        {
                            query.EntityTypeFilter.Add(EntityType.Camera);
                            queryResult = query.Query();

                            var ghosts = 0;
                            foreach (DataRow row in queryResult.Data.Rows)
                            {
                                var cameraGuid = (Guid) row[0];
                                var camera     = (Camera) sdkEngine.GetEntity(cameraGuid);
                                // A ghost camera is left out of cameraList and gets no create or
                                // update. If the registry holds it, the delete step below lists it
                                // for deletion.
                                if (camera.IsGhostCamera)
                                {
                                    FileLogger.Write($"skipping camera -> Id: {cameraGuid} - IsGhostCamera: {camera.IsGhostCamera} - HiddenFromUI: {camera.HiddenFromUI}", "ASSETS");
                                    ghosts++;
                                    continue;
                                }

                                // Both values come from the first video unit that lists this
                                // camera. When none yields a value, FirstOrDefault gives null. A
                                // null IP then leaves the IP and Url parameters out of
                                // CreateAsset, and CheckIPAddressIfEqual reports a difference.
                                var camAsset = new CameraAsset(camera)
                                {
                                    IP           = videoUnits.Where(v => v.Cameras.Contains(cameraGuid)).SelectSafe(i => i.IPAddress).FirstOrDefault(),
                                    Manufacturer = videoUnits.Where(v => v.Cameras.Contains(cameraGuid)).SelectSafe(i => i.Manufacturer).FirstOrDefault(),
                                };

                                FileLogger.Write($"processing camera -> {ObjectDumper.Dump(camAsset)}", "ASSETS");

                                cameraList.AddOrUpdate(cameraGuid);

                                // Matching is by substring: a registry ExternalId, lower-cased,
                                // only has to contain the camera Guid text. The first such asset
                                // is taken.
                                Asset asset = omniaCameras?.Where(x => x.ExternalId.ToLower().Contains(cameraGuid.ToString().ToLower())).FirstOrDefault();
                                if (asset == null)
                                {
                                    newCameras.Add(camAsset);
                                }
                                else
                                {
                                    // Only a changed camera is queued for update, and it takes the
                                    // registry Uid so CreateAsset addresses the existing asset. An
                                    // unchanged camera sends nothing.
                                    if (!AreEqual(asset, camAsset))
                                    {
                                        camAsset.Uid = asset.Uid;
                                        updateCameras.Add(camAsset);
                                    }
                                }
                            }
                            // The row count includes ghosts. For example, 120 rows with 5 ghosts
                            // means 115 cameras were processed.
                            Logger.Info($"from Genetec retrieved {queryResult.Data.Rows.Count} CCTVs where {ghosts} are ghosts");
                        }
                    }

                    //Calcolo degli asset da Emcniellare da OMNIA

                    if (omniaCameras != null && omniaCameras.Any())
                    {
                        // Set difference on lower-cased text: registry ExternalIds minus the
                        // current camera Guids. For example, registry {a, b, c} and server cameras
                        // {a, c} give delete list {b}. An empty cameraList puts every registry
                        // camera in the list.
                        deleteCameras = cameraList.Any() 
                            ? omniaCameras.Select(x => x.ExternalId.ToLower()).Except(cameraList.Select(x => x.ToString().ToLower())).ToList()
                            : omniaCameras.Select(x => x.ExternalId.ToLower()).ToList();

                        // Removing before adding keeps exactly one EventReceived subscription
                        // however many passes run. It is attached only when the registry holds
                        // cameras for this subsystem.
                        sdkEngine.EventReceived -= SdkEngine_EventReceived;
                        sdkEngine.EventReceived += SdkEngine_EventReceived;
                    }
                }

                // Called on every pass, but StartCaptureSnapshotTask returns once its source
                // exists, so only the first pass after a logon starts a loop.
                if (config.EnableSnapshotManagement)
                {
                    StartCaptureSnapshotTask();
                }

                // Requests go out only when enabled and at least one server camera was found. An
                // empty cameraList therefore sends nothing, including the full delete list built
                // above. The three lists are local to this pass, so the task that sends them owns
                // them.
                if (config.EnableAutomaticAssetUpdate && cameraList.Any())
                {
                    Logger.Info($"OMNIA asset update task starting: new {newCameras.Count} | upd {updateCameras.Count} | del {deleteCameras.Count}");
                    Task.Run(() => UpdateAssetsWithOmnia(newCameras, updateCameras, deleteCameras));
                }
                else
                {
                    Logger.Info($"OMNIA asset update task disabled, check config");
                }

                Logger.Info("completed GENETEC data alignment task");
            }
            catch (Exception e)
            {
                Logger.Warn("GENETEC data alignment task failed", e);
            }

        }

        
        /// <summary>
        /// Only writes group membership events to the "SDK" file log; all other event types are
        /// ignored.
        /// </summary>
        private void SdkEngine_EventReceived(object sender, EventReceivedEventArgs e)
        {
            if (e.EventType == EventType.GroupMembershipChangedEvent ||
                e.EventType == EventType.GroupMemberMergedEvent ||
                e.EventType == EventType.GroupMembershipMemberAddedEvent ||
                e.EventType == EventType.GroupMembershipMemberRemovedEvent)
            {
                var evt       = e.Event?.ToString();
                var eventType = e.EventType.ToString();
                var sourceGid = e.SourceGuid.ToString();
                var groupId   = e.GroupId.ToString();

                FileLogger.Write($"event: {evt} - eventType: {eventType} - sourceGuid: {sourceGid} - groupId: {groupId}", "SDK");
            }
        }


        /// <summary>
        /// Sends creates first, then deletes, then updates. Each stage is skipped when its list is
        /// empty, and the stages do not depend on one another's results.
        /// </summary>
        private void UpdateAssetsWithOmnia(List<CameraAsset> newCameraList, List<CameraAsset> updateCameraList, List<string> deleteCameraList)
        {
            if (newCameraList.Count > 0)
            {
                RequestAddCamerasToAssetManager(newCameraList);
            }

            if (deleteCameraList.Count > 0)
            {
                RequestDeleteCamerasToAssetManager(deleteCameraList);
            }

            if (updateCameraList.Count > 0)
            {
                RequestUpdateCamerasToAssetManager(updateCameraList);
            }
        }

        /// <summary>
        /// Keeps the signal-lost alarm for one camera and is always called under
        /// lockSendDiagnosticStatus. Example: offline at t1 opens an alarm starting at t1. Offline
        /// at t2 changes nothing. Online at t3 sets EndTime to t3. Offline at t5 replaces it with a
        /// new alarm starting at t5. A camera that is online and has no list gets none. The offline
        /// branch reads cameraAsset.Uid, so it relies on the registry entry existing; the
        /// diagnostic loop passes only cameras taken from the registry.
        /// </summary>
        private void UpdateAlarmsForCamera(Guid cameraGuid, bool isOnline)
        {
            var cameraAsset = statusMap.Asset.Get(new AssetExternalKey(cameraGuid.ToString(), cameraConfig.SubSystemUid, AssetType.Cctvcam));

            var currentDate = Clock.Now;
            if (isOnline)
            {
                if (cameraAlarmsDictionary.ContainsKey(cameraGuid))
                {
                    int index = cameraAlarmsDictionary[cameraGuid].FindIndex(x => x.Code == DefaultAlarmCodeForOffline);
                    // Set once, when the camera is back; later online passes keep that end time.
                    if (index >= 0 && cameraAlarmsDictionary[cameraGuid][index].EndTime == null)
                    {
                        cameraAlarmsDictionary[cameraGuid][index].EndTime = currentDate;
                    }
                }
            }
            else
            {
                Alarm cameraAlarmOffline = new Alarm
                {
                    Uid = Guid.NewGuid().ToString(),
                    ExternalId = cameraGuid.ToString(),
                    Code = DefaultAlarmCodeForOffline,
                    Description = "The video signal was lost",
                    StartTime = currentDate,
                    AssociatedAsset = cameraAsset.Uid
                };
                if (cameraAlarmsDictionary.ContainsKey(cameraGuid))
                {
                    // An open signal-lost alarm blocks a new one; an ended one is replaced, so a
                    // camera that went offline, online and offline again gets a new alarm.
                    int index = cameraAlarmsDictionary[cameraGuid].FindIndex(x => x.Code == DefaultAlarmCodeForOffline);
                    if (index < 0)
                    {
                        cameraAlarmsDictionary[cameraGuid].Add(cameraAlarmOffline);
                    }
                    else if (cameraAlarmsDictionary[cameraGuid][index].EndTime != null)
                    {
                        cameraAlarmsDictionary[cameraGuid][index] = cameraAlarmOffline;
                    }
                }
                else
                {
                    cameraAlarmsDictionary.AddOrUpdate(cameraGuid, new List<Alarm> { cameraAlarmOffline });
                }
            }
        }

        /// <summary>
        /// Sends one Update request per camera, each holding a one-asset collection. A failed Send
        /// is not logged here, and only successful sends are recorded as pending.
        /// </summary>
        private void RequestUpdateCamerasToAssetManager(List<CameraAsset> cameras)
        {
            if (cameras == null || !cameras.Any())
            {
                return;
            }

            Logger.Info($"Requesting Asset Manager to UPDATE {cameras.Count} CCTV");

            foreach (var camera in cameras)
            {
                var assetCollection = new AssetCollection(new List<Asset>());
                var asset = CreateAsset(camera);
                assetCollection.Items.Add(asset);

                var request = new Request
                {
                    Uid     = UidGenerator.New,
                    Type    = RequestType.Update,
                    Content = assetCollection,
                };

                if (messageBroker.Send(this.config.QueueUpdateAssetManagement, request))
                {
                    assetAlignmentRequests.AddOrUpdate(request.Uid, request);
                }
            }
        }

        /// <summary>
        /// Unlike create and update, this sends a single Delete request holding every asset found.
        /// The input is lower-cased ExternalIds; ids with no registry entry are skipped, and
        /// nothing is sent when none remain. Geometry is set to null on each fetched asset before
        /// it is added.
        /// </summary>
        private void RequestDeleteCamerasToAssetManager(List<string> cameras)
        {
            if (cameras == null || !cameras.Any())
            {
                return;
            }

            Logger.Info($"Requesting Asset Manager to DELETE {cameras.Count} CCTV");

            var assetCollection = new AssetCollection(new List<Asset>());

            foreach (var camera in cameras)
            {
                var asset = statusMap.Asset.Get(new AssetExternalKey(camera, cameraConfig.SubSystemUid, AssetType.Cctvcam));

                if (asset != null)
                {
                    asset.Geometry = null;
                    assetCollection.Items.Add(asset);
                }
            }

            if (!assetCollection.Any())
            {
                return;
            }

            var request = new Request
            {
                Uid     = UidGenerator.New,
                Type    = RequestType.Delete,
                Content = assetCollection,
            };

            if (messageBroker.Send(this.config.QueueUpdateAssetManagement, request))
            {
                assetAlignmentRequests.AddOrUpdate(request.Uid, request);
            }
            else
            {
                Logger.Warn("DELETE CCTV failed");
            }
        }

        /// <summary>
        /// Sends one Create request per camera. Recording it as pending lets
        /// MessageBrokerMessageReceived roll the camera back locally when the create is answered
        /// with an error or warning.
        /// </summary>
        private void RequestAddCamerasToAssetManager(List<CameraAsset> cameras)
        {
            if (cameras == null || !cameras.Any())
            {
                return;
            }

            Logger.Info($"Requesting to Asset Manager to ADD {cameras.Count} CCTV");

            foreach (var camera in cameras)
            {
                var assetCollection = new AssetCollection(new List<Asset>());
                var asset = CreateAsset(camera);
                assetCollection.Items.Add(asset);

                var request = new Request
                {
                    Uid     = UidGenerator.New,
                    Type    = RequestType.Create,
                    Content = assetCollection,
                };

                if (messageBroker.Send(this.config.QueueUpdateAssetManagement, request))
                {
                    assetAlignmentRequests.AddOrUpdate(request.Uid, request);
                }
            }
        }

        /// <summary>
        /// Decides whether a camera needs an update; the first difference returns false. Code,
        /// description, PTZ and IP are always compared, and position only when geographical
        /// management is enabled. A registry asset without a Ptz or IP parameter always counts as
        /// changed, so it gets an update that writes those parameters.
        /// </summary>
        private bool AreEqual(Asset asset, CameraAsset camera)
        {
            if (asset == null || camera == null)
            {
                return false;
            }

            if (!CheckCodeIfEqual(camera.Code, asset.Code))
            {
                return false;
            }

            // Only the camera side is HTML-encoded before comparing, because CreateAsset stores
            // the description encoded.
            if (!CheckDescriptionIfEqual(WebUtility.HtmlEncode(camera.Description), asset.Description))
            {
                return false;
            }

            if (!CheckPtzIfEqual(camera.Ptz, asset))
            {
                return false;
            }

            if (!CheckIPAddressIfEqual(camera.IP, asset))
            {
                return false;
            }

            if (config.EnableGeographicalLocationManagement)
            {
                if (!CheckLatitudeIfEqual(camera.Latitude, asset))
                {
                    return false;
                }
                
                if (!CheckLongitudeIfEqual(camera.Longitude, asset))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Convert.ToBoolean accepts a bool or the text "True"/"False" in any case. Other text
        /// throws a FormatException, which leaves AreEqual and ends the alignment pass in its
        /// catch.
        /// </summary>
        private bool CheckPtzIfEqual(bool ptz, Asset asset)
        {
            var parameter = asset.Parameters.Where(x => x.Key.Equals("Ptz")).FirstOrDefault();
            if (parameter == null)
            {
                return false;
            }

            return ptz == Convert.ToBoolean(parameter.Value);
        }

        /// <summary>
        /// Uses the parameter's ToString() and an ordinal, case-sensitive comparison.
        /// </summary>
        private bool CheckIPAddressIfEqual(string ipAddress, Asset asset)
        {
            var parameter = asset.Parameters.Where(x => x.Key.Equals("IP")).FirstOrDefault();
            if (parameter == null)
            {
                return false;
            }

            // A null camera IP (its video unit not found) counts as different.
            return string.Equals(ipAddress, parameter.Value.ToString());
        }

        /// <summary>
        /// A null camera code counts as equal whatever the registry holds, so a missing code never
        /// triggers an update. A non-null code against a null registry code differs. Otherwise the
        /// comparison is ordinal, so "Cam1" and "cam1" differ.
        /// </summary>
        private bool CheckCodeIfEqual(string newCode, string oldCode)
        {
            if (newCode == null)
            {
                return true;
            }
            else if (oldCode == null)
            {
                return false;
            }

            return newCode.Equals(oldCode);
        }

        /// <summary>
        /// Null and empty count as the same only when both sides are null or empty. For example, ""
        /// against null is equal, "" against "x" differs, and null against "x" differs.
        /// </summary>
        private bool CheckDescriptionIfEqual(string newDescr, string oldDescr)
        {
            if (string.IsNullOrEmpty(newDescr) && string.IsNullOrEmpty(oldDescr))
            {
                return true;
            }
            else if (newDescr == null || oldDescr == null)
            {
                return false;
            }

            return newDescr.Equals(oldDescr);
        }

        /// <summary>
        /// A camera without latitude counts as different. When a point exists, the comparison is
        /// exact with no tolerance, so 45.1 against 45.1000001 differs.
        /// </summary>
        private bool CheckLatitudeIfEqual(double? latitude, Asset asset)
        {
            if (latitude == null)
            {
                return false;
            }

            // A registry asset with no Geometry counts as different. CreateAsset and the delete
            // request both send Geometry as null.
            var p = asset.Geometry?.GetPoint();
            if (p == null)
            {
                return false;
            }

            return latitude.Equals(p.Latitude);
        }

        private bool CheckLongitudeIfEqual(double? longitude, Asset asset)
        {
            if (longitude == null)
            {
                return false;
            }

            var p = asset.Geometry?.GetPoint();
            if (p == null)
            {
                return false;
            }

            return longitude.Equals(p.Longitude);
        }

        /// <summary>
        /// Builds the registry form of a camera. The description is HTML-encoded, which is why
        /// AreEqual encodes before comparing. A blank manufacturer falls back to the configured
        /// device type. Geometry is always null, Id is always 0, and Uid is the registry Uid for
        /// updates and whatever the CameraAsset holds for creates.
        /// </summary>
        private Asset CreateAsset(CameraAsset camera)
        {
            return new Asset
            {
                Category = AssetCategoryType.Field,
                Description = WebUtility.HtmlEncode(camera.Description),
                SystemUid = cameraConfig.SubSystemUid,
                Code = camera.Code,
                ExternalId = camera.Guid,
                Classification = AssetClassificationType.Default,
                DeviceType = string.IsNullOrWhiteSpace(camera.Manufacturer) ? cameraConfig.DeviceType : camera.Manufacturer,
                Geometry = null,
                AssociatedAssets = new Dictionary<string, HashSet<string>>(),
                MeasurementClassifications = null,
                Type = AssetType.Cctvcam,
                Id = 0,
                LastUpdate = Clock.Now,
                Uid = camera.Uid,
                Parameters = CreateAssetParameters(camera)
            };
        }

        /// <summary>
        /// Adds each parameter only when its value is not null. A camera without an IP gets neither
        /// IP nor Url. Ptz and EAMS are booleans, so they are always present. The camera Guid is
        /// written under both GuiId and HierarchyId.
        /// </summary>
        private List<AssetParameter> CreateAssetParameters(CameraAsset camera)
        {
            var assetParameters = new List<AssetParameter>();
            if (CreateAssetParameter("IP", camera.IP, out var p))
            {
                assetParameters.Add(p);
            }
            if (CreateAssetParameter("Url", GetUrl(camera.IP), out p))
            {
                assetParameters.Add(p);
            }
            if (CreateAssetParameter("Height", cameraConfig.Height, out p))
            {
                assetParameters.Add(p);
            }
            if (CreateAssetParameter("Ptz", camera.Ptz, out p))
            {
                assetParameters.Add(p);
            }
            if (CreateAssetParameter("CommunicationsTimeout", cameraConfig.CommunicationsTimeout, out p))
            {
                assetParameters.Add(p);
            }
            if (CreateAssetParameter("CameraSource", cameraConfig.CameraSource, out p))
            {
                assetParameters.Add(p);
            }
            if (CreateAssetParameter("DisabledDiagnosticStatusValidation", cameraConfig.DisabledDiagnosticStatusValidation, out p))
            {
                assetParameters.Add(p);
            }
            if (CreateAssetParameter("GuiId", camera.Guid, out p))
            {
                assetParameters.Add(p);
            }
            if (CreateAssetParameter("HierarchyId", camera.Guid, out p))
            {
                assetParameters.Add(p);
            }
            if (CreateAssetParameter("EAMS", true, out p))
            {
                assetParameters.Add(p);
            }
            return assetParameters;
        }

        /// <summary>
        /// The value is boxed to object, so a value-type argument is never null and always yields a
        /// parameter; only null references are dropped.
        /// </summary>
        private bool CreateAssetParameter(string key, object value, out AssetParameter assetParameter)
        {
            assetParameter = value == null ? null : new AssetParameter { Key = key, Value = value };
            return assetParameter != null;
        }

        /// <summary>
        /// Prefixes the IP text with the http scheme; a null IP stays null, so
        /// CreateAssetParameters drops the Url parameter.
        /// </summary>
        private string GetUrl(string ip)
        {
            return ip == null ? null : $"http://{ip}";
        }

        /// <summary>
        /// Runs GenetecDataAlignment in a loop that checks the clock every second. Starting
        /// lastExecutedTime one interval in the past makes the first pass run at once. The interval
        /// is measured from the start of one pass to the start of the next. For example, with an
        /// interval of 300 seconds and a 20-second pass, the next pass starts 300 seconds after the
        /// first began. Passes in one loop never overlap because each runs synchronously.
        /// </summary>
        private void StartGenetecAlignmentTask()
        {
            // initialize cancel token only if is not set 
            if (updateCamerasCancelTokenSource == null)
            {
                updateCamerasCancelTokenSource = new CancellationTokenSource();
            }

            // The loop keeps its own token, so the logoff that cancels it still ends it after a
            // logon has put a new source in the field.
            var token = updateCamerasCancelTokenSource.Token;
            Task.Run(() =>
            {
                DateTime currentTime  = DateTime.Now;
                DateTime lastExecutedTime = DateTime.Now.AddSeconds(-config.UpdateCamerasInterval);

                while (!token.IsCancellationRequested)
                {
                    currentTime = DateTime.Now;
                    if ((currentTime - lastExecutedTime).TotalSeconds >= config.UpdateCamerasInterval)
                    {
                        lastExecutedTime = currentTime;
                        GenetecDataAlignment();
                    }
                    Thread.Sleep(1000);
                }
            }, token);
        }

        /// <summary>
        /// Runs a diagnostic pass every DiagnosticStatusUpdateInterval seconds, the first one at
        /// once, with the same timing scheme as the alignment loop. It returns when a source
        /// already exists, so one loop runs per source.
        /// </summary>
        private void StartDiagnosticStatusTask()
        {
            // initialize cancel token only if is not set 
            if (sendingDiagnosticStatusCancelTokenSource == null)
            {
                sendingDiagnosticStatusCancelTokenSource = new CancellationTokenSource();
            }
            else
            {
                return;
            }

            var token = sendingDiagnosticStatusCancelTokenSource.Token;
            Task.Run(() =>
            {
                DateTime currentTime = DateTime.Now;
                DateTime lastExecutedTime = DateTime.Now.AddSeconds(-config.DiagnosticStatusUpdateInterval);

                while (!token.IsCancellationRequested)
                {
                    currentTime = DateTime.Now;

                    if ((currentTime - lastExecutedTime).TotalSeconds >= config.DiagnosticStatusUpdateInterval)
                    {
                        lastExecutedTime = currentTime;

                        // The pass walks registry cameras, not cameraList. A registry camera the
                        // server does not return is skipped when GetEntity gives null.
                        IEnumerable<Asset> omniaCameras = statusMap.Asset.GetAll(AssetType.Cctvcam)
                                                            .Where(x => x.SystemUid.ToLower() == cameraConfig.SubSystemUid.ToLower());

                        Logger.Info("running DIAGNOSTIC task...");
                        if (omniaCameras != null && omniaCameras.Any())
                        {
                            foreach (var asset in omniaCameras)
                            {
                                try
                                {
                                    // ExternalId text that is not a Guid, or an entity that is not
                                    // a Camera, throws. The catch logs it and moves to the next
                                    // asset, so one bad entry does not stop the pass.
                                    var guid = Guid.Parse(asset.ExternalId);

                                    var camera = (Camera) sdkEngine.GetEntity(guid);

                                    if (camera != null)
                                    {
                                        UpdateCameraDiagnostic(camera.Guid, camera.IsOnline);
                                    }
                                }
                                catch
                                {
                                    Logger.Warn("Failed processig camera with ExternalId = " + asset.ExternalId);
                                }
                            }
                        }
                        Logger.Info("completed DIAGNOSTIC task");
                    }

                    Thread.Sleep(1000);
                }
            }, token);
        }

        /// <summary>
        /// Starts the snapshot loop once per source. TaskCaptureSnapshot is async void, so the task
        /// from StartNew finishes at the loop's first await; from then on the loop is stopped only
        /// by the token.
        /// </summary>
        private void StartCaptureSnapshotTask()
        {
            // initialize cancel token only if is not set 
            if (captureSnapshotCancelTokenSource == null)
            {
                captureSnapshotCancelTokenSource = new CancellationTokenSource();
            }
            else
            {
                return;
            }

            var token = captureSnapshotCancelTokenSource.Token;
            Task.Factory.StartNew(() => TaskCaptureSnapshot(token), token);
        }

        /// <summary>
        /// Every SnapshotCaptureInterval seconds, the first time at once, requests a snapshot for
        /// each listed camera that has no open signal-lost alarm. Exceptions are caught per
        /// iteration, so one failed pass does not end the loop. Task.Delay frees the thread between
        /// the one-second checks.
        /// </summary>
        private async void TaskCaptureSnapshot(CancellationToken token)
        {
            DateTime lastExecutedTime = DateTime.Now.AddSeconds(-config.SnapshotCaptureInterval);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    var currentTime = DateTime.Now;
                    if ((currentTime - lastExecutedTime).TotalSeconds >= config.SnapshotCaptureInterval)
                    {
                        lastExecutedTime = currentTime;
                        Logger.Info("running SNAPSHOT task...");

                        IEnumerable<Guid> cameras = null;
                        // Takes lockCameraList, then lockSendDiagnosticStatus. Elsewhere each lock
                        // is taken alone, so no thread waits on them in the opposite order.
                        lock (lockCameraList)
                        lock (lockSendDiagnosticStatus)
                        {
                            try
                            {
                                // Cameras with an open signal-lost alarm (no EndTime) are skipped,
                                // so snapshots are only requested for cameras not currently marked
                                // offline. The list is copied under the locks, so Any(), Count()
                                // and Parallel.ForEach afterwards never see an alignment pass or
                                // a diagnostic pass change cameraList or an alarm list.
                                cameras = cameraList.Except(cameraAlarmsDictionary.Where(x => x.Value.Any(a => a.Code.Equals(DefaultAlarmCodeForOffline) && a.EndTime == null)).Select(a => a.Key))
                                                    .Distinct()
                                                    .ToList();
                            }
                            catch
                            {
                            }
                        }

                        // cameras stays null only when the copy under the locks threw. An empty
                        // cameraList gives an empty list and the "all CCTVs are marked Offline"
                        // message. For example, cameraList {a, b} with an open alarm on a gives
                        // [b].
                        if (cameras == null)
                        {
                            Logger.Warn("no CCTVs to process");
                        }
                        else if (!cameras.Any())
                        {
                            Logger.Warn("all CCTVs are marked Offline");
                        }
                        else
                        {
                            Logger.Info($"processing {cameras.Count()} CCTVs ");

                            // The counters are captured by the lambda and changed only through
                            // Interlocked in RetrieveCameraSnapshot. At most 50 snapshot queries
                            // run at once, and ForEach returns only after all cameras are done.
                            int countFaulty = 0;
                            int countOk = 0;

                            // retrieve cameras in parallel
                            Parallel.ForEach(
                                cameras,
                                new ParallelOptions() { MaxDegreeOfParallelism = 50 },
                                cameraGuid => RetrieveCameraSnapshot(cameraGuid, ref countOk, ref countFaulty));

                            Logger.Info($"SNAPSHOT retrieved: {countOk} faulty: {countFaulty}");
                        }

                        Logger.Info("completed SNAPSHOT task");
                    }
                    
                }
                catch (Exception exc)
                {
                    Logger.Warn("TaskCaptureSnapshot", exc);
                }
                
                await Task.Delay(1000);
            }

            Logger.Debug("captureSnapshotCancelTokenSource.Token.IsCancellationRequested -> true");
        }

        //Snapshot
        private void RetrieveCameraSnapshot(Guid cameraGuid, ref int countOk, ref int countFaulty)
        {
            try
            {
                if ((Camera) sdkEngine.GetEntity(cameraGuid) == null)
                {
                    Logger.Warn($"Camera GUID is not available in Genetec, GUID: {cameraGuid}");
                    return;
                }

                var cameraAsset = statusMap.Asset.Get(new AssetExternalKey(cameraGuid.ToString(), cameraConfig.SubSystemUid, AssetType.Cctvcam));
                if (cameraAsset == null)
                {
                    Logger.Warn($"Operative status cannot be sent: asset for camera {cameraGuid} not found in statusMap");
                    return;
                }

                var now   = Clock.Now;
                var query = sdkEngine.ReportManager.CreateReportQuery(ReportType.Thumbnail) as VideoThumbnailQuery;
                // Asks for one thumbnail at the configured width from the window that ends now and
                // starts the backward offset earlier. For example, an offset of 10 covers the last
                // 10 seconds.
                query.AddTimestampRange(cameraGuid, now.AddSeconds(-config.SnapshotBackwardOffsetInSeconds), now, 1, config.SnapshotWidth);

                // The timeout is configured in seconds and passed in milliseconds; 5 becomes 5000.
                var queryResult = query.Query(config.SnapshotQueryTimeoutInSeconds * 1000);
                
                var table    = queryResult.Data;

                // A failed query or an empty result counts as faulty at once, with a fixed reason.
                if (!queryResult.Success || table == null || table.Rows.Count <= 0)
                {
                    Interlocked.Increment(ref countFaulty);
                    FileLogger.Write($"camera: {cameraGuid}, error details: no snapshot available", "SNAPSHOT-ERRORS");
                    return;
                }

                List<string> errors    = new List<string>();
                var          retrieved = false;
                // Rows are examined in order, and the first one whose column 2 holds a non-empty
                // byte array is sent; the loop then stops. Earlier rows only add reasons to
                // errors, and a column 2 value that is neither null nor a byte array adds no
                // reason.
                foreach (DataRow snapshotRow in table.Rows)
                {
                    if (snapshotRow.HasErrors)
                    {
                        errors.AddOrUpdate("Snapshot query has errors");
                    }
                    else if (snapshotRow.ItemArray[2] == null)
                    {
                        errors.AddOrUpdate("Snapshot is NULL");
                    }
                    else if (snapshotRow.ItemArray[2] is byte[] snapshotStream)
                    {
                        if (snapshotStream.Length == 0)
                        {
                            errors.AddOrUpdate("Snapshot length is zero");
                            continue;
                        }
                        
                        OperativeStatusCollection operativeStatusCollection = new OperativeStatusCollection(
                            new List<OperativeStatus>
                            {
                                GetOperativeStatusFromDataRow(snapshotRow, cameraAsset.Uid)
                            });

                        Logger.Debug($"Sending OperativeStatus for camera: {cameraGuid}");
                        retrieved = true;
                        // The snapshot goes to every configured snapshot queue. retrieved is
                        // already true, so the camera counts as ok even when a send fails.
                        foreach (var queue in this.config.QueueSnapshot)
                        {
                            if (!this.messageBroker.Send(queue, operativeStatusCollection))
                            {
                                Logger.Warn($"send OperativeStatus failed for camera: {cameraGuid}");
                            }
                        }

                        break;
                    }
                }

                if (retrieved)
                {
                    Interlocked.Increment(ref countOk);
                }
                else
                {
                    Interlocked.Increment(ref countFaulty);
                    FileLogger.Write($"camera: {cameraGuid}, error details: {string.Join("\n", errors)}", "SNAPSHOT-ERRORS");
                }
            }
            catch (Exception exc)
            {
                Logger.Warn($"Retrive snapshoot for camera: {cameraGuid} failed", exc);
            }
        }

        /// <summary>
        /// Column 1 of the thumbnail row is read as the status time and column 2 as the image
        /// bytes. A column 1 value that is not a DateTime throws, and the caller's catch logs it.
        /// The File key is the enum member's name, while the QualityCode key is the enum's integer
        /// value as text; the quality is always Good.
        /// </summary>
        private OperativeStatus GetOperativeStatusFromDataRow(DataRow row, string uid)
        {
            return new OperativeStatus
            {
                StatusTime    = (DateTime) row.ItemArray[1],
                AssociatedAsset = uid,
                Parameters = new List<Parameter>
                {
                    new Parameter
                    {
                        Key   = WellKnownCameraOperativeStatusType.File.ToString(),
                        Value = row.ItemArray[2],
                    },
                    new Parameter
                    {
                        Key   = ((int)WellKnownCameraOperativeStatusType.QualityCode).ToString(),
                        Value = (int)WellKnownCameraOperativeStatusTypeQuality.Good,
                    },
                }
            };
        }

        /// <summary>
        /// Only cancels; the sources are neither disposed nor cleared here. The loops see the
        /// cancellation at their next one-second check, and a pass already running finishes first.
        /// </summary>
        private void StopTasks()
        {

            if (captureSnapshotCancelTokenSource != null)
            {
                captureSnapshotCancelTokenSource.Cancel();
            }

            if (sendingDiagnosticStatusCancelTokenSource != null)
            {
                sendingDiagnosticStatusCancelTokenSource.Cancel();
            }

            if (updateCamerasCancelTokenSource != null)
            {
                updateCamerasCancelTokenSource.Cancel();
            }
        }

        /// <summary>
        /// The alarm change and the send happen under one lock. The alarm list sent reflects this
        /// update, and the snapshot loop cannot copy while it is half done.
        /// </summary>
        private void UpdateCameraDiagnostic(Guid cameraGuid, bool isOnline)
        {
            lock (lockSendDiagnosticStatus)
            {
                UpdateAlarmsForCamera(cameraGuid, isOnline);

                SendDiagnosticToMessageBroker(cameraGuid, isOnline);
            }
        }

        /// <summary>
        /// Reports the camera Good when online and Fault otherwise, to every diagnostic queue,
        /// without checking Send's result. If the camera has alarms, its whole list then goes to
        /// every alarm queue. That includes an ended alarm, which is sent again on each pass until
        /// a new offline event replaces it. Any exception is logged, and the caller continues with
        /// the next camera.
        /// </summary>
        private void SendDiagnosticToMessageBroker(Guid cameraGuid, bool isOnline)
        {
            try
            {
                var cameraAsset = statusMap.Asset.Get(new AssetExternalKey(cameraGuid.ToString(), cameraConfig.SubSystemUid, AssetType.Cctvcam));

                if (cameraAsset == null)
                {
                    Logger.Warn($"Diagnostic status cannot be sent: asset for camera {cameraGuid} not found in statusMap");
                    return;
                }

                DiagnosticStatusCollection diagnosticStatusCollection = new DiagnosticStatusCollection
                {
                    Items = new List<DiagnosticStatus>()
                };
                
                WellKnownCameraStatusType status = isOnline ? WellKnownCameraStatusType.Good : WellKnownCameraStatusType.Fault;
                DiagnosticStatus diagnosticStatus = new DiagnosticStatus
                {
                    Status          = (int) status,
                    StatusTime      = Clock.Now,
                    AssociatedAsset = cameraAsset.Uid,
                    LastUpdateTime  = Clock.Now,
                };

                diagnosticStatusCollection.Items.Add(diagnosticStatus);

                Logger.Debug($"Sending diagnostic status for camera: {cameraGuid}, status: {status}");

                foreach (var queue in this.config.QueueDiagnostic)
                {
                    this.messageBroker.Send(queue, diagnosticStatusCollection);
                }

                if (cameraAlarmsDictionary.ContainsKey(cameraGuid) && cameraAlarmsDictionary[cameraGuid].Count > 0)
                {
                    var cameraAlarmCollection = new AlarmCollection(cameraAlarmsDictionary[cameraGuid]);
                    foreach (var queue in this.config.QueueAlarm)
                    {
                        this.messageBroker.Send(queue, cameraAlarmCollection);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Error("Send diagnostic status failed", exc);
            }
        }

        /// <summary>
        /// Removes the five handlers OnStart attaches. EventReceived is left to OnStop.
        /// </summary>
        private void UnsubscribeEngine()
        {
            sdkEngine.LoggedOn -= OnEngineLoggedOn;
            sdkEngine.LoggedOff -= OnEngineLoggedOff;
            sdkEngine.LogonFailed -= OnEngineLogonFailed;
            sdkEngine.LogonStatusChanged -= OnEngineLogonStatusChanged;
            sdkEngine.AlarmTriggered -= OnAlarmTriggered;
        }

        #region Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        /// true if managed resources should be disposed; otherwise, false.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // Runs on every Dispose call, including the one from OnStop. Handlers are removed and
            // the loops cancelled before the engine itself is disposed.
            UnsubscribeEngine();
            StopTasks();

            sdkEngine.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose releases and sets the service name.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            //
            // GenetecAdapter
            //
            ServiceName = "GenetecAdapter";
        }

        #endregion

    }
}
