namespace Storage.Server.Contracts.UserTasks
{
	/// <summary>
	/// Вид результата LDAP-синхронизации, сформированного по факту, а не из alert-лога.
	/// </summary>
	public enum LdapSyncResultKind
	{
		/// <summary>
		/// Выполненное изменение.
		/// </summary>
		Change,

		/// <summary>
		/// Ошибка обработки элемента.
		/// </summary>
		Error
	}
}
