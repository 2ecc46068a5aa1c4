using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Media.Ptz;
using Genetec.Sdk.Queries;
using GenetecVideoManager.DataModel;
using GenetecVideoManager.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GenetecVideoManager.Managers
{
    /// <summary>
    /// Wraps PTZ control for a single camera, shared by the viewer sessions that reference it.
    /// Every command first checks the camera's capabilities and then swallows and logs exceptions,
    /// so one camera's failure cannot stop the service.
    /// </summary>
    public class PtzCoordsProvider
    {
        private Engine sdkEngine;
        public Guid CameraGuid { get; private set; }
        private PtzCoordinatesManager ptzCoordinatesManager;
        /// <summary>
        /// Session ids are kept unique. All changes go through sessionLock, but reads of this list
        /// from outside are not locked.
        /// </summary>
        public List<string> SessionIDs { get; private set; } = new List<string>();
        public Camera Camera { get; set; }
        /// <summary>
        /// Guards SessionIDs and the creation of the PTZ manager. The Camera property is set outside
        /// this lock.
        /// </summary>
        object sessionLock = new object();

        public PtzCoordsProvider(Engine sdkEngine, Guid cameraGuid)
        {
            this.sdkEngine = sdkEngine;
            this.CameraGuid = cameraGuid;
        }

        /// <summary>
        /// Adding a new session also makes sure the PTZ manager exists. A duplicate id is ignored
        /// and does not trigger initialization again.
        /// </summary>
        public void AddSession(string sessionID)
        {
            lock (sessionLock)
            {
                if (!SessionIDs.Contains(sessionID))
                {
                    SessionIDs.Add(sessionID);
                    // Runs while holding sessionLock, so two sessions added at the same time
                    // cannot both create a manager through this path.
                    InitPtzCoordinatesManager();
                }
            }
        }

        /// <summary>
        /// Removing an unknown id does nothing. The PTZ manager is kept even when the last session
        /// leaves.
        /// </summary>
        public void RemoveSession(string sessionID)
        {
            lock (sessionLock)
            {
                if (SessionIDs.Contains(sessionID))
                {
                    SessionIDs.Remove(sessionID);
                }
            }
        }

        /// <summary>
        /// Clears the sessions only and leaves the manager and cached camera in place.
        /// </summary>
        public void RemoveAllSessions()
        {
            lock (sessionLock)
            {
                SessionIDs.Clear();
            }
        }

        public void Up(int speed)
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.Tilt))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "Up", CameraGuid));
                // The two numeric arguments are passed as they are to ControlPtz. Here speed goes
                // in the second argument.
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.Tilt, 0, speed);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "Up", CameraGuid), null, ex);
            }
        }

        public void Down(int speed)
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.Tilt))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "Down", CameraGuid));
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.Tilt, 0, speed);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "Down", CameraGuid), null, ex);
            }
        }

        public void Left(int speed)
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.Tilt))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "Left", CameraGuid));
                // Here speed goes in the first argument, with 0 as the second.
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.Tilt, speed, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "Left", CameraGuid), null, ex);
            }
        }

        public void Right(int speed)
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.Tilt))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "Right", CameraGuid));
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.Tilt, speed, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "Right", CameraGuid), null, ex);
            }
        }

        public void StopPanTilt()
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.TiltStop))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "StopPanTilt", CameraGuid));
                // The stop commands take no values, so both arguments are 0.
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.TiltStop, 0, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "StopPanTilt", CameraGuid), null, ex);
            }
        }

        public void ZoomIn(int speed)
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.Zoom))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "ZoomIn", CameraGuid));
                // Zoom uses the first argument as the direction: 0 here, and 1 in ZoomOut. The
                // speed goes in the second argument.
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.Zoom, 0, speed);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "ZoomIn", CameraGuid), null, ex);
            }
        }

        public void ZoomOut(int speed)
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.Zoom))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "ZoomOut", CameraGuid));
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.Zoom, 1, speed);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "ZoomOut", CameraGuid), null, ex);
            }
        }

        public void StopZoom()
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.ZoomStop))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "StopZoom", CameraGuid));
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.ZoomStop, 0, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "StopZoom", CameraGuid), null, ex);
            }
        }

        public void CloseIris()
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.Iris))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "CloseIris", CameraGuid));
                // Iris uses the first argument: 1 here, and 0 in OpenIris. No speed is sent.
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.Iris, 1, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "CloseIris", CameraGuid), null, ex);
            }
        }

        public void OpenIris()
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.Iris))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "OpenIris", CameraGuid));
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.Iris, 0, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "OpenIris", CameraGuid), null, ex);
            }
        }

        public void AutoFocus()
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.FocusAuto))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "AutoFocus", CameraGuid));
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.FocusAuto, 1, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "AutoFocus", CameraGuid), null, ex);
            }
        }

        public void NearFocus()
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.Focus))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "NearFocus", CameraGuid));
                // Focus uses the first argument as the direction: 0 for near, and 1 in FarFocus.
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.Focus, 0, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "NearFocus", CameraGuid), null, ex);
            }
        }

        public void FarFocus()
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.Focus))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "FarFocus", CameraGuid));
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.Focus, 1, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "FarFocus", CameraGuid), null, ex);
            }
        }

        public void GoToPreset(int presetNumber)
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.GoToPreset))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\" and presetNumber \"{2}\"", "GoToPreset", CameraGuid, presetNumber));
                // The preset number is passed unchecked. Numbering follows the camera's
                // PresetBase, as listed by GetPresets.
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.GoToPreset, presetNumber, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\" and presetNumber \"{2}\"", "GoToPreset", CameraGuid, presetNumber), null, ex);
            }
        }

        public void StartPresetTour(int presetTourNumber)
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.GoToPresetTour))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\" and presetTourNumber \"{2}\"", "StartPresetTour", CameraGuid, presetTourNumber));
                // The tour number is passed unchecked. Numbering follows PresetTourBase, as listed
                // by GetPresetTours.
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.GoToPresetTour, presetTourNumber, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\" and presetTourNumber \"{2}\"", "StartPresetTour", CameraGuid, presetTourNumber), null, ex);
            }
        }

        public void StopPresetTour()
        {
            try
            {
                if (!CheckSupportedCommand(PtzCommandType.GoToPresetTourStop))
                {
                    return;
                }
                Logger.Instance.Info(string.Format("Send command \"{0}\" for camera \"{1}\"", "StopPresetTour", CameraGuid));
                GetPtzCoordinatesManager().ControlPtz(PtzCommandType.GoToPresetTourStop, 0, 0);
            }
            catch (Exception ex)
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on command \"{0}\" for camera \"{1}\"", "StopPresetTour", CameraGuid), null, ex);
            }
        }

        /// <summary>
        /// Intentionally empty: this box has no wiper or auto-iris logic, so these calls do nothing
        /// and log nothing.
        /// </summary>
        public void StartWiper()
        {/* logica non presente nella box */
        }

        public void StopWiper()
        {  /* logica non presente nella box */ }

        public void AutoIris()
        { /* logica non presente nella box */ }

        public List<IdName> GetPresets()
        {
            List<IdName> presets = new List<IdName>();
            try
            {
                int maxCount = (GetCamera()?.PtzCapabilities?.PresetBase ?? 1) + (GetCamera()?.PtzCapabilities?.NumberOfPresets ?? 0);

                // NumberOfPresets ids run from PresetBase. For example, a base of 1 with 8 presets
                // gives ids 1 to 8, and a base of 0 gives ids 0 to 7. A missing camera or
                // capability set gives a count of 0, so the list comes back empty.
                for (int id = GetCamera()?.PtzCapabilities?.PresetBase ?? 1; id < maxCount; id++)
                {
                    // The name comes from the camera for each id. It may be null when no camera is
                    // available, and the entry is still added.
                    string name = GetCamera()?.GetPtzPresetName(id);
                    presets.Add(new IdName { Id = id, Name = name });
                }
            }
            catch
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on read Presets for camera \"{0}\"", CameraGuid));
            }
            return presets;
        }

        public List<IdName> GetPresetTours()
        {
            List<IdName> presetTours = new List<IdName>();

            try
            {
                int maxCount = (GetCamera()?.PtzCapabilities?.PresetTourBase ?? 0) + (GetCamera()?.PtzCapabilities?.NumberOfPresetTours ?? 0);

                // NumberOfPresetTours ids run from PresetTourBase. For example, a base of 0 with 4
                // tours gives ids 0 to 3 and a base of 1 gives ids 1 to 4, each named "Tour number N".
                for (int id = GetCamera()?.PtzCapabilities?.PresetTourBase ?? 0; id < maxCount; id++)
                {
                    string name = string.Format("Tour number {0}", id);
                    presetTours.Add(new IdName { Id = id, Name = name });
                }
            }
            catch
            {
                // Un problema durante il comando non deve essere bloccante e non deve far frammare il progetto tutto
                Logger.Instance.Warning(string.Format("Error on read PresetTours for camera \"{0}\"", CameraGuid));
            }
            return presetTours;
        }

        /// <summary>
        /// Returns the cached camera. It fetches the camera again from the engine when there is no
        /// cached camera or the cached one is disposed, for example after a disconnect from the
        /// server. Returns null when the engine does not resolve the Guid, and every caller must
        /// handle that null.
        /// </summary>
        private Camera GetCamera()
        {
            // recupera la telecamera nel caso in cui l'oggetto sia null oppure la connessione sia stata rimossa
            // la connessione viene presa automaticamente dall'engine, in caso di disconnessione dal server l'oggetto camera viene settato come disposed
            if (Camera == null || Camera.IsDisposed)
            {
                // Riprende la camera genetec
                Camera = (Camera)sdkEngine.GetEntity(CameraGuid);
                if (Camera == null)
                {
                    Logger.Instance.Warning(string.Format("Unable to retrieve camera \"{0}\"", CameraGuid));
                    return null;
                }
            }
            return Camera;
        }

        /// <summary>
        /// Lazily initializes the manager on first use. This can still return null when
        /// initialization failed; ControlPtz on that null throws, and each command's catch turns
        /// that into a warning.
        /// </summary>
        private PtzCoordinatesManager GetPtzCoordinatesManager()
        {
            lock (sessionLock)
            {
                if (ptzCoordinatesManager == null)
                {
                    InitPtzCoordinatesManager();
                }
                return ptzCoordinatesManager;
            }
        }

        /// <summary>
        /// Gate used by every PTZ command. It returns false when the camera cannot be resolved,
        /// when it has no PtzCapabilities, or when the capability set lacks this command type. Only
        /// the last two cases log the command name here. The caller then returns silently, so an
        /// unsupported command is a no-op, not an error.
        /// </summary>
        private bool CheckSupportedCommand(PtzCommandType ptzCommandType)
        {
            Camera camera = GetCamera();
            if (camera == null)
            {
                return false;
            }
            if (camera.PtzCapabilities != null && camera.PtzCapabilities.IsSupportedCommand(ptzCommandType))
            {
                // caso normale, ovvero la camera connessa supporta il comando
                return true;
            }

            Logger.Instance.Warning("Command \"{0}\" not available for camera \"{1}\"", null, null, ptzCommandType.ToString(), CameraGuid);
            return false;
        }
        
        /// <summary>
        /// Creates the SDK PTZ manager at most once per provider. If construction or Initialize
        /// throws, the field is reset to null, so the next session or command tries again instead
        /// of keeping a half-initialized manager. Failures are only logged, never rethrown.
        /// </summary>
        private void InitPtzCoordinatesManager()
        {
            try
            {
                if (ptzCoordinatesManager != null)
                {
                    return;
                }
                Logger.Instance.Debug(string.Format("Initialize PtzCoordinatesManager on camera \"{0}\"", CameraGuid));
                ptzCoordinatesManager = new PtzCoordinatesManager();
                // Initialize must run before any ControlPtz call. GetPtzCoordinatesManager relies
                // on this method to leave either a ready manager or null.
                ptzCoordinatesManager.Initialize(sdkEngine, CameraGuid);
                // refresh camera
                GetCamera();
            }
            catch (Exception err)
            {
                Logger.Instance.Warning(string.Format("PtzCoordinatesManager not initialized on camera \"{0}\"", CameraGuid), null, err);
                ptzCoordinatesManager = null;
            }
        }

    }
}
