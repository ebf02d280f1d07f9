using Dapper;

namespace Storage.Dal.Postgre.Impl.Auth
{
	/// <summary>
	/// Delete(long), which IDeviceRepository declares and DeviceRepository.cs lacks.
	/// </summary>
	public partial class DeviceRepository
	{
		/// <summary>
		/// Removes the device row; true when a row was deleted.
		/// </summary>
		public bool Delete(long id)
		{
			using (var connection = GetConnection())
			{
				return connection.Execute(@"DELETE FROM public.""Devices"" WHERE ""Id"" = :Id", new { Id = id }) > 0;
			}
		}
	}
}
