/*
 * Quote character for imported text; DoubleQuote is 0 and the default.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport;

public enum UserImportTextQualifier
{
    [EnumMember(Value = "doubleQuote")]
    DoubleQuote,
    [EnumMember(Value = "singleQuote")]
    SingleQuote
}
