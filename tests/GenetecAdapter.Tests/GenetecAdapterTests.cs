/*
 * Runs each job of the adapter end to end through Harness, which gives the adapter a fake server,
 * its message queues and Redis. Each test adds cameras, server state and status-map assets, then
 * calls Start with config changes that turn off the jobs it does not need. It then polls with
 * Harness.Until for requests, queue messages or log lines, because every job runs on a timer.
 * Changes to the fake server only reach the adapter after Save. Harness is disposed at the end of
 * each test.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Braroro.Elvovia.TC.Libs.DataModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GenetecAdapter.Tests
{
    /// <summary>One test per job of the adapter, through the real adapter, the replacement libraries and Redis.</summary>
    public class GenetecAdapterJobTests
    {
        [Fact]
        public void StartLogsOnWithTheDecryptedPasswordAfterAFailedLogon()
        {
            using (var h = new Harness())
            {
                // The server's password is changed so that it no longer matches the configured
                // one, so the first logon is refused.
                h.Server["Password"] = "not the configured one";
                h.Start();
                Harness.Until("the failed logon in the log", 20, () => h.Log().Contains("Server logon failed: Logon failed: bad credentials"));
                // Checks that the failed attempt did not also lead to a logon.
                Assert.DoesNotContain("has logged on to " + h.ServerName, h.Log());

                // The server comes back with the password that appsettings.json holds encrypted; the 30 s timer logs on.
                h.Server["Password"] = "secret";
                h.Save();
                // The wait is 50 seconds, longer than the other waits, so that it covers the
                // 30-second reconnection timer and the logon that follows.
                Harness.Until("the reconnection timer's logon", 50, () => h.Log().Contains("admin has logged on to " + h.ServerName));
            }
        }

        [Fact]
        public void AlignmentAsksToCreateNewUpdateChangedAndDeleteMissingCameras()
        {
            using (var h = new Harness())
            {
                var fresh = h.AddCamera("Fresh", 11, ptz: true);
                // The ghost camera is expected to get no create request, since every create below
                // must carry Fresh's id.
                h.AddCamera("Ghost", ghost: true);
                var changed = h.AddCamera("Changed", 12);
                var changedUid = h.AddAsset(changed, "old code", "Changed");
                // A random guid that matches no camera on the server. This asset must therefore be
                // asked to be deleted.
                var goneUid = h.AddAsset(Guid.NewGuid(), "13", "Gone");
                h.Start(c => c.EnableGeographicalLocationManagement = false);

                Harness.Until("create, update and delete requests", 30, () =>
                    h.Requests(RequestType.Create).Any() && h.Requests(RequestType.Update).Any() && h.Requests(RequestType.Delete).Any());

                // Assert.All covers every create sent over repeated passes. Each one must hold
                // exactly one asset, and all of them must be Fresh, so no request may ever be sent
                // for Ghost.
                Assert.All(h.Requests(RequestType.Create).Select(r => Assert.Single(Harness.AssetsOf(r))), a =>
                {
                    Assert.Equal(fresh.ToString(), a.ExternalId);
                    Assert.Equal(h.SubSystem, a.SystemUid);
                    Assert.Equal("11", a.Code);
                    Assert.Equal("Fresh", a.Description);
                    Assert.Equal(Harness.Maker, a.DeviceType);
                    // The IP and Ptz values are read from the parameter list by key. Single fails
                    // if a key is missing or appears twice.
                    Assert.Equal(Harness.Ip, a.Parameters.Single(p => p.Key == "IP").Value);
                    Assert.Equal(true, a.Parameters.Single(p => p.Key == "Ptz").Value);
                });
                Assert.All(h.Requests(RequestType.Update).Select(r => Assert.Single(Harness.AssetsOf(r))), a =>
                {
                    // An update must keep the status-map Uid of the existing asset and carry the
                    // code from the server ("12"), replacing "old code".
                    Assert.Equal(changedUid, a.Uid);
                    Assert.Equal(changed.ToString(), a.ExternalId);
                    Assert.Equal("12", a.Code);
                });
                Assert.All(h.Requests(RequestType.Delete), r => Assert.Equal(new[] { goneUid }, Harness.AssetsOf(r).Select(a => a.Uid)));
            }
        }

        [Fact]
        public void ARejectedCreateDropsTheCameraAndItsAlarmWhileAnAcceptedOneStays()
        {
            using (var h = new Harness())
            {
                var kept = h.AddCamera("Kept", 31);
                var rejected = h.AddCamera("Rejected", 32);
                var offline = h.AddCamera("Offline", 33, online: false);
                // A single alignment pass, so the camera list is not rebuilt from the server during the test.
                h.Start(c => c.UpdateCamerasInterval = 3600);
                Harness.Until("three create requests", 30, () => h.Requests(RequestType.Create).Count >= 3);
                // ToDictionary throws on a duplicate key. It therefore relies on each camera
                // having exactly one create, which the single pass ensures.
                var creates = h.Requests(RequestType.Create).ToDictionary(r => Harness.AssetsOf(r)[0].ExternalId);

                // The asset manager registers the cameras.
                var keptUid = h.AddAsset(kept, "31", "Kept");
                var rejectedUid = h.AddAsset(rejected, "32", "Rejected");
                h.AddAsset(offline, "33", "Offline");
                var snapshots = h.Config.QueueSnapshot[0];
                var alarms = h.Config.QueueAlarm[0];
                Harness.Until("snapshots of both online cameras and the offline camera's alarm", 30, () =>
                    h.Snapshots(snapshots).Any(s => s.AssociatedAsset == keptUid) && h.Snapshots(snapshots).Any(s => s.AssociatedAsset == rejectedUid)
                    && h.Alarms(alarms, offline).Any());
                // The first alarm's Uid is kept, so that a later alarm can be told apart from a
                // resend of it.
                var firstAlarm = h.Alarms(alarms, offline)[0].Uid;

                h.Respond(creates[kept.ToString()], ResponseStatusType.Ok);
                h.Respond(creates[rejected.ToString()], ResponseStatusType.Error);
                // The offline camera's create is rejected too. This drops both the camera and its
                // open alarm.
                h.Respond(creates[offline.ToString()], ResponseStatusType.Error);

                // Each round snapshots every listed camera: three of the kept one in a row means the other is gone.
                Harness.Until("snapshot rounds of the kept camera alone", 30, () =>
                    h.Snapshots(snapshots).Skip(Math.Max(0, h.Snapshots(snapshots).Count - 3)).Count(s => s.AssociatedAsset == keptUid) == 3);
                // The dropped alarm is not resent: the next diagnostic pass opens a new one.
                Harness.Until("a new signal-lost alarm", 30, () => h.Alarms(alarms, offline).Any(a => a.Uid != firstAlarm));
            }
        }

        [Fact]
        public void DiagnosticsSendGoodAndFaultAndASignalLostAlarmThatEndsWhenTheCameraIsBack()
        {
            using (var h = new Harness())
            {
                var up = h.AddCamera("Up", 41);
                var down = h.AddCamera("Down", 42, online: false);
                var upUid = h.AddAsset(up, "41", "Up");
                var downUid = h.AddAsset(down, "42", "Down");
                h.Start(c => { c.EnableAutomaticAssetUpdate = false; c.EnableSnapshotManagement = false; });

                foreach (var queue in h.Config.QueueDiagnostic)
                {
                    Harness.Until("Good and Fault on " + queue, 30, () =>
                    {
                        // Flattens every collection sent on the queue, since Good and Fault may
                        // arrive in different messages.
                        var items = h.Messages<DiagnosticStatusCollection>(queue).SelectMany(c => c.Items).ToList();
                        // Status is compared as an int, so the enum values are cast to match.
                        return items.Any(d => d.AssociatedAsset == upUid && d.Status == (int)WellKnownCameraStatusType.Good)
                            && items.Any(d => d.AssociatedAsset == downUid && d.Status == (int)WellKnownCameraStatusType.Fault);
                    });
                }

                foreach (var queue in h.Config.QueueAlarm)
                {
                    Harness.Until("an open signal-lost alarm on " + queue, 30, () => h.Alarms(queue, down).Any());
                    // Compares code, asset and end time as one tuple. The (DateTime?)null cast is
                    // needed so the null matches EndTime's type.
                    Assert.All(h.Alarms(queue, down), a => Assert.Equal((Harness.SignalLost, downUid, (DateTime?)null), (a.Code, a.AssociatedAsset, a.EndTime)));
                }

                h.Camera(down)["IsOnline"] = true;
                h.Save();
                foreach (var queue in h.Config.QueueAlarm)
                {
                    Harness.Until("the alarm's end time on " + queue, 30, () => h.Alarms(queue, down).Any(a => a.EndTime != null));
                    // The end time is added to the same alarm, which keeps its Uid, rather than a
                    // new alarm being sent. The camera that stayed up never gets an alarm.
                    Assert.Single(h.Alarms(queue, down).Select(a => a.Uid).Distinct());
                    Assert.Empty(h.Alarms(queue, up));
                }
            }
        }

        [Fact]
        public void SnapshotsGoToEveryQueueForCamerasWithoutAnOpenSignalLostAlarm()
        {
            using (var h = new Harness())
            {
                var live = h.AddCamera("Live", 51);
                var lost = h.AddCamera("Lost", 52, online: false);
                var liveUid = h.AddAsset(live, "51", "Live");
                var lostUid = h.AddAsset(lost, "52", "Lost");
                // One diagnostic pass, at logon: the lost camera's alarm stays open for the whole test.
                h.Start(c => { c.DiagnosticStatusUpdateInterval = 3600; c.EnableAutomaticAssetUpdate = false; });
                Harness.Until("the signal-lost alarm", 30, () => h.Alarms(h.Config.QueueAlarm[0], lost).Any());

                // Back on the server, it would give thumbnails; its alarm is still open.
                h.Camera(lost)["IsOnline"] = true;
                h.Save();
                // The extra second means snapshots taken around the time of the change are not
                // counted. Only snapshots from later rounds prove that the rounds went on.
                var back = DateTime.UtcNow.AddSeconds(1);
                foreach (var queue in h.Config.QueueSnapshot)
                {
                    Harness.Until("two later snapshots on " + queue, 30, () =>
                        h.Snapshots(queue).Count(s => s.AssociatedAsset == liveUid && s.StatusTime.ToUniversalTime() > back) >= 2);
                    // The lost camera is back online, but its alarm is still open, so it must
                    // never have a snapshot.
                    Assert.DoesNotContain(h.Snapshots(queue), s => s.AssociatedAsset == lostUid);
                    var snapshot = h.Snapshots(queue)[0];
                    var jpeg = Assert.IsType<byte[]>(snapshot.Parameters.Single(p => p.Key == WellKnownCameraOperativeStatusType.File.ToString()).Value);
                    // The file parameter must start with 0xFF 0xD8, the JPEG start-of-image
                    // marker.
                    Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
                    // Convert.ToInt64 makes the check independent of which integer type the value
                    // carries after the trip through the queue.
                    Assert.Equal(1L, Convert.ToInt64(snapshot.Parameters.Single(p => p.Key == "1").Value));
                }
            }
        }

        [Fact]
        public void SnapshotRoundsCompleteWhileAlignmentPassesRebuildTheCameraList()
        {
            using (var h = new Harness())
            {
                for (var i = 0; i < 200; i++)
                {
                    // Adds 200 cameras with ids 500 to 699, each with an asset whose code is its
                    // id as text.
                    h.AddAsset(h.AddCamera("Cam " + i, 500 + i), (500 + i).ToString(), "Cam " + i);
                }

                // Parallel snapshot reads each block a pool thread on a Redis call; Mono adds threads too slowly for
                // StackExchange.Redis to flush those calls in time, so the pool starts with enough of them.
                System.Threading.ThreadPool.GetMinThreads(out var workers, out var ports);
                // Only the minimum number of worker threads is raised, never lowered. The I/O port
                // minimum keeps its current value.
                System.Threading.ThreadPool.SetMinThreads(Math.Max(workers, 64), ports);

                // An alignment pass every second clears and refills the camera list while the rounds go through it.
                h.Start(c => c.EnableAutomaticAssetUpdate = false);
                // Each completed round logs this line. Ten matches mean ten full rounds, each of
                // which found all 200 cameras with none faulty, while the list was being rebuilt.
                // The limit is 180 seconds because of the camera count.
                Harness.Until("ten snapshot rounds of every camera", 180, () => Regex.Matches(h.Log(), "SNAPSHOT retrieved: 200 faulty: 0").Count >= 10);
                // A warning from the snapshot task would mean a round failed partway through.
                Assert.DoesNotContain("[WRN] TaskCaptureSnapshot", h.Log());
            }
        }

        [Fact]
        public void ServerAlarmsAndGroupEventsAreLogged()
        {
            using (var h = new Harness())
            {
                var gate = h.AddCamera("Gate", 61);
                h.AddCamera("Fresh", 62);
                h.AddAsset(gate, "61", "Gate");
                // A server-side alarm tied to the Gate camera. The name includes the run id, so
                // only this test's alarm matches the log line.
                h.ServerAlarms.Add(new JObject
                {
                    ["Guid"] = Guid.NewGuid(), ["Name"] = "Motion " + h.Run, ["Description"] = "Motion at the gate", ["IsActive"] = true,
                    ["CreatedOn"] = "2026-12-01T10:00:00Z", ["Camera"] = gate, ["TriggerEvent"] = "MotionOn",
                });
                h.Start(c => c.EnableSnapshotManagement = false);
                Harness.Until("the alarm in the log", 30, () =>
                    h.Log().Contains($"OnAlarmTriggered for camera {gate}: trigger event:MotionOn, Alarm name:Motion {h.Run}"));

                // Group events are followed once an alignment pass has run (its create request shows it).
                Harness.Until("an alignment pass", 30, () => h.Requests(RequestType.Create).Any());
                var group = Guid.NewGuid();
                h.GroupEvents.Add(new JObject
                {
                    ["EventType"] = "GroupMembershipChangedEvent", ["SourceGuid"] = gate, ["GroupId"] = group, ["Event"] = "Gate joined " + h.Run,
                });
                h.Save();
                Harness.Until("the group event in the SDK log", 30, () =>
                    h.SdkLog().Contains($"event: Gate joined {h.Run} - eventType: GroupMembershipChangedEvent - sourceGuid: {gate} - groupId: {group}"));
            }
        }

        [Fact]
        public void StopLogsOffAndEndsTheTasks()
        {
            using (var h = new Harness())
            {
                var cam = h.AddCamera("Cam", 71);
                h.AddAsset(cam, "71", "Cam");
                h.Start();
                Harness.Until("diagnostics and snapshots", 30, () =>
                    h.Messages<DiagnosticStatusCollection>(h.Config.QueueDiagnostic[0]).Any() && h.Snapshots(h.Config.QueueSnapshot[0]).Any());

                // The engine is captured before Stop so that its state can be checked after Stop.
                var engine = h.Engine;
                h.Stop();
                Assert.False(engine.IsConnected);
                // A pass already running may still finish; after it no task starts another.
                System.Threading.Thread.Sleep(1500);
                // The log length is taken after a 1.5-second wait, so a pass that was already
                // running when Stop was called can finish first. Only text logged after this point
                // is checked.
                var settled = h.Log().Length;
                System.Threading.Thread.Sleep(3500);
                var after = h.Log().Substring(settled);
                Assert.DoesNotContain("running DIAGNOSTIC task", after);
                Assert.DoesNotContain("running SNAPSHOT task", after);
                Assert.DoesNotContain("running GENETEC data alignment task", after);
            }
        }

        [Fact]
        public void ALogonSoonAfterALogoffLeavesOneDiagnosticLoop()
        {
            using (var h = new Harness())
            {
                h.AddAsset(h.AddCamera("Cam", 72), "72", "Cam");
                h.Start(c => { c.EnableAutomaticAssetUpdate = false; c.EnableSnapshotManagement = false; });
                var queue = h.Config.QueueDiagnostic[0];
                // Counts every diagnostic collection sent on the first diagnostic queue so far.
                int Sent() => h.Messages<DiagnosticStatusCollection>(queue).Count;
                int SentIn6Seconds()
                {
                    var start = Sent();
                    System.Threading.Thread.Sleep(6000);
                    return Sent() - start;
                }

                Harness.Until("a diagnostic", 30, () => Sent() > 0);
                // The number of sends in six seconds with one loop running. It is the baseline for
                // the check after the second logon.
                var once = SentIn6Seconds();

                // The server drops the engine and it logs on again while the loops sleep.
                h.Engine.LogOff();
                // Logs on again straight after logging off, while the loops started by the first
                // logon are still sleeping.
                h.Engine.BeginLogOn("127.0.0.1", "admin", "secret");
                Harness.Until("the second logon", 30, () => Regex.Matches(h.Log(), "admin has logged on to").Count == 2);
                // For example, if six sends came in the first six seconds, the range is 1 to 9,
                // while a second loop started by the new logon would give about 12.
                Assert.InRange(SentIn6Seconds(), 1, once + 3);
            }
        }
    }
}
