/*
 * Integration kinds; None is zero, the value an unset field holds.
 */
namespace Storage.Server.Dal.Emails;

public enum EmailServerIntegrationType
{
    None,
    Ssh,
    Api,
}
