// Stand-in for the outside library Kerberos.NET (not served by any package registry): the key table
// that KerberosService reads from the configured keytab file.

using System;
using System.IO;

namespace Kerberos.NET.Crypto;

/// <summary>Keys of a keytab file; the stand-in keeps the file's bytes as they were read.</summary>
public class KeyTable
{
    public KeyTable(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        Data = buffer.ToArray();
    }

    /// <summary>Raw content of the keytab.</summary>
    public byte[] Data { get; }
}
