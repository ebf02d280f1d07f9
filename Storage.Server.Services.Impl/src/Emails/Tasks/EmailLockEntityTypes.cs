using Storage.Server.Contracts;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Entity types of the mailbox locks that the e-mail task service takes through the lock
/// service (stored with each lock; OnLockEvictedAsync tells the two kinds apart by them).
/// </summary>
internal static class EmailLockEntityTypes
{
    /// <summary>A user's mailbox: the UserEmail entity type.</summary>
    public const int UserEmail = (int)EntityTypes.UserEmail;

    /// <summary>A customer's sending mailbox; EntityTypes has no member for it, so a value outside its range.</summary>
    public const int CustomerEmail = 1000 + (int)EntityTypes.UserEmail;
}
