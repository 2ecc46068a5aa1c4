/*
 * Defines a named integer value that is passed with a player command.
 */
namespace GenetecVideoManager.DataModel
{
  public class CommandParameter
  {
    public string Key { get; set; }
    public int Value { get; set; }
  }
}
