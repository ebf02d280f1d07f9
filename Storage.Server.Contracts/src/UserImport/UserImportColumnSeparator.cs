/*
 * CSV column separators; EnumMember gives each the lower-case name used in serialized form.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport
{
	/// <summary>
	/// Разделитель столбцов в теле CSV-задания.
	/// </summary>
	public enum UserImportColumnSeparator
	{
		/// <summary>
		/// Serializers that honour EnumMember write comma rather than Comma or 0.
		/// </summary>
		[EnumMember(Value = "comma")] Comma = 0,
		[EnumMember(Value = "semicolon")] Semicolon = 1,
		[EnumMember(Value = "colon")] Colon = 2,
		[EnumMember(Value = "tab")] Tab = 3,
		[EnumMember(Value = "space")] Space = 4
	}
}
