namespace Storage.Server.Processing.Services.Emails;

#region using;

using System.Net;
using System.Net.Mail;

#endregion

/// <summary>
/// Конфигурация для почтового клиента.
/// </summary>
public sealed class EmailConfiguration
{
    /// <summary>
    /// Credentials.
    /// </summary>
    private NetworkCredential? _networkCredential;

    /// <summary>
    /// Gets or sets the used login.
    /// </summary>
    public string Login { get; set; } = default!;

    /// <summary>
    /// Gets or sets the used password.
    /// </summary>
    public string Password { get; set; } = default!;

    /// <summary>
    /// Gets or sets a value indicating whether is SSL enabled.
    /// </summary>
    public bool EnableSsl { get; set; } = true;

    /// <summary>
    /// Gets or sets the smtp host address.
    /// </summary>
    public string Host { get; set; } = default!;

    /// <summary>
    /// Gets or sets the smtp port.
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether use default credentials for SMTP.
    /// </summary>
    public bool UseDefaultCredentials { get; set; }

    /// <summary>
    /// Gets or sets the email credentials.
    /// </summary>
    public NetworkCredential Credentials
    {
        get
        {
            // Credentials are built lazily from Login and Password on first read and cached, so
            // changing Login or Password afterwards does not change the returned value unless
            // Credentials is set again.
            return _networkCredential ??= new NetworkCredential(Login, Password);
        }

        set
        {
            // An explicitly set credential replaces the cached one; setting null makes the next
            // read rebuild it from Login and Password.
            _networkCredential = value;
        }
    }

    /// <summary>
    /// Gets or sets the SMTP delivery method.
    /// </summary>
    public SmtpDeliveryMethod DeliveryMethod { get; set; }
}
