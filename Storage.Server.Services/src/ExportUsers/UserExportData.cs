/*
 * Mutable user record for export, together with a role name and parent pair. MapUser builds the
 * record from an export-layer user: it copies profile fields one to one, folds the employee status
 * into two user states and maps the sex value when one is present.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Import.Entities;

namespace Storage.Server.Services.ExportUsers;

public sealed class UserExportData
{
	/// <summary>
	/// Public field that stays null until assigned; MapUser does not set it.
	/// </summary>
	public Dictionary<DirectoryType, DocumentDirectory>	RootDictionary;

	public string                                PasswordHash { get; set; }
	/// <summary>
	/// Password is kept apart from PasswordHash, and MapUser fills only the hash.
	/// </summary>
	public string                                Password     { get; set; }
	public string                                ExternalId   { get; set; }
	public string                                Firstname    { get; set; }
	public string                                Lastname     { get; set; }
	public string                                Email        { get; set; }
	public string                                Login        { get; set; }
	public string                                Phone        { get; set; }
	public string                                RoleName     { get; set; }
	public string                                Position     { get; set; }
	public string                                Location     { get; set; }
	public string                                Contacts     { get; set; }
	public Gender                                Gender       { get; set; }
	public User                                  User         { get; set; }
	public Role                                  Role         { get; set; }
	public DateTime?                             BirthDate    { get; set; }
	public DateTime?                             CreatedOn    { get; set; }
	public UserStatus                            Status       { get; set; }
	public int                                   Tenant       { get; set; }

	public static UserExportData MapUser(ExportUserInfo user)
	{
		// Null input gives null, not an empty record.
		if (user == null)
			return null;

		// Only EmployeeStatus.Active maps to UserStatus.Normal, and every other status maps to
		// Disabled. Password, RoleName, User, Role and Tenant are left at their defaults here.
		var userd = new UserExportData
		{
			ExternalId = user.ExternalId,
			Firstname = user.FirstName,
			Lastname = user.LastName,
			Email = user.Email,
			Login = user.Login,
			Phone = user.Phone,
			PasswordHash = user.PasswordHash,
			Position = user.Position,
			Location = user.Location,
			Contacts = user.Contacts,
			BirthDate = user.BirthDate,
			CreatedOn = user.CreatedOn,
			Status = user.Status == EmployeeStatus.Active ? UserStatus.Normal : UserStatus.Disabled
		};

		if (user.Sex != null)
		{
			// A null Sex, or any value other than Female or Male, leaves Gender at the enum's
			// default.
			switch (user.Sex)
			{
				case SexExport.Female:
					userd.Gender = Gender.Female;
					break;
				case SexExport.Male:
					userd.Gender = Gender.Male;
					break;
			}
		}

		return userd;
	}
}

/// <summary>
/// Role description whose Parent is a plain string rather than a reference to another RoleExport.
/// </summary>
public sealed class RoleExport
{
	public string Name   { get; set; }
	public string Parent { get; set; }
}
