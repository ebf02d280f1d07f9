/*
 * Supplies the display names for user filter options. Each public constant is a message key, and
 * Get asks the message settings service for that key's text in a culture. It also passes the key's
 * Russian and English default pair from the Defaults table.
 */
using System.Collections.Generic;
using Storage.Server.Common;

namespace Storage.Server.Controllers.Services.Impl;

internal static class UserFilterTexts
{
    public const string StatusActive = "Filters.Status.Active";
    public const string StatusBan = "Filters.Status.Ban";
    public const string UserTypeLocal = "Filters.UserType.Local";
    public const string GenderNone = "Filters.Gender.None";
    public const string GenderMale = "Filters.Gender.Male";
    public const string GenderFemale = "Filters.Gender.Female";
    public const string EmailNotConfirmed = "Filters.Email.NotConfirmed";
    public const string EmailConfirmed = "Filters.Email.Confirmed";
    public const string Department = "Filters.Department";
    public const string Type = "Filters.Type";

    /// <summary>
    /// Defaults[key] throws KeyNotFoundException for a key that is not in the table, so callers
    /// must pass one of the constants above.
    /// </summary>
    public static string Get(IMessageSettingsService messageSettingsService, string culture, string key)
    {
        return messageSettingsService.GetLocalized(key, culture, Defaults[key]);
    }

    /// <summary>
    /// Each constant has one entry here, and a new key needs its own entry or Get throws for it.
    /// </summary>
    private static readonly Dictionary<string, (string Ru, string En)> Defaults = new()
    {
        [StatusActive] = ("Активный", "Active"),
        [StatusBan] = ("Заблокированный", "Blocked"),
        [UserTypeLocal] = ("Локальная", "Local"),
        [GenderNone] = ("Не задан", "Not set"),
        [GenderMale] = ("Мужской", "Male"),
        [GenderFemale] = ("Женский", "Female"),
        [EmailNotConfirmed] = ("Неподтвержден", "Not confirmed"),
        [EmailConfirmed] = ("Подтвержден", "Confirmed"),
        [Department] = ("Отдел", "Department"),
        [Type] = ("Тип", "Type"),
    };
}
