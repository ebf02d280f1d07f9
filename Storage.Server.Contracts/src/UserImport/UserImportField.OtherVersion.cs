using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport
{
	/// <summary>
	/// Поле учётной записи, заполняемое из CSV‑столбца, в порядке следовании столбцов.
	/// </summary>
	public enum UserImportField
	{
		/// <summary>
		/// Serialized names are stored in import jobs and must stay stable.
		/// </summary>
		[EnumMember(Value = "firstName")] FirstName = 0,
		[EnumMember(Value = "lastName")] LastName = 1,
		[EnumMember(Value = "additionalName")] AdditionalName = 2,
		[EnumMember(Value = "email")] Email = 3,
		[EnumMember(Value = "login")] Login = 4,
		[EnumMember(Value = "role")] Role = 5,

		/// <summary>
		/// Название и/или идентификатор групп учётной записи, в виде одного или несколько названий + идентификаторов, разделённых auto-резолвом вида:<br />
		/// Название_группы 1` @id_группы_1;`Название_группы 2` @id_группы_2
		/// </summary>
		/// <remarks>Разделитель (`;`) и символ-разделитель (`@` - идентификатор группы) поддерживаются переопределением для столбца в задании.</remarks>
		[EnumMember(Value = "groups")] Groups = 6,
		/// <summary>
		/// Position was added after Groups, with value 7.
		/// </summary>
		[EnumMember(Value = "position")] Position = 7
	}
}
