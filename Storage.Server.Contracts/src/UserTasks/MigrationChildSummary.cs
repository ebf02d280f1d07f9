/*
 * Aggregate counts and byte totals over the child tasks of a migration.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks
{
  public sealed class MigrationChildSummary
  {
    public long Total
    {
      get;
      set;
    }
    
    public long Active
    {
      get;
      set;
    }
    
    public long Errors
    {
      get;
      set;
    }
    
    public long TotalBytes
    {
      get;
      set;
    }
    
    public long DoneBytes
    {
      get;
      set;
    }
  }
}
