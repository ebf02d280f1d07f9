// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): a connection to
// an LDAP server. Connect checks that the server can be reached, Bind authenticates, Search and Add are handed on
// to System.DirectoryServices.Protocols; its errors come back as LdapException with the LDAP result code.

using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Protocols = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap;

/// <summary>A connection to one LDAP server.</summary>
public class LdapConnection : IDisposable
{
    /// <summary>Search only the base entry.</summary>
    public const int ScopeBase = 0;
    /// <summary>Search the entries directly below the base.</summary>
    public const int ScopeOne = 1;
    /// <summary>Search the base and everything below it.</summary>
    public const int ScopeSub = 2;

    /// <summary>Default LDAP port.</summary>
    public const int DefaultPort = 389;
    /// <summary>Default LDAPS port.</summary>
    public const int DefaultSslPort = 636;

    private Protocols.LdapConnection _connection;
    private LdapConstraints _constraints = new LdapSearchConstraints();
    private string _host;
    private int _port;

    /// <summary>Whether the connection uses TLS from the start (LDAPS).</summary>
    public bool SecureSocketLayer { get; set; }

    /// <summary>Time in milliseconds to wait for the server when connecting and for each answer; 0 means the default.</summary>
    public int ConnectionTimeout { get; set; }

    /// <summary>Decides whether the server's certificate is accepted on a TLS connection.</summary>
    public event RemoteCertificateValidationCallback UserDefinedServerCertValidationDelegate;

    /// <summary>Whether <see cref="Connect"/> succeeded and the connection is not closed.</summary>
    public bool Connected => _connection != null;

    /// <summary>Whether the connection is authenticated by a bind with a name.</summary>
    public bool Bound { get; private set; }

    /// <summary>Host the connection goes to.</summary>
    public string Host => _host;

    /// <summary>Port the connection goes to.</summary>
    public int Port => _port;

    /// <summary>Default options of operations on this connection.</summary>
    public LdapConstraints Constraints
    {
        get => (LdapConstraints)_constraints.Clone();
        set => _constraints = value != null ? (LdapConstraints)value.Clone() : new LdapSearchConstraints();
    }

    /// <summary>A copy of the default search options of this connection.</summary>
    public LdapSearchConstraints SearchConstraints
    {
        get
        {
            if (_constraints is LdapSearchConstraints searchConstraints)
            {
                return (LdapSearchConstraints)searchConstraints.Clone();
            }

            var result = new LdapSearchConstraints
            {
                TimeLimit = _constraints.TimeLimit,
                ReferralFollowing = _constraints.ReferralFollowing,
                HopLimit = _constraints.HopLimit
            };
            result.SetControls(_constraints.GetControls());
            return result;
        }
    }

    private TimeSpan Timeout => ConnectionTimeout > 0 ? TimeSpan.FromMilliseconds(ConnectionTimeout) : TimeSpan.FromSeconds(30);

    /// <summary>Opens the connection to <paramref name="host"/>:<paramref name="port"/>; throws LdapException (ConnectError) when it can't be reached.</summary>
    public void Connect(string host, int port)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        Disconnect();

        // The server is reached once here, as the library does, so that an unreachable server fails on Connect.
        try
        {
            using var client = new TcpClient();
            if (!client.ConnectAsync(host, port).Wait(Timeout))
            {
                throw new LdapException($"Connect to {host}:{port} timed out", LdapException.ConnectError, null);
            }
        }
        catch (AggregateException exception)
        {
            throw new LdapException($"Unable to connect to {host}:{port}: {exception.InnerException?.Message}", LdapException.ConnectError, null, exception.InnerException);
        }
        catch (SocketException exception)
        {
            throw new LdapException($"Unable to connect to {host}:{port}: {exception.Message}", LdapException.ConnectError, null, exception);
        }

        var connection = new Protocols.LdapConnection(new Protocols.LdapDirectoryIdentifier(host, port, false, false))
        {
            AutoBind = false,
            Timeout = Timeout
        };
        connection.SessionOptions.ProtocolVersion = 3;
        if (SecureSocketLayer)
        {
            connection.SessionOptions.SecureSocketLayer = true;
            if (UserDefinedServerCertValidationDelegate != null)
            {
                try
                {
                    connection.SessionOptions.VerifyServerCertificate = (_, certificate) => ValidateCertificate(host, certificate);
                }
                catch (PlatformNotSupportedException)
                {
                    // Where the platform can't hand the certificate over, the LDAP library checks the chain and
                    // the host name itself, which accepts the same certificates as a check that asks for no errors.
                }
            }
        }

        _connection = connection;
        _host = host;
        _port = port;
        Bound = false;
    }

    /// <summary>Authenticates with a distinguished name (or login) and password; an empty name binds anonymously.</summary>
    public void Bind(string dn, string passwd)
    {
        var connection = GetOpenConnection();
        try
        {
            if (string.IsNullOrEmpty(dn))
            {
                connection.AuthType = Protocols.AuthType.Anonymous;
                connection.Bind();
                Bound = false;
            }
            else
            {
                connection.AuthType = Protocols.AuthType.Basic;
                connection.Bind(new NetworkCredential(dn, passwd ?? string.Empty));
                Bound = true;
            }
        }
        catch (Exception exception) when (exception is not LdapException)
        {
            Bound = false;
            throw LdapException.From(exception);
        }
    }

    /// <summary>Searches with the connection's default search options.</summary>
    public ILdapSearchResults Search(string @base, int scope, string filter, string[] attrs, bool typesOnly)
    {
        return Search(@base, scope, filter, attrs, typesOnly, null);
    }

    /// <summary>
    /// Searches below <paramref name="base"/>. Entries, referrals and the search's own error are returned in order
    /// through the results; an error that stops the search from being sent is thrown here.
    /// </summary>
    public ILdapSearchResults Search(string @base, int scope, string filter, string[] attrs, bool typesOnly, LdapSearchConstraints cons)
    {
        var connection = GetOpenConnection();
        var constraints = cons ?? SearchConstraints;

        var request = new Protocols.SearchRequest(@base ?? string.Empty, string.IsNullOrEmpty(filter) ? "(objectClass=*)" : filter,
            (Protocols.SearchScope)scope, attrs)
        {
            TypesOnly = typesOnly,
            SizeLimit = Math.Max(constraints.MaxResults, 0),
            TimeLimit = TimeSpan.FromSeconds(Math.Max(constraints.ServerTimeLimit, 0)),
            Aliases = (Protocols.DereferenceAlias)constraints.Dereference
        };
        foreach (var control in constraints.GetControls())
        {
            request.Controls.Add(control.ToDirectoryControl());
        }

        connection.SessionOptions.ReferralChasing = constraints.ReferralFollowing
            ? Protocols.ReferralChasingOptions.All
            : Protocols.ReferralChasingOptions.None;

        Protocols.SearchResponse response;
        LdapException searchError = null;
        try
        {
            response = (Protocols.SearchResponse)connection.SendRequest(request, GetTimeout(constraints));
        }
        catch (Protocols.DirectoryOperationException exception) when (exception.Response is Protocols.SearchResponse partial)
        {
            // The server ended the search with an error (size limit, no such object, referral ...): what it did
            // send is still handed out, and the error follows it.
            response = partial;
            searchError = LdapException.From(exception);
        }
        catch (Exception exception) when (exception is not LdapException)
        {
            throw LdapException.From(exception);
        }

        var items = new List<object>();
        foreach (Protocols.SearchResultEntry entry in response.Entries)
        {
            items.Add(LdapEntry.FromSearchResultEntry(entry));
        }

        foreach (Protocols.SearchResultReference reference in response.References)
        {
            var urls = reference.Reference?.Select(uri => uri.ToString()).ToArray() ?? Array.Empty<string>();
            items.Add(new LdapReferralException("Search result reference: " + string.Join(", ", urls), urls));
        }

        if (searchError != null)
        {
            items.Add(searchError);
        }

        var responseControls = response.Controls.Select(LdapControl.FromDirectoryControl).ToArray();
        return new LdapSearchResults(items, responseControls);
    }

    /// <summary>Adds an entry to the directory.</summary>
    public void Add(LdapEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var connection = GetOpenConnection();
        var request = new Protocols.AddRequest(entry.Dn, entry.GetAttributeSet().Select(attribute => attribute.ToDirectoryAttribute()).ToArray());
        try
        {
            connection.SendRequest(request, GetTimeout(_constraints));
        }
        catch (Exception exception) when (exception is not LdapException)
        {
            throw LdapException.From(exception);
        }
    }

    /// <summary>Closes the connection.</summary>
    public void Disconnect()
    {
        _connection?.Dispose();
        _connection = null;
        Bound = false;
    }

    public void Dispose()
    {
        Disconnect();
        GC.SuppressFinalize(this);
    }

    private Protocols.LdapConnection GetOpenConnection()
    {
        return _connection ?? throw new LdapException("The connection is not open", LdapException.ConnectError, null);
    }

    private TimeSpan GetTimeout(LdapConstraints constraints)
    {
        return constraints.TimeLimit > 0 ? TimeSpan.FromMilliseconds(constraints.TimeLimit) : Timeout;
    }

    private bool ValidateCertificate(string host, X509Certificate certificate)
    {
        var errors = SslPolicyErrors.None;
        using var certificate2 = new X509Certificate2(certificate);
        using var chain = new X509Chain();
        if (!chain.Build(certificate2))
        {
            errors |= SslPolicyErrors.RemoteCertificateChainErrors;
        }

        if (!certificate2.MatchesHostname(host))
        {
            errors |= SslPolicyErrors.RemoteCertificateNameMismatch;
        }

        var handlers = UserDefinedServerCertValidationDelegate;
        return handlers == null
            ? errors == SslPolicyErrors.None
            : handlers.GetInvocationList().Cast<RemoteCertificateValidationCallback>().All(handler => handler(this, certificate2, chain, errors));
    }
}
