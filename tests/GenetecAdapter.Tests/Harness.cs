/*
 * Builds one test's isolated environment for the Genetec adapter. The pieces are a JSON directory
 * file describing the server, one video unit, cameras, alarms and group events; camera assets in
 * the shared status-map hash in Redis; and an adapter composed through the DI container, with
 * every queue name and the subsystem suffixed by this instance's Run. A test adds cameras and
 * assets, calls Start, which saves the file, points GENETEC_SDK_STANDIN at it and starts the
 * adapter, then polls queues and log tails with Until. Dispose stops the adapter unless Stop ran,
 * then removes this run's assets, queues and folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Braroro.Elvovia.Libs.DependencyInjection.Unity;
using Braroro.Elvovia.TC.GenetecAdapter;
using Braroro.Elvovia.TC.GenetecAdapter.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Geography;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using Xunit;
using Xunit.Sdk;

// The adapter's configuration, the stand-in's directory file variable and the log files are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenetecAdapter.Tests
{
    /// <summary>
    /// Only widens the base class's OnStart and OnStop into public calls, so a test can start and
    /// stop the adapter without a service host.
    /// </summary>
    public sealed class ServiceUnderTest : Braroro.Elvovia.TC.GenetecAdapter.GenetecAdapter
    {
        public ServiceUnderTest(IGenetecAdapterConfig config, IStatusMap statusMap, ICrypter crypter, IMessageBroker broker, ICameraConfig cameraConfig)
            : base(config, statusMap, crypter, broker, cameraConfig)
        {
        }

        /// <summary>
        /// Starts with a null argument list, as no command-line arguments are involved.
        /// </summary>
        public void StartService() => this.OnStart(null);

        public void StopService() => this.OnStop();
    }

    /// <summary>
    /// One test's world: the Genetec stand-in's directory file (the server), status-map assets and queues in
    /// Redis (named for this run), and an adapter built as Program builds it from appsettings.json.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        public const string Ip = "10.1.2.3", Maker = "Axis", SignalLost = "Camera Signal Lost";
        /// <summary>
        /// The hash is shared by every run, so Dispose deletes only the fields this harness added,
        /// never the key itself.
        /// </summary>
        private const string AssetsKey = "statusmap:assets:Cctvcam";
        /// <summary>
        /// One connection for the whole test process, used to seed assets and read queues; Dispose
        /// leaves it open and disposes only the container's own multiplexer.
        /// </summary>
        private static readonly ConnectionMultiplexer Redis = ConnectionMultiplexer.Connect("127.0.0.1:6379");
        private readonly string folder;
        /// <summary>
        /// Byte lengths of the two log files at construction, so Log and SdkLog return only what
        /// was written after this harness was made.
        /// </summary>
        private readonly long logStart, sdkLogStart;
        /// <summary>
        /// Every Uid written by AddAsset, so Dispose can delete exactly those hash fields.
        /// </summary>
        private readonly List<string> assetUids = new List<string>();
        /// <summary>
        /// Token passed to the container's services in Start and cancelled in Dispose.
        /// </summary>
        private readonly CancellationTokenSource services = new CancellationTokenSource();
        private DependencyFactory di;
        private IMessageBroker broker;
        /// <summary>
        /// Set by Stop so that Dispose does not stop the adapter a second time.
        /// </summary>
        private bool stopped;

        public Harness()
        {
            // Run is an auto-property initializer, so it is already set when the constructor body
            // builds this path.
            this.folder = Path.Combine(Path.GetTempPath(), "genetec-adapter-tests-" + this.Run);
            Directory.CreateDirectory(this.folder);
            // The server's Name uses the same Run as ServerName, so the two always agree.
            this.Server = new JObject { ["Name"] = "SC-" + this.Run, ["UserName"] = "admin", ["Password"] = "secret", ["Running"] = true };
            // The unit's Cameras array holds only camera Guids, filled by AddCamera when unit is
            // true.
            this.Unit = new JObject { ["Guid"] = Guid.NewGuid(), ["Name"] = "Encoder", ["IPAddress"] = Ip, ["Manufacturer"] = Maker, ["Cameras"] = new JArray() };
            // Length gives 0 for a missing file, so a log created later is read from its start.
            this.logStart = Length(Logger.LogFilePath);
            this.sdkLogStart = Length(SdkLogFile);
        }

        /// <summary>
        /// The first 8 hex digits of a new Guid. It keeps the folder, subsystem, server name, asset
        /// Uids and queue names of concurrent or leftover runs apart.
        /// </summary>
        public string Run { get; } = Guid.NewGuid().ToString("N").Substring(0, 8);

        public string SubSystem => "genetec-tests-" + this.Run;

        public string ServerName => "SC-" + this.Run;

        public JObject Server { get; }

        public JObject Unit { get; }

        public JArray Cameras { get; } = new JArray();

        public JArray ServerAlarms { get; } = new JArray();

        public JArray GroupEvents { get; } = new JArray();

        public GenetecAdapterConfig Config { get; private set; }

        public ServiceUnderTest Adapter { get; private set; }

        /// <summary>The adapter's engine (the stand-in's client), to log it off and on as the server does.</summary>
        public Genetec.Sdk.IEngine Engine => (Genetec.Sdk.IEngine)typeof(Braroro.Elvovia.TC.GenetecAdapter.GenetecAdapter)
            .GetField("sdkEngine", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(this.Adapter);

        private static string SdkLogFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Logger.ApplicationName + "-SDK.log");

        private string DirectoryFile => Path.Combine(this.folder, "genetec-sdk.json");

        /// <summary>Adds a camera to the server, on the video unit (IP and manufacturer) unless told otherwise.</summary>
        public Guid AddCamera(string name, int? logicalId = null, bool ptz = false, bool online = true, bool ghost = false, double? lat = null, double? lon = null, bool unit = true)
        {
            var guid = Guid.NewGuid();
            // Null logicalId, lat or lon become JSON nulls in the file; ghost marks the camera
            // both as a ghost and as hidden from the UI.
            this.Cameras.Add(new JObject
            {
                ["Guid"] = guid, ["Name"] = name, ["LogicalId"] = logicalId, ["IsPtz"] = ptz, ["IsOnline"] = online,
                ["IsGhostCamera"] = ghost, ["HiddenFromUI"] = ghost, ["Latitude"] = lat, ["Longitude"] = lon,
            });
            // With unit false the camera is on the server but on no video unit, so it has no IP
            // address or manufacturer.
            if (unit)
            {
                ((JArray)this.Unit["Cameras"]).Add(guid);
            }

            return guid;
        }

        /// <summary>
        /// Single throws when no camera, or more than one, has the Guid.
        /// </summary>
        public JObject Camera(Guid guid) => this.Cameras.OfType<JObject>().Single(c => (Guid)c["Guid"] == guid);

        /// <summary>Puts a camera asset of this run's subsystem into the status map; returns its Uid.</summary>
        public string AddAsset(Guid externalId, string code, string description, string ip = Ip, bool ptz = false, double? lat = null, double? lon = null)
        {
            // The Uid counts assets already added, so the first one of run 3f2a9c1b is
            // "gat-3f2a9c1b-0". A Geometry is built only when lat is given, and lon must then be
            // given too.
            var asset = new Asset
            {
                Uid = $"gat-{this.Run}-{this.assetUids.Count}", ExternalId = externalId.ToString(), SystemUid = this.SubSystem,
                Type = AssetType.Cctvcam, Code = code, Description = description,
                Geometry = lat == null ? null : new Geometry { Type = GeometryType.Point, Coordinates = { new GeoPoint { Latitude = lat.Value, Longitude = lon.Value } } },
            };
            asset.Parameters.Add(new AssetParameter { Key = "Ptz", Value = ptz });
            // Passing ip as null leaves the asset without an IP parameter at all.
            if (ip != null)
            {
                asset.Parameters.Add(new AssetParameter { Key = "IP", Value = ip });
            }

            this.assetUids.Add(asset.Uid);
            // Stored as the asset's JSON under its Uid, the form the status map reads from this
            // hash.
            Redis.GetDatabase().HashSet(AssetsKey, asset.Uid, JsonConvert.SerializeObject(asset));
            return asset.Uid;
        }

        /// <summary>Writes the directory file (the stand-in re-reads it within 500 ms).</summary>
        public void Save() => File.WriteAllText(this.DirectoryFile, new JObject
        {
            ["Server"] = this.Server, ["Cameras"] = this.Cameras, ["VideoUnits"] = new JArray(this.Unit),
            ["Alarms"] = this.ServerAlarms, ["GroupEvents"] = this.GroupEvents,
        }.ToString());

        /// <summary>Builds the services as Program does, names the queues and subsystem for this run, starts the adapter.</summary>
        public void Start(Action<GenetecAdapterConfig> settings = null)
        {
            // The file is written before the variable points at it, so it already exists when the
            // adapter starts reading it.
            this.Save();
            // A process-wide environment variable, one reason the tests in this assembly do not
            // run in parallel.
            Environment.SetEnvironmentVariable("GENETEC_SDK_STANDIN", this.DirectoryFile);
            this.di = new DependencyFactory();
            // The container's background services run until Dispose cancels this token.
            this.di.UseDependencyInjectionUnity().UseMicroserviceDefaults().Initialize().StartServices(this.services.Token);
            var config = this.di.Resolve<IGenetecAdapterConfig>();
            var statusMap = this.di.Resolve<IStatusMap>();
            var crypter = this.di.Resolve<ICrypter>();
            var cameraConfig = this.di.Resolve<ICameraConfig>();
            this.broker = this.di.Resolve<IMessageBroker>();

            // The concrete config is the instance the container resolved and the adapter receives,
            // so renaming its queues here changes what the adapter uses.
            this.Config = (GenetecAdapterConfig)config;
            // Each list entry gets the run suffix, so a queue "q" becomes "q.3f2a9c1b" for run
            // 3f2a9c1b.
            this.Config.QueueDiagnostic = this.Config.QueueDiagnostic.Select(this.Unique).ToList();
            this.Config.QueueSnapshot = this.Config.QueueSnapshot.Select(this.Unique).ToList();
            this.Config.QueueAlarm = this.Config.QueueAlarm.Select(this.Unique).ToList();
            this.Config.QueueUpdateAssetManagement = this.Unique(this.Config.QueueUpdateAssetManagement);
            this.Config.QueueResponseAssetManagement = this.Unique(this.Config.QueueResponseAssetManagement);
            ((CameraConfig)cameraConfig).SubSystemUid = this.SubSystem;
            // Runs after the renaming, so a test's settings can still override the queues or any
            // other value.
            settings?.Invoke(this.Config);

            // Built directly rather than resolved, so it uses the altered config and the subsystem
            // set above.
            this.Adapter = new ServiceUnderTest(config, statusMap, crypter, this.broker, cameraConfig);
            this.Adapter.StartService();
        }

        public void Stop()
        {
            // Set before stopping, so Dispose skips the stop even if StopService throws.
            this.stopped = true;
            this.Adapter.StopService();
        }

        /// <summary>
        /// Reads the whole list without removing anything; entries that do not deserialize to T are
        /// dropped by OfType.
        /// </summary>
        public List<T> Messages<T>(string queue) =>
            Redis.GetDatabase().ListRange(queue).Select(v => RedisMessageBroker.Deserialize(v)).OfType<T>().ToList();

        /// <summary>
        /// Needs Start to have run, since the queue name comes from Config.
        /// </summary>
        public List<Request> Requests(RequestType type) =>
            this.Messages<Request>(this.Config.QueueUpdateAssetManagement).Where(r => r.Type == type).ToList();

        /// <summary>
        /// Throws InvalidCastException when the request's content is not an AssetCollection.
        /// </summary>
        public static List<Asset> AssetsOf(Request request) => ((AssetCollection)request.Content).Items;

        /// <summary>
        /// The camera Guid is compared in ToString's default hyphenated form, the form AddAsset
        /// stores as ExternalId.
        /// </summary>
        public List<Alarm> Alarms(string queue, Guid camera) =>
            this.Messages<AlarmCollection>(queue).SelectMany(c => c.Items).Where(a => a.ExternalId == camera.ToString()).ToList();

        public List<OperativeStatus> Snapshots(string queue) => this.Messages<OperativeStatusCollection>(queue).SelectMany(c => c.Items).ToList();

        /// <summary>Answers a request as the asset manager does, on the adapter's response queue.</summary>
        public void Respond(Request request, ResponseStatusType status) =>
            Assert.True(this.broker.Send(this.Config.QueueResponseAssetManagement, new Response { Uid = request.Uid, Status = status, Content = AssetsOf(request)[0] }));

        /// <summary>The adapter's log (Logger) since this harness was made.</summary>
        public string Log() => ReadFrom(Logger.LogFilePath, this.logStart);

        /// <summary>The "SDK" category file log (FileLogger) since this harness was made.</summary>
        public string SdkLog() => ReadFrom(SdkLogFile, this.sdkLogStart);

        /// <summary>
        /// Checks done before the deadline, so a condition already true never fails. Otherwise it
        /// polls every 200 ms and throws an XunitException naming what was awaited once the given
        /// seconds have passed.
        /// </summary>
        public static void Until(string what, int seconds, Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new XunitException($"not seen within {seconds} s: {what}");
                }

                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            try
            {
                // Adapter is null when Start was never called, and stopped is true when the test
                // already stopped it.
                if (this.Adapter != null && !this.stopped)
                {
                    this.Adapter.StopService();
                }
            }
            finally
            {
                // The cleanup in this finally block runs even when stopping the adapter throws.
                this.services.Cancel();
                var db = Redis.GetDatabase();
                db.HashDelete(AssetsKey, this.assetUids.Select(u => (RedisValue)u).ToArray());
                // Config and di are set only by Start, so a harness that never started has no
                // queues or container to clean up.
                if (this.Config != null)
                {
                    var queues = this.Config.QueueDiagnostic.Concat(this.Config.QueueSnapshot).Concat(this.Config.QueueAlarm)
                        .Concat(new[] { this.Config.QueueUpdateAssetManagement, this.Config.QueueResponseAssetManagement });
                    // Deletes every run-suffixed queue the adapter could have written to,
                    // including the response queue.
                    db.KeyDelete(queues.Select(q => (RedisKey)q).ToArray());
                    this.di.Resolve<IConnectionMultiplexer>().Dispose();
                }
                // Recursive, removing the directory file along with the folder.
                Directory.Delete(this.folder, true);
            }
        }

        private string Unique(string queue) => queue + "." + this.Run;

        /// <summary>
        /// Missing file counts as empty.
        /// </summary>
        private static long Length(string file) => File.Exists(file) ? new FileInfo(file).Length : 0;

        /// <summary>
        /// Returns the text from offset to the end, or an empty string when the file does not
        /// exist.
        /// </summary>
        private static string ReadFrom(string file, long offset)
        {
            if (!File.Exists(file))
            {
                return string.Empty;
            }

            // FileShare ReadWrite and Delete let the logger keep writing to the file, or replace
            // it, while it is read here.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                // When the file is now shorter than the saved offset, reading starts at its end
                // and yields an empty string instead of failing.
                stream.Seek(Math.Min(offset, stream.Length), SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }
    }
}
