/*
 * Tally of servers in a federation sync: synced, failed, busy and the total.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks;

public sealed class FederationSyncServersResult
{
  public int Synced
  {
    get;
    set;
  }
  
  public int Failed
  {
    get;
    set;
  }
  
  public int Busy
  {
    get;
    set;
  }
  
  public int Total
  {
    get;
    set;
  }
}
