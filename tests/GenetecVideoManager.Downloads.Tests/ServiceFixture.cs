/*
 * Starts the GenetecVideoManager service once, in process, for the whole download test run, and
 * gives tests the helpers they use to reach it. The fixture constructor wipes users 7200–7299 from
 * UI_Downloads along with the Downloads, Export and Convert folders. It then seeds rows and files
 * for StartupUser, writes the camera directory JSON and calls OnStart through a private subclass.
 * Right after start-up it records the rows and files left, then blocks until the SDK engine is
 * connected and ports 8199 and 8198 answer. Db reads and writes UI_Downloads, Wait polls a
 * condition, and Player sends download commands over the WebSocket and queues the replies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Genetec.Sdk;
using GenetecVideoManager.DataModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Downloads.Tests
{
    /// <summary>
    /// Every test class marked [Collection("service")] shares one ServiceFixture, which xUnit
    /// creates before the first such test and disposes after the last.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// The one in-process service of this test run (its Engine is static). Before OnStart it leaves
    /// user 7250's rows and files as an earlier run would have, and keeps what start-up made of them.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// 7250 lies inside the 7200–7299 range the constructor deletes, so this user's seeded rows
        /// are rebuilt from scratch on every run.
        /// </summary>
        public const int StartupUser = 7250;
        /// <summary>
        /// Player always sends its commands for MainCamera, and WriteDirectory lists it every time.
        /// </summary>
        public static readonly Guid MainCamera = new Guid("6d0c7a52-1b1e-4c55-9d1a-00000000a001");
        /// <summary>
        /// Listed in the directory only when WriteDirectory is called with spare: true.
        /// </summary>
        public static readonly Guid SpareCamera = new Guid("6d0c7a52-1b1e-4c55-9d1a-00000000a002");
        /// <summary>
        /// Evaluated once, at type initialisation, two days before that moment; every camera entry
        /// carries it as a round-trip "o" string.
        /// </summary>
        public static readonly DateTime ArchiveStart = DateTime.UtcNow.AddDays(-2);

        /// <summary>
        /// A private subclass, so the fixture can drive OnStart and OnStop directly instead of
        /// through the service host.
        /// </summary>
        private readonly Service service = new Service();
        /// <summary>
        /// Made absolute after the current directory is set, so later WriteDirectory calls rewrite
        /// the same file the service was pointed at.
        /// </summary>
        private readonly string directoryFile;

        /// <summary>
        /// Taken right after Run returns and before the readiness wait, so it marks the end of
        /// OnStart, not the moment the ports answered.
        /// </summary>
        public DateTime StartedAt { get; }
        public List<Row> StartupRows { get; }
        public string[] StartupFiles { get; }

        public ServiceFixture()
        {
            // The service's folders are relative to this directory (the test host's is the bin folder already).
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            directoryFile = Path.GetFullPath("genetec-sdk-downloads.json");
            // Requires the database: if it can't be reached, Execute throws
            // InvalidOperationException and the whole collection fails before any test runs.
            Db.Execute("DELETE FROM [UI_Downloads] WHERE [UserID] BETWEEN 7200 AND 7299");
            foreach (var folder in new[] { "Downloads", "Export", "Convert" })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);

            // Seeds statuses 0 to 3; only status 3 gets progress 100 and a download URL (see
            // Insert), so "kept" and "nofile" look finished.
            Db.Insert(StartupUser, "draft", 0);
            Db.Insert(StartupUser, "error", 1);
            Db.Insert(StartupUser, "inprogress", 2);
            Db.Insert(StartupUser, "kept", 3);
            // "nofile" is a finished row with no file on disk, while "norow" below is a file with
            // no row; "kept" has both.
            Db.Insert(StartupUser, "nofile", 3);
            // Same file name as the first row, but with another description, so Db.Row, which
            // matches only "GenetecVideo", never returns it.
            Db.Insert(StartupUser, "draft", 0, "OtherVideo");
            WriteFinishedFile(StartupUser, "kept");
            WriteFinishedFile(StartupUser, "norow");

            // Must come before Run: the directory file has to exist with a running server and both
            // cameras when OnStart looks for it.
            WriteDirectory(running: true, spare: true);
            Environment.SetEnvironmentVariable("GENETEC_SDK_STANDIN", directoryFile);
            service.Run();
            StartedAt = DateTime.Now;
            // Read before the wait below, so these hold what start-up did to the seeded data,
            // whatever happens afterwards.
            StartupRows = Db.Rows(StartupUser);
            // GetFiles throws DirectoryNotFoundException if the Downloads/7250 folder no longer
            // exists after start-up.
            StartupFiles = Directory.GetFiles(Path.Combine("Downloads", StartupUser.ToString())).Select(Path.GetFileName).ToArray();

            // The && chain short-circuits, so Engine is null-checked before IsConnected. Rest
            // returns null until the REST port serves. After 30 s a TimeoutException fails the
            // fixture.
            Wait.Until(() => Engine != null && Engine.IsConnected && PortAnswers(8199) && Rest("echo") == "echo", 30,
                "the service to log on and serve its WebSocket and REST ports");
        }

        /// <summary>
        /// Reads the private static _sdkEngine field by reflection on every access; the value is
        /// null until the service has assigned it.
        /// </summary>
        public static Engine Engine => (Engine)typeof(global::GenetecVideoManager.GenetecVideoManager)
            .GetField("_sdkEngine", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// A relative path under the current directory, e.g. user 7250 and "kept" give
        /// Downloads/7250/kept.mp4.
        /// </summary>
        public static string DownloadedFile(int user, string name) => Path.Combine("Downloads", user.ToString(), name + ".mp4");

        public static void WriteFinishedFile(int user, string name)
        {
            // CreateDirectory does nothing when the folder already exists, so repeated calls for
            // one user are fine.
            Directory.CreateDirectory(Path.Combine("Downloads", user.ToString()));
            File.WriteAllText(DownloadedFile(user, name), "finished download");
        }

        /// <summary>The stand-in's directory file: the server and the cameras the service sees.</summary>
        public void WriteDirectory(bool running, bool spare)
        {
            // The doubled braces survive string.Format as literal JSON braces; {0} takes the
            // camera Guid and {1} its name.
            var camera = "{{ \"Guid\": \"{0}\", \"Name\": \"{1}\", \"ArchiveStart\": \"" + ArchiveStart.ToString("o") + "\" }}";
            var cameras = string.Format(camera, MainCamera, "Dock") + (spare ? ", " + string.Format(camera, SpareCamera, "Spare") : "");
            // The Running flag is what later rewrites change to take the server away and bring it
            // back.
            var json = "{ \"Server\": { \"Name\": \"SC-TEST\", \"UserName\": \"admin\", \"Password\": \"secret\", \"Running\": "
                + (running ? "true" : "false") + " }, \"ExportFrameDelayMs\": 10, \"Cameras\": [ " + cameras + " ] }";
            // Replaces the whole file on each call, so any earlier camera list or server state is
            // gone.
            File.WriteAllText(directoryFile, json);
        }

        /// <summary>
        /// Expects the body to be a JSON string, e.g. "\"echo\"" becomes echo; a body that isn't a
        /// JSON string throws from DeserializeObject, which isn't caught.
        /// </summary>
        public static string Rest(string path)
        {
            try
            {
                using (var client = new WebClient())
                    return JsonConvert.DeserializeObject<string>(client.DownloadString("http://127.0.0.1:8198/" + path));
            }
            catch (WebException) { return null; }
        }

        private static bool PortAnswers(int port)
        {
            // Succeeds only when something is listening on the port; the connection is closed
            // again at once.
            try { using (var client = new TcpClient()) { client.Connect("127.0.0.1", port); return true; } }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// Runs once, after the last test in the collection.
        /// </summary>
        public void Dispose() => service.Shutdown();

        private sealed class Service : global::GenetecVideoManager.GenetecVideoManager
        {
            /// <summary>
            /// Calls OnStart on the test thread, with no arguments.
            /// </summary>
            public void Run() => OnStart(new string[0]);
            public void Shutdown() => OnStop();
        }
    }

    /// <summary>
    /// Progress and StatusID hold -1 when the column is NULL, so a missing value can't be taken for
    /// 0.
    /// </summary>
    public sealed class Row
    {
        public string Filename, Description, DownloadUrl, DownloadDetails;
        public int Progress, StatusID;
        public override string ToString() => $"{Filename}/{Description}: status {StatusID}, {Progress}%, '{DownloadDetails}', '{DownloadUrl}'";
    }

    /// <summary>UI_Downloads through SqlClient, with the service's connection string.</summary>
    public static class Db
    {
        /// <summary>
        /// Read once, when the type initialises, from the test host's app settings; it is null if
        /// the key is absent.
        /// </summary>
        private static readonly string ConnectionString = ConfigurationManager.AppSettings["ConnectionString"];

        public static void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            try
            {
                using (var connection = new SqlConnection(ConnectionString))
                using (var command = new SqlCommand(sql, connection))
                {
                    // AddWithValue is given DBNull.Value for null, so the parameter is sent as SQL
                    // NULL.
                    foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is wrapped, with a hint about starting the database; any other
                // exception passes through unchanged.
                throw new InvalidOperationException("UI_Downloads not reachable at " + ConnectionString
                    + ": start stubs/SqlServer (see .ci/run) before dotnet test. " + ex.Message, ex);
            }
        }

        /// <summary>DownloadDataAccess.Insert's statement, with the status (and, for Success, the URL) given.</summary>
        public static void Insert(int user, string name, int status, string description = "GenetecVideo")
        {
            // Only status 3 gets a URL, built from user and name, e.g. 7250 and "kept" give
            // file=7250/kept.mp4.
            var url = status == 3 ? $"http://127.0.0.1/VideoManager/download.ashx?file={user}/{name}.mp4" : null;
            // DownloadID is computed inside the statement as the table's maximum plus 1, and
            // ISNULL makes it 1 on an empty table. DownloadDetails is always 'arranged'.
            Execute("INSERT INTO [dbo].[UI_Downloads] ([DownloadID], [Filename], [Description], [CreationTime], [Progress], [StatusID], [UserID], [MimeType], [DownloadUrl], [DownloadDetails]) " +
                    "VALUES((select ISNULL(Max([DownloadID]), 0) + 1 from [UI_Downloads]), @name, @description, GETDATE(), @progress, @status, @user, 'video/mp4', @url, 'arranged')",
                ("@name", name), ("@description", description), ("@progress", status == 3 ? 100 : 0), ("@status", status), ("@user", user), ("@url", url));
        }

        /// <summary>
        /// Returns every row of the user, whatever the description, in the order the server returns
        /// them, since there is no ORDER BY.
        /// </summary>
        public static List<Row> Rows(int user)
        {
            var rows = new List<Row>();
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand("SELECT [Filename], [Description], [Progress], [StatusID], [DownloadUrl], [DownloadDetails] FROM [UI_Downloads] WHERE [UserID] = @user", connection))
            {
                command.Parameters.AddWithValue("@user", user);
                connection.Open();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(new Row
                        {
                            Filename = reader[0] as string, Description = reader[1] as string,
                            Progress = reader[2] is DBNull ? -1 : Convert.ToInt32(reader[2]),
                            StatusID = reader[3] is DBNull ? -1 : Convert.ToInt32(reader[3]),
                            DownloadUrl = reader[4] as string, DownloadDetails = reader[5] as string,
                        });
            }
            return rows;
        }

        /// <summary>
        /// Returns null when no row matches, and SingleOrDefault throws InvalidOperationException
        /// when two "GenetecVideo" rows share the name.
        /// </summary>
        public static Row Row(int user, string name) => Rows(user).SingleOrDefault(r => r.Filename == name && r.Description == "GenetecVideo");
    }

    public static class Wait
    {
        public static void Until(Func<bool> condition, double seconds, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before the deadline, so a condition that already holds
            // returns at once; exceptions it throws propagate.
            while (!condition())
            {
                // The deadline is checked only after a failed check, so the last check can fall
                // just past it; polling repeats every 50 ms.
                if (DateTime.UtcNow > deadline) throw new TimeoutException($"waited {seconds} s for {what}");
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>A player connected to the service's WebSocket.</summary>
    public sealed class Player : IDisposable
    {
        private readonly WebSocket socket = new WebSocket("ws://127.0.0.1:8199/");
        /// <summary>
        /// Filled on the WebSocket's receive thread by the OnMessage handler and drained by Answer
        /// on the test thread.
        /// </summary>
        private readonly BlockingCollection<JObject> received = new BlockingCollection<JObject>();

        public Player()
        {
            // Registered before Connect so that no early message is missed; data that isn't a JSON
            // object throws inside the handler.
            socket.OnMessage += (sender, e) => received.Add(JObject.Parse(e.Data));
            socket.Connect();
        }

        public void Download(int user, string name, string start, string end) => Send("Download", user, name, start, end);

        /// <summary>
        /// The end is start plus length, e.g. 10:00:00 with 30 s gives "10:00:30", both in the
        /// given DateTime's own clock.
        /// </summary>
        public void Download(int user, string name, DateTime start, TimeSpan length) =>
            Download(user, name, start.ToString("yyyy-MM-dd HH:mm:ss"), (start + length).ToString("yyyy-MM-dd HH:mm:ss"));

        public void Cancel(int user, string name) => Send("CancelDownload", user, name);

        /// <summary>
        /// Values map to keys by position, FileName, Start and End; a fourth value would index past
        /// keys when the message is serialised.
        /// </summary>
        public void Send(string type, int user, params string[] values)
        {
            var keys = new[] { "FileName", "Start", "End" };
            socket.Send(JsonConvert.SerializeObject(new
            {
                CameraId = ServiceFixture.MainCamera.ToString(), UserID = user, Type = type,
                StringParameters = values.Select((v, i) => new { Key = keys[i], Value = v }),
            }));
        }

        /// <summary>The next answer to a download command; a connection-lost broadcast is not one.</summary>
        public PlayerMessage Answer()
        {
            // Each TryTake waits up to 10 s, and every skipped broadcast restarts that wait.
            while (received.TryTake(out var message, TimeSpan.FromSeconds(10)))
            {
                var answer = message.ToObject<PlayerMessage>();
                // Only an Error whose Data is "ConnectionInterrupted" is skipped; every other
                // message, other errors included, is returned.
                if (!(answer.Type == PlayerMessageType.Error && (string)message["Data"] == "ConnectionInterrupted")) return answer;
            }
            throw new TimeoutException("no answer from the service within 10 s");
        }

        public void Dispose() => ((IDisposable)socket).Dispose();
    }
}
