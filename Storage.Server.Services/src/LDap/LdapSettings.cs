namespace Storage.Server.Services.LDap;

/// <summary>
/// One directory server of the lDapListSettings section: where it is, the account that reads it,
/// its kind and the suffix that logins of this directory end with.
/// </summary>
public sealed class LdapSettings
{
    public LdapSettings(string endPoint, string user, string password, LdapType type, string loginPostfix)
    {
        EndPoint = endPoint;
        User = user;
        Password = password;
        Type = type;
        LoginPostfix = loginPostfix;
    }

    /// <summary>
    /// Host (and port) of the directory server.
    /// </summary>
    public string EndPoint { get; }

    /// <summary>
    /// Account the directory is read with.
    /// </summary>
    public string User { get; }

    public string Password { get; }

    public LdapType Type { get; }

    /// <summary>
    /// Suffix of the logins this directory serves, e.g. "@corp.example".
    /// </summary>
    public string LoginPostfix { get; }
}
