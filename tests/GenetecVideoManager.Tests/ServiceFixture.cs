/*
 * Runs one in-process copy of the service for the whole test collection and gives tests helpers to
 * observe it. The constructor writes a directory file with a wrong password, starts the service,
 * waits for the "bad credentials" log line, then rewrites the file with the right password and
 * waits until port 8099 accepts connections. Tests then read captured log events, the journal file
 * by byte mark, and WebSocket messages through Player, mostly by polling with Eventually. Parallel
 * test runs are disabled for the assembly, and every test in the "service" collection shares this
 * single fixture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenetecVideoManager.Tests
{
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// The one in-process service of the test run (its Engine is static): started with a wrong
    /// server password that is then put right, in a temporary folder that is also the current
    /// directory, against a directory file with a PTZ camera (Gate) and a fixed one (Lobby).
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string Gate = "0b1e6c2a-5f3d-4e1a-9c11-000000000101";
        public const string Lobby = "0b1e6c2a-5f3d-4e1a-9c11-000000000102";
        /// <summary>
        /// Written into the directory file as FrameIntervalMs.
        /// </summary>
        public const int FrameMs = 100;

        /// <summary>
        /// Attached to the root of the service assembly's log4net repository, so it collects every
        /// event the service logs from then on.
        /// </summary>
        private readonly MemoryAppender memory = new MemoryAppender();
        private readonly TestService service = new TestService();

        public ServiceFixture()
        {
            // A fresh GUID-named folder per run keeps runs from reading each other's snapshots or
            // journals.
            Folder = Path.Combine(Path.GetTempPath(), "gvm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "Snapshots"));
            StaleSnapshot = Path.Combine(Folder, "Snapshots", "stale.jpg");
            // Created before the service starts, so tests can check what becomes of a snapshot
            // that was already there.
            File.WriteAllText(StaleSnapshot, "left from a previous run");
            DirectoryFile = Path.Combine(Folder, "genetec-sdk.json");
            JournalFile = Path.Combine(Folder, "genetec-sdk.journal.log");
            // Relative paths opened in this process now resolve inside the temporary folder.
            Environment.CurrentDirectory = Folder;
            // Code in this process that reads GENETEC_SDK_STANDIN gets the path of the directory
            // file written below.
            Environment.SetEnvironmentVariable("GENETEC_SDK_STANDIN", DirectoryFile);

            // The service's [assembly: XmlConfigurator] configures the repository on first use.
            var repository = LogManager.GetRepository(typeof(global::GenetecVideoManager.GenetecVideoManager).Assembly);
            // Configures the repository from XML only if nothing has configured it yet, so the
            // memory appender is added to an already configured hierarchy.
            if (!repository.Configured) XmlConfigurator.Configure(repository);
            memory.ActivateOptions();
            ((Hierarchy)repository).Root.AddAppender(memory);

            // The appender is attached before the service starts, so the "bad credentials" line
            // from the first logon attempt is captured and WaitLog can see it.
            File.WriteAllText(DirectoryFile, DirectoryJson("wrong", true));
            service.StartService();
            WaitLog(m => m.Contains("bad credentials"));
            File.WriteAllText(DirectoryFile, DirectoryJson("secret", true));
            // A successful TCP connect is taken as the WebSocket server being ready; a
            // SocketException means keep polling, for up to 20 seconds.
            Eventually(() => { try { using (new TcpClient("127.0.0.1", 8099)) return true; } catch (SocketException) { return false; } }, "WebSocket port 8099", 20000);
        }

        public string Folder { get; }
        public string StaleSnapshot { get; }
        public string DirectoryFile { get; }
        public string JournalFile { get; }

        /// <summary>
        /// Also used by StopTests and SetServerRunning. Only the password and Running change; both
        /// cameras stay the same.
        /// </summary>
        public static string DirectoryJson(string password, bool running) => JsonConvert.SerializeObject(new
        {
            Server = new { Name = "SC-TEST", UserName = "admin", Password = password, Running = running },
            FrameIntervalMs = FrameMs,
            Cameras = new object[]
            {
                new
                {
                    Guid = Gate, Name = "Gate", IsPtz = true, IsOnline = true, ArchiveStart = "2020-01-01T00:00:00Z",
                    Ptz = new
                    {
                        NumberOfPresets = 3, PresetBase = 1, NumberOfPresetTours = 2, PresetTourBase = 1,
                        PresetNames = new Dictionary<string, string> { ["1"] = "Entrance", ["2"] = "Parking", ["3"] = "Loading bay" },
                    },
                },
                new { Guid = Lobby, Name = "Lobby", IsPtz = false, IsOnline = true, ArchiveStart = "2020-01-01T00:00:00Z" },
            },
        });

        public void SetServerRunning(bool running) => File.WriteAllText(DirectoryFile, DirectoryJson("secret", running));

        public List<(DateTime Time, string Message)> Logs() =>
            memory.GetEvents().Select(e => (e.TimeStamp, e.RenderedMessage)).ToList();

        public int LogCount(Func<string, bool> match) => Logs().Count(e => match(e.Message));

        /// <summary>
        /// Pass a count taken earlier from LogCount or Logs as from, so only lines logged after
        /// that point match. With from = 12, events 0 to 11 are skipped.
        /// </summary>
        public (DateTime Time, string Message) WaitLog(Func<string, bool> match, int from = 0, int timeoutMs = 15000)
        {
            (DateTime Time, string Message) found = default;
            // The default tuple has a null Message, so a non-null Message means a matching event
            // was found and stored in found.
            Eventually(() => (found = Logs().Skip(from).FirstOrDefault(e => match(e.Message))).Message != null, "a log line", timeoutMs);
            return found;
        }

        /// <summary>
        /// A byte length, not a line count. Journal seeks to this offset, so only text appended
        /// later is read.
        /// </summary>
        public long JournalMark() => File.Exists(JournalFile) ? new FileInfo(JournalFile).Length : 0;

        /// <summary>Journal lines written after mark.</summary>
        public List<string> Journal(long mark)
        {
            if (!File.Exists(JournalFile)) return new List<string>();
            // ReadWrite and Delete sharing lets the service keep appending to the file while the
            // test reads it.
            using (var stream = new FileStream(JournalFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(mark, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        /// <summary>The first journal line after mark that ends with "KIND camera details".</summary>
        public string WaitJournal(string entry, long mark, int timeoutMs = 10000)
        {
            string line = null;
            // The leading space makes entry match a whole final part of the line, not the tail of
            // a longer word.
            Eventually(() => (line = Journal(mark).FirstOrDefault(l => l.EndsWith(" " + entry))) != null, "journal " + entry, timeoutMs);
            return line;
        }

        /// <summary>
        /// The text before the first space is parsed as the timestamp. RoundtripKind keeps a
        /// trailing Z as a UTC DateTime.
        /// </summary>
        public static DateTime JournalTime(string line) =>
            DateTime.Parse(line.Substring(0, line.IndexOf(' ')), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        /// <summary>
        /// Polls every 20 ms. The condition is always checked at least once, and the timeout is
        /// only tested after a false result.
        /// </summary>
        public static void Eventually(Func<bool> condition, string what, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>A GET sent as written (escapes such as %2F stay in the path): status line and body.</summary>
        public static (string Status, string Body) Get(int port, string path)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            using (var stream = client.GetStream())
            {
                // The request is built by hand so escapes in path reach the server untouched.
                // Connection: close makes ReadToEnd return when the server closes the socket.
                var request = Encoding.ASCII.GetBytes($"GET {path} HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nConnection: close\r\n\r\n");
                stream.Write(request, 0, request.Length);
                var response = new StreamReader(stream).ReadToEnd();
                var split = response.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                // The status line is the text before the first carriage return, and the body is
                // everything after the first blank line.
                return (response.Substring(0, response.IndexOf('\r')), response.Substring(split + 4));
            }
        }

        public void Dispose()
        {
            // The finally block detaches the appender and removes the folder even if stopping the
            // service throws. A folder that cannot be deleted is left behind quietly.
            try { service.StopService(); }
            finally
            {
                ((Hierarchy)LogManager.GetRepository(typeof(global::GenetecVideoManager.GenetecVideoManager).Assembly)).Root.RemoveAppender(memory);
                try { Directory.Delete(Folder, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Subclasses the service only to reach its protected OnStart and OnStop.
        /// </summary>
        private sealed class TestService : global::GenetecVideoManager.GenetecVideoManager
        {
            public void StartService() => OnStart(new string[0]);
            public void StopService() => OnStop();
        }
    }

    /// <summary>A web player: a WebSocket client that keeps every PlayerMessage it receives.</summary>
    public sealed class Player : IDisposable
    {
        /// <summary>
        /// Turns off date parsing so date fields stay as the exact strings the service sent.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        private readonly List<(DateTime At, JObject Message)> messages = new List<(DateTime, JObject)>();
        private readonly ServiceFixture fixture;
        private readonly WebSocket socket;

        public Player(ServiceFixture fixture)
        {
            this.fixture = fixture;
            socket = new WebSocket("ws://127.0.0.1:8099/");
            // Runs on the socket library's thread, so access to messages is locked here and in
            // Mark and Since.
            socket.OnMessage += (s, e) =>
            {
                if (!e.IsText) return;
                var message = JsonConvert.DeserializeObject<JObject>(e.Data, Settings);
                lock (messages) messages.Add((DateTime.UtcNow, message));
            };
            socket.Connect();
            // Connect blocks, so a socket that is not Open here means the handshake failed.
            Assert.Equal(WebSocketState.Open, socket.ReadyState);
        }

        /// <summary>
        /// The current message count. Pass it to Since, WaitFor or WaitLockStatus to ignore
        /// messages that arrived earlier.
        /// </summary>
        public int Mark { get { lock (messages) return messages.Count; } }

        public List<(DateTime At, JObject Message)> Since(int mark, string type)
        {
            lock (messages) return messages.Skip(mark).Where(m => (string)m.Message["Type"] == type).ToList();
        }

        public void Send(object message) => socket.Send(JsonConvert.SerializeObject(message));

        /// <summary>The first message of this type after mark whose Data matches; its Data and arrival time.</summary>
        public (JToken Data, DateTime At) WaitFor(string type, Func<JToken, bool> match = null, int mark = 0, int timeoutMs = 10000)
        {
            (DateTime At, JObject Message) found = default;
            ServiceFixture.Eventually(() =>
            {
                found = Since(mark, type).FirstOrDefault(m => match == null || match(m.Message["Data"]));
                return found.Message != null;
            }, "a " + type + " message", timeoutMs);
            return (found.Message["Data"], found.At);
        }

        /// <summary>
        /// Waits for a LockStatus message with the given status and returns its LockedBy field.
        /// </summary>
        public string WaitLockStatus(string status, int mark, int timeoutMs = 10000) =>
            (string)WaitFor("LockStatus", d => (string)d["LockStatus"] == status, mark, timeoutMs).Data["LockedBy"];

        public void Dispose()
        {
            // Counts the close lines first, then waits for one more. That way the service has
            // finished with this session before the next test runs.
            var closed = fixture.LogCount(m => m.StartsWith("Web socket session closed"));
            socket.Close();
            ServiceFixture.Eventually(() => fixture.LogCount(m => m.StartsWith("Web socket session closed")) > closed, "the session to close");
        }
    }
}
