/*
 * Gets an email's canonical names by id; adding and deleting share one request type.
 */
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Emails;

public interface IEmailCanonicalNameService
{
    CanonicalNames GetNames(long emailId);
    void AddName(EditCanonicalNameRequest request);
    void DeleteName(EditCanonicalNameRequest request);
}
