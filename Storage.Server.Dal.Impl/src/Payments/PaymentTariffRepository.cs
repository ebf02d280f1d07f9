/*
 * Loads and saves tariffs and tariff history through Dapper on SQL Server. Both read methods pass
 * each loaded tariff through Fill, which rewrites its prices from the stored price and discount,
 * so callers receive derived prices rather than the stored ones. Save and SaveHistory each choose
 * between insert and update by whether Id is above zero. On its insert path, SaveHistory first
 * clears the active flag on all of the tenant's history rows, so afterwards at most the new row is
 * active for that tenant.
 */
using Dapper;
using Storage.Server.Contracts.Payments.Entities;
using Storage.Server.Contracts.Payments.Models;
using Storage.Server.Contracts.Payments.Repositories;


namespace Storage.Server.Dal.Impl.Payments;

public sealed class PaymentTariffRepository : RepositoryBase, IPaymentTariffRepository
{
    /// <summary>
    /// Each read method appends its own WHERE clause to this shared select.
    /// </summary>
    private static readonly string Select = "SELECT * FROM [dbo].[Tariffs]";
    public PaymentTariffRepository() : base(ConstsRepositories.StorageServerConnection)
    {
        
    }


    public List<PaymentTariff> GetAll()
    {

        // Disabled tariffs are left out of the result.
        var q = Select + " where [IsEnabled]=1";

        using (var dbConnection = GetConnection())
        {
            var query = string.Format(q);

            var items = dbConnection.Query<PaymentTariff>(query).ToList();

            foreach (var item in items)
            {
                Fill(item);
            }
            return items;
        }
    }

    /// <summary>
    /// Derives prices in place. Month: 1000 at 10% gives TotalPrice 900. Year: 1200 at 10% gives
    /// TotalPrice 1080 and Price 90 per month. A null tariff or another period type leaves prices
    /// untouched.
    /// </summary>
    private static void Fill(PaymentTariff t)
    {
        if(t == null)
        {
            return;
        }

        switch (t.PeriodType)
        {
            case Contracts.Payments.Models.PeriodType.Month:
                t.TotalPrice = t.Price - ((t.Price * t.Discount) / 100);
                break;
            case Contracts.Payments.Models.PeriodType.Year:
                // The cast to int drops any fraction of the discounted total. Because tot is an
                // int, tot / 12 is integer division: a total of 850 gives 70, and the remainder 10
                // is lost.
                var tot = (int)(t.Price - ((t.Price * t.Discount) / 100));
                t.TotalPrice = tot;
                // Price is overwritten here, so after Fill a yearly tariff's Price holds the
                // monthly share instead of the stored yearly price.
                t.Price = tot / 12;
                break;
            default:
                break;
        }
    }

    public PaymentTariff GetById(int id)
    {


        var q = Select+ " "+" WHERE [Id]=@id";

        using (var dbConnection = GetConnection())
        {
            // An unknown id gives null, which Fill ignores, so null is returned.
            var items = dbConnection.Query<PaymentTariff>(q, new { id }).FirstOrDefault();
            Fill(items);
            return items;
        }

    }

    public void SaveHistory(TariffHistory item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // The two statements run as one batch. The UPDATE deactivates the tenant's earlier history
        // before the new row is inserted with the item's own IsActive value.
        var sql = @"UPDATE  [dbo].[PaymentsHistory] SET [IsActive]=0 WHERE [TenantId]=@TenantId;"+
                  @"INSERT INTO [dbo].[PaymentsHistory] ([Amount],[FinishDate],[StartDate],[IsActive],[QuotaId],[TenantId],[TariffId]) VALUES(@Amount,@FinishDate,@StartDate,@IsActive,@QuotaId,@TenantId,@TariffId)";

        if(item.Id > 0)
        {
            // An existing row is replaced column by column through its Id, and the tenant's other
            // history rows stay untouched.
            sql = @"UPDATE [dbo].[PaymentsHistory] SET [Amount]=@Amount,[FinishDate]=@FinishDate,[StartDate]=@StartDate,[IsActive]=@IsActive,[QuotaId]=@QuotaId,[TenantId]=@TenantId,[TariffId]=@TariffId WHERE [Id]= @id";
        }

        using (var dbConnection = GetConnection())
        {
           dbConnection.Execute(sql, new
            {
                id = item.Id,
                item.Amount,
                item.FinishDate,
                item.StartDate,
                IsActive = (int)item.IsActive,
                item.QuotaId,
                item.TenantId,
                item.TariffId,
                Timestamp = DateTime.UtcNow
            });
        }
    }

    public PaymentTariff Save(PaymentTariff item)
    {

        ArgumentNullException.ThrowIfNull(item);

        // A new row gets Timestamp set to the current UTC time. The item is returned as passed in,
        // so after an insert its Id is unchanged.
        var sql = "INSERT INTO [dbo].[Tariffs] ([GroupId],[Discount],[Json],[Name],[Price],[Type],[Period],[PeriodType],[Timestamp],[ExternalId]) VALUES(@GroupId,@Discount,@Json,@Name,@Price,@Type,@Period,@PeriodType,@Timestamp,@ExternalId)";

        if (item.Id > 0)
        {
            // The update changes only Discount, Json, Type, Period and PeriodType. Name, Price,
            // GroupId and ExternalId keep their stored values.
            sql = @"UPDATE [dbo].[Tariffs] SET [Discount]=@Discount,[Json]=@Json,[Type]=@Type,[Period]=@Period,[PeriodType]=@PeriodType WHERE [Id]= @id";
        }

        using (var dbConnection = GetConnection())
        {
            dbConnection.Execute(sql, new
            {
                id = item.Id,
                item.Discount,
                item.Json,
                type = (int)item.Type,
                item.Price,
                item.Name,
                item.Period,
                item.ExternalId,
                GroupId = item.GroupId,
                PeriodType = (int)item.PeriodType,
                Timestamp = DateTime.UtcNow
            });
            return item;
        }
    }
}
