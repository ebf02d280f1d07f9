/*
 * Reads and writes tariffs in the "Tariffs" table and payment history in "PaymentsHistory".
 * Tariffs are read through the shared Select column list and then passed through Fill. Fill sets
 * derived call limits and price totals that depend on PeriodType. Save and SaveHistory choose
 * between insert and update SQL from whether Id is greater than zero.
 */
using System.Globalization;
using Dapper;
using Storage.Server.Contracts.Payments.Entities;
using Storage.Server.Contracts.Payments.Models;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Payments;

public sealed class PaymentTariffRepository : RepositoryBase,IPaymentTariffRepository
{
    public PaymentTariffRepository(IConnectionProvider connectionProvider)
        :base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    private const string Select = "SELECT \"Id\", \"Name\", \"Price\", \"Type\", \"GroupId\", \"Period\", " +
                                  "\"IsEnabled\", \"DiskSpace\", \"DiskSpacePrice\", \"Discount\", \"Json\", \"PeriodType\", \"Timestamp\", \"ExternalId\" " +
                                  "FROM public.\"Tariffs\"";
    
    
    /// <summary>
    /// Returns only tariffs whose IsEnabled is 1, each one completed by Fill.
    /// </summary>
    public List<PaymentTariff> GetAll()
    {
        using var connection = GetConnection();
        var sql = string.Format(CultureInfo.InvariantCulture, Select + " where \"IsEnabled\"=1");
        var items = connection.Query<PaymentTariff>(sql).ToList();
        foreach (var t in items)
        {
            Fill(t);
        }
        return items;
    }

    /// <summary>
    /// Sets fixed call limits on every tariff, where MaxCallDuration evaluates to 60, and derives
    /// TotalPrice from Price and Discount. Period types other than Month and Years leave TotalPrice
    /// untouched.
    /// </summary>
    private static void Fill(PaymentTariff? t)
    {
        if (t == null)
        {
            return;
        }

        var portalType = t.PeriodType;
        const int maxCallUsers = 12;
        t.MaxCallDuration = 3600000/60000;
        t.MaxCallUsers = maxCallUsers;
        switch (portalType)
        {
            case PeriodType.Month:
            {
                // Monthly total takes the discount percentage off: Price 100, Discount 20 gives
                // TotalPrice 80, in the numeric type of Price.
                var totalPrice = t.Price - t.Price * t.Discount / 100;
                t.TotalPrice = totalPrice;
            }
                break;
            
            case PeriodType.Years:
            {
                // The yearly total is truncated to an int, and Price becomes the monthly share by
                // integer division. For example, Price 1000 with Discount 15 gives TotalPrice 850
                // and Price 850 / 12 = 70.
                var totalPrice = (int)(t.Price - t.Price * t.Discount / 100);
                t.TotalPrice = totalPrice;
                t.Price = totalPrice / 12;
            }
                break;
        }
    }


    /// <summary>
    /// Returns the first tariff with the id, after Fill, or null when there is none.
    /// </summary>
    public PaymentTariff GetById(int id)
    {
        using var connection = GetConnection();
        var tariffInfo = connection.Query<PaymentTariff>($@"{Select} WHERE ""Id""=:id", new { id }).FirstOrDefault();
        Fill(tariffInfo);
        return tariffInfo;
    }

  
    /// <summary>
    /// A new entry (Id at most 0) first sets IsActive to 0 on all of the tenant's history rows and
    /// then inserts, so the inserted row is the tenant's latest entry. An existing Id rewrites
    /// every column of that row.
    /// </summary>
    public void SaveHistory(TariffHistory item)
    {
        ArgumentNullException.ThrowIfNull(item);
        
        var sql = "UPDATE public.\"PaymentsHistory\" SET \"IsActive\"=0 WHERE \"TenantId\"=:TenantId;" +
                  "INSERT INTO public.\"PaymentsHistory\" " +
                  "(\"Amount\",\"FinishDate\",\"StartDate\",\"IsActive\",\"QuotaId\",\"TenantId\",\"TariffId\") " +
                  "VALUES(:Amount,:FinishDate,:StartDate,:IsActive,:QuotaId,:TenantId,:TariffId)";
        if (item.Id > 0)
        {
            sql = "UPDATE public.\"PaymentsHistory\" " +
                  "SET \"Amount\"=:Amount,\"FinishDate\"=:FinishDate,\"StartDate\"=:StartDate,\"IsActive\"=:IsActive," +
                  "\"QuotaId\"=:QuotaId,\"TenantId\"=:TenantId,\"TariffId\"=:TariffId WHERE \"Id\"= :id";
        }

        using var connection = GetConnection();
        connection.Execute(sql, new
        {
            item.Id,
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

    /// <summary>
    /// The insert does not read back the generated Id, so the returned item keeps the Id it came
    /// with.
    /// </summary>
    public PaymentTariff Save(PaymentTariff item)
    {
        ArgumentNullException.ThrowIfNull(item);
        
        var sql ="INSERT INTO public.\"Tariffs\" " +
                 "(\"GroupId\",\"Discount\",\"Json\",\"Name\",\"Price\",\"Type\",\"Period\",\"PeriodType\",\"Timestamp\",\"ExternalId\") "+  
                 "VALUES(:GroupId,:Discount,:Json,:Name,:Price,:Type,:Period,:PeriodType,:Timestamp,:ExternalId)";
        if (item.Id > 0)
        {
            // Updating changes only Discount, Json, Type, Period and PeriodType. Name, Price,
            // GroupId and ExternalId stay as they were stored.
            sql = "UPDATE public.\"Tariffs\" " +
                  "SET \"Discount\"=:Discount,\"Json\"=:Json,\"Type\"=:Type,\"Period\"=:Period,\"PeriodType\"=:PeriodType " +
                  " WHERE \"Id\"= :id";
        }

        using var connection = GetConnection();
        connection.Execute(sql, new
        {
            item.Discount, item.Id, item.Json, Type = (int)item.Type, item.Price, item.Name, item.Period,item.ExternalId, item.GroupId, PeriodType = (int)item.PeriodType, Timestamp = DateTime.UtcNow
        });
        return item;
    }
   
}
