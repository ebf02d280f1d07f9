// Stand-in for the outside sign-in service Gosuslugi (ESIA): that server can't be reached from here and is
// not rebuilt. Every sign-in through it is refused (see ExternalSignInStandIn); nothing is issued.
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Auth.Etd;

/// <summary>
/// Sign-in through Gosuslugi (ESIA), registered for EsiaType.gos; refuses every sign-in.
/// </summary>
public sealed class GosAuthService : ExternalSignInStandIn
{
    public GosAuthService(ILoggerFactory loggerFactory)
        : base(loggerFactory.CreateLogger<GosAuthService>())
    {
    }

    protected override string ServiceName => "Gosuslugi (ESIA)";
}
