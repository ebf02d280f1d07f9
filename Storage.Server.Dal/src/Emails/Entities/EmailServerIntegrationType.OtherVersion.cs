/*
 * Names how a mail server is integrated: none, SSH or API.
 */
namespace Storage.Server.Dal.Emails.Entities;

public enum EmailServerIntegrationType
{
    None = 0,
    Ssh = 1,
    Api = 2
}
