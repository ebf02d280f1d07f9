// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): the virtual list
// view request control (draft-ietf-ldapext-ldapv3-vlv), sent as System.DirectoryServices.Protocols'
// VlvRequestControl, and the server's answer.

namespace Novell.Directory.Ldap.Controls;

/// <summary>Asks for a window of a sorted result list: the entry at a position and some before and after it.</summary>
public class LdapVirtualListControl : LdapControl
{
    /// <summary>OID of the virtual list view request control.</summary>
    public const string RequestOid = "2.16.840.1.113730.3.4.9";

    /// <summary>
    /// Window around position <paramref name="startIndex"/> (1-based) of a list the client believes holds
    /// <paramref name="contentCount"/> entries (0 when unknown).
    /// </summary>
    public LdapVirtualListControl(int startIndex, int beforeCount, int afterCount, int contentCount)
        : this(startIndex, beforeCount, afterCount, contentCount, null)
    {
    }

    public LdapVirtualListControl(int startIndex, int beforeCount, int afterCount, int contentCount, string context)
        : base(RequestOid, true, null)
    {
        StartIndex = startIndex;
        BeforeCount = beforeCount;
        AfterCount = afterCount;
        ListSize = contentCount;
        Context = context;
    }

    /// <summary>Position of the target entry, counted from 1.</summary>
    public int StartIndex { get; }

    /// <summary>Entries asked for before the target.</summary>
    public int BeforeCount { get; }

    /// <summary>Entries asked for after the target.</summary>
    public int AfterCount { get; }

    /// <summary>Size of the list as the client estimates it.</summary>
    public int ListSize { get; }

    /// <summary>Context id the server returned with an earlier answer.</summary>
    public string Context { get; }

    internal override System.DirectoryServices.Protocols.DirectoryControl ToDirectoryControl()
    {
        var control = new System.DirectoryServices.Protocols.VlvRequestControl(BeforeCount, AfterCount, StartIndex)
        {
            EstimateCount = ListSize,
            IsCritical = Critical
        };
        if (!string.IsNullOrEmpty(Context))
        {
            control.ContextId = System.Text.Encoding.UTF8.GetBytes(Context);
        }
        return control;
    }
}

/// <summary>The server's answer to a virtual list view request: where the target is and how long the list is.</summary>
public class LdapVirtualListResponse : LdapControl
{
    /// <summary>OID of the virtual list view response control.</summary>
    public const string ResponseOid = "2.16.840.1.113730.3.4.10";

    public LdapVirtualListResponse(int firstPosition, int contentCount, int resultCode, byte[] context, bool critical)
        : base(ResponseOid, critical, null)
    {
        FirstPosition = firstPosition;
        ContentCount = contentCount;
        ResultCode = resultCode;
        Context = context is { Length: > 0 } ? System.Text.Encoding.UTF8.GetString(context) : null;
    }

    /// <summary>Position of the target entry in the list.</summary>
    public int FirstPosition { get; }

    /// <summary>Number of entries in the whole list, as the server counts them.</summary>
    public int ContentCount { get; }

    /// <summary>LDAP result code of the virtual list view.</summary>
    public int ResultCode { get; }

    /// <summary>Context id to send with the next request.</summary>
    public string Context { get; }
}
