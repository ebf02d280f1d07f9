/*
 * Holds the DbType and EsiaType choices, defaulting to postgre and etd.
 */
namespace Storage.HostBase
{
	public sealed class AppConfig
	{
		public	DbType	DbType		{ get; set; } = DbType.postgre;
		public	EsiaType	EsiaType		{ get; set; } = EsiaType.etd;
	}
}
