/*
 * State of a federation sync task for a customer: whether it is full, start and finish times, and
 * progress.
 */
using System;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks;

public sealed class FederationSyncTaskData
{
  public int CustomerId
  {
    get;
    set;
  }
  
  public bool Full
  {
    get;
    set;
  }
  
  public DateTime? StartedAt
  {
    get;
    set;
  }
  
  public DateTime? FinishedAt
  {
    get;
    set;
  }
  
  public FederationSyncProgress Progress
  {
    get;
    set;
  }
}
