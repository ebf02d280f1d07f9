// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): the simple paged
// results control (RFC 2696), sent as System.DirectoryServices.Protocols' PageResultRequestControl and read back
// from its PageResultResponseControl.

namespace Novell.Directory.Ldap.Controls;

/// <summary>
/// Asks for one page of <see cref="Size"/> entries; the <see cref="Cookie"/> of the server's answer asks for the
/// next page, and an empty cookie means there are no more pages.
/// </summary>
public class SimplePagedResultsControl : LdapControl
{
    /// <summary>OID of the simple paged results control.</summary>
    public const string RequestOid = "1.2.840.113556.1.4.319";

    public SimplePagedResultsControl(int size, byte[] cookie)
        : this(size, cookie, true)
    {
    }

    internal SimplePagedResultsControl(int size, byte[] cookie, bool critical)
        : base(RequestOid, critical, null)
    {
        Size = size;
        Cookie = cookie ?? Array.Empty<byte>();
    }

    /// <summary>Page size asked for, or in an answer the server's estimate of the total.</summary>
    public int Size { get; }

    /// <summary>Opaque cookie of the paged search; empty on the first request and after the last page.</summary>
    public byte[] Cookie { get; }

    /// <summary>Whether the cookie is empty.</summary>
    public bool IsEmptyCookie() => Cookie.Length == 0;

    internal override System.DirectoryServices.Protocols.DirectoryControl ToDirectoryControl()
    {
        var control = new System.DirectoryServices.Protocols.PageResultRequestControl(Size) { IsCritical = Critical };
        if (Cookie.Length > 0)
        {
            control.Cookie = Cookie;
        }
        return control;
    }
}
