/*
 * Tests the video manager's downloads against the running service shared through ServiceFixture in
 * the "service" collection. Player sends WebSocket commands and reads their answers, Db reads and
 * seeds UI_Downloads rows, and Wait.Until polls for a condition. Each test uses its own user ID,
 * so rows and files under Downloads, Export and Convert never collide between tests. In the
 * assertions, StatusID 0 is a draft or cancelled row, 1 an error, 2 in progress and 3 success.
 * Some tests rewrite the server's directory through the fixture and restore it in a finally block,
 * so later tests find the engine connected and the spare camera present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Genetec.Sdk.Entities;
using GenetecVideoManager.DataModel;
using GenetecVideoManager.Services;
using Xunit;

namespace Downloads.Tests
{
    /// <summary>
    /// The player's downloads against the running service: WebSocket commands, REST calls, the
    /// UI_Downloads rows and the files under Downloads/&lt;user&gt;/. Each test has its own user ID.
    /// </summary>
    [Collection("service")]
    public class DownloadTests
    {
        /// <summary>
        /// The single ServiceFixture xunit shares across the "service" collection.
        /// </summary>
        private readonly ServiceFixture fixture;

        public DownloadTests(ServiceFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Local time half an hour ago, a start time that falls inside the recorded archive.
        /// </summary>
        private static DateTime Recent => DateTime.Now.AddMinutes(-30);

        /// <summary>
        /// Polls until the row for user and name exists and satisfies done, then returns that row.
        /// </summary>
        private static Row WaitForRow(int user, string name, Func<Row, bool> done, double seconds, string what)
        {
            Row row = null;
            Wait.Until(() => (row = Db.Row(user, name)) != null && done(row), seconds, $"{what} (last row: {row})");
            return row;
        }

        /// <summary>
        /// Sends a download, requires DownloadStarted as the answer and waits up to 60 s for
        /// StatusID 3.
        /// </summary>
        private static Row DownloadToSuccess(Player player, int user, string name, TimeSpan length)
        {
            player.Download(user, name, Recent, length);
            Assert.Equal(PlayerMessageType.DownloadStarted, player.Answer().Type);
            return WaitForRow(user, name, r => r.StatusID == 3, 60, "the download to succeed");
        }

        /// <summary>
        /// A file left in any of the three stages counts as left over: the finished .mp4 under
        /// Downloads, the .g64 export or the .mp4 conversion. The paths are relative to the working
        /// directory.
        /// </summary>
        private static bool NoFileLeft(int user, string name) =>
            !File.Exists(ServiceFixture.DownloadedFile(user, name))
            && !File.Exists(Path.Combine("Export", user.ToString(), name + ".g64"))
            && !File.Exists(Path.Combine("Convert", user.ToString(), name + ".mp4"));

        // Job 1
        [Fact]
        public void DownloadGoesThroughItsProgressToSuccessAndRefusesASecondRequestMeanwhile()
        {
            // A three-minute clip, long enough for progress to be seen between 0 and 100.
            const int user = 7201;
            using (var player = new Player())
            {
                // As a double click does, the second request goes out before the first is answered.
                player.Download(user, "clip", Recent, TimeSpan.FromMinutes(3));
                player.Download(user, "clip", Recent, TimeSpan.FromMinutes(3));
                // The two answers may arrive in either order, so only their presence is checked:
                // one DownloadStarted and one Downloading refusal.
                var answers = new[] { player.Answer().Type, player.Answer().Type };
                Assert.Contains(PlayerMessageType.DownloadStarted, answers);
                Assert.Contains(PlayerMessageType.Downloading, answers);
                // The first in-progress row is the baseline for recording changes.
                var seen = new List<Row> { WaitForRow(user, "clip", r => r.StatusID == 2, 10, "the download's row") };

                Wait.Until(() =>
                {
                    var row = Db.Row(user, "clip");
                    // A row is recorded only when its progress or status differs from the last one
                    // recorded, so seen is the sequence of distinct states.
                    if (row.Progress != seen.Last().Progress || row.StatusID != seen.Last().StatusID) seen.Add(row);
                    return row.StatusID != 2;
                }, 60, "the download to end");

                var end = seen.Last();
                Assert.Equal(3, end.StatusID);
                Assert.Equal(100, end.Progress);
                // The URL ends in the user and the file name with .mp4.
                Assert.Equal("http://127.0.0.1/VideoManager/download.ashx?file=7201/clip.mp4", end.DownloadUrl);
                var progress = seen.Select(r => r.Progress).ToList();
                // The list equals its sorted copy only if progress never went down.
                Assert.Equal(progress.OrderBy(p => p), progress);
                // At least one intermediate state must have been seen, not just a jump from 0 to
                // 100.
                Assert.Contains(seen, r => r.StatusID == 2 && r.Progress > 0 && r.Progress < 100);
                Assert.StartsWith("GENETEC-SDK-STANDIN mp4", File.ReadAllText(ServiceFixture.DownloadedFile(user, "clip")));
            }
        }

        // Job 1
        [Fact]
        public void InvalidRequestsAreAnsweredWithDownloadError()
        {
            const int user = 7202;
            using (var player = new Player())
            {
                // Five requests, each expected to be refused: a span of a whole day, unparseable
                // dates, an empty name, user 0, and no dates at all.
                player.Download(user, "day", Recent, TimeSpan.FromDays(1));
                Assert.Equal(PlayerMessageType.DownloadError, player.Answer().Type);
                player.Download(user, "baddate", "yesterday-ish", "2026-13-45 99:00:00");
                Assert.Equal(PlayerMessageType.DownloadError, player.Answer().Type);
                player.Download(user, "", Recent, TimeSpan.FromMinutes(1));
                Assert.Equal(PlayerMessageType.DownloadError, player.Answer().Type);
                player.Download(0, "nouser", Recent, TimeSpan.FromMinutes(1));
                Assert.Equal(PlayerMessageType.DownloadError, player.Answer().Type);
                player.Send("Download", user, "nodates");
                // A request without dates is answered with this exact text.
                Assert.Equal("Invalid date parameters", (string)player.Answer().Data);
            }
            // None of the refused requests may leave a row, including the one for user 0.
            Assert.Empty(Db.Rows(user));
            Assert.Empty(Db.Rows(0));
        }

        // Job 1
        [Fact]
        public void DownloadWhileTheServerIsNotConnectedIsAnsweredWithDownloadError()
        {
            const int user = 7211;
            try
            {
                // Writing the directory with running false makes the engine lose the server; the
                // spare camera stays listed.
                fixture.WriteDirectory(running: false, spare: true);
                Wait.Until(() => !ServiceFixture.Engine.IsConnected, 10, "the engine to lose the server");
                using (var player = new Player())
                {
                    player.Download(user, "offline", Recent, TimeSpan.FromMinutes(1));
                    var answer = player.Answer();
                    Assert.True(answer.Type == PlayerMessageType.DownloadError, $"answer {answer.Type} {answer.Data}");
                }
                Assert.Empty(Db.Rows(user));
            }
            finally
            {
                // Restores the running server and waits for the engine to log on again, so later
                // tests start connected.
                fixture.WriteDirectory(running: true, spare: true);
                Wait.Until(() => ServiceFixture.Engine.IsConnected, 30, "the engine to log on again");
            }
        }

        /// <summary>
        /// Starts a 20-minute download, long enough to still be exporting. It waits for at least 10
        /// % and "Export in progress", then runs cancel and checks that the row ends as a draft
        /// with no file left.
        /// </summary>
        private static void CancelRunningDownload(int user, string name, Action<Player> cancel)
        {
            using (var player = new Player())
            {
                player.Download(user, name, Recent, TimeSpan.FromMinutes(20));
                Assert.Equal(PlayerMessageType.DownloadStarted, player.Answer().Type);
                WaitForRow(user, name, r => r.Progress >= 10 && r.DownloadDetails == "Export in progress", 20, "the export to run");

                cancel(player);

                // The row ends Draft; its details are "Download cancelled" or the export's "Export Cancelled.",
                // whichever of the two concurrent writes comes last.
                WaitForRow(user, name, r => r.StatusID == 0 && NoFileLeft(user, name), 10, "the download to stop");
                // Waits a further second and checks again, so a late write that moved the row away
                // from draft would fail the test.
                Thread.Sleep(1000);
                Assert.Equal(0, Db.Row(user, name).StatusID);
                Assert.True(NoFileLeft(user, name));
            }
        }

        // Job 2
        [Fact]
        public void CancelDownloadOverTheWebSocketStopsTheDownload() =>
            CancelRunningDownload(7203, "stopws", player =>
            {
                // The cancel must itself be answered with DownloadCancelled before the row is
                // checked.
                player.Cancel(7203, "stopws");
                Assert.Equal(PlayerMessageType.DownloadCancelled, player.Answer().Type);
            });

        // Job 2
        [Fact]
        public void RestStopStopsTheDownload() =>
            CancelRunningDownload(7204, "stoprest", player => Assert.Equal("OK", ServiceFixture.Rest("video/stop/7204/stoprest")));

        // Job 3
        [Fact]
        public void RestDeleteRemovesTheFinishedFile()
        {
            // A 20-second clip keeps the download short.
            using (var player = new Player())
                DownloadToSuccess(player, 7205, "gone", TimeSpan.FromSeconds(20));
            Assert.True(File.Exists(ServiceFixture.DownloadedFile(7205, "gone")));

            // The REST delete answers OK right away; removing the file is then awaited.
            Assert.Equal("OK", ServiceFixture.Rest("video/delete/7205/gone"));
            Wait.Until(() => !File.Exists(ServiceFixture.DownloadedFile(7205, "gone")), 10, "the file to be deleted");
        }

        /// <summary>
        /// Sleeps only the time left until utc and returns at once when that moment has passed.
        /// </summary>
        private static void SleepUntil(DateTime utc)
        {
            var wait = utc - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }

        // Job 4
        [Fact]
        public void RestDownloadRestartsTheDeletionCountdown()
        {
            // Timeline: the download finishes at t. The REST call at t+30 s restarts a one-minute
            // countdown, which moves deletion from about t+60 s to about t+90 s.
            const int user = 7206;
            using (var player = new Player())
                DownloadToSuccess(player, user, "keep", TimeSpan.FromSeconds(20));
            var finished = DateTime.UtcNow;
            var file = ServiceFixture.DownloadedFile(user, "keep");

            SleepUntil(finished.AddSeconds(30));
            Assert.Equal("OK", ServiceFixture.Rest("video/download/7206/keep"));

            // DeleteDownloadMinutes (1) after the download ended, the first countdown would have deleted it.
            SleepUntil(finished.AddSeconds(70));
            // At t+70 s the first countdown would already have deleted row and file.
            Assert.True(File.Exists(file) && Db.Row(user, "keep") != null, "deleted on the first countdown");

            Wait.Until(() => !File.Exists(file) && Db.Row(user, "keep") == null, 60, "the restarted countdown to delete row and file");
            // More than 85 s after t leaves a few seconds of slack before the expected t+90 s.
            Assert.True(DateTime.UtcNow - finished > TimeSpan.FromSeconds(85), "deleted before a full minute after the restart");
        }

        // Job 5, and DeleteByStatusID's and Get's Description filter
        [Fact]
        public void StartupKeepsOnlyFinishedDownloadsWithBothRowAndFileAndCountsThemDown()
        {
            // The fixture seeded rows and files for this user before the service started. Only the
            // success row that had its file, and the draft row of another Description, may remain.
            const int user = ServiceFixture.StartupUser;
            Assert.Equal(new[] { "draft/OtherVideo/0", "kept/GenetecVideo/3" },
                fixture.StartupRows.Select(r => $"{r.Filename}/{r.Description}/{r.StatusID}").OrderBy(s => s));
            Assert.Equal(new[] { "kept.mp4" }, fixture.StartupFiles);

            // The timeout is the time left until 150 s after the fixture started the service, in
            // local time.
            Wait.Until(() => Db.Row(user, "kept") == null && !File.Exists(ServiceFixture.DownloadedFile(user, "kept")),
                fixture.StartedAt.AddSeconds(150).Subtract(DateTime.Now).TotalSeconds, "the kept download's countdown");
            // When the countdown ends, only the row of the other Description is left.
            Assert.Equal(new[] { "draft/OtherVideo" }, Db.Rows(user).Select(r => $"{r.Filename}/{r.Description}"));
        }

        // Job 6
        [Fact]
        public void ExportWithNoVideoInTheRangeEndsInError()
        {
            const int user = 7207;
            using (var player = new Player())
            {
                // Starts two hours before the archive's first recording and lasts five minutes, so
                // the range holds no video.
                player.Download(user, "empty", ServiceFixture.ArchiveStart.ToLocalTime().AddHours(-2), TimeSpan.FromMinutes(5));
                Assert.Equal(PlayerMessageType.DownloadStarted, player.Answer().Type);
            }
            // The request is accepted; the failure shows only later, as StatusID 1.
            var row = WaitForRow(user, "empty", r => r.StatusID == 1, 20, "the export to fail");
            Assert.Equal("There was not video available for the specified time range.", row.DownloadDetails);
            Assert.True(NoFileLeft(user, "empty"));
        }

        // Job 6: the camera leaves the server's directory after the service got it.
        [Fact]
        public void ExportOfACameraUnknownToTheServerEndsInError()
        {
            const int user = 7208;
            var engine = ServiceFixture.Engine;
            // The Camera entity is taken while the camera is still in the directory, so it can be
            // used after the server drops it.
            var camera = (Camera)engine.GetEntity(ServiceFixture.SpareCamera);
            Assert.NotNull(camera);
            try
            {
                fixture.WriteDirectory(running: true, spare: false);
                Wait.Until(() => engine.GetEntity(ServiceFixture.SpareCamera) == null, 10, "the directory to drop the camera");

                // Called directly with that entity, because a request through the player could no
                // longer find the camera.
                DownloadRepository.StartDownload(null, engine, camera, user, "unknown",
                    VideoDownloadHelper.GetDateTimeRange(Recent, Recent.AddMinutes(1)));

                var row = WaitForRow(user, "unknown", r => r.StatusID == 1, 20, "the export to fail");
                Assert.Equal("The entity with the specified GUID was not found on the server.", row.DownloadDetails);
            }
            finally
            {
                // Puts the spare camera back for later tests; there is no wait for the engine to
                // see it again.
                fixture.WriteDirectory(running: true, spare: true);
            }
        }

        // Rule: quotes are doubled, and only rows of Description 'GenetecVideo' are read, changed or deleted.
        [Fact]
        public void DataAccessRoundTripsAQuotedNameAndLeavesOtherDescriptionsAlone()
        {
            const int user = 7209;
            const string name = "it's";
            // A row with the same user and name but another Description is seeded first;
            // DownloadDataAccess must never touch it.
            Db.Insert(user, name, 0, "OtherVideo");
            var data = new DownloadDataAccess();

            Assert.True(data.Insert(user, name));
            Assert.Equal(name, Assert.Single(data.Get(user, name).Rows.Cast<System.Data.DataRow>())["Filename"]);
            // Only one row comes back although two share this user, because only 'GenetecVideo'
            // rows are read.
            Assert.Single(data.Get(user).Rows.Cast<System.Data.DataRow>());
            // Progress 40, URL, status 2 and details, with apostrophes in both text values to
            // check the quoting.
            Assert.True(data.Update(user, name, 40, "u'rl", 2, "O'Brien's"));
            var row = Db.Row(user, name);
            Assert.Equal("40 u'rl O'Brien's", $"{row.Progress} {row.DownloadUrl} {row.DownloadDetails}");

            Assert.True(data.Delete(user, name));
            Assert.Null(Db.Row(user, name));
            // The other row keeps the values it was seeded with, including the default details
            // 'arranged'.
            Assert.Equal($"{name}/OtherVideo: status 0, 0%, 'arranged', ''", Assert.Single(Db.Rows(user)).ToString());
        }

        /// <summary>
        /// Calls a private instance method by reflection on a VideoDownloader built with nulls for
        /// its first two arguments, which leaves only the database update to run.
        /// </summary>
        private static void Invoke(string method, int user, string name) =>
            typeof(VideoDownloader).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new VideoDownloader(null, null, user, name), null);

        // Rule: a failure is marked only on an InProgress or Success row.
        [Fact]
        public void FailureIsMarkedOnlyOnAnInProgressOrSuccessRow()
        {
            const int user = 7210;
            // Seeds f0 to f3 with StatusID 0 to 3. Only f2 and f3 change to 1, since f0 is left
            // alone and f1 already is 1.
            for (int status = 0; status <= 3; status++)
            {
                Db.Insert(user, "f" + status, status);
                Invoke("RegisterDownloadFailureOnDB", user, "f" + status);
            }
            Assert.Equal(new[] { "f0 0", "f1 1", "f2 1", "f3 1" },
                Db.Rows(user).Where(r => r.Filename.StartsWith("f")).Select(r => $"{r.Filename} {r.StatusID}").OrderBy(s => s));
            // Only the two rows actually marked get the "Error on download" details; f1 keeps its
            // seeded text.
            Assert.Equal(2, Db.Rows(user).Count(r => r.DownloadDetails == "Error on download"));
        }

        // Rule: a success is marked only on an InProgress row.
        [Fact]
        public void SuccessIsMarkedOnlyOnAnInProgressRow()
        {
            const int user = 7212;
            for (int status = 0; status <= 3; status++)
            {
                // Seeds s0 to s3 with StatusID 0 to 3; only s2, the in-progress row, becomes 3
                // with "Ready for download".
                Db.Insert(user, "s" + status, status);
                Invoke("RegisterDownloadSuccessOnDB", user, "s" + status);
            }
            Assert.Equal(new[] { "s0 0 arranged", "s1 1 arranged", "s2 3 Ready for download", "s3 3 arranged" },
                Db.Rows(user).Select(r => $"{r.Filename} {r.StatusID} {r.DownloadDetails}").OrderBy(s => s));
        }
    }
}
