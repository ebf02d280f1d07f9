/*
 * SMTP settings for sending mail: server, port, connection type, login method and credentials,
 * sender address and name, and user and email catalog values. Password sits beside the
 * IsNotPasswordEncrypted flag.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Contracts.ServerSettings
{
  public sealed class EmailSettingsModel
  {
    public int SmtpConnectionType { get; set; }
    public int SmtpPort { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    public bool IsNotPasswordEncrypted { get; set; }
    public string SmtpServer { get; set; }
    public string EmailAddress { get; set; }
    public EmailLoginType SmtpLoginType { get; set; }
    public string Name { get; set; }
    public CatalogValue User { get; set; }
    public CatalogValue Email { get; set; }
  }
}
