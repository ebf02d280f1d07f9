// Stand-in for the outside sign-in service ETD: that server can't be reached from here and is
// not rebuilt. Every sign-in through it is refused (see ExternalSignInStandIn); nothing is issued.
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Auth.Etd;

/// <summary>
/// Sign-in through ETD, registered for EsiaType.etd and every type the installer does not list; refuses every sign-in.
/// </summary>
public sealed class EtdAuthService : ExternalSignInStandIn
{
    public EtdAuthService(ILoggerFactory loggerFactory)
        : base(loggerFactory.CreateLogger<EtdAuthService>())
    {
    }

    protected override string ServiceName => "ETD";
}
