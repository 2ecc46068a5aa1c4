/*
 * Defines the envelope serialized to JSON for the client: a message type plus any data.
 */
namespace GenetecVideoManager.DataModel
{
  public class PlayerMessage
  {
    public PlayerMessageType Type { get; set; }
    public object Data { get; set; }
  }
}
