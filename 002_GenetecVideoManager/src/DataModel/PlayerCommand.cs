/*
 * Defines a player command for a camera, with its int, date and string parameters keyed by name,
 * the caller's identity and supervisor flag, and a free-form payload.
 */
using System.Collections.Generic;

namespace GenetecVideoManager.DataModel
{
  public class PlayerCommand: BaseRequest
  {    
    public CommandType Type { get; set; }
    public List<CommandParameter> Parameters { get; set; }
    public List<CommandDatesParameter> DatesParameters { get; set; }
    public List<CommandStringParameter> StringParameters { get; set; }

    public string FirstName { get; set; }
    public string LastName { get; set; }
    public bool IsSupervisor { get; set; }
    public object Data { get; set; }
  }
}
