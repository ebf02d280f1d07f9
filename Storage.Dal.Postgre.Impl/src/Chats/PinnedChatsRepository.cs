using Dapper;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// The chats a user has pinned: one row per user and chat uid (sql/009_chat_pins_subscriptions.sql), listed in the
/// order they were pinned.
/// </summary>
public sealed class PinnedChatsRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IPinnedChatsRepository
{
    /// <summary>
    /// A chat pinned already stays where it is.
    /// </summary>
    public void SetPinnedChat(long userId, string chatUid)
    {
        using var db = GetConnection();
        db.Execute(@"INSERT INTO public.""PinnedChats"" (""UserId"", ""ChatUid"") VALUES (:userId, :chatUid)
            ON CONFLICT (""UserId"", ""ChatUid"") DO NOTHING", new { userId, chatUid });
    }

    public List<string> GetPinnedChats(long userId)
    {
        using var db = GetConnection();
        return db.Query<string>(@"SELECT ""ChatUid"" FROM public.""PinnedChats"" WHERE ""UserId"" = :userId ORDER BY ""Id""",
            new { userId }).ToList();
    }

    public void RemovePinnedChat(long userId, string chatUid)
    {
        using var db = GetConnection();
        db.Execute(@"DELETE FROM public.""PinnedChats"" WHERE ""UserId"" = :userId AND ""ChatUid"" = :chatUid", new { userId, chatUid });
    }

    public void RemoveAllPinnedChats(long userId)
    {
        using var db = GetConnection();
        db.Execute(@"DELETE FROM public.""PinnedChats"" WHERE ""UserId"" = :userId", new { userId });
    }
}
