/*
 * Declares an empty class with no members or behaviour.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails
{
    public class EmailFetchPop3Service
    {
    }
}
