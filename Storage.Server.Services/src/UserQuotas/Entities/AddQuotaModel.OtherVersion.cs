/*
 * Name and size of a quota, nested inside a quota relation add request.
 */
namespace Storage.Server.Services.UserQuotas.Entities;

public sealed class AddQuotaModel
{
    public string Name { get; set; }

    public long Size { get; set; }
}
