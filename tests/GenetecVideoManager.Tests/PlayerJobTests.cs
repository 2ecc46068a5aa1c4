/*
 * Drives the service's player jobs end to end: tests open WebSocket players through the shared
 * ServiceFixture, send JSON commands built by P, Command, Dated and Play, and check the replies,
 * the fixture's log and journal, and HTTP answers on port 8098. Each wait starts from a mark taken
 * just before the command, so only later messages or journal lines count. Frame times come from
 * each message's FrameTime, and Steps and Quiet turn them into spacing and silence measured in
 * FrameMs. Gate is the camera that answers with presets and tours; Lobby is used for playback and
 * bookmarks.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static GenetecVideoManager.Tests.ServiceFixture;

namespace GenetecVideoManager.Tests
{
    /// <summary>The player jobs through the service started with OnStart, a WebSocket player and HTTP.</summary>
    [Collection("service")]
    public class PlayerJobTests
    {
        private readonly ServiceFixture f;

        public PlayerJobTests(ServiceFixture fixture) { f = fixture; }

        /// <summary>
        /// A Key/Value pair as Command puts into its Parameters array.
        /// </summary>
        private static object P(string key, int value) => new { Key = key, Value = value };

        /// <summary>
        /// The user is always 7; firstName and supervisor change who asks, and lock replies name
        /// the asker as first name, a space and last name.
        /// </summary>
        private static object Command(string camera, string type, string firstName = "Ann", object[] parameters = null, bool supervisor = false) =>
            new { CameraId = camera, UserID = 7, Type = type, Parameters = parameters, FirstName = firstName, LastName = "Lee", IsSupervisor = supervisor };

        /// <summary>
        /// Sends one "Time" entry in DatesParameters, always for Lobby.
        /// </summary>
        private static object Dated(string type, DateTime utc) =>
            new { CameraId = Lobby, UserID = 7, Type = type, DatesParameters = new[] { new { Key = "Time", Value = utc } } };

        /// <summary>
        /// Data carries the command's argument where it has one, e.g. a playback speed.
        /// </summary>
        private static object Play(string type, object data = null) => new { CameraId = Lobby, UserID = 7, Type = type, Data = data };

        /// <summary>
        /// RoundtripKind keeps a trailing Z as a UTC kind, so comparisons with DateTime.UtcNow and
        /// UTC start times are meaningful.
        /// </summary>
        private static DateTime FrameTime(JToken data) =>
            DateTime.Parse((string)data["FrameTime"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        /// <summary>
        /// A command without a Type starts watching; waiting for the first Video means the player
        /// is live before it is returned, and the caller disposes it.
        /// </summary>
        private static Player Watching(ServiceFixture f, string camera)
        {
            var player = new Player(f);
            player.Send(new { CameraId = camera, UserID = 7 });
            player.WaitFor("Video");
            return player;
        }

        /// <summary>
        /// The stream is left open because the Bitmap reads from it for as long as it lives.
        /// </summary>
        private static Bitmap Picture(JToken base64) => new Bitmap(new MemoryStream(Convert.FromBase64String((string)base64)));

        [Fact]
        public void Job01_Start_ServesRestEmptiesSnapshotsRetriesALogonWithAWrongPasswordReadsCamerasAndListens()
        {
            Assert.Equal("\"echo\"", Get(8098, "/echo").Body);
            Assert.False(File.Exists(f.StaleSnapshot));
            var logs = f.Logs();
            // First throws if a message never appeared, so each of these lookups also asserts that
            // the log line exists.
            var loggingOn = logs.First(e => e.Message == "Logging on...").Time;
            var failed = logs.First(e => e.Message == "Server logon failed: Logon failed: bad credentials (the user name or password is not valid)").Time;
            var loggedOn = logs.First(e => e.Message == "admin has logged on to SC-TEST").Time;
            Assert.True(failed < loggedOn, "the wrong password is refused before the logon");
            // The gap between the first attempt and the logon must fall between 1.9 and 10 s,
            // which covers one retry delay.
            Assert.InRange((loggedOn - loggingOn).TotalSeconds, 1.9, 10); // the next try, GenetecServerReconnectInterval later
            Assert.Contains(logs, e => e.Message == "Total cameras=2, new cameras=2");
            Assert.Contains(logs, e => e.Message == "Web socket server started listening to port: 8099");
            // Opening a live player and closing it again proves the WebSocket port serves.
            Watching(f, Lobby).Dispose();
        }

        [Fact]
        public void Job02_LiveVideo_SendsFramesAndAPtzCamerasPresetsAndToursAndRefusesUnknownCameras()
        {
            using (var ptz = new Player(f))
            using (var other = new Player(f))
            {
                ptz.Send(new { CameraId = Gate, UserID = 7 });
                var frame = ptz.WaitFor("Video").Data;
                // Checks only the first two bytes of the decoded frame data.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, Convert.FromBase64String((string)frame["Data"]).Take(2));
                // A live frame must be stamped within the last 10 s, in UTC.
                Assert.InRange(FrameTime(frame), DateTime.UtcNow.AddSeconds(-10), DateTime.UtcNow);
                // Each preset is compared as its Id and Name joined by a space, in the order sent.
                Assert.Equal(new[] { "1 Entrance", "2 Parking", "3 Loading bay" }, ptz.WaitFor("PresetList").Data.Select(x => x["Id"] + " " + x["Name"]));
                Assert.Equal(new[] { "1 Tour number 1", "2 Tour number 2" }, ptz.WaitFor("PresetTourList").Data.Select(x => x["Id"] + " " + x["Name"]));

                other.Send(new { CameraId = Lobby, UserID = 7 });
                other.WaitFor("Video");
                // Waiting for a second Video gives the service time to send any preset list before
                // the next check looks for one from the start.
                other.WaitFor("Video", mark: other.Mark);
                Assert.Empty(other.Since(0, "PresetList"));

                // Both an unknown Guid and a string that isn't a Guid must get the same
                // CameraNotConfigured error.
                foreach (var camera in new[] { Guid.NewGuid().ToString(), "not-a-guid" })
                {
                    var mark = other.Mark;
                    other.Send(new { CameraId = camera, UserID = 7 });
                    other.WaitFor("Error", d => (string)d == "CameraNotConfigured", mark);
                }
            }
        }

        [Fact]
        public void Job03_Playback_FollowsSeekPauseStepsStartSpeedMinuteJumpsAndStop()
        {
            using (var p = new Player(f))
            {
                var start = DateTime.UtcNow.AddHours(-1);
                p.Send(Dated("Playback", start));
                Assert.Equal("UNLOCKED", (string)p.WaitFor("LockStatus").Data["LockStatus"]);
                // Playback answers with a lock status first, and then with a first frame stamped
                // exactly at the requested start.
                Assert.Equal(start, FrameTime(p.WaitFor("PlaybackVideo").Data));

                var seek = start.AddHours(-1);
                var mark = p.Mark;
                p.Send(Dated("PlaybackSeek", seek));
                // After a seek one hour further back, a frame within 5 s after the seek time must
                // follow the mark.
                p.WaitFor("PlaybackVideo", d => FrameTime(d) >= seek && FrameTime(d) < seek.AddSeconds(5), mark);

                p.Send(Play("PlaybackPause"));
                // Quiet proves the pause held and gives the paused frame's time as the base for
                // the frame steps.
                var paused = Quiet(p);
                mark = p.Mark;
                p.Send(Play("NextFrame"));
                var next = FrameTime(p.WaitFor("PlaybackVideo", mark: mark).Data);
                Assert.True(next > paused, "NextFrame moves forward");
                mark = p.Mark;
                p.Send(Play("PreviousFrame"));
                // PreviousFrame must land exactly one FrameMs before the frame NextFrame gave.
                Assert.Equal(next.AddMilliseconds(-FrameMs), FrameTime(p.WaitFor("PlaybackVideo", mark: mark).Data));

                foreach (var (command, speed) in new[] { ("PlaybackStart", 1), ("Speed", 4) })
                {
                    mark = p.Mark;
                    p.Send(Play(command, speed));
                    // At speed s the frame times must include a gap of s × FrameMs, e.g. speed 4
                    // gives gaps of 4 × FrameMs.
                    Eventually(() => Steps(p, mark).Contains(FrameMs * speed), command + ": frames " + speed * FrameMs + " ms apart");
                }

                foreach (var (command, minutes) in new[] { ("SeekBackOneMin", -1), ("SeekForwardOneMin", 1) })
                {
                    mark = p.Mark;
                    // The target is the last frame seen so far, moved by one minute in the jump's
                    // direction, with 5 s of tolerance.
                    var seen = FrameTime(p.Since(0, "PlaybackVideo").Last().Message["Data"]).AddMinutes(minutes);
                    p.Send(Play(command));
                    p.WaitFor("PlaybackVideo", d => Math.Abs((FrameTime(d) - seen).TotalSeconds) < 5, mark);
                }

                p.Send(Play("PlaybackStop"));
                Quiet(p);
            }
        }

        private static int[] Steps(Player p, int mark)
        {
            var times = p.Since(mark, "PlaybackVideo").Select(m => FrameTime(m.Message["Data"])).ToList();
            // Gaps between consecutive frames in whole ms, e.g. times 0, 40 and 80 ms give [40,
            // 40]; fewer than two frames give an empty array.
            return times.Skip(1).Select((t, i) => (int)Math.Round((t - times[i]).TotalMilliseconds)).ToArray();
        }

        /// <summary>Waits until the frames stop, checks that none follows for a while, and returns the last frame's time.</summary>
        private static DateTime Quiet(Player p)
        {
            // First waits until more than 4 × FrameMs have passed since the last frame arrived;
            // Last throws if no frame was ever received.
            Eventually(() => DateTime.UtcNow - p.Since(0, "PlaybackVideo").Last().At > TimeSpan.FromMilliseconds(4 * FrameMs), "the frames to stop");
            var mark = p.Mark;
            // Then 8 × FrameMs more must bring no frame, before the last frame's stamped time is
            // returned.
            Thread.Sleep(8 * FrameMs);
            Assert.Empty(p.Since(mark, "PlaybackVideo"));
            return FrameTime(p.Since(0, "PlaybackVideo").Last().Message["Data"]);
        }

        [Fact]
        public void Job04_Ptz_EveryCommandReachesTheCameraAndPanTiltAndZoomStopByThemselves()
        {
            using (var p = Watching(f, Gate))
            {
                string Ptz(string type, string expected, params object[] parameters)
                {
                    // The journal mark is taken before sending, so an older matching line can't
                    // satisfy the wait.
                    var mark = f.JournalMark();
                    p.Send(Command(Gate, type, parameters: parameters));
                    return f.WaitJournal("PTZ " + Gate + " " + expected, mark);
                }

                Ptz("StartPanTilt", "Tilt 0 5", P("HorizontalSpeed", 0), P("VerticalSpeed", 5));
                Ptz("StartPanTilt", "Tilt 0 -5", P("HorizontalSpeed", 0), P("VerticalSpeed", -5));
                Ptz("StartPanTilt", "Tilt 5 0", P("HorizontalSpeed", 5), P("VerticalSpeed", 0));
                var moved = Ptz("StartPanTilt", "Tilt -5 0", P("HorizontalSpeed", -5), P("VerticalSpeed", 0));
                // No command is sent here, so the stop line must come from the service on its own.
                var stopped = f.WaitJournal("PTZ " + Gate + " TiltStop 0 0", f.JournalMark());
                // The automatic stop must come at least 1 s after the last move.
                Assert.True((JournalTime(stopped) - JournalTime(moved)).TotalSeconds >= 1, "pan/tilt stops after AutoPanTiltStopInterval");
                // Repeating the same move after the automatic stop must still reach the camera.
                Ptz("StartPanTilt", "Tilt -5 0", P("HorizontalSpeed", -5), P("VerticalSpeed", 0)); // the same move once stopped
                f.WaitJournal("PTZ " + Gate + " TiltStop 0 0", f.JournalMark());

                // ZoomIn is journalled as "Zoom 0 3" and ZoomOut as "Zoom 1 3", with the speed as
                // the last value.
                Ptz("StartZoom", "Zoom 0 3", P("ZoomIn", 3));
                moved = Ptz("StartZoom", "Zoom 1 3", P("ZoomOut", 3));
                stopped = f.WaitJournal("PTZ " + Gate + " ZoomStop 0 0", f.JournalMark());
                Assert.True((JournalTime(stopped) - JournalTime(moved)).TotalSeconds >= 1, "zoom stops after AutoPanTiltStopInterval");
                Ptz("StartZoom", "Zoom 1 3", P("ZoomOut", 3));

                Ptz("StopPanTilt", "TiltStop 0 0");
                Ptz("StopZoom", "ZoomStop 0 0");
                Ptz("FocusNear", "Focus 0 0");
                Ptz("FocusFar", "Focus 1 0");
                Ptz("FocusAuto", "FocusAuto 1 0");
                Ptz("IrisClose", "Iris 1 0");
                Ptz("IrisOpen", "Iris 0 0");
                Ptz("GoToPreset", "GoToPreset 2 0", P("PresetNumber", 2));
                Ptz("StartPresetTour", "GoToPresetTour 1 0", P("PresetTourNumber", 1));
                Ptz("StopPresetTour", "GoToPresetTourStop 0 0");
            }
        }

        [Fact]
        public void Rule_ACommandWithoutItsParameterIsLoggedAndIgnored()
        {
            using (var p = Watching(f, Gate))
            {
                // Taken once before the loop, so the Single check below covers every refused
                // command as well.
                var journal = f.JournalMark();
                foreach (var (type, parameters, missing) in new[]
                {
                    ("StartPanTilt", new[] { P("VerticalSpeed", 5) }, "\"HorizontalSpeed\""),
                    ("StartPanTilt", new[] { P("HorizontalSpeed", 5) }, "\"VerticalSpeed\""),
                    ("StartZoom", new object[0], "\"ZoomIn\" or ZoomOut"),
                    ("GoToPreset", null, "\"PresetNumber\""),
                    ("StartPresetTour", null, "\"PresetTourNumber\""),
                })
                {
                    // WaitLog looks only at log entries after this count, so a line from an
                    // earlier pass can't match.
                    var logs = f.Logs().Count;
                    p.Send(Command(Gate, type, parameters: parameters));
                    // Names that are always quoted in the message, e.g. "VerticalSpeed", are given
                    // with their quotes.
                    f.WaitLog(m => m == $"Command \"{type}\" not valid for camera \"{Gate}\": missing {missing} parameter", logs);
                }

                p.Send(Command(Gate, "FocusAuto"));
                f.WaitJournal("PTZ " + Gate + " FocusAuto 1 0", journal);
                // Only the FocusAuto line may appear: none of the refused commands reached the
                // camera.
                Assert.Single(f.Journal(journal));
            }
        }

        [Fact]
        public void Job05_Locks_OwnerAndWatchersAreToldManualLockTogglesAndClosingReleases()
        {
            using (var watcher = Watching(f, Gate))
            {
                // Asking again for the camera it watches keeps the watcher on it.
                var again = watcher.Mark;
                watcher.Send(new { CameraId = Gate, UserID = 7 });
                watcher.WaitFor("PresetList", mark: again);
                var owner = Watching(f, Gate);
                var (o, w) = (owner.Mark, watcher.Mark);
                // The first PTZ command takes the lock, so the owner is told it holds the lock and
                // the watcher is told who does.
                owner.Send(Command(Gate, "FocusAuto"));
                Assert.Equal("Ann Lee", owner.WaitLockStatus("YOU_OWN_LOCK", o));
                Assert.Equal("Ann Lee", watcher.WaitLockStatus("LOCKED", w));

                (o, w) = (owner.Mark, watcher.Mark);
                // ManualLock toggles: the first call turns the lock into a manual one, and the
                // second releases it for both players.
                owner.Send(Command(Gate, "ManualLock"));
                owner.WaitLockStatus("YOU_OWN_MANUAL_LOCK", o);
                watcher.WaitLockStatus("LOCKED", w);

                (o, w) = (owner.Mark, watcher.Mark);
                owner.Send(Command(Gate, "ManualLock"));
                owner.WaitLockStatus("UNLOCKED", o);
                watcher.WaitLockStatus("UNLOCKED", w);

                o = owner.Mark;
                owner.Send(Command(Gate, "FocusAuto"));
                owner.WaitLockStatus("YOU_OWN_LOCK", o);
                w = watcher.Mark;
                // Closing the owner's connection releases its lock, and the watcher is told the
                // camera is free.
                owner.Dispose();
                watcher.WaitLockStatus("UNLOCKED", w);
            }
        }

        [Fact]
        public void Rule_ALockRefusesOtherSessionsExpiresAfterTenSecondsAndASupervisorTakesAManualLockOver()
        {
            using (var ann = Watching(f, Gate))
            using (var bob = Watching(f, Gate))
            {
                var journal = f.JournalMark();
                var (a, b) = (ann.Mark, bob.Mark);
                ann.Send(Command(Gate, "GoToPreset", parameters: new[] { P("PresetNumber", 1) }));
                f.WaitJournal("PTZ " + Gate + " GoToPreset 1 0", journal);
                // The time the lock message arrived is the base for the expiry check below.
                var locked = ann.WaitFor("LockStatus", d => (string)d["LockStatus"] == "YOU_OWN_LOCK", a).At;

                bob.WaitLockStatus("LOCKED", b);
                var refused = bob.Mark;
                bob.Send(Command(Gate, "GoToPreset", "Bob", new[] { P("PresetNumber", 3) }));
                // A second session's command is answered with LOCKED and the owner's name, and its
                // preset never reaches the camera.
                Assert.Equal("Ann Lee", bob.WaitLockStatus("LOCKED", refused));
                Assert.DoesNotContain(f.Journal(journal), l => l.EndsWith("GoToPreset 3 0"));

                // Waits up to 15000 ms; the lock must lapse between 9.5 and 12 s after it was
                // taken.
                var expired = ann.WaitFor("LockStatus", d => (string)d["LockStatus"] == "UNLOCKED", a, 15000).At;
                Assert.InRange((expired - locked).TotalSeconds, 9.5, 12);
                bob.WaitLockStatus("UNLOCKED", b, 5000);

                (a, b) = (ann.Mark, bob.Mark);
                bob.Send(Command(Gate, "ManualLock", "Bob"));
                bob.WaitLockStatus("YOU_OWN_MANUAL_LOCK", b);
                ann.WaitLockStatus("LOCKED", a);

                (a, b) = (ann.Mark, bob.Mark);
                // A supervisor takes over a manual lock held by another session, and both players
                // are told the supervisor's name.
                ann.Send(Command(Gate, "ManualLock", "Sue", supervisor: true));
                Assert.Equal("Sue Lee", ann.WaitLockStatus("YOU_OWN_MANUAL_LOCK", a));
                Assert.Equal("Sue Lee", bob.WaitLockStatus("LOCKED", b));

                journal = f.JournalMark();
                b = bob.Mark;
                bob.Send(Command(Gate, "GoToPreset", "Bob", new[] { P("PresetNumber", 2) }));
                bob.WaitLockStatus("LOCKED", b);
                // Once the lock is taken over, the other session's commands write nothing to the
                // journal.
                Assert.Empty(f.Journal(journal));
            }
        }

        [Fact]
        public void Job06_Snapshot_IsAnsweredWithThePicture()
        {
            using (var p = new Player(f))
            {
                // Works without watching the camera first; the reply carries a base64 picture that
                // must be 480 pixels wide.
                p.Send(new { CameraId = Gate, UserID = 7, Type = "Snapshot" });
                using (var picture = Picture(p.WaitFor("Snapshot").Data)) Assert.Equal(480, picture.Width);
            }
        }

        [Fact]
        public void Job07_Bookmarks_CreateDeleteAndUpdateReachTheCameraWithProtectionAndAreAnswered()
        {
            using (var p = new Player(f))
            {
                var at = DateTime.Now.AddMinutes(-10);
                // Dropping the fraction of a second makes the local text and the UTC journal text
                // agree, e.g. 10:15:42.731 becomes 10:15:42.
                at = at.AddTicks(-(at.Ticks % TimeSpan.TicksPerSecond));
                string Local(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // The journal writes UTC with milliseconds and a Z, while commands send local time
                // without a fraction.
                string Utc(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                // Fresh names on each run keep bookmarks from earlier runs from matching.
                var (name, renamed) = ("bm-" + Guid.NewGuid().ToString("N"), "bm-" + Guid.NewGuid().ToString("N"));
                var (from, to) = (at.AddMinutes(-1), at.AddMinutes(1));
                // Every message asks for protection from one minute before to one minute after the
                // bookmark, kept for 3 days.
                object Bookmark(string operation, string bookmarkName, string date, object old = null) => new
                {
                    CameraId = Lobby, UserID = 7, BookmarkOperation = operation, BookmarkName = bookmarkName, BookmarkDate = date,
                    IsProtected = true, StartDateProtection = Local(from), EndDateProtection = Local(to), ProtectionDays = 3, OldBookmarkInfo = old,
                };

                var journal = f.JournalMark();
                var mark = p.Mark;
                p.Send(Bookmark("Create", name, Local(at)));
                var created = p.WaitFor("Bookmark", mark: mark).Data;
                // The Bookmark reply is an array: item 0 must not be "nodata", and item 1 holds
                // the picture.
                Assert.NotEqual("nodata", (string)created[0]);
                using (var picture = Picture(created[1])) Assert.Equal(480, picture.Width);
                f.WaitJournal($"BOOKMARK_ADD {Lobby} {Utc(at)} {name}", journal);
                f.WaitJournal($"PROTECTION_ADD {Lobby} {Utc(from)} {Utc(to)} 3", journal);

                journal = f.JournalMark();
                mark = p.Mark;
                // OldBookmarkInfo identifies the bookmark to replace; the update is journalled as
                // a delete of the old one and an add of the new.
                p.Send(Bookmark("Update", renamed, Local(at.AddSeconds(30)), new { BookmarkName = name, BookmarkDate = Local(at) }));
                var updated = p.WaitFor("UpdateBookmark", mark: mark).Data;
                Assert.True((bool)updated[0]);
                Assert.Equal(Local(at.AddSeconds(30)), (string)updated[3]);
                f.WaitJournal($"BOOKMARK_DELETE {Lobby} {Utc(at)}", journal);
                f.WaitJournal($"BOOKMARK_ADD {Lobby} {Utc(at.AddSeconds(30))} {renamed}", journal);

                // No video before the archive starts: the update fails and the bookmark is put back.
                journal = f.JournalMark();
                mark = p.Mark;
                // The bookmark to replace is the renamed one, 30 s later.
                p.Send(Bookmark("Update", name, "2019-06-01 10:00:00", new { BookmarkName = renamed, BookmarkDate = Local(at.AddSeconds(30)) }));
                Assert.False((bool)p.WaitFor("UpdateBookmark", mark: mark).Data[0]);
                var deleted = f.WaitJournal($"BOOKMARK_DELETE {Lobby} {Utc(at.AddSeconds(30))}", journal);
                // A re-add of the renamed bookmark after the delete line shows that the bookmark
                // was put back.
                Assert.Contains(f.Journal(journal).SkipWhile(l => l != deleted), l => l.EndsWith($"BOOKMARK_ADD {Lobby} {Utc(at.AddSeconds(30))} {renamed}"));

                journal = f.JournalMark();
                mark = p.Mark;
                p.Send(Bookmark("Delete", renamed, Local(at.AddSeconds(30))));
                Assert.True((bool)p.WaitFor("DeleteBookmark", mark: mark).Data);
                // Deleting removes the protection window as well as the bookmark.
                f.WaitJournal($"PROTECTION_REMOVE {Lobby} {Utc(from)} {Utc(to)}", journal);
                f.WaitJournal($"BOOKMARK_DELETE {Lobby} {Utc(at.AddSeconds(30))}", journal);

                journal = f.JournalMark();
                mark = p.Mark;
                p.Send(Bookmark("Create", name, "not a date"));
                // With an unparsable date, Create answers ["nodata", ""], and the Delete and
                // Update below answer false.
                Assert.Equal(new[] { "nodata", "" }, p.WaitFor("Bookmark", mark: mark).Data.Select(x => (string)x));
                p.Send(Bookmark("Delete", name, "not a date"));
                Assert.False((bool)p.WaitFor("DeleteBookmark", mark: mark).Data);
                p.Send(Bookmark("Update", name, Local(at), new { BookmarkName = name, BookmarkDate = "not a date" }));
                Assert.False((bool)p.WaitFor("UpdateBookmark", mark: mark).Data[0]);
                // None of the three bad-date commands may reach the camera.
                Assert.Empty(f.Journal(journal));
            }
        }

        [Fact]
        public void Job08_Rest_EchoesAndAcceptsAValidUserAndFileName()
        {
            // The file exists beforehand, so user 42 and "clip" point at real media.
            Directory.CreateDirectory(Path.Combine(f.Folder, "Downloads", "42"));
            File.WriteAllText(Path.Combine(f.Folder, "Downloads", "42", "clip.mp4"), "video");
            // Get returns the status line and the body, and the body is a JSON string.
            Assert.Equal(("HTTP/1.1 200 OK", "\"echo\""), Get(8098, "/echo"));
            Assert.Equal("\"OK\"", Get(8098, "/video/delete/42/clip").Body);
            Assert.Equal("\"OK\"", Get(8098, "/video/stop/42/clip").Body);
            Assert.Equal("\"OK\"", Get(8098, "/video/download/42/clip").Body);
        }

        [Fact]
        public void Rule_TheControllerRefusesABadUserOrFileName()
        {
            // The user 0 folder holds a real file, so the refusal can come only from the user id
            // itself.
            Directory.CreateDirectory(Path.Combine(f.Folder, "Downloads", "0"));
            File.WriteAllText(Path.Combine(f.Folder, "Downloads", "0", "clip.mp4"), "video");
            foreach (var action in new[] { "delete", "stop", "download" })
            {
                // %2F arrives as a slash, so the file name becomes "../clip"; all three actions
                // answer with the same "No media deleted" text.
                Assert.Equal("\"FileName not valid. FileName: '../clip'. No media deleted.\"", Get(8098, $"/video/{action}/42/..%2Fclip").Body);
                Assert.Equal("\"UserID not valid. UserID: '0'. No media deleted.\"", Get(8098, $"/video/{action}/0/clip").Body);
            }

            // A valid user and name with no file behind them gets a not-found answer.
            Assert.Equal("\"Error. File not found\"", Get(8098, "/video/download/42/missing").Body);
        }

        [Fact]
        public void Job09_Logoff_EveryPlayerIsToldAndTheServiceLogsOnAgainWhenTheServerIsBack()
        {
            using (var watcher = Watching(f, Lobby))
            using (var idle = new Player(f))
            {
                // Logons are counted first, so the later wait needs a new one.
                var logons = f.LogCount(m => m == "admin has logged on to SC-TEST");
                var logs = f.Logs().Count;
                try
                {
                    f.SetServerRunning(false);
                    watcher.WaitFor("Error", d => (string)d == "ConnectionInterrupted");
                    // Every connected player is told, even one that watches no camera.
                    idle.WaitFor("Error", d => (string)d == "ConnectionInterrupted");
                    f.WaitLog(m => m == "Logged off from server", logs);
                    f.WaitLog(m => m.EndsWith("the server is not running"), logs);
                }
                finally
                {
                    // Runs even when an assertion fails, so later tests never start with the
                    // server stopped.
                    f.SetServerRunning(true);
                }

                // The retry may take up to 15000 ms; the watcher's video then has to resume.
                Eventually(() => f.LogCount(m => m == "admin has logged on to SC-TEST") > logons, "the logon", 15000);
                watcher.WaitFor("Video", mark: watcher.Mark);

                // A drop within GenetecServerReconnectInterval of the logon is retried as well.
                logons = f.LogCount(m => m == "admin has logged on to SC-TEST");
                logs = f.Logs().Count;
                // The server drops again right after the logon, and a new logon must still follow.
                f.SetServerRunning(false);
                f.WaitLog(m => m == "Logged off from server", logs);
                f.SetServerRunning(true);
                Eventually(() => f.LogCount(m => m == "admin has logged on to SC-TEST") > logons, "the logon after a quick drop", 15000);
            }
        }
    }
}
