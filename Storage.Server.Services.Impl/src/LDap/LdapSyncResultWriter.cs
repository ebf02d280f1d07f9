using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Import;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// Builds the rows of a directory sync report (<see cref="LdapSyncResult"/>) and stores them. The
/// report is diagnostics only: a failed write is logged and never stops the sync.
/// </summary>
public static class LdapSyncResultWriter
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// A failure to handle one object; the message becomes the row's reason.
    /// </summary>
    public static LdapSyncResult Error(long taskId, int customerId, LdapSyncObjectType objectType, string objectName,
        LdapSyncStage stage, string message)
    {
        return new LdapSyncResult
        {
            TaskId = taskId,
            CustomerId = customerId,
            Kind = LdapSyncResultKind.Error,
            ObjectType = objectType,
            ObjectName = objectName,
            Action = LdapSyncAction.Failed,
            Stage = stage,
            Reason = message,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// A change made to one object; the changed attributes, when given, go to the row's details.
    /// </summary>
    public static LdapSyncResult Change(long taskId, int customerId, LdapSyncObjectType objectType, string objectName,
        LdapSyncAction action, LdapSyncStage stage, List<LdapSyncAttributeChange> changes = null)
    {
        return new LdapSyncResult
        {
            TaskId = taskId,
            CustomerId = customerId,
            Kind = LdapSyncResultKind.Change,
            ObjectType = objectType,
            ObjectName = objectName,
            Action = action,
            Stage = stage,
            Details = changes is { Count: > 0 } ? JsonSerializer.Serialize(changes, Options) : null,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Stores the rows; an empty list stores nothing.
    /// </summary>
    public static void Save(ILdapSyncResultRepository resultRepository, List<LdapSyncResult> results, ILogger logger)
    {
        if (results == null || results.Count == 0)
        {
            return;
        }

        try
        {
            resultRepository.Add(results);
        }
        catch (Exception e)
        {
            logger?.LogError(e, "LDAP sync results were not saved ({Count}). {ExMessage}", results.Count, e.Message);
        }
    }
}
