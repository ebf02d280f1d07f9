/*
 * Outcome of a directory quota check: a success flag, a message, and an optional entity type and
 * name.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.UserQuotas.Entities;

public sealed class CheckDirectoryQuotaResponse
{
    public EntityTypes? EntityType { get; set; }
    public string Name { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; }
}
