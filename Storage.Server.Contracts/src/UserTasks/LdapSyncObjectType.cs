namespace Storage.Server.Contracts.UserTasks
{
	/// <summary>
	/// Тип объекта LDAP, синхронизированного с компонентом.
	/// </summary>
	public enum LdapSyncObjectType
	{
		/// <summary>
		/// Kind of LDAP object that was synced.
		/// </summary>
		User = 0,
		Group = 1
	}
}
