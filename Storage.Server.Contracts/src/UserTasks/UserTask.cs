/*
 * A user task record with its type, status, percent progress, owner, retry count, optional parent
 * and a task-specific JSON payload.
 */
using System;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks;

public sealed class UserTask
{
  public long Id
  {
    get;
    set;
  }

  public UserTaskType Type
  {
    get;
    set;
  }
  
  public UserTaskStatus Status
  {
    get;
    set;
  }
  
  public double Percent
  {
    get;
    set;
  }
  
  public long UserId
  {
    get;
    set;
  }
  
  public long OwnerId
  {
    get;
    set;
  }
  
  public int Retry
  {
    get;
    set;
  }
  
  public string Message
  {
    get;
    set;
  }
  
  public long? ParentId
  {
    get;
    set;
  }
  
  public string Json
  {
    get;
    set;
  }
  
  public string DeviceUid
  {
    get;
    set;
  }
  
  public DateTime? Timestamp
  {
    get;
    set;
  }
  
  /// <summary>
  /// Migration counters held directly on the task, separate from the JSON payload.
  /// </summary>
  public long MigrationUsers { get; set; }
    public long MigrationFiles { get; set; }
    public long MigrationActive { get; set; }
    public long MigrationErrors { get; set; }
    public long MigrationTotalBytes { get; set; }
    public long MigrationDoneBytes { get; set; }

  /// <summary>
  /// Register, Start and Unknown count as active; every other status counts as inactive.
  /// </summary>
  public bool IsActive()
  {
    return Status is UserTaskStatus.Register or UserTaskStatus.Start or UserTaskStatus.Unknown;
  }
}
