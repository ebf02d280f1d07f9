/*
 * Holds optional criteria for a group query. Every member except DoNotConcat is nullable, so
 * callers can leave any of them unset, and DoNotConcat defaults to false.
 */
namespace Storage.Server.Dal.Groups;

using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;

public sealed class GroupRequest
{
    public List<long>? Ids { get; set; }

    public List<long>? EntityIds { get; set; }

    public User? User { get; set; }

    public string? Like { get; set; }

    public EntityTypes? EntityTypes { get; set; }

    public bool DoNotConcat { get; set; }
}
