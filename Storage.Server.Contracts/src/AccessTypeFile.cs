namespace Storage.Server.Contracts
{
	/// <summary>
	/// Access kinds for files. Read is 0 and Write is 1.
	/// </summary>
	public enum AccessTypeFile
	{
		/// <summary>
		/// Чтение
		/// </summary>
		Read,

		/// <summary>
		/// Запись
		/// </summary>
		Write
	}
}
