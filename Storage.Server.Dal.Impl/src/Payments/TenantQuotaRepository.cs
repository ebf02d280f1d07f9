/*
 * Reads and upserts customer quota rows through Dapper, using quoted identifiers, the public
 * schema and colon-prefixed parameters. Each read method puts its WHERE clause into the shared
 * column list with invariant-culture formatting and binds its values as parameters. Date filters
 * work on UTC calendar days with half-open ranges. GetByStamp selects quotas whose Stamp falls on
 * the single day a given number of days ahead, and GetTestTariffToday selects rows created today
 * with TariffId -1. Save fills default text fields and then runs an insert-if-absent followed by
 * an update keyed on TenantId.
 */
using Dapper;
using Storage.Server.Contracts.Payments.Repositories.Entities;
using Storage.Server.Contracts.Payments.Repositories;
using System.Globalization;

namespace Storage.Server.Dal.Impl.Payments;

public class TenantQuotaRepository : RepositoryBase, ITenantQuotaRepository
{
    /// <summary>
    /// The {0} placeholder receives the WHERE clause of each caller, or nothing at all.
    /// </summary>
    private static readonly string Query = "SELECT \"Id\",\"TariffId\", \"Stamp\", \"Quantity\", \"Comment\", \"CreateOn\",\"TenantId\", \"Name\", \"Description\", \"MaxFileSize\", \"MaxTotalSize\", \"ActiveUsers\", \"Features\", \"Price\", \"TotalPrice\", \"Visible\" FROM  public.\"CustomerQuota\" {0}";
    public TenantQuotaRepository() : base(ConstsRepositories.StorageServerConnection)
    {
    }

    public List<TenantQuota> GetByStamp(int days)
    {
        var wh = " WHERE \"Stamp\">=:startDate AND \"Stamp\"<:endDate";



        // Date truncates to midnight UTC today, so every bound below starts on a day boundary.
        var startDate = DateTime.UtcNow.Date;


        var endDate = startDate.AddDays(days);
        // This bound starts at midnight, so the window is one whole day. With days = 3,
        // rows with Stamp from midnight of day +3 up to midnight of day +4 match.
        var startEndDate = startDate.AddDays(days + 1);

        using (var dbConnection = GetConnection())
        {
            var query = string.Format(CultureInfo.InvariantCulture, Query, wh);

            // The names cross over: endDate becomes the lower bound :startDate and startEndDate
            // the upper bound :endDate. The lower bound is inclusive and the upper one exclusive.
            return dbConnection.Query<TenantQuota>(query, new
            {
                startDate = endDate,
                endDate = startEndDate
            }).ToList();
        }

    }

    public List<TenantQuota> GetTestTariffToday()
    {
        // The range covers today's UTC day, from midnight inclusive to the next midnight
        // exclusive.
        var wh = " WHERE \"TariffId\" =-1 and \"CreateOn\">=:date AND  \"CreateOn\"<:endDate";
        using (var dbConnection = GetConnection())
        {
            var query = string.Format(CultureInfo.InvariantCulture, Query, wh);
            var date = DateTime.UtcNow.Date;
            return dbConnection.Query<TenantQuota>(query, new
            {
                date = date,
                endDate = date.AddDays(1)
            }).ToList();
        }
    }

    public List<TenantQuota> GetTariffByTenantId(int tenant)
    {
         var wh = " WHERE \"TenantId\" =:tenant";
        using (var dbConnection = GetConnection())
        {
            var query = string.Format(CultureInfo.InvariantCulture, Query, wh);
            
            // Returns a list, so every row stored for the tenant is included.
            return dbConnection.Query<TenantQuota>(query, new
            {
                tenant
            }).ToList();
        }
    }

    public TenantQuota GetByTenantId(int id)
    {
        var wh = " WHERE \"TenantId\"=:id";
        using (var dbConnection = GetConnection())
        {
            var query = string.Format(CultureInfo.InvariantCulture, Query, wh);
            // FirstOrDefault yields null when the tenant has no quota row.
            return dbConnection.Query<TenantQuota>(query, new
            {
                id
            }).FirstOrDefault();
        }
    }

    public TenantQuota Save(TenantQuota item)
    {
        ArgumentNullException.ThrowIfNull(item);


        // The insert runs only when no row exists for tenantId. The update then always runs for
        // that tenant, so a new row is written twice. The update leaves Name, Description and
        // Features as they are, which means those values are set only on first insert. item.Id
        // takes the scalar that the batch returns, which comes from the insert's RETURNING clause.
        var sql = @"INSERT INTO public.""CustomerQuota"" (""TariffId"", ""Stamp"", ""Quantity"", ""Comment"", ""CreateOn"",""TenantId"", ""Name"", ""Description"", ""MaxFileSize"", ""MaxTotalSize"", ""ActiveUsers"", ""Features"", ""Price"", ""TotalPrice"", ""Visible"") select :tariff, :stamp, :quantity, :comment, :CreateOn,:tenantId, :name, :description, :maxFileSize, :maxTotalSize, :activeUsers, :features, :price, :totalPrice, :visible  where not exists (select ""TenantId"" FROM public.""CustomerQuota"" tq where tq.""TenantId""=:tenantId) RETURNING ""Id"";  UPDATE public.""CustomerQuota"" SET ""TariffId""=:tariff, ""Stamp""=:stamp, ""Quantity""=:quantity, ""Comment""=:comment, ""CreateOn""=:CreateOn,""MaxFileSize""=:maxFileSize, ""MaxTotalSize""=:maxTotalSize, ""ActiveUsers""=:ActiveUsers, ""Price""=:price, ""TotalPrice""=:TotalPrice, ""Visible""=:visible  WHERE ""TenantId""=:tenantId";

        // The default is written into the caller's object as well as into the row.
        if (string.IsNullOrEmpty(item.Description))
        {
            item.Description = "Generated";
        }
        if (string.IsNullOrEmpty(item.Features))
        {
            // Because the update never touches Features, this default reaches the database only
            // when a tenant's row is first created.
            item.Features = "thirdparty,audit,oauth,ldap,sso,mailserver,contentsearch,domain,whitelabel,autobackup,restore,migration";
        }



        using (var dbConnection = GetConnection())
        {

            item.Id = dbConnection.ExecuteScalar<long>(sql, new
            {
                description = item.Description,
                item.Price,
                item.ActiveUsers,
                item.Features,
                item.MaxTotalSize,
                item.MaxFileSize,
                name = item.Name,
                visible = (int)item.Visible,
                tenantId = item.TenantId,
                totalPrice = item.TotalPrice,
                tariff = item.TariffId,
                comment = item.Comment,
                createOn = item.CreateOn,
                id = item.Id,
                quantity = item.Quantity,
                stamp = item.Stamp

            });
            return item;
        }
    }
}
