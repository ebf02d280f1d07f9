// Stand-in for the outside library Kerberos.NET (not served by any package registry): the
// authenticator that turns a "Negotiate" header into the claims of the ticket's user.
// Ticket decryption is the outside library's work and can't be had here, so this stand-in refuses
// every header, as an outside Kerberos sign-in service that accepts nobody would.

using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Kerberos.NET;

public class KerberosAuthenticator
{
    private readonly KerberosValidator _validator;

    public KerberosAuthenticator(KerberosValidator validator)
    {
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
    }

    /// <summary>Refuses the ticket: the task faults with <see cref="KerberosValidationException"/>.</summary>
    public Task<ClaimsIdentity> Authenticate(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return Task.FromException<ClaimsIdentity>(new KerberosValidationException("Kerberos token is empty"));
        }

        return Task.FromException<ClaimsIdentity>(new KerberosValidationException(
            "Kerberos ticket validation is not available: this Kerberos.NET is a stand-in and accepts no ticket"));
    }
}
