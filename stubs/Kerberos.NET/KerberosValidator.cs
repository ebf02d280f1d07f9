// Stand-in for the outside library Kerberos.NET (not served by any package registry): the validator
// built over a key table.

using System;
using Kerberos.NET.Crypto;

namespace Kerberos.NET;

/// <summary>Holds the key table and the checks to run after a ticket is decrypted.</summary>
public class KerberosValidator
{
    public KerberosValidator(KeyTable keyTable)
    {
        KeyTable = keyTable ?? throw new ArgumentNullException(nameof(keyTable));
    }

    public KeyTable KeyTable { get; }

    public ValidationActions ValidateAfterDecrypt { get; set; } = ValidationActions.All;
}
