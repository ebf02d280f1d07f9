using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport
{
	/// <summary>
	/// Итоговый статус строки в задании, при условии окончании обработки задания (UserImportStatus.Partial | UserImportStatus.Failed).
	/// </summary>
	public enum UserImportRowStatus
	{
		/// <summary>
		/// Final status of one row.
		/// </summary>
		[EnumMember(Value = "created")] Created = 0,
		[EnumMember(Value = "failed")] Failed = 1
	}
}
