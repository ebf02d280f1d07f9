using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Impl.Auth;

public sealed partial class CustomerRepository
{
    /// <summary>
    /// Up to 20 active customers whose title contains <paramref name="like"/>, by title; null
    /// <paramref name="accessibleIds"/> means no access limit, an empty list means none reachable.
    /// </summary>
    public IEnumerable<Customer> SearchActive(string like, ICollection<int> accessibleIds)
    {
        if (accessibleIds is { Count: 0 })
        {
            return Array.Empty<Customer>();
        }

        var where = new List<string> { $"c.[Status] = {(int)StorageStatus.ActiveStatus}" };
        if (accessibleIds is not null)
        {
            where.Add("c.[Id] IN (SELECT [Id] FROM @customerIds)");
        }

        if (!string.IsNullOrEmpty(like))
        {
            where.Add("c.[Title] like '%' + @like + '%'");
        }

        var sql = $"SELECT TOP 20 {_select.Substring("SELECT ".Length)} {SqlHelper.GetWhere(where, " AND ")} ORDER BY c.[Title]";

        using var conn = GetConnection();
        return conn.Query<Customer>(sql, new
        {
            like,
            customerIds = (accessibleIds ?? Array.Empty<int>()).ToLongIds(x => (long)x)
        });
    }

    /// <summary>
    /// Every customer with the title of its parent.
    /// </summary>
    public List<Customer> GetAll()
    {
        using var conn = GetConnection();
        return conn.Query<Customer>(_selectParent).ToList();
    }

    /// <summary>
    /// Sets (or clears, for null) the owner of the customer.
    /// </summary>
    public void ChangeOwner(int customerId, long? ownerId)
    {
        const string sql = "UPDATE [dbo].[Customers] SET [OwnerId] = @ownerId WHERE [Id] = @customerId";

        using var conn = GetConnection();
        conn.Execute(sql, new { customerId, ownerId });
    }
}
