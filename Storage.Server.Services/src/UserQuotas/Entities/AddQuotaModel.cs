/*
 * Name and size used when a new quota is created.
 */
namespace Storage.Server.Services.UserQuotas.Entities;

public sealed class AddQuotaModel
{
	public string Name { get; set; }

	public long Size { get; set; }
}
