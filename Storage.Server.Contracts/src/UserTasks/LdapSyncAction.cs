namespace Storage.Server.Contracts.UserTasks
{
	/// <summary>
	/// Действие с учётной записью при сопоставлении с LDAP.
	/// </summary>
	public enum LdapSyncAction
	{
		/// <summary>
		/// Outcome for one account during LDAP sync.
		/// </summary>
		Created = 0,
		Updated = 1,
		Renamed = 2,
		Blocked = 3,
		Failed = 4,
		MembersChanged = 5
	}
}
