/*
 * Reads and writes product notifications stored as JSON under a unique text key. Save inserts the
 * key or overwrites the existing row, and Get returns a row only while it is enabled, so saving
 * with IsEnabled false hides a key from Get.
 */
using Dapper;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;

namespace Storage.Server.Dal.Impl.Notifications;

public sealed partial class ProductNotificationRepository
{
	/// <summary>
	/// The enabled notification with this key, or null.
	/// </summary>
	public ProductNotificationContainer? Get(string key)
	{
		using var con = GetConnection();
		// A key whose row is disabled gives null, the same as a missing key.
		const string sql = @"SELECT TOP 1 [Id], [Key], [Json] FROM [dbo].[ProductNotification] with(nolock) WHERE [Key] = @key AND [IsEnabled] = 1";
		return con.Query<ProductNotificationContainer>(sql, new { key }, commandType: System.Data.CommandType.Text).FirstOrDefault();
	}

	/// <summary>
	/// Inserts the notification, or updates the row with the same key.
	/// </summary>
	public void Save(ProductNotificationContainer info)
	{
		ArgumentNullException.ThrowIfNull(info);

		using var con = GetConnection();
		// Updates stamp ChangeAt with UTC time, while the insert branch does not set ChangeAt at
		// all.
		const string sql = @"MERGE [dbo].[ProductNotification] AS target
							USING (SELECT @Key AS [Key]) AS source ON target.[Key] = source.[Key]
							WHEN MATCHED THEN UPDATE SET [Json] = @Json, [IsEnabled] = @IsEnabled, [ChangeAt] = GETUTCDATE()
							WHEN NOT MATCHED THEN INSERT ([Key], [Json], [IsEnabled]) VALUES (@Key, @Json, @IsEnabled);";

		con.Execute(sql, new { info.Key, info.Json, info.IsEnabled }, commandType: System.Data.CommandType.Text);
	}
}
