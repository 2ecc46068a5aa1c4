/*
 * Runs the built service as a separate mono-service process from a copied bin folder and checks
 * that SIGTERM shuts it down cleanly. The config file is rewritten with ports 8097 and 8096 so the
 * child does not clash with the in-process fixture on 8099. The test waits for the REST echo and
 * the logon before sending the signal. It then checks that the process exits, the REST port
 * refuses connections and the log shows the logoff.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Xunit;
using static GenetecVideoManager.Tests.ServiceFixture;

namespace GenetecVideoManager.Tests
{
    /// <summary>
    /// Job 10 the README way: 002's bin folder copied to a temporary folder with its own ports and
    /// directory file, run by mono-service and stopped with SIGTERM.
    /// </summary>
    public class StopTests
    {
        [Fact]
        public void Job10_Stop_SigtermStopsTheRestServerAndLogsOff()
        {
            // With a base directory ending in bin/Debug/X, configuration is "Debug" and test.Name
            // is "X". The service's bin path uses the same two names below a folder five levels
            // up.
            var test = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var configuration = test.Parent.Name;
            var bin = Path.Combine(test.Parent.Parent.Parent.Parent.Parent.FullName, "002_GenetecVideoManager", "src", "bin", configuration, test.Name);
            var folder = Path.Combine(Path.GetTempPath(), "gvm-stop-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Copies only top-level files from the bin folder; subfolders are not copied.
            foreach (var file in Directory.GetFiles(bin)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));

            var configFile = Path.Combine(folder, "GenetecVideoManager.exe.config");
            var config = XDocument.Load(configFile);
            // Single throws if the key is missing or appears twice, so a changed config layout
            // fails the test here.
            void Set(string key, string value) => config.Descendants("add").Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
            Set("WebSocketServerPort", "8097");
            Set("RestUrl", "http://127.0.0.1:8096/");
            Set("GenetecServerReconnectInterval", "2");
            // No database answers there: its calls fail and are logged, the download folders are made.
            Set("ConnectionString", "Server=127.0.0.1,9;Database=VideoManager;User Id=sa;Password=sa;Encrypt=false;Connect Timeout=2");
            config.Save(configFile);
            var directoryFile = Path.Combine(folder, "genetec-sdk.json");
            File.WriteAllText(directoryFile, DirectoryJson("secret", true));

            // The lock file and the working directory both sit in the temporary folder, so this
            // run shares nothing with other runs.
            var start = new ProcessStartInfo("mono-service", $"--debug -l:{Path.Combine(folder, "service.lock")} -d:{folder} GenetecVideoManager.exe")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder,
            };
            start.EnvironmentVariables["GENETEC_SDK_STANDIN"] = directoryFile;
            var output = new StringBuilder();
            // Joins the child's log file with everything captured from its stdout and stderr, so a
            // message is found wherever it was written.
            string Log()
            {
                var logFile = Path.Combine(folder, "logs", "GenetecVideoManager.log");
                var text = "";
                if (File.Exists(logFile))
                {
                    using (var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        text = new StreamReader(stream).ReadToEnd();
                }

                lock (output) return text + output;
            }

            using (var process = Process.Start(start))
            {
                // Handlers are attached before the asynchronous reads begin, so no early output is
                // lost.
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                try
                {
                    // A SocketException means the REST server is not listening yet.
                    Eventually(() => { try { return Get(8096, "/echo").Body == "\"echo\""; } catch (SocketException) { return false; } }, "REST /echo of the child", 30000);
                    Eventually(() => Log().Contains("admin has logged on to SC-TEST"), "the child's logon", 20000);
                    Assert.All(new[] { "Export", "Convert", "Downloads" }, name => Assert.True(Directory.Exists(Path.Combine(folder, name)), name));

                    using (var kill = Process.Start("kill", "-TERM " + process.Id)) kill.WaitForExit();
                    Assert.True(process.WaitForExit(20000), "the service process exits on SIGTERM");
                    // Once the process has exited, nothing listens on 8096, so the connect attempt
                    // must throw.
                    Assert.Throws<SocketException>(() => Get(8096, "/echo"));
                    Assert.Contains("Logged off from server", Log());
                }
                finally
                {
                    // Kills a child that is still running after a failed assertion, so it cannot
                    // hold the ports for later tests.
                    if (!process.HasExited) process.Kill();
                }
            }

            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
