/*
 * Columns of a user import row. Each [EnumMember] gives the camelCase name that attribute-aware
 * serializers write and accept, for example "firstName" for FirstName. The numbers are implicit
 * from 0 in order of declaration, so reordering changes them.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.UserImport;

public enum UserImportField
{
    [EnumMember(Value = "firstName")]
    FirstName,
    [EnumMember(Value = "lastName")]
    LastName,
    [EnumMember(Value = "additionalName")]
    AdditionalName,
    [EnumMember(Value = "email")]
    Email,
    [EnumMember(Value = "login")]
    Login,
    [EnumMember(Value = "password")]
    Password,
    [EnumMember(Value = "role")]
    Role,
    [EnumMember(Value = "groups")]
    Groups,
    [EnumMember(Value = "position")]
    Position
}
