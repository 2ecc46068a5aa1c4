/*
 * Defines a camera bookmark request: its name, the operation, a protection window or day count,
 * and the previous bookmark's values as a nested command.
 */
namespace GenetecVideoManager.DataModel
{
  public class BookmarkCommand : BaseRequest
  {
    public string BookmarkName { get; set; }    
    public BookmarkOperationEnum BookmarkOperation { get; set; }    
    public bool IsProtected { get; set; }    
    public string BookmarkDate { get; set; }     
    public string StartDateProtection { get; set; }    
    public string EndDateProtection { get; set; }
    public int ProtectionDays { get; set; }
    public BookmarkCommand OldBookmarkInfo { get; set; }
  }
}
