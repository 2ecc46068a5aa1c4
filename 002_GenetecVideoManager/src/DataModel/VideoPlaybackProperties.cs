/*
 * Holds playback settings for one camera. All times default to the current UTC time at
 * construction and speed defaults to 1.0; LastFrameTimeUtc stays null until it is set.
 */
using System;

namespace GenetecVideoManager.DataModel
{
    public class VideoPlaybackProperties
    {
        public Guid CameraGuid { get; set; }
        public DateTime LoopStartTimeUtc { get; set; } = DateTime.UtcNow;
        public DateTime LoopEndTimeUtc { get; set; } = DateTime.UtcNow;
        public DateTime StartTimeVideoUtc { get; set; } = DateTime.UtcNow;
        public float Speed { get; set; } = 1.0F;
        public DateTime? LastFrameTimeUtc { get; set; }
    }
}
