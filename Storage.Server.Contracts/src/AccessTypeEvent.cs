namespace Storage.Server.Contracts
{
	/// <summary>
	/// Access kinds for events, implicitly numbered from 0.
	/// </summary>
	public enum AccessTypeEvent
	{
		/// <summary>
		/// Просмотр события.
		/// </summary>
		View,

		/// <summary>
		/// Изменение события.
		/// </summary>
		Change,

		/// <summary>
		/// Удаление события.
		/// </summary>
		Delete,
	}
}
