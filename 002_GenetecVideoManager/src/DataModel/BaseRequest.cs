/*
 * Defines the camera and user identifiers shared by request types.
 */
namespace GenetecVideoManager.DataModel
{
  public class BaseRequest
  {
    public string CameraId { get; set; }
    public int UserID { get; set; }
  }
}
