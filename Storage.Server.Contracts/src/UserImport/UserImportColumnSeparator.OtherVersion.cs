/*
 * Import column separators; each [EnumMember] sets the lowercase name used by serializers that
 * read it, while the numbers run from 0 to 4.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport;

public enum UserImportColumnSeparator
{
    [EnumMember(Value = "comma")]
    Comma,
    [EnumMember(Value = "semicolon")]
    Semicolon,
    [EnumMember(Value = "colon")]
    Colon,
    [EnumMember(Value = "tab")]
    Tab,
    [EnumMember(Value = "space")]
    Space
}
