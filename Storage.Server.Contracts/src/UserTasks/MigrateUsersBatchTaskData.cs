/*
 * State of a batch user migration: who started it, when, and the next task id to run.
 */
using System;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks;

public sealed class MigrateUsersBatchTaskData
{
  public long ActorUserId
  {
    get;
    set;
  }
  
  public DateTime StartTime
  {
    get;
    set;
  }

  public long? NextUserTaskId
  {
    get;
    set;
  }
}
