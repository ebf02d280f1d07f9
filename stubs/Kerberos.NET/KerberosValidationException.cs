// Stand-in for the outside library Kerberos.NET (not served by any package registry): the error a
// refused ticket raises.

using System.Security;

namespace Kerberos.NET;

public class KerberosValidationException : SecurityException
{
    public KerberosValidationException(string message) : base(message)
    {
    }
}
