// Part of the stand-in for the Genetec Security Center SDK: PTZ control. Replaces
// Genetec.Sdk.Media.Ptz; commands are written to the journal.
using System;
using System.Globalization;

namespace Genetec.Sdk.Media.Ptz;

public class PtzCoordinatesManager
{
  Engine engine;
  Guid camera;

  // Binds to a camera of the directory; throws when the camera is unknown.
  public void Initialize(Engine engine, Guid cameraGuid)
  {
    if (engine == null) throw new ArgumentNullException(nameof(engine));
    if (engine.Data?.FindCamera(cameraGuid) == null)
      throw new ArgumentException("Camera " + cameraGuid + " is not in the directory.", nameof(cameraGuid));
    this.engine = engine;
    camera = cameraGuid;
  }

  public void ControlPtz(PtzCommandType command, int arg1, int arg2)
  {
    if (engine == null) throw new InvalidOperationException("PtzCoordinatesManager is not initialized.");
    engine.EnsureConnected();
    Journal.Write(engine.Directory, "PTZ", camera,
      command + " " + arg1.ToString(CultureInfo.InvariantCulture) + " " + arg2.ToString(CultureInfo.InvariantCulture));
  }
}
