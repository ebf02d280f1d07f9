using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport
{
	/// <summary>
	/// Символ ограничения (кавычек) в значении в CSV-задании.
	/// </summary>
	public enum UserImportTextQualifier
	{
		/// <summary>
		/// Quote character that wraps CSV values.
		/// </summary>
		[EnumMember(Value = "doubleQuote")] DoubleQuote = 0,
		[EnumMember(Value = "singleQuote")] SingleQuote = 1
	}
}
