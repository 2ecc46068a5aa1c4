/*
 * Tracks who holds the lock on one camera and whether that lock has lapsed. A timed lock lasts ten
 * seconds from LockDatetime and is extended by calling AquireOrRenewLock again, which also
 * restarts the timer whose Elapsed event runs the handler given to SetExpirationHandler. A manual
 * lock holds until ReleaseLock is called and stops the timer. The holder's session and names are
 * kept alongside the lock times.
 */
using Genetec.Sdk.Queries;
using System;
using System.Timers;

namespace GenetecVideoManager.DataModel
{
    public class LockManager
    {
        private const int SECONDS_TO_EXPIRATION = 10;

        /// <summary>
        /// MinValue means the camera has never been locked, so the computed expiry lies in the far
        /// past and IsStillInLock returns false unless ManualLock is set.
        /// </summary>
        public DateTime LockDatetime { get; set; } = DateTime.MinValue;
        public DateTime ExpirationDatetime 
        { 
            get { return LockDatetime.AddSeconds(SECONDS_TO_EXPIRATION); }
        }
        public string UserFirstName { get; set; } = string.Empty;
        public string UserLastName {  get; set; } = string.Empty;
        public bool ManualLock { get; set; }
        public string SessionID { get; set; }
        public Guid CameraId { get; }


        private Timer timerExpiration;

        public LockManager(Guid cameraId)
        {
            CameraId = cameraId;
            this.timerExpiration = new Timer();
        }
        
        public bool IsStillInLock()
        {
            // Example: renewed at time t, a check at t+9s returns true and a check at t+11s
            // returns false; a manual lock returns true at any time.
            if(DateTime.UtcNow < LockDatetime.AddSeconds(SECONDS_TO_EXPIRATION) || ManualLock)
            {
                return true;
            }
            return false;
        }

        public void AquireOrRenewLock(string sessionId, string firstName, string lastName)
        {
            LockDatetime = DateTime.UtcNow;
            SessionID = sessionId;
            UserFirstName = firstName;
            UserLastName = lastName;

            ManualLock = false;

            timerExpiration.Interval = SECONDS_TO_EXPIRATION * 1000; // Convert to milliseconds
            // Stopping before starting restarts the countdown from a full ten seconds.
            // System.Timers.Timer repeats by default, so the handler fires every ten seconds until
            // ReleaseLock or SetManualLock stops it.
            timerExpiration.Stop();
            timerExpiration.Start();
        }

        public void ReleaseLock()
        {
            // The user names are left in place; only the time, session and manual flag are
            // cleared.
            LockDatetime = DateTime.MinValue;
            SessionID = null;
            ManualLock = false;
            timerExpiration.Stop();
        }

        /// <summary>
        /// Each call adds another subscription, so calling it twice runs the handler twice per
        /// tick. The handler receives this LockManager as the sender.
        /// </summary>
        public void SetExpirationHandler(Action<object, EventArgs> onExpirationDatetimeReached)
        {
            timerExpiration.Elapsed += (object sender, ElapsedEventArgs e) => 
            {
                onExpirationDatetimeReached(this, e);
            };
        }

        internal void SetManualLock(string sessionId, string firstName, string lastName)
        {
            ManualLock = true;
            SessionID = sessionId;
            UserFirstName = firstName;
            UserLastName = lastName;
            timerExpiration.Stop();
        }
    }
}
