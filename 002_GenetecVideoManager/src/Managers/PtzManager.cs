/*
 * Shares one PtzCoordsProvider per camera Guid among the websocket sessions that watch it.
 * AddSession first detaches the session from whatever provider it was on, then reuses or creates
 * the camera's provider and registers the session there. RemovePtzCoordsProvider detaches a
 * session and drops every provider left with no sessions. Every read or change of the dictionary,
 * and every session add or remove done here, happens under providersLock, so a provider's session
 * list and its presence in the dictionary change together.
 */
using Genetec.Sdk;
using GenetecVideoManager.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GenetecVideoManager.Managers
{
    /// <summary>
    /// Keeps one PtzCoordsProvider per camera, shared by the websocket sessions that watch it. A
    /// provider is dropped when its last session leaves.
    /// </summary>
    public class PtzManager
    {
        private readonly Engine sdkEngine;
        private readonly Dictionary<Guid, PtzCoordsProvider> providers = new Dictionary<Guid, PtzCoordsProvider>();
        private readonly object providersLock = new object();

        public PtzManager(Engine sdkEngine)
        {
            this.sdkEngine = sdkEngine;
        }

        /// <summary>
        /// A session watches one camera at a time, so it leaves the provider of its previous camera.
        /// </summary>
        public PtzCoordsProvider AddSession(Guid cameraGuid, string sessionId)
        {
            lock (providersLock)
            {
                // Monitor locks are re-entrant, so this nested lock on providersLock does not
                // deadlock. If the session was the only one on this same camera, its provider is
                // dropped here and a new one is built below, so a repeated request gets a fresh
                // provider.
                RemovePtzCoordsProvider(sessionId);

                if (!providers.TryGetValue(cameraGuid, out PtzCoordsProvider provider))
                {
                    provider = new PtzCoordsProvider(sdkEngine, cameraGuid);
                    providers.Add(cameraGuid, provider);
                }

                provider.AddSession(sessionId);
                return provider;
            }
        }

        /// <summary>
        /// Gives null when no session currently watches the camera.
        /// </summary>
        public PtzCoordsProvider GetPtzCoordsProvider(Guid cameraGuid)
        {
            lock (providersLock)
            {
                providers.TryGetValue(cameraGuid, out PtzCoordsProvider provider);
                return provider;
            }
        }

        public void RemovePtzCoordsProvider(string sessionId)
        {
            lock (providersLock)
            {
                // ToList takes a snapshot because providers.Remove below changes the dictionary,
                // and changing it would make enumerating its live Values throw.
                foreach (var provider in providers.Values.Where(x => x.SessionIDs.Contains(sessionId)).ToList())
                {
                    provider.RemoveSession(sessionId);
                    if (provider.SessionIDs.Count == 0)
                    {
                        providers.Remove(provider.CameraGuid);
                    }
                }
            }
        }

        public void LogPtzCount()
        {
            lock (providersLock)
            {
                Logger.Instance.Debug("Ptz providers: {0}", null, null, providers.Count);
            }
        }

        public void LogPtzSessionCount()
        {
            lock (providersLock)
            {
                foreach (var provider in providers.Values)
                {
                    Logger.Instance.Debug("Camera {0}: {1} ptz sessions", null, null, provider.CameraGuid, provider.SessionIDs.Count);
                }
            }
        }
    }
}
