/*
 * Defines a simple pairing of an integer id with a name.
 */
namespace GenetecVideoManager.DataModel
{
  public class IdName
  {
    public int Id { get; set; }
    public string Name { get; set; }
  }
}
