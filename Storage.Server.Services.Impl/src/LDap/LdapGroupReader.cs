using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Novell.Directory.Ldap;
using Storage.Server.Services.LDap;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// Reads LDAP group entries and their members over one open connection (opened by
/// <see cref="NovellLdapProviderAuthService.OpenGroupReader"/>); disposing it closes the connection.
/// </summary>
public sealed class LdapGroupReader : ILdapGroupReader
{
    private readonly LdapConnection _connection;
    private readonly string _memberAttribute;
    private readonly bool _referralFollowing;
    private readonly string _server;
    private readonly ILogger _logger;
    private bool _disposed;

    public LdapGroupReader(LdapConnection connection, string memberAttribute, bool referralFollowing, string server, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(memberAttribute);
        _connection = connection;
        _memberAttribute = memberAttribute;
        _referralFollowing = referralFollowing;
        _server = server;
        _logger = logger;
    }

    /// <summary>
    /// Reads the group entry under <paramref name="dn"/> with the values of its member attribute.
    /// </summary>
    public LdapGroupReadResult Read(string dn) => ReadEntry(dn);

    /// <summary>
    /// Reads a member entry (a user or a nested group) under <paramref name="dn"/>; a nested group
    /// comes back with its own members.
    /// </summary>
    public LdapGroupReadResult ReadMember(string dn) => ReadEntry(dn);

    private LdapGroupReadResult ReadEntry(string dn)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var result = new LdapGroupReadResult { Dn = dn };
        if (string.IsNullOrWhiteSpace(dn))
            return result;

        var constraints = new LdapSearchConstraints { ReferralFollowing = _referralFollowing };
        try
        {
            var entries = _connection.Search(dn, LdapConnection.ScopeBase, "(objectClass=*)", new[] { _memberAttribute }, false, constraints);
            if (!entries.HasMore())
                return result;

            var entry = entries.Next();
            result.Found = true;
            var attribute = entry.GetAttribute(_memberAttribute);
            if (attribute != null)
                result.Members = attribute.StringValueArray.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        }
        catch (LdapException ex) when (ex.ResultCode == LdapException.NoSuchObject)
        {
            // A dangling member DN reads as not found rather than failing the whole group.
            _logger?.LogWarning("LDAP entry {Dn} was not found on {Server}", dn, _server);
        }

        return result;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _connection.Dispose();
    }
}
