/*
 * Enumerates the two database kinds, mssql and postgre, that the host can choose between.
 */
namespace Storage.HostBase
{
	public enum DbType
	{
		mssql,
		postgre
	}
}
