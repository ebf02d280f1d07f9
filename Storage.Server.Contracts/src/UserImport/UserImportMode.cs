using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport
{
	/// <summary>
	/// Режим создания учётных записей из задания импорта.
	/// </summary>
	public enum UserImportMode
	{
		/// <summary>
		/// Unknown (0) is the default for an unset mode.
		/// </summary>
		[EnumMember(Value = "unknown")] Unknown = 0,
		[EnumMember(Value = "file")] File = 1,
		[EnumMember(Value = "manual")] Manual = 2
	}
}
