// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): the LDAP error
// that every operation throws, carrying the LDAP result code (RFC 4511) the server or the client gave.

namespace Novell.Directory.Ldap;

/// <summary>An LDAP operation failed; <see cref="ResultCode"/> is the LDAP result code.</summary>
public class LdapException : Exception
{
    /// <summary>Operation completed (result code 0).</summary>
    public const int Success = 0;
    /// <summary>More entries than the size limit allowed (4).</summary>
    public const int SizeLimitExceeded = 4;
    /// <summary>A referral was returned (10).</summary>
    public const int Referral = 10;
    /// <summary>The base object does not exist (32).</summary>
    public const int NoSuchObject = 32;
    /// <summary>Wrong name or password on bind (49).</summary>
    public const int InvalidCredentials = 49;
    /// <summary>The server is not available (52).</summary>
    public const int Unavailable = 52;
    /// <summary>The entry already exists (68).</summary>
    public const int EntryAlreadyExists = 68;
    /// <summary>The client could not reach the server (91).</summary>
    public const int ConnectError = 91;
    /// <summary>The client-side timeout elapsed (85).</summary>
    public const int LdapTimeout = 85;

    public LdapException()
    {
    }

    public LdapException(string message, int resultCode, string serverMessage, Exception innerException = null)
        : base(message, innerException)
    {
        ResultCode = resultCode;
        LdapErrorMessage = serverMessage;
    }

    /// <summary>LDAP result code of the failed operation.</summary>
    public int ResultCode { get; }

    /// <summary>Diagnostic message the server sent, if any.</summary>
    public string LdapErrorMessage { get; }

    /// <summary>Wraps an exception of System.DirectoryServices.Protocols into an LdapException with its result code.</summary>
    internal static LdapException From(Exception exception)
    {
        switch (exception)
        {
            case LdapException ldapException:
                return ldapException;
            case System.DirectoryServices.Protocols.LdapException protocolsException:
                return new LdapException(protocolsException.Message, protocolsException.ErrorCode, protocolsException.ServerErrorMessage, protocolsException);
            case System.DirectoryServices.Protocols.DirectoryOperationException operationException:
                int code = operationException.Response != null ? (int)operationException.Response.ResultCode : 1;
                if (code == Referral)
                {
                    return new LdapReferralException(operationException.Message, operationException.Response?.Referral?.Select(uri => uri.ToString()).ToArray(), operationException);
                }
                return new LdapException(operationException.Message, code, operationException.Response?.ErrorMessage, operationException);
            case TimeoutException timeoutException:
                return new LdapException(timeoutException.Message, LdapTimeout, null, timeoutException);
            default:
                return new LdapException(exception.Message, ConnectError, null, exception);
        }
    }
}

/// <summary>The server answered with a referral to another server instead of an entry or result.</summary>
public class LdapReferralException : LdapException
{
    public LdapReferralException(string message, string[] referrals, Exception innerException = null)
        : base(message, Referral, null, innerException)
    {
        Referrals = referrals ?? Array.Empty<string>();
    }

    /// <summary>URLs the server referred to.</summary>
    public string[] Referrals { get; }

    /// <summary>The URLs the server referred to (Novell's accessor).</summary>
    public string[] GetReferrals() => Referrals;
}
