/*
 * One recorded outcome of an LDAP sync task. It records which object was affected, what action was
 * taken at which stage, details and reason text, and a creation time. TaskId links the outcome to
 * its task, and CustomerId to the customer.
 */
using System;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks;

public sealed class LdapSyncResult
{
  public long Id
  {
    get;
    set;
  }

  public long TaskId
  {
    get;
    set;
  }

  public int CustomerId
  {
    get;
    set;
  }

  public LdapSyncResultKind Kind
  {
    get;
    set;
  }

  public LdapSyncObjectType ObjectType
  {
    get;
    set;
  }

  public string ObjectName
  {
    get;
    set;
  }

  public LdapSyncAction Action
  {
    get;
    set;
  }

  public LdapSyncStage Stage
  {
    get;
    set;
  }

  public string Details
  {
    get;
    set;
  }
  public string Reason
  {
    get;
    set;
  }

  public DateTime CreatedAt
  {
    get;
    set;
  }
}
