// Stand-in: settings of the client of the maker's licence server (R7CommonService). Nothing here can
// reach that server; the values are only read from configuration and no key or credential is made.
using Microsoft.Extensions.Configuration;
using Storage.Server.Contracts.Payments;

namespace Payments.Services;

/// <summary>
/// Address and account of the licence server, read once from the "R7CommonService" section (ApiUrl,
/// Email, Password); a missing value stays null.
/// </summary>
public sealed class R7CommonServiceSettings : IR7CommonServiceSettings
{
    /// <summary> Configuration section the settings are read from. </summary>
    public const string SectionName = "R7CommonService";

    public R7CommonServiceSettings(IConfiguration configuration)
    {
        var section = configuration?.GetSection(SectionName);
        if (section == null)
        {
            return;
        }

        ApiUrl = section[nameof(ApiUrl)];
        var email = section[nameof(R7UserAuth.Email)];
        if (!string.IsNullOrEmpty(email))
        {
            User = new R7UserAuth { Email = email, Password = section[nameof(R7UserAuth.Password)] };
        }
    }

    public string ApiUrl { get; }

    public R7UserAuth User { get; }
}
