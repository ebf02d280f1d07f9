/*
 * Plain mutable records hold a user's identity fields plus nested arrays of role and organization
 * records; they contain no logic, so whoever fills them sets every value.
 */
namespace Storage.Server.Services.Impl.Auth.Etd;

public sealed class GasuUserInfo
{
	public string email { get; set; }

	public string firstName { get; set; }

	public string gender { get; set; }

	public string id { get; set; }

	public string inn { get; set; }

	public string lastName { get; set; }

	public string middleName { get; set; }
	
	public string organization { get; set; }

	public string personType { get; set; }

	public string snils { get; set; }
	
	public string state { get; set; }

	/// <summary>
	/// A string, not a bool, so callers must compare its text themselves.
	/// </summary>
	public string trusted { get; set; }

	/// <summary>
	/// No initializer, so this and esiaOrganizations stay null until assigned.
	/// </summary>
	public GasuUserInfoRoles[] esiaRoles { get; set; }

	public GasuUserInfoOrganization[] esiaOrganizations { get; set; }
}

public sealed class GasuUserInfoOrganization
{
	public string shortName { get; set; }

	public string oid { get; set; }

	public string fullName { get; set; }

	public string[] esiaGroups { get; set; }
}

public sealed class GasuUserInfoRoles
{
	public string shortName { get; set; }

	public string oid { get; set; }

	public string fullName { get; set; }

	public string email { get; set; }
}
