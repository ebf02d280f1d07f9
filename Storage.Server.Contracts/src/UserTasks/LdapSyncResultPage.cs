/*
 * One page of LDAP sync results; Total is set separately from Items, which defaults to an empty
 * array.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks;

public sealed class LdapSyncResultPage
{
  public int Total
  {
    get;
    set;
  }

  public IReadOnlyList<LdapSyncResult> Items { get; set; } = System.Array.Empty<LdapSyncResult>();
}
