/*
 * Holds one VideoStreamProvider per websocket session ID, so two sessions on the same camera each
 * have their own stream, unlike the per-camera sharing in PtzManager. StartLive and StartPlayback
 * both go through AddVideoStreamProvider, which disposes the session's previous provider before
 * storing a new one, and then they start the returned provider. Providers are disposed only
 * through RemoveVideoStreamProvider.
 */
using Genetec.Sdk;
using GenetecVideoManager.Utility;
using SuperWebSocket;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GenetecVideoManager.Managers
{
    /// <summary>
    /// Keeps the video stream of each websocket session. A session watches one camera at a time,
    /// so a new live or playback request replaces the session's previous stream.
    /// </summary>
    public class VideoStreamManager
    {
        private readonly Engine sdkEngine;
        private readonly Dictionary<string, VideoStreamProvider> providers = new Dictionary<string, VideoStreamProvider>();
        private readonly object providersLock = new object();

        public VideoStreamManager(Engine sdkEngine)
        {
            this.sdkEngine = sdkEngine;
        }

        public void StartLive(WebSocketSession session, Guid cameraGuid)
        {
            // StartLive is called after AddVideoStreamProvider has released providersLock, so
            // starting the stream never holds the lock.
            AddVideoStreamProvider(session, cameraGuid).StartLive();
        }

        public void StartPlayback(WebSocketSession session, Guid cameraGuid, DateTime startTimeUtc)
        {
            AddVideoStreamProvider(session, cameraGuid).StartPlayback(startTimeUtc);
        }

        public VideoStreamProvider GetVideoStreamProvider(string sessionId)
        {
            lock (providersLock)
            {
                providers.TryGetValue(sessionId, out VideoStreamProvider provider);
                return provider;
            }
        }

        public void RemoveVideoStreamProvider(string sessionId)
        {
            lock (providersLock)
            {
                if (providers.TryGetValue(sessionId, out VideoStreamProvider provider))
                {
                    // The entry is removed before Dispose, so even if Dispose throws, the session
                    // no longer maps to that provider.
                    providers.Remove(sessionId);
                    provider.Dispose();
                }
            }
        }

        public void LogVideoCount()
        {
            lock (providersLock)
            {
                Logger.Instance.Debug("Video stream providers: {0}", null, null, providers.Count);
            }
        }

        public void LogVideoSessionCount()
        {
            lock (providersLock)
            {
                // Sessions are grouped by their provider's camera: with two sessions on camera A
                // and one on camera B, this logs A: 2 and B: 1.
                foreach (var camera in providers.Values.GroupBy(x => x.CameraGuid))
                {
                    Logger.Instance.Debug("Camera {0}: {1} video sessions", null, null, camera.Key, camera.Count());
                }
            }
        }

        private VideoStreamProvider AddVideoStreamProvider(WebSocketSession session, Guid cameraGuid)
        {
            lock (providersLock)
            {
                // This is a re-entrant lock, as in PtzManager. The old stream is disposed even
                // when the new request is for the same camera, and this also keeps Add below from
                // meeting a duplicate key.
                RemoveVideoStreamProvider(session.SessionID);

                var provider = new VideoStreamProvider(sdkEngine, session, cameraGuid);
                providers.Add(session.SessionID, provider);
                return provider;
            }
        }
    }
}
