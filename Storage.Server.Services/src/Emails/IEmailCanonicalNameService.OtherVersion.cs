/*
 * Declares reading an email's CanonicalNames and adding or deleting names via one request type.
 */
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Emails;

public interface IEmailCanonicalNameService
{
    CanonicalNames GetNames(long emailId);
    void AddName(EditCanonicalNameRequest request);
    void DeleteName(EditCanonicalNameRequest request);
}
