/*
 * Checks rules the adapter's jobs depend on by running the real adapter through Harness and
 * watching what it sends. The first test sets up one camera per kind of difference from its
 * status-map asset and checks which of them get update requests. The second test checks which
 * responses remove a camera from the snapshot rounds. The third follows one signal-lost alarm
 * through loss, return and a second loss. Each test registers cameras and assets before Start,
 * then polls with Harness.Until, because the adapter works on timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataModels;
using Xunit;

namespace GenetecAdapter.Tests
{
    /// <summary>The rules the jobs rest on, through the running adapter.</summary>
    public class GenetecAdapterRuleTests
    {
        /// <summary>What counts as a changed camera: each camera differs from its status-map asset in one way.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnUpdateGoesForEachDifferenceAndForALocationOnlyWhenLocationsAreManaged(bool manageLocation)
        {
            using (var h = new Harness())
            {
                // Maps each camera's guid, as text, to its label. Updated() uses it to turn an
                // update request's ExternalId back into a readable name.
                var names = new Dictionary<string, string>();
                void Camera(string name, int id, bool ptz, double lat, string code, string ip, bool assetPtz, double assetLat)
                {
                    // Longitude is always 9.5 on both the camera and the asset, so it never causes
                    // a difference. Only the "no unit" camera is created with unit set to false.
                    var guid = h.AddCamera(name, id, ptz, lat: lat, lon: 9.5, unit: name != "no unit");
                    // Only the "description" camera gets an asset description that differs from
                    // its name. Every other camera is given the same description on both sides.
                    h.AddAsset(guid, code, name == "description" ? "other description" : name, ip, assetPtz, assetLat, 9.5);
                    names[guid.ToString()] = name;
                }

                // "same" matches its asset on every field. It is therefore missing from both
                // expected lists, so any update for it fails the test.
                Camera("same", 21, true, 45.5, "21", Harness.Ip, true, 45.5);
                Camera("description", 22, false, 45.5, "22", Harness.Ip, false, 45.5);
                Camera("ptz", 23, true, 45.5, "23", Harness.Ip, false, 45.5);
                Camera("ip", 24, false, 45.5, "24", "10.9.9.9", false, 45.5);
                // The asset has no IP, while the camera has Harness.Ip. A missing parameter
                // therefore counts as a difference.
                Camera("no ip parameter", 25, false, 45.5, "25", null, false, 45.5);
                // Latitude is 45.5 on the camera and 45.6 on the asset. It is the only camera
                // whose expected update depends on manageLocation.
                Camera("location", 26, false, 45.5, "26", Harness.Ip, false, 45.6);
                // Its video unit no longer lists it, so it has no IP.
                Camera("no unit", 28, false, 45.5, "28", Harness.Ip, false, 45.5);
                // Last on the server, so its update closes a pass's updates (sent in server order).
                Camera("code", 27, false, 45.5, "old 27", Harness.Ip, false, 45.5);
                h.Start(c => { c.EnableGeographicalLocationManagement = manageLocation; c.EnableSnapshotManagement = false; });

                // Distinct is needed because a camera may be updated again on a later pass. Only
                // which cameras were updated is compared, not how many times.
                List<string> Updated() => h.Requests(RequestType.Update).Select(r => names[Harness.AssetsOf(r)[0].ExternalId]).Distinct().ToList();
                Harness.Until("the update of the last camera", 30, () => Updated().Contains("code"));
                // For example, with manageLocation false six names are expected; with it true
                // "location" is added, making seven. Sorting both sides makes the comparison
                // ignore the order in which requests were sent.
                var expected = new[] { "description", "ptz", "ip", "no ip parameter", "no unit", "code" }.Concat(manageLocation ? new[] { "location" } : new string[0]);
                Assert.Equal(expected.OrderBy(n => n), Updated().OrderBy(n => n));
            }
        }

        [Fact]
        public void ARejectedCreateDropsTheCameraButARejectedUpdateDoesNot()
        {
            using (var h = new Harness())
            {
                var created = h.AddCamera("Created", 81);
                var updated = h.AddCamera("Updated", 82);
                var updatedUid = h.AddAsset(updated, "old 82", "Updated");
                // An hour-long interval means no second pass rebuilds the camera list while the
                // test runs.
                h.Start(c => c.UpdateCamerasInterval = 3600);
                Harness.Until("the create and the update", 30, () => h.Requests(RequestType.Create).Any() && h.Requests(RequestType.Update).Any());
                // The created camera's asset is only added after its create request is seen, as
                // the asset manager would do. Until then it has no asset uid to take snapshots
                // for.
                var createdUid = h.AddAsset(created, "81", "Created");
                var queue = h.Config.QueueSnapshot[0];
                Harness.Until("snapshots of both cameras", 30, () =>
                    h.Snapshots(queue).Any(s => s.AssociatedAsset == createdUid) && h.Snapshots(queue).Any(s => s.AssociatedAsset == updatedUid));

                // The create is answered with Warning, not Error, and the test still expects the
                // camera to leave the snapshot rounds. So a Warning on a create is enough to drop
                // the camera.
                h.Respond(h.Requests(RequestType.Create)[0], ResponseStatusType.Warning);
                h.Respond(h.Requests(RequestType.Update)[0], ResponseStatusType.Error);
                // With two cameras listed, every round takes a snapshot of each. Three snapshots
                // in a row of the updated camera therefore mean the created one is no longer
                // listed. Math.Max keeps the skip count from going negative while fewer than three
                // snapshots exist.
                Harness.Until("snapshot rounds of the updated camera alone", 30, () =>
                    h.Snapshots(queue).Skip(Math.Max(0, h.Snapshots(queue).Count - 3)).Count(s => s.AssociatedAsset == updatedUid) == 3);
            }
        }

        /// <summary>
        /// The alarm's end time: none while offline, the time the camera came back, kept on later passes; lost again, a
        /// new alarm opens.
        /// </summary>
        [Fact]
        public void TheSignalLostAlarmEndsWhenTheCameraIsBackAndANewOneOpensWhenItIsLostAgain()
        {
            using (var h = new Harness())
            {
                var cam = h.AddCamera("Flaky", 91, online: false);
                h.AddAsset(cam, "91", "Flaky");
                h.Start(c => { c.EnableAutomaticAssetUpdate = false; c.EnableSnapshotManagement = false; });
                var queue = h.Config.QueueAlarm[0];
                // At least two sends are awaited so the check below covers an alarm that is sent
                // again while the camera is still offline.
                Harness.Until("the open alarm", 30, () => h.Alarms(queue, cam).Count >= 2);
                Assert.All(h.Alarms(queue, cam), a => Assert.Null(a.EndTime));

                // Read before IsOnline is changed, so that any end time the adapter records
                // afterwards is at or after this value.
                var before = DateTime.Now;
                h.Camera(cam)["IsOnline"] = true;
                h.Save();
                Harness.Until("three sends of the ended alarm", 30, () => h.Alarms(queue, cam).Count(a => a.EndTime != null) >= 3);
                var alarm = h.Alarms(queue, cam);
                var ends = alarm.Where(a => a.EndTime != null).Select(a => a.EndTime.Value).Distinct().ToList();
                // All three or more ended sends carry one end time. The end time is set once and
                // then kept on later passes, not reset to each pass's time.
                Assert.Single(ends);
                Assert.InRange(ends[0], before, before.AddSeconds(3));
                // The open sends and the ended sends share one Uid and StartTime. So it is the
                // same alarm that gets ended, not a replacement.
                Assert.Single(alarm.Select(a => (a.Uid, a.StartTime)).Distinct());

                var sent = h.Alarms(queue, cam).Count;
                h.Camera(cam)["IsOnline"] = false;
                h.Save();
                Harness.Until("two sends of a new open alarm", 30, () => h.Alarms(queue, cam).Skip(sent).Count(a => a.EndTime == null) >= 2);
                // Sends made before the new loss was noticed may still carry an end time.
                // SkipWhile drops them, leaving only the alarm opened by the second loss.
                var again = h.Alarms(queue, cam).Skip(sent).SkipWhile(a => a.EndTime != null).ToList();
                Assert.All(again, a => Assert.Null(a.EndTime));
                // Assert.Single requires every send after the second loss to share one Uid, and
                // that Uid must differ from the first alarm's.
                Assert.NotEqual(alarm[0].Uid, Assert.Single(again.Select(a => a.Uid).Distinct()));
            }
        }
    }
}
