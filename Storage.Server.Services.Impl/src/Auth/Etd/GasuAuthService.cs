// Stand-in for the outside sign-in service GASU: that server can't be reached from here and is
// not rebuilt. Every sign-in through it is refused (see ExternalSignInStandIn); nothing is issued.
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Auth.Etd;

/// <summary>
/// Sign-in through GASU, registered for EsiaType.gasu; refuses every sign-in.
/// </summary>
public sealed class GasuAuthService : ExternalSignInStandIn
{
    public GasuAuthService(ILoggerFactory loggerFactory)
        : base(loggerFactory.CreateLogger<GasuAuthService>())
    {
    }

    protected override string ServiceName => "GASU";
}
