/*
 * Defines a named date value that is passed with a player command.
 */
using System;

namespace GenetecVideoManager.DataModel
{
  public class CommandDatesParameter
  {
    public string Key { get; set; }
    public DateTime Value { get; set; }
  }
}
