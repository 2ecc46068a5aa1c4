/*
 * Defines a named string value that is passed with a player command.
 */
namespace GenetecVideoManager.DataModel
{
  public class CommandStringParameter
  {
    public string Key { get; set; }
    public string Value { get; set; }
  }
}
