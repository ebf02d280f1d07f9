// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): an LDAP control
// sent with a request or returned with a response. Each concrete control maps itself to and from the
// System.DirectoryServices.Protocols control of the same OID.

namespace Novell.Directory.Ldap;

/// <summary>An LDAP control (RFC 4511 section 4.1.11).</summary>
public class LdapControl
{
    public LdapControl(string oid, bool critical, byte[] values)
    {
        Id = oid;
        Critical = critical;
        Values = values;
    }

    /// <summary>Object identifier of the control.</summary>
    public string Id { get; }

    /// <summary>Whether the server must refuse the operation when it does not support the control.</summary>
    public bool Critical { get; }

    /// <summary>BER-encoded value of the control, if any.</summary>
    protected byte[] Values { get; }

    /// <summary>The BER-encoded value of the control.</summary>
    public byte[] GetValue() => Values;

    /// <summary>The System.DirectoryServices.Protocols control that carries this control in a request.</summary>
    internal virtual System.DirectoryServices.Protocols.DirectoryControl ToDirectoryControl()
    {
        return new System.DirectoryServices.Protocols.DirectoryControl(Id, Values, Critical, true);
    }

    /// <summary>Turns a control of a response into the matching LdapControl.</summary>
    internal static LdapControl FromDirectoryControl(System.DirectoryServices.Protocols.DirectoryControl control)
    {
        switch (control)
        {
            case System.DirectoryServices.Protocols.VlvResponseControl vlv:
                return new Controls.LdapVirtualListResponse(vlv.TargetPosition, vlv.ContentCount, (int)vlv.Result, vlv.ContextId, vlv.IsCritical);
            case System.DirectoryServices.Protocols.PageResultResponseControl page:
                return new Controls.SimplePagedResultsControl(page.TotalCount, page.Cookie, page.IsCritical);
            case System.DirectoryServices.Protocols.SortResponseControl sort:
                return new Controls.LdapSortResponse((int)sort.Result, sort.AttributeName, sort.IsCritical);
            default:
                return new LdapControl(control.Type, control.IsCritical, control.GetValue());
        }
    }
}
