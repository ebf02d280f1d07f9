using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport
{
	/// <summary>
	/// Статус обработки задания импорта.
	/// </summary>
	public enum UserImportStatus
	{
		/// <summary>
		/// Success is 0, so an unset status reads as success.
		/// </summary>
		[EnumMember(Value = "success")] Success = 0,
		[EnumMember(Value = "partial")] Partial = 1,
		[EnumMember(Value = "failed")] Failed = 2
	}
}
