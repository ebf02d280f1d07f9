namespace Storage.Server.Contracts.UserTasks
{
	/// <summary>
	/// Текущий этап фонового задания LDAP-синхронизации.
	/// </summary>
	/// <remarks>
	/// Значения сериализуются как целые числа в SSE остаются совместимыми между версиями.
	/// Перед добавлением нового этапа есть реализовать перевод/локализацию для сообщения. Иначе
	/// нужно будет использовать другого сообщение чтобы сигнализировать об неизвестном этапе.
	/// Прерываний/обрывов обработки требуется избегать.
	/// </remarks>
	public enum LdapSyncStage
	{
		/// <summary>
		/// Этап ещё не задан.
		/// </summary>
		None = 0,

		/// <summary>
		/// Чтение групп из LDAP.
		/// </summary>
		ReadingGroups = 1,

		/// <summary>
		/// Поиск пользователей в LDAP.
		/// </summary>
		SearchingUsers = 2,

		/// <summary>
		/// Синхронизация пользователей.
		/// </summary>
		SavingUsers = 3,

		/// <summary>
		/// Обновление членства групп.
		/// </summary>
		UpdatingGroupMembers = 4,

		/// <summary>
		/// Блокировка отсутствующих в LDAP пользователей.
		/// </summary>
		BlockingAbsentUsers = 5,

		/// <summary>
		/// Завершение задания LDAP-синхронизации.
		/// </summary>
		Finishing = 6
	}
}
