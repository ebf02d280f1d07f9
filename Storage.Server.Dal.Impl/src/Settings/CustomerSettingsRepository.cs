/*
 * Keeps one settings row per customer in CustomerSettings, with Version as an optimistic
 * concurrency check. A caller reads the row and its Version through Get, then passes that Version
 * to Save, which writes only if it still matches and copies the new Version onto the object.
 */
using Dapper;
using System.Linq;
using System.Data;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Dal.Settings;

namespace Storage.Server.Dal.Impl.Settings
{
    public sealed class CustomerSettingsRepository : RepositoryBase, ICustomerSettingsRepository
    {
        public CustomerSettingsRepository()
            : base(ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// A customer with no row gets null through FirstOrDefault.
        /// </summary>
        public CustomerSetting Get(int customerId)
        {
            string sql = @"SELECT [Id]
							  ,[CustomerId]
							  ,[Json]
							  ,[Timestamp]
							  ,[Version]
						  FROM [dbo].[CustomerSettings] with(nolock) where [CustomerId]=@customerId";

            using var conn = this.GetConnection();

            return conn.Query<CustomerSetting>(sql, new
            {
                customerId,
            }, commandType: CommandType.Text).FirstOrDefault();
        }     

        public CustomerSetting Save(CustomerSetting settings)
        {
            System.ArgumentNullException.ThrowIfNull(settings);

            // Example: with Version 3 stored and settings.Version 3, Json is updated and 4 is
            // output, but settings.Version 2 matches neither branch and nothing is output. A
            // missing customer is inserted, at Version 1, only when 0 is sent.
            string sql = @"MERGE [dbo].[CustomerSettings] WITH (HOLDLOCK) AS target
					USING (SELECT @CustomerId AS [CustomerId], @Json AS [Json], @Version AS [Version]) AS source
					ON target.[CustomerId] = source.[CustomerId]
					WHEN MATCHED AND target.[Version] = source.[Version] THEN
						UPDATE SET [Json] = source.[Json], [Version] = target.[Version] + 1, [Timestamp] = GETUTCDATE()
					WHEN NOT MATCHED AND source.[Version] = 0 THEN
						INSERT ([CustomerId], [Json], [Version]) VALUES (source.[CustomerId], source.[Json], 1)
					OUTPUT inserted.[Version];";

            using var conn = this.GetConnection();

            var result = conn.ExecuteScalar<long?>(sql, new
            {
                settings.CustomerId,
                settings.Json,
                settings.Version
            },
                commandType: CommandType.Text);

            // No output row yields null, and settings.Version stays as it was sent.
            if (result == null)
                return null;

            settings.Version = result.Value;

            return settings;
        }
    }
}
