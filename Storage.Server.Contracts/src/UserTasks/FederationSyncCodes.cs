namespace Storage.Server.Contracts.UserTasks
{
	/// <summary>
	/// Коды структурированного прогресса задания синхронизации федерации.
	/// </summary>
	public static class FederationSyncCodes
	{
		/// <summary>
		/// Типы сущностей, по которым считается прогресс (ключ counters и stats.done).
		/// </summary>
		public static class Entity
		{
			/// <summary>Компонент организационной структуры (customer).</summary>
			public const string Customer = "customer";
			/// <summary>Роль.</summary>
			public const string Role = "role";
			/// <summary>Внешний контакт (прототип контактов доступа).</summary>
			public const string Contact = "contact";
			/// <summary>Пользователь.</summary>
			public const string User = "user";
			/// <summary>Членство в компоненте организационной структуры.</summary>
			public const string Membership = "membership";
			/// <summary>Точка в иерархии доступа.</summary>
			public const string Acl = "acl";
			/// <summary>
			/// Fallback for entity types not listed above.
			/// </summary>
			public const string Unknown = "unknown";
		}

		/// <summary>
		/// Типы держателя конкурентного доступа (stats.holder.type).
		/// </summary>
		public static class Holder
		{
			/// <summary>Фоновый запуск.</summary>
			public const string Background = "background";
			/// <summary>Запуск «Синхронизировать всё».</summary>
			public const string Full = "full";
			/// <summary>Запуск «Импортировать с возможным изменением».</summary>
			public const string Incremental = "incremental";
			/// <summary>
			/// Fallback for holder types not listed above.
			/// </summary>
			public const string Unknown = "unknown";
		}

		/// <summary>
		/// Стадии этапа синхронизации (stats.stage; вместе с ней stats.stageDone/stats.stageTotal).
		/// </summary>
		public static class Stage
		{
			/// <summary>
			/// Values are sent as progress text in camelCase; clients compare the exact strings.
			/// </summary>
			public const string Syncing = "syncing";
			public const string WaitingLock = "waitingLock";
			public const string Busy = "busy";
			public const string Restoring = "restoring";
			public const string Retrying = "retrying";
			public const string ApplyingChanges = "applyingChanges";
			public const string ServerDone = "serverDone";
			public const string Completed = "completed";
			public const string Failed = "failed";
		}
	}
}
