using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.ServerSettings;

namespace Storage.Server.Services.Impl.Auth;

/// <summary>
/// Checks an organisation's session settings before sessions are opened with them.
/// No session settings (null) is valid: tokens are then issued without sessions.
/// </summary>
public static class UserSessionSettingsValidator
{
    /// <summary>Throws <see cref="ApiException"/> (BadRequest) when the settings cannot be used.</summary>
    public static void Validate(UserSessionSettingsModel? sessions, int sessionDuration)
    {
        if (sessions == null)
        {
            return;
        }

        if (sessions.AbsoluteTimeout <= 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Sessions.AbsoluteTimeout must be more than 0 minutes");
        }

        if (sessions.MaxConcurrent.HasValue && sessions.MaxConcurrent.Value <= 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Sessions.MaxConcurrent must be more than 0");
        }

        if (sessionDuration <= 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "SessionDuration must be more than 0 minutes");
        }
    }
}
