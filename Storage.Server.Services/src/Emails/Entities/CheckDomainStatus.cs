/*
 * Possible outcomes of a domain check; None is the zero default.
 */
namespace Storage.Server.Services.Emails.Entities
{
    public enum CheckDomainStatus
    {
        None,
        Success,
        NotExists,
        NotExistsRecord,
        Exists,
        Error,
    }
}
