/*
 * Declares recording of a mailbox's authentication failures against a maximum, and resetting them.
 */
namespace Storage.Server.Dal.Emails;

public interface IUserEmailAuthFailureRepository
{
    ImapAuthFailureResult RegisterFailure(long userEmailId, string error, int maxFailures);

    void Reset(long userEmailId);
}
