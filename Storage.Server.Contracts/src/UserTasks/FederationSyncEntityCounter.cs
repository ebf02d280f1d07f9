/*
 * Pair of counts, total and applied, for one kind of synced entity.
 */
namespace Storage.Server.Contracts.UserTasks;

public sealed class FederationSyncEntityCounter
{
  public long Total
  {
    get;
    set;
  }
  
  public long Applied
  {
    get;
    set;
  }
}
