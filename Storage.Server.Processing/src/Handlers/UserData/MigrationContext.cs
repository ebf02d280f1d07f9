/*
 * Carries one run's state through the handler's methods; the required members are set once when
 * the context is created.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Users.Models;
using System.Collections.Generic;
namespace Storage.Server.Processing.Handlers.UserData;

internal sealed class MigrationContext
{
    public required UserTask Task { get; init; }

    public required UserDataMigrationModel Migration { get; init; }

    public required User ActorUser { get; init; }

    public required User FromUser { get; init; }

    public required User ToUser { get; init; }

    public required HashSet<long> SkipSet { get; init; }

    public required ApiContext Context { get; init; }

    /// <summary>
    /// Set once the wrapper directory exists; the recipient notification reads it later.
    /// </summary>
    public long WrapperDirectoryId { get; set; }
    public string? WrapperDirectoryName { get; set; }
}
