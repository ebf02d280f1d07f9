/*
 * One attribute change seen during LDAP sync, with the old and new text values.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks;

public sealed class LdapSyncAttributeChange
{
  public string Attribute
  {
    get;
    set;
  }
  
  public string Old
  {
    get;
    set;
  }
  
  public string New
  {
    get;
    set;
  }
}
