using System.Collections.Generic;

namespace Storage.Server.Contracts.Entities;

/// <summary>
/// запрос на создание и удаление связей сущностей
/// </summary>
public sealed class AddRemoveRelationRequest
{
    /// <summary>
    /// Groups of ids for adding or removing entity relations in one request.
    /// </summary>
    public List<long> Ids { get; set; }
    public long Id { get; set; }
    public List<long> EntityIds { get; set; }
}
