/*
 * Maps a CSV header cell to an import field, first by the field's EnumMember code ignoring case,
 * then by a fixed list of lower-cased aliases; an unknown header gives null.
 */
using System.Reflection;
using System.Runtime.Serialization;
using Storage.Server.Contracts.UserImport;

namespace Storage.Server.Controllers.Services.UserImport;

internal static class UserImportHeaderResolver
{
    /// <summary>
    /// Built once when the type initialises; a member without exactly one EnumMember attribute, or
    /// two members sharing a code, makes initialisation throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, UserImportField> SystemFieldsByCode = Enum
        .GetValues<UserImportField>()
        .ToDictionary(x => FieldCode(x), x => x, StringComparer.OrdinalIgnoreCase);

    internal static UserImportField? SuggestField(string header)
    {
        var normalized = header.Trim();
        if (SystemFieldsByCode.TryGetValue(normalized, out var field))
            return field;

        // Aliases are matched after trimming and lower-casing, so 'First_Name' matches as well.
        return normalized.ToLowerInvariant() switch
        {
            "имя" or "first_name" => UserImportField.FirstName,
            "фамилия" or "surname" or "last_name" => UserImportField.LastName,
            "отчество" => UserImportField.MiddleName,
            "e-mail" or "почта" => UserImportField.Email,
            "логин" => UserImportField.Login,
            "роль" => UserImportField.ClientRoleType,
            "группа" or "группы" or "group" => UserImportField.GroupNames,
            "должность" => UserImportField.JobTitle,
            _ => null
        };
    }

    internal static string FieldCode(UserImportField field) => typeof(UserImportField)
        .GetMember(field.ToString())
        .Single()
        .GetCustomAttributes(typeof(EnumMemberAttribute), false)
        .Cast<EnumMemberAttribute>()
        .Single()
        .Value!;
}
