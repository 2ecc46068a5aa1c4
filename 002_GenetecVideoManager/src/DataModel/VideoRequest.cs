/*
 * Defines a camera request that also asks for a specific frame type.
 */
namespace GenetecVideoManager.DataModel
{
  public class VideoRequest : BaseRequest
  {
    public FrameType FrameType { get; set; }
  }
}
