/*
 * Snapshot of a federation sync run. It holds the overall stage and percent, and the server and
 * entity currently being worked on with their counts, attempts and holder details. It also keeps
 * per-entity counters and a server summary.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks;

public sealed class FederationSyncProgress
{
  public string Stage
  {
    get;
    set;
  }
  
  public int Percent
  {
    get;
    set;
  }
  
  public string ServerName
  {
    get;
    set;
  }
  
  public string EntityType
  {
    get;
    set;
  }
  
  public long Done
  {
    get;
    set;
  }
  
  public long Total
  {
    get;
    set;
  }
  
  public int Attempt
  {
    get;
    set;
  }
  
  public int MaxAttempts
  {
    get;
    set;
  }
  
  public string HolderKind
  {
    get;
    set;
  }
  
  public long? HolderTaskId
  {
    get;
    set;
  }
  
  public int? HolderMinutes
  {
    get;
    set;
  }

  /// <summary>
  /// Starts as an empty dictionary, so entries can be added without a null check unless it is
  /// replaced.
  /// </summary>
  public Dictionary<string, FederationSyncEntityCounter> Entities { get; set; } = new();
  
  public FederationSyncServersResult Servers
  {
    get;
    set;
  }
  
  public string ErrorDetail
  {
    get;
    set;
  }

  /// <summary>
  /// Resets only the current-item fields; Stage, Percent, Entities, Servers and ErrorDetail are
  /// kept.
  /// </summary>
  public void ClearCurrent()
  {
    ServerName = null;
    EntityType = null;
    Done = 0;
    Total = 0;
    Attempt = 0;
    MaxAttempts = 0;
    HolderKind = null;
    HolderTaskId = null;
    HolderMinutes = null;
  }
}
