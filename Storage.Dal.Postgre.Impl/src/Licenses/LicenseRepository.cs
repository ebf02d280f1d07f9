/*
 * Reads and writes license codes and license records in two PostgreSQL tables through Dapper. Each
 * method gets its own connection from GetConnection and disposes it before returning. A code is
 * saved only when its code string is new, and its usage count goes up by one on each activation. A
 * license record is inserted when its Id is zero and updated by Id otherwise. The insert is
 * skipped if the same customer already has a record for the installation GUID. Record reads share
 * one column list and filter by customer, by machine and product type, or by key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Licenses;

namespace Storage.Dal.Postgre.Impl.Licenses;

public sealed class LicenseRepository(IConnectionProvider connectionProvider) : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), ILicenseRepository
{
    /// <summary>
    /// Shared column list for license record reads. The table alias entity and the trailing space
    /// let callers append a WHERE clause directly.
    /// </summary>
    private readonly string _select = $"SELECT {"\"Code\",\"Key\",\"EndDate\",\"StartDate\",\"Connections\",\"Timestamp\",\"Id\",\"GroupId\",\"OwnerId\",\"CustomerId\",\"InstallationGuid\",\"MachineHostname\",\"MachineId\",\"MachineIp\",\"OperatingSystem\",\"ProductType\",\"ProductVersion\",\"SubscriptionId\",\"Data\",\"FileName\",\"Status\",\"GroupId\" "} FROM public.\"Licenses\" AS entity ";

    /// <summary>
    /// Returns every code whose OwnerId matches, including Timestamp, which the other code reads do
    /// not select.
    /// </summary>
    public List<LicenseCode> GetCodes(long ownerId)
    {
        List<string> where = [
            " \"OwnerId\"=:id" 
        ];
        var whereCl = SqlHelper.GetWhere(where);
        var select = $"SELECT  \"Id\",\"Code\",\"OwnerId\",\"CustomerId\",\"ProductType\",\"AvailableActivations\",\"UsageCount\",\"Timestamp\" FROM  public.\"LicenseCodes\" {whereCl}";
        using var con = GetConnection();
        var dbArgs = new DynamicParameters();
        dbArgs.Add("id", ownerId);
        return con.Query<LicenseCode>(select, dbArgs, commandType: CommandType.Text).ToList();
    }

    public LicenseCode GetByUserId(long id, string productType)
    {
        List<string> where = [
            " \"OwnerId\"=:id" 
        ];
        // The product type condition is added only when it is not blank, although the parameter is
        // always bound. With no product type, any code of the owner can match.
        if (!string.IsNullOrWhiteSpace(productType))
            where.Add("\"ProductType\"=:productType");
        var whereCl = SqlHelper.GetWhere(where);
        var select = $"SELECT  \"Id\",\"Code\",\"OwnerId\",\"CustomerId\",\"ProductType\",\"AvailableActivations\",\"UsageCount\" FROM  public.\"LicenseCodes\" {whereCl}";
        using var con = GetConnection();
        var dbArgs = new DynamicParameters();
        dbArgs.Add("id", id);
        dbArgs.Add("productType", productType);
        // Only the first matching row is returned, or null when none match.
        return con.Query<LicenseCode>(select, dbArgs, commandType: CommandType.Text).FirstOrDefault();
    }
    public LicenseCode Save(LicenseCode item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        using var con = GetConnection();
        var dbArgs = new DynamicParameters();
        dbArgs.Add("Id", item.Id);
        dbArgs.Add("OwnerId", item.OwnerId);
        dbArgs.Add("Code", item.Code);
        dbArgs.Add("ProductType", item.ProductType);
        dbArgs.Add("AvailableActivations", item.AvailableActivations);
        dbArgs.Add("UsageCount", item.UsageCount);
        dbArgs.Add("CustomerId", item.CustomerId);

        // The INSERT ... SELECT ... WHERE NOT EXISTS inserts only when no row has the same Code.
        // Otherwise no row is inserted and none is returned. item.Id is overwritten with whatever
        // ExecuteScalar yields.
        item.Id = con.ExecuteScalar<long>($"INSERT INTO public.\"LicenseCodes\"(\"Code\",\"OwnerId\",\"CustomerId\",\"ProductType\",\"AvailableActivations\",\"UsageCount\") SELECT :Code ,:OwnerId,:CustomerId,:ProductType,:AvailableActivations,:UsageCount WHERE not exists(SELECT \"Id\" FROM public.\"LicenseCodes\" WHERE \"Code\"=:Code) RETURNING \"Id\";",
            dbArgs, commandType: CommandType.Text);
        return item;
    }
    public LicenseCode GetByCode(string code)
    {
        using var con = GetConnection();
        var dbArgs = new DynamicParameters();
        dbArgs.Add("Code", code);
        // Exact match on the code string; returns null when the code is unknown.
        var sql = $"SELECT  \"Id\",\"Code\",\"OwnerId\",\"CustomerId\",\"ProductType\",\"AvailableActivations\",\"UsageCount\" FROM  public.\"LicenseCodes\"WHERE  \"Code\"=:Code";
        return con.Query<LicenseCode>(sql, dbArgs, commandType: CommandType.Text).FirstOrDefault();
    }

    public int Activate(string code)
    {
        using var con = GetConnection();
        var dbArgs = new DynamicParameters();
        dbArgs.Add("Code", code);
        // Raises UsageCount by one for each row with this code. This SQL does not compare the
        // count with AvailableActivations.
        return con.ExecuteScalar<int>($"UPDATE  public.\"LicenseCodes\" SET \"UsageCount\"=\"UsageCount\"+1 WHERE \"Code\"=:Code;", dbArgs, commandType: CommandType.Text);
    }

    /// <summary>
    /// Binds the full record because the same arguments serve both branches, but the update branch
    /// writes only Status.
    /// </summary>
    public void UpdateStatus(LicenseData item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        using var con = GetConnection();
        var dbArgs = new DynamicParameters();
        dbArgs.Add("Id", item.Id);
        dbArgs.Add("OwnerId", item.OwnerId);
        dbArgs.Add("CustomerId", item.CustomerId);
        dbArgs.Add("InstallationGuid", item.InstallationGuid);
        dbArgs.Add("MachineHostname", item.MachineHostname);
        dbArgs.Add("MachineId", item.MachineId);
        dbArgs.Add("MachineIp", item.MachineIp);
        dbArgs.Add("OperatingSystem", item.OperatingSystem);
        dbArgs.Add("ProductType", item.ProductType);
        dbArgs.Add("ProductVersion", item.ProductVersion);
        dbArgs.Add("SubscriptionId", item.SubscriptionId);
        dbArgs.Add("Data", item.Data);
        dbArgs.Add("GroupId", item.GroupId);
        dbArgs.Add("FileName", item.FileName);
        dbArgs.Add("Status", (int)item.Status);
        dbArgs.Add("Connections", item.Connections);
        dbArgs.Add("StartDate", item.StartDate);
        dbArgs.Add("EndDate", item.EndDate);
        dbArgs.Add("Key", item.Key);

        if (item.Id == 0)
        {
            // Inserts a new record without the Code column. The NOT EXISTS guard skips the insert
            // when the customer already has a record for the same InstallationGuid.
            item.Id = con.ExecuteScalar<long>("INSERT INTO public.\"Licenses\"(\"Key\",\"EndDate\",\"StartDate\",\"Connections\",\"Status\",\"GroupId\",\"FileName\",\"OwnerId\",\"CustomerId\",\"InstallationGuid\",\"MachineHostname\",\"MachineId\",\"MachineIp\",\"OperatingSystem\",\"ProductType\",\"ProductVersion\",\"SubscriptionId\",\"Data\") SELECT :Key,:EndDate,:StartDate,:Connections,:Status,:GroupId,:FileName, :OwnerId,:CustomerId,:InstallationGuid,:MachineHostname,:MachineId,:MachineIp,:OperatingSystem,:ProductType,:ProductVersion,:SubscriptionId,:Data WHERE not exists(SELECT \"Id\" FROM public.\"Licenses\" WHERE \"CustomerId\"=:CustomerId AND \"InstallationGuid\"=:InstallationGuid) RETURNING \"Id\";",
               dbArgs, commandType: CommandType.Text);
        }
        else
        {
            // For an existing record only Status changes; every other bound value is ignored here.
            item.Id = con.ExecuteScalar<long>("UPDATE public.\"Licenses\" SET \"Status\" =:Status WHERE \"Id\"=:id RETURNING \"Id\"",
    dbArgs, commandType: CommandType.Text);
        }
    }

    /// <summary>
    /// Same insert-or-update split as UpdateStatus, but this method also writes Code. The update
    /// branch rewrites every data column and leaves OwnerId and CustomerId untouched.
    /// </summary>
    public LicenseData Save(LicenseData item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        using var con = GetConnection();
        var dbArgs = new DynamicParameters();
        dbArgs.Add("Id", item.Id);
        dbArgs.Add("OwnerId", item.OwnerId);
        dbArgs.Add("CustomerId", item.CustomerId);
        dbArgs.Add("InstallationGuid", item.InstallationGuid);
        dbArgs.Add("MachineHostname", item.MachineHostname);
        dbArgs.Add("MachineId", item.MachineId);
        dbArgs.Add("MachineIp", item.MachineIp);
        dbArgs.Add("OperatingSystem", item.OperatingSystem);
        dbArgs.Add("ProductType", item.ProductType);
        dbArgs.Add("ProductVersion", item.ProductVersion);
        dbArgs.Add("SubscriptionId", item.SubscriptionId);
        dbArgs.Add("Data", item.Data);
        dbArgs.Add("GroupId", item.GroupId);
        dbArgs.Add("FileName", item.FileName);
        dbArgs.Add("Status", (int)item.Status);
        dbArgs.Add("Connections", item.Connections);
        dbArgs.Add("StartDate", item.StartDate);
        dbArgs.Add("EndDate", item.EndDate);
        dbArgs.Add("Key", item.Key);
        dbArgs.Add("Code", item.Code);

        if (item.Id == 0)
        {
            // The insert is skipped when a record with the same CustomerId and InstallationGuid
            // already exists.
            item.Id = con.ExecuteScalar<long>("INSERT INTO public.\"Licenses\"(\"Code\",\"Key\",\"EndDate\",\"StartDate\",\"Connections\",\"Status\",\"GroupId\",\"FileName\",\"OwnerId\",\"CustomerId\",\"InstallationGuid\",\"MachineHostname\",\"MachineId\",\"MachineIp\",\"OperatingSystem\",\"ProductType\",\"ProductVersion\",\"SubscriptionId\",\"Data\") SELECT :Code,:Key,:EndDate,:StartDate,:Connections,:Status,:GroupId,:FileName, :OwnerId,:CustomerId,:InstallationGuid,:MachineHostname,:MachineId,:MachineIp,:OperatingSystem,:ProductType,:ProductVersion,:SubscriptionId,:Data WHERE not exists(SELECT \"Id\" FROM public.\"Licenses\" WHERE \"CustomerId\"=:CustomerId AND \"InstallationGuid\"=:InstallationGuid) RETURNING \"Id\";",
               dbArgs, commandType: CommandType.Text);
        }
        else
        {
            item.Id = con.ExecuteScalar<long>("UPDATE public.\"Licenses\" SET \"Code\"=:Code,\"Key\"=:Key,\"EndDate\"=:EndDate,\"StartDate\"=:StartDate,\"Connections\"=:Connections,\"Status\"=:Status,\"GroupId\"=:GroupId,\"FileName\"=:FileName,\"InstallationGuid\"=:InstallationGuid,\"MachineHostname\"=:MachineHostname,\"MachineId\"=:MachineId,\"MachineIp\"=:MachineIp,\"OperatingSystem\"=:OperatingSystem,\"ProductType\"=:ProductType,\"ProductVersion\"=:ProductVersion,\"SubscriptionId\"=:SubscriptionId,\"Data\"=:Data WHERE \"Id\"=:id RETURNING \"Id\"",
     dbArgs, commandType: CommandType.Text);
        }

        return item;
    }
    /// <summary>
    /// Returns every license record of one customer, or an empty list when it has none.
    /// </summary>
    public List<LicenseData> Get(int customerId)
    {
        using var con = GetConnection();
        var dbArgs = new DynamicParameters();
        dbArgs.Add(":customerId", customerId);
        return [.. con.Query<LicenseData>(_select + "WHERE entity.\"CustomerId\"=:customerId ", dbArgs, commandType: CommandType.Text)];
    }
    public List<LicenseData> Get(string machineId, string productType)
    {
        using var con = GetConnection();
        var dbArgs = new DynamicParameters();
        dbArgs.Add(":machineId", machineId);
        dbArgs.Add(":productType", productType);
        // Filters by both machine and product type and returns all matches, not only the first.
        var sql = _select + "WHERE entity.\"MachineId\"=:MachineId AND \"ProductType\"=:ProductType";
        return [.. con.Query<LicenseData>(sql, dbArgs, commandType: CommandType.Text)];
    }
    public List<LicenseData> Get(string key)
    {
        using var con = GetConnection();
        var dbArgs = new DynamicParameters();
        dbArgs.Add(":id", key);
        // Returns every record whose Key equals the given string.
        return [.. con.Query<LicenseData>(_select + "WHERE entity.\"Key\"=:id ", dbArgs, commandType: CommandType.Text)];
    }
}
