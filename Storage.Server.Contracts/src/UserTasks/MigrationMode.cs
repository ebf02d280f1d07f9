namespace Storage.Server.Contracts.UserTasks
{
	/// <summary>
	/// Режим миграции файлов квоты: copy — копировать, move — переносить.
	/// </summary>
	public enum MigrationMode
	{
		/// <summary>
		/// Перенести файлы из источника в приёмник.
		/// </summary>
		Move = 0,

		/// <summary>
		/// Скопировать файлы из источника в приёмник.
		/// </summary>
		Copy = 1,
		/// <summary>
		/// Передать данные удаляемого пользователя приёмнику (LocalProfileService другой версии): то же, что Move.
		/// </summary>
		ReassignOrMerge = Move
	}
}
