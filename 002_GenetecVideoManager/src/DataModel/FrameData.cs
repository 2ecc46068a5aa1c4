/*
 * Defines one frame sent out: its type, its payload as a string, and its time.
 */
using System;

namespace GenetecVideoManager.DataModel
{
  public class FrameData
  {
    public FrameType Type { get; set; }
    public string Data { get; set; }
    public string FrameTime { get; set; }
  }
}
