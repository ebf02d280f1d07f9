/*
 * Lists the results a domain check can report, with None as the zero default.
 */
namespace Storage.Server.Services.Emails
{
    public enum CheckDomainStatus
    {
        None = 0,
        Success = 1,
        NotExists = 2,
        NotExistsRecord = 3,
        Exists = 4,
        Error = 5
    }
}
