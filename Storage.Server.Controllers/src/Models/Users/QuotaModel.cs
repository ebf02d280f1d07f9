/*
 * Quota size and used size, both held as long integers.
 */
namespace Storage.Server.Controllers.Models.Users;

public sealed class QuotaModel
{
    public long QuotaSize { get; set; }

    public long UsedSize { get; set; }
}
