/*
 * Wraps one client WebSocket session and sends JSON-serialized PlayerMessage objects over it. When
 * the socket is missing or closed, nothing is sent.
 */
using log4net.Appender;
using Newtonsoft.Json;
using GenetecVideoManager.DataModel;
using SuperWebSocket;
using System;
using GenetecVideoManager.Utility;

namespace GenetecVideoManager.Services
{
  public class GenetecSocketBase
  {

    public WebSocketSession Socket { get; set; }


    /// <summary>
    /// Returns without sending when the socket is null or closed; send failures are logged and
    /// never thrown to the caller.
    /// </summary>
    public void SendMessage(PlayerMessageType type, object data)
    {
      try
      {
        if (!IsConnected())
        {
          Logger.Instance.Debug($"SendMessage - Socket is null or not connected. No message forwarded. TypeMessage: {type.ToString()}");
          return; //No message forwarded
        }


        string serializedMessage = JsonConvert.SerializeObject(new PlayerMessage() { Type = type, Data = data });
        Socket.Send(serializedMessage);
      }
      catch (Exception ex)
      {
        Logger.Instance.Warning($"SendMessage - Send message failed. TypeMessage: {type.ToString()}", null, ex);
      }

    }

    public bool IsConnected()
    {
      return Socket != null && Socket.Connected;
    }
  }
}
