/*
 * Persists and reads license records in the storage server database. Save and UpdateStatus run the
 * same conditional insert: a row is added only for a new item (Id 0), and only when no license
 * exists yet for its CustomerId. An item with a nonzero Id is left unchanged in the database.
 * Three Get overloads look licenses up by customer, by machine and product type, or by file name.
 */
using Dapper;
using Storage.Server.Dal.Licenses;
using System.Data;

namespace Storage.Server.Dal.Impl.Licenses
{
    public sealed partial class LicenseRepository : RepositoryBase, ILicenseRepository
    {
        /// <summary>
        /// Shared column list with the table aliased as entity. It ends in a space so callers can
        /// append a WHERE clause directly.
        /// </summary>
        private readonly string _select = @"SELECT [Id],[OwnerId],[CustomerId],[InstallationGuid],[MachineHostname],[MachineId],[MachineIp],[OperatingSystem],[ProductType],[ProductVersion],[SubscriptionId],[Data] FROM [dbo].[Licenses] AS entity ";

        public LicenseRepository() : base(ConstsRepositories.StorageServerConnection)
        { }

        /// <summary>
        /// Returns nothing, so the caller sees a new Id only through item.Id. A nonzero Id makes
        /// the call do nothing.
        /// </summary>
        public void UpdateStatus(LicenseData item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));
            using var connection = GetConnection();
            var parameters = new
            {
                item.Id,
                item.OwnerId,
                item.CustomerId,
                item.InstallationGuid,
                item.MachineHostname,
                item.MachineId,
                item.MachineIp,
                item.OperatingSystem,
                item.ProductType,
                item.ProductVersion,
                item.SubscriptionId,
                item.Data
            };
            if (item.Id == 0)
            {
                item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[Licenses]([OwnerId],[CustomerId],[InstallationGuid],[MachineHostname],[MachineId],[MachineIp],[OperatingSystem],[ProductType],[ProductVersion],[SubscriptionId],[Data]) SELECT @OwnerId,@CustomerId,@InstallationGuid,@MachineHostname,@MachineId,@MachineIp,@OperatingSystem,@ProductType,@ProductVersion,@SubscriptionId,@Data WHERE not exists(SELECT [Id] FROM [dbo].[Licenses] WHERE [CustomerId]=@CustomerId) RETURNING [Id];", parameters, commandType: CommandType.Text);
            }
        }

		/// <summary>
		/// Unlike UpdateStatus, returns the same item so callers can read its Id.
		/// </summary>
		public LicenseData Save(LicenseData item)
		{
            ArgumentNullException.ThrowIfNull(item, nameof(item));
            using var connection = GetConnection();
            var parameters = new
            {
                item.Id,
                item.OwnerId,
                item.CustomerId,
                item.InstallationGuid,
                item.MachineHostname,
                item.MachineId,
                item.MachineIp,
                item.OperatingSystem,
                item.ProductType,
                item.ProductVersion,
                item.SubscriptionId,
                item.Data
            };
            if (item.Id == 0)
            {
                // When a license already exists for the CustomerId, the guarded SELECT produces no
                // row, so nothing is inserted for that customer.
                item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[Licenses]([OwnerId],[CustomerId],[InstallationGuid],[MachineHostname],[MachineId],[MachineIp],[OperatingSystem],[ProductType],[ProductVersion],[SubscriptionId],[Data]) SELECT @OwnerId,@CustomerId,@InstallationGuid,@MachineHostname,@MachineId,@MachineIp,@OperatingSystem,@ProductType,@ProductVersion,@SubscriptionId,@Data WHERE not exists(SELECT [Id] FROM [dbo].[Licenses] WHERE [CustomerId]=@CustomerId) RETURNING [Id];", parameters, commandType: CommandType.Text);
            }
            return item;
        }

		/// <summary>
		/// Returns every license of the customer. An unknown customer gives an empty list.
		/// </summary>
		public List<LicenseData> Get(int customerId)
        {
            using var connection = GetConnection();
            var parameters = new DynamicParameters();
            parameters.Add(":customerId", customerId);

            var multi = connection.Query<LicenseData >
                (_select
                + " WHERE entity.[CustomerId]=@customerId "
                , parameters, commandType: CommandType.Text);

            return multi.ToList<LicenseData>();
        }

		/// <summary>
		/// Matches on both machine and product type, so one machine can hold a separate license for
		/// each product.
		/// </summary>
		public List<LicenseData> Get(string machineId, string productType)
        {
            using var connection = GetConnection();
            var parameters = new DynamicParameters();
            parameters.Add("@machineId", machineId);
            parameters.Add("@productType", productType);
            var multi = connection.Query<LicenseData>
                 (_select + "WHERE entity.[MachineId]=@MachineId AND [ProductType]=@ProductType", parameters, commandType: CommandType.Text);

            return multi.ToList();
        }

		/// <summary>
		/// The id is a file name stem: '.lic' is appended before matching the FileName column, so
		/// 'abc' matches 'abc.lic'. The column list is repeated inline here rather than taken from
		/// _select.
		/// </summary>
		public List<LicenseData> Get(string id)
        {
            using var connection = GetConnection();
            var parameters = new DynamicParameters();
            parameters.Add(":id", id + ".lic");

            var multi = connection.Query<LicenseData>
                 (@"SELECT [Id],[OwnerId],[CustomerId],[InstallationGuid],[MachineHostname],[MachineId],[MachineIp],[OperatingSystem],[ProductType],[ProductVersion],[SubscriptionId],[Data] FROM [dbo].[Licenses] AS entity WHERE entity.[FileName]=@id ", parameters, commandType: CommandType.Text);

            return multi.ToList();
        }
    }
}
