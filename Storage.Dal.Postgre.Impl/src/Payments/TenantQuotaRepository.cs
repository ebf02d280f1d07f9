/*
 * Reads and upserts customer quotas in the "CustomerQuota" table. Every query fills the {0} slot
 * of the shared Query template with its own WHERE clause. Date windows are built from midnight of
 * the current UTC day, and the end bound is exclusive. Save writes at most one row per TenantId,
 * using an insert guarded by a NOT EXISTS check followed by an update.
 */
using System.Globalization;
using Dapper;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Contracts.Payments.Repositories.Entities;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Payments;

public class TenantQuotaRepository: RepositoryBase, ITenantQuotaRepository
{
    private const string Query = "SELECT \"Id\",\"TariffId\", \"Stamp\", \"Quantity\", \"Comment\", \"CreateOn\"," +
                                 "\"TenantId\", \"Name\", \"Description\", \"MaxFileSize\", \"MaxTotalSize\", \"ActiveUsers\", " +
                                 "\"Features\", \"Price\", \"TotalPrice\", \"Visible\" " +
                                 "FROM  public.\"CustomerQuota\" {0}";
    
    public TenantQuotaRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }


    /// <summary>
    /// Returns quotas whose Stamp falls on the day that is `days` days from today in UTC. For
    /// example, with days 3 the window is today+3 00:00 inclusive to today+4 00:00 exclusive. A
    /// negative value looks at past days.
    /// </summary>
    public List<TenantQuota> GetByStamp(int days)
    { 
        var from = DateTime.UtcNow.Date;
        var start = from.AddDays(days);
        // The end bound is midnight too, so the window is the whole target day.
        var end = from.AddDays(days+1);
        using var connection = GetConnection();
        var sql = string.Format(CultureInfo.InvariantCulture, Query,$" WHERE \"Stamp\">=:startDate AND \"Stamp\"<:endDate");
        
        var rows = connection.Query<TenantQuota>(sql,new {startDate=start, endDate=end});
        return rows.ToList();
    }

    /// <summary>
    /// Returns quotas with TariffId -1 that were created during the current UTC day.
    /// </summary>
    public List<TenantQuota> GetTestTariffToday()
    {
        var from = DateTime.UtcNow.Date;
        var end = from.AddDays(1);
        using var connection = GetConnection();
        var sql = string.Format(CultureInfo.InvariantCulture, Query,
            " WHERE \"TariffId\" =-1 and \"CreateOn\">=:date AND  \"CreateOn\"<:endDate");

        var rows = connection.Query<TenantQuota>(sql, new { date = from, endDate = end });
        return rows.ToList();
    }

    public List<TenantQuota> GetTariffByTenantId(int tenant)
    {
        using var connection = GetConnection();
        var sql = string.Format(CultureInfo.InvariantCulture,Query,$" WHERE \"TenantId\" =:tenant");
        var quota = connection.Query<TenantQuota>(sql, new { tenant });
        return quota.ToList();
    }
    
    /// <summary>
    /// Returns the first quota for the tenant, or null when the tenant has none.
    /// </summary>
    public TenantQuota GetByTenantId(int id)
    {
        using var connection = GetConnection();
        var sql = string.Format(CultureInfo.InvariantCulture, Query, $" WHERE \"TenantId\"=:id");
        var quota = connection.Query<TenantQuota>(sql, new { id });
        return quota.FirstOrDefault();    
    }

    /// <summary>
    /// The default Description and Features matter only when a row is inserted, because the update
    /// that follows does not write Description, Features or Name.
    /// </summary>
    public TenantQuota Save(TenantQuota item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrEmpty(item.Description))
        {
            item.Description = "Generated";
        }

        if (string.IsNullOrEmpty(item.Features))
        {
            item.Features = "thirdparty,audit,oauth,ldap,sso,mailserver,contentsearch,domain,whitelabel,autobackup,restore,migration";
        }
        
        using var connection = GetConnection();
        // Both statements run in one command. The insert adds a row only when the tenant has none
        // and returns its Id. The update then always rewrites the tariff, size, price and
        // visibility columns of the tenant's row, including a row that was just inserted.
        item.Id = connection.ExecuteScalar<long>("INSERT INTO public.\"CustomerQuota\" " +
                                                 "(\"TariffId\", \"Stamp\", \"Quantity\", \"Comment\", \"CreateOn\"," +
                                                 "\"TenantId\", \"Name\", \"Description\", \"MaxFileSize\", \"MaxTotalSize\", \"ActiveUsers\", " +
                                                 "\"Features\", \"Price\", \"TotalPrice\", \"Visible\") " +
                                                 "select :tariffId, :stamp, :quantity, :comment, :CreateOn," +
                                                 ":tenantId, :name, :description, :maxFileSize, :maxTotalSize, :activeUsers, " +
                                                 ":features, :price, :totalPrice, :visible  " +
                                                 "where not exists (select \"TenantId\" FROM public.\"CustomerQuota\" tq where tq.\"TenantId\"=:tenantId) RETURNING \"Id\";  " +
                                                 "UPDATE public.\"CustomerQuota\" " +
                                                 "SET \"TariffId\"=:tariffId, \"Stamp\"=:stamp, \"Quantity\"=:quantity, \"Comment\"=:comment, \"CreateOn\"=:CreateOn," +
                                                 "\"MaxFileSize\"=:maxFileSize, \"MaxTotalSize\"=:maxTotalSize, \"ActiveUsers\"=:ActiveUsers, " +
                                                 "\"Price\"=:price, \"TotalPrice\"=:TotalPrice, \"Visible\"=:visible  WHERE \"TenantId\"=:tenantId",
            new
            {
                item.Description,
                item.Price,
                item.ActiveUsers,
                item.Features,
                item.MaxTotalSize,
                item.MaxFileSize,
                item.Name,
                Visible = (int)item.Visible,
                item.TenantId,
                item.TotalPrice,
                item.TariffId,
                item.Comment,
                item.CreateOn,
                item.Id,
                item.Quantity,
                item.Stamp
            });
        return item;
    }
}
