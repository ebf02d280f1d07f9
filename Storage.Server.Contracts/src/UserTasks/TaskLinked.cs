/*
 * Links a task to a file and a user by their ids.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks
{
  public sealed class TaskLinked
  {
    public long TaskId
    {
      get;
      set;
    }

    public long FileId
    {
      get;
      set;
    }
    
    public long UserId 
    {
      get;
      set;
    }
  }
}
