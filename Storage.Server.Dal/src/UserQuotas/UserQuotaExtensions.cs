using System;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;

using Storage.Server.Dal.UserQuotas.Entities;

namespace Storage.Server.Dal.UserQuotas;

/// <summary>
/// Display name of a quota in the user's culture.
/// </summary>
public static class UserQuotaExtensions
{
    /// <summary>
    /// The quota's own name; a default quota stored without a name is shown as "Default quota"
    /// in the culture (Russian for a Russian or empty culture, English otherwise). Null stays null.
    /// </summary>
    public static string GetLocalizedName(this UserQuota quota, string culture)
    {
        if (quota == null)
            return null;

        if (!string.IsNullOrWhiteSpace(quota.Name) || !quota.IsDefault)
            return quota.Name;

        var isRussian = string.IsNullOrWhiteSpace(culture)
                        || string.Equals(culture.NormalizeCulture(), CultureConst.Ru, StringComparison.Ordinal);
        return isRussian ? "Квота по умолчанию" : "Default quota";
    }
}
