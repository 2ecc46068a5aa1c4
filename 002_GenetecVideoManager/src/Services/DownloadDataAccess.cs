/*
 * Reads and writes rows of the UI_Downloads table, always restricted to Description 'GenetecVideo'
 * and usually keyed by user id and file name. Each method creates its own DbManager and sends a
 * text query built by interpolation. Every string value is first passed through Escape, and
 * numeric values are inserted as they are. Insert, Update and the deletes return the bool given by
 * ExecuteNonQuery.
 */
using GenetecVideoManager.Utility;
using System.Data;

namespace GenetecVideoManager.Services
{
  public class DownloadDataAccess
  {
    public DownloadDataAccess() { }

    public DataTable Get(int userId, string fileName)
    {
      var dbm = new DbManager();

      dbm.CommandType = CommandType.Text;

      var query = $"select * from [UI_Downloads] where [UserID] = {userId} and [Filename] = '{Escape(fileName)}' and [Description] = 'GenetecVideo'";

      return dbm.ExecuteQuery(query);
    }

    public DataTable Get(int userId)
    {
      var dbm = new DbManager();

      dbm.CommandType = CommandType.Text;

      var query = $"select * from [UI_Downloads] where [UserID] = {userId} and [Description] = 'GenetecVideo'";

      return dbm.ExecuteQuery(query);
    }

    public bool Insert(int userID, string fileName)
    {
      var dbm = new DbManager();

      dbm.CommandType = CommandType.Text;

      // The new DownloadID is the table's highest DownloadID plus one, or 1 when the table is
      // empty. Each row starts at progress 0 with the details text 'Downloading'.
      var query = "INSERT INTO [dbo].[UI_Downloads] ([DownloadID], [Filename], [Description], [CreationTime], [Progress], [StatusID], [UserID], [MimeType], [DownloadUrl], [DownloadDetails]) " +
                    $"VALUES((select ISNULL(Max([DownloadID]), 0) + 1 from [UI_Downloads]), '{Escape(fileName)}', 'GenetecVideo', GETDATE(), 0, 2, {userID}, 'video/mp4', NULL, 'Downloading')";

      return dbm.ExecuteNonQuery(query);
    }

    public bool Update(int userID, string fileName, int progress, string url, int statusID, string downloadDetails)
    {

      // A null url is stored as an empty string.
      if (url == null)
      { url = string.Empty; }
      
      var dbm = new DbManager();

      dbm.CommandType = CommandType.Text;

      var query = "UPDATE [dbo].[UI_Downloads] " +
                    $"SET [Progress] = {progress}, [DownloadUrl] = '{Escape(url)}', [StatusID] = {statusID}, [DownloadDetails] = '{Escape(downloadDetails)}'" +
                    $" WHERE [UserID] = {userID} and [Filename] = '{Escape(fileName)}' and [Description] = 'GenetecVideo'";

      return dbm.ExecuteNonQuery(query);
    }

    public bool Delete(int userID, string fileName)
    {
      var dbm = new DbManager();

      dbm.CommandType = CommandType.Text;

      var query = $"DELETE FROM [UI_Downloads] WHERE [UserID] = {userID} and [Filename] = '{Escape(fileName)}' and [Description] = 'GenetecVideo'";

      return dbm.ExecuteNonQuery(query);
    }

    /// <summary>
    /// Deletes every GenetecVideo row with the given status, across all users.
    /// </summary>
    public bool DeleteByStatusID(int statusID)
    {
      var dbm = new DbManager();

      dbm.CommandType = CommandType.Text;

      var query = $"DELETE FROM [UI_Downloads] WHERE [StatusID] = {statusID} and [Description] = 'GenetecVideo'";

      return dbm.ExecuteNonQuery(query);
    }

    /// <summary>
    /// Doubles each single quote, so O'Neil becomes O''Neil, which SQL reads back as one quote.
    /// Null stays null, and interpolation writes null as nothing.
    /// </summary>
    private static string Escape(string value)
    {
      return value?.Replace("'", "''");
    }
  }
}
