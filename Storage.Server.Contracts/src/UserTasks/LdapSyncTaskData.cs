/*
 * Progress and counter state of an LDAP sync task, written to and read from JSON with one shared
 * set of options. CreateJson produces the starting JSON for a customer and mode, and Parse reads
 * it back without throwing on empty or malformed text. IsFinished and ErrorsCount derive their
 * values from the counters.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks;

public sealed class LdapSyncTaskData
{
  /// <summary>
  /// Camel-case names on write and case-insensitive matching on read, so text produced by
  /// CreateJson parses back into the same properties.
  /// </summary>
  private static readonly JsonSerializerOptions Options = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true
  };

  /// <summary>
  /// Each key equals the camel-case form of the counter property with the same name, e.g.
  /// UsersCreated becomes usersCreated.
  /// </summary>
  public static class Counters
  {
    public const string Processed = "processed";
    public const string Failed = "failed";

    public const string UsersCreated = "usersCreated";
    public const string UsersUpdated = "usersUpdated";
    public const string UsersSkipped = "usersSkipped";
    public const string UsersUnchanged = "usersUnchanged";
    public const string UsersBlocked = "usersBlocked";

    public const string GroupsCreated = "groupsCreated";
    public const string GroupsRenamed = "groupsRenamed";
    public const string GroupsUnchanged = "groupsUnchanged";
    public const string GroupsFailed = "groupsFailed";

    public const string MembersAdded = "membersAdded";
    public const string MembersRemoved = "membersRemoved";
  }
  
  public int CustomerId
  {
    get;
    set;
  }

  public const string ModeManual = "manual";

  public const string ModeAuto = "auto";

  public string Mode
  {
    get;
    set;
  }

  public int Stage
  {
    get;
    set;
  }

  public DateTime? FinishedAt
  {
    get;
    set;
  }

  public int? Total
  {
    get;
    set;
  }

  public int Processed
  {
    get;
    set;
  }
  
  public int Failed
  {
    get;
    set;
  }

  public int UsersCreated
  {
    get;
    set;
  }
  
  public int UsersUpdated
  {
    get;
    set;
  }
  
  public int UsersSkipped
  {
    get;
    set;
  }
  
  public int UsersUnchanged
  {
    get;
    set;
  }
  
  public int UsersBlocked
  {
    get;
    set;
  }
  
  public int GroupsCreated
  {
    get;
    set;
  }
  
  public int GroupsRenamed
  {
    get;
    set;
  }
  
  public int GroupsUnchanged
  {
    get;
    set;
  }
  
  public int GroupsFailed
  {
    get;
    set;
  }
  
  public int MembersAdded
  {
    get;
    set;
  }

  public int MembersRemoved
  {
    get;
    set;
  }

  /// <summary>
  /// False while Total is null. With Total 10, Processed 7 and Failed 3, 7 + 3 = 10 &gt;= 10 makes
  /// it true.
  /// </summary>
  public bool IsFinished => Total.HasValue && Processed + Failed >= Total.Value;

  /// <summary>
  /// Adds user-level and group failures, e.g. Failed 2 and GroupsFailed 1 give 3.
  /// </summary>
  public int ErrorsCount => Failed + GroupsFailed;

  /// <summary>
  /// Only CustomerId and Mode are set, so counters start at zero and Total and FinishedAt are null.
  /// </summary>
  public static string CreateJson(int customerId, string mode = ModeManual)
  {
    var data = new LdapSyncTaskData
    {
      CustomerId = customerId,
      Mode = mode
    };
    return JsonSerializer.Serialize(data, Options);
  }

  /// <summary>
  /// Never returns null: blank input, a JSON null literal and text that fails with JsonException
  /// all yield a fresh instance with defaults.
  /// </summary>
  public static LdapSyncTaskData Parse(string json)
  {
    if (string.IsNullOrWhiteSpace(json))
    {
      return new LdapSyncTaskData();
    }

    try
    {
      return JsonSerializer.Deserialize<LdapSyncTaskData>(json, Options) ?? new LdapSyncTaskData();
    }
    catch (JsonException)
    {
      return new LdapSyncTaskData();
    }
  }
}
