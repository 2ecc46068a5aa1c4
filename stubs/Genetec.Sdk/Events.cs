// Part of the stand-in for the Genetec Security Center SDK: alarm and event arguments. Replaces
// Genetec.Sdk.Events; raised by the engine for what the directory file lists.
using System;

namespace Genetec.Sdk.Events;

public class AlarmTriggeredEventArgs : EventArgs
{
  public Guid AlarmGuid { get; internal set; }
  public string TriggerEvent { get; internal set; }
}

public class EventReceivedEventArgs : EventArgs
{
  public EventType EventType { get; internal set; }
  public object Event { get; internal set; }
  public Guid SourceGuid { get; internal set; }
  public Guid GroupId { get; internal set; }
}
