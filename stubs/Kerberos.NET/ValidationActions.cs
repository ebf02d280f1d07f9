// Stand-in for the outside library Kerberos.NET (not served by any package registry): the checks a
// validator runs after decrypting a ticket; KerberosService parses a name of it from the setting
// "keyTabValidation".

using System;

namespace Kerberos.NET;

[Flags]
public enum ValidationActions
{
    None = 0,
    ClientPrincipalIdentifier = 1 << 0,
    Realm = 1 << 1,
    TokenWindow = 1 << 2,
    StartTime = 1 << 3,
    EndTime = 1 << 4,
    Replay = 1 << 5,
    Pac = 1 << 6,
    RenewTill = 1 << 7,
    All = ClientPrincipalIdentifier | Realm | TokenWindow | StartTime | EndTime | Replay | Pac | RenewTill
}
