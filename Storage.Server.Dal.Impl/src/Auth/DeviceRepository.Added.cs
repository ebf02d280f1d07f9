using Dapper;

namespace Storage.Server.Dal.Impl.Auth
{
	public sealed partial class DeviceRepository
	{
		/// <summary>
		/// Deletes the device row; true when a row was deleted.
		/// </summary>
		public bool Delete(long id)
		{
			using var connection = GetConnection();
			return connection.Execute("DELETE FROM [dbo].[Devices] WHERE [Id]=@id", new { id }) > 0;
		}
	}
}
