using Storage.Server.Services.Web;

namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class CreateEmailRequest
{
    /// <summary>
    /// login (find pattern: first service part)
    /// </summary>
    public string Login { get; set; }

    /// <summary>
    /// email
    /// </summary>
    public string Email { get; set; }

    /// <summary>
    /// password
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// current user info
    /// </summary>
    public WebHostInfo hostInfo { get; set; }
    
    /// <summary>
    /// DomainId and FullName are filled by the service from the email's domain before posting to
    /// the user endpoint.
    /// </summary>
    public int DomainId { get; set; }
    public string FullName { get; set; }
}
