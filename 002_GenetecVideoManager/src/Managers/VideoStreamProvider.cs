using Genetec.Sdk;
using Genetec.Sdk.Media;
using GenetecVideoManager.DataModel;
using GenetecVideoManager.Services;
using SuperWebSocket;
using System;

namespace GenetecVideoManager.Managers
{
    /// <summary>
    /// Streams one camera to one websocket session. Every frame of the camera's video source goes
    /// out as a Video message when live and as a PlaybackVideo message when playing back recorded
    /// video; the playback commands act only while the stream is a playback.
    /// </summary>
    public class VideoStreamProvider : GenetecSocketBase, IDisposable
    {
        private readonly AudioVideoSourceFilter videoSource;

        public Guid CameraGuid { get; private set; }

        /// <summary>
        /// Null while the stream is live.
        /// </summary>
        public VideoPlaybackProperties PlaybackProperties { get; private set; }

        public VideoStreamProvider(Engine sdkEngine, WebSocketSession session, Guid cameraGuid)
        {
            Socket = session;
            CameraGuid = cameraGuid;
            videoSource = new AudioVideoSourceFilter(sdkEngine, cameraGuid);
            videoSource.FrameReceived += OnFrameReceived;
        }

        public void StartLive()
        {
            PlaybackProperties = null;
            videoSource.StartLive();
        }

        public void StartPlayback(DateTime startTimeUtc)
        {
            PlaybackProperties = new VideoPlaybackProperties { CameraGuid = CameraGuid, StartTimeVideoUtc = startTimeUtc };
            videoSource.StartPlayback(startTimeUtc);
        }

        public void Seek(DateTime timeUtc)
        {
            if (PlaybackProperties != null)
            {
                videoSource.Seek(timeUtc);
            }
        }

        /// <summary>
        /// Moves from the last frame sent, for example one minute back or forward.
        /// </summary>
        public void SeekBy(TimeSpan offset)
        {
            Seek((PlaybackProperties?.LastFrameTimeUtc ?? videoSource.CurrentTimeUtc) + offset);
        }

        public void Start()
        {
            if (PlaybackProperties != null)
            {
                videoSource.Resume();
            }
        }

        public void Pause()
        {
            if (PlaybackProperties != null)
            {
                videoSource.Pause();
            }
        }

        public void Stop()
        {
            if (PlaybackProperties != null)
            {
                videoSource.Stop();
            }
        }

        public void SetSpeed(float speed)
        {
            if (PlaybackProperties != null)
            {
                PlaybackProperties.Speed = speed;
                videoSource.SetSpeed(speed);
            }
        }

        public void StepFrame(bool forward)
        {
            if (PlaybackProperties != null)
            {
                videoSource.StepFrame(forward);
            }
        }

        public void Dispose()
        {
            videoSource.FrameReceived -= OnFrameReceived;
            videoSource.Dispose();
        }

        private void OnFrameReceived(object sender, FrameReceivedEventArgs e)
        {
            var playbackProperties = PlaybackProperties;
            if (playbackProperties != null)
            {
                playbackProperties.LastFrameTimeUtc = e.FrameTimeUtc;
            }

            SendMessage(e.IsPlayback ? PlayerMessageType.PlaybackVideo : PlayerMessageType.Video, new FrameData
            {
                Type = FrameType.Jpeg,
                Data = Convert.ToBase64String(e.Jpeg),
                FrameTime = e.FrameTimeUtc.ToString("o")
            });
        }
    }
}
