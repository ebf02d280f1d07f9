// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): the server-side
// sort request control (RFC 2891), sent as System.DirectoryServices.Protocols' SortRequestControl.

namespace Novell.Directory.Ldap.Controls;

/// <summary>Asks the server to sort the search results.</summary>
public class LdapSortControl : LdapControl
{
    /// <summary>OID of the sort request control.</summary>
    public const string RequestOid = "1.2.840.113556.1.4.473";

    private readonly LdapSortKey[] _keys;

    public LdapSortControl(LdapSortKey key, bool critical)
        : this(new[] { key }, critical)
    {
    }

    public LdapSortControl(LdapSortKey[] keys, bool critical)
        : base(RequestOid, critical, null)
    {
        ArgumentNullException.ThrowIfNull(keys);
        _keys = keys.Where(key => key != null).ToArray();
    }

    internal override System.DirectoryServices.Protocols.DirectoryControl ToDirectoryControl()
    {
        var sortKeys = _keys
            .Select(key => new System.DirectoryServices.Protocols.SortKey(key.Key, key.MatchRule, key.Reverse))
            .ToArray();
        return new System.DirectoryServices.Protocols.SortRequestControl(sortKeys) { IsCritical = Critical };
    }
}

/// <summary>The server's answer to a sort request.</summary>
public class LdapSortResponse : LdapControl
{
    /// <summary>OID of the sort response control.</summary>
    public const string ResponseOid = "1.2.840.113556.1.4.474";

    public LdapSortResponse(int resultCode, string failedAttribute, bool critical)
        : base(ResponseOid, critical, null)
    {
        ResultCode = resultCode;
        FailedAttribute = failedAttribute;
    }

    /// <summary>LDAP result code of the sort.</summary>
    public int ResultCode { get; }

    /// <summary>Attribute that made the sort fail, if any.</summary>
    public string FailedAttribute { get; }
}
