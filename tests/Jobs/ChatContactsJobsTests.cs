using Dapper;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.DependencyInjection;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.V2;
using Storage.Server.Dal;
using Storage.Server.Services.Impl.Searcher;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Chat contacts: the contact import of ChatUserContactsController (ImportContactMessage → ImportContactMessageHandler →
/// TryFindUserRecommendationMessage → TryFindUserRecommendationMessageHandler), the routes of ChatContactsController and
/// the role change of the v2 ChatController.
/// </summary>
public class ChatContactsJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public ChatContactsJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// A signed-in user whose contact is active, as the contact of a registered user is, and not one of the contacts
    /// that the setting ExcludeContactIds (default "321,313") keeps out of recommendations.
    /// </summary>
    private SignedInClient User()
    {
        var excluded = _factory.Services.GetRequiredService<IContactManager>().GetContactIdsFromSettings("ExcludeContactIds", false);
        var user = new SignedInClient(_factory);
        while (excluded.Contains(ContactId(user)))
            user = new SignedInClient(_factory);
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        connection.Execute(@"UPDATE public.""Contacts"" SET ""State"" = 1 WHERE ""Id"" = (SELECT ""ContactId"" FROM public.""Users"" WHERE ""Id"" = :id)",
            new { id = user.UserId });
        return user;
    }

    private static long ContactId(SignedInClient user) =>
        Scalar<long>(@"SELECT ""ContactId"" FROM public.""Users"" WHERE ""Id"" = :id", new { id = user.UserId });

    private static T Scalar<T>(string sql, object args)
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        return connection.ExecuteScalar<T>(sql, args);
    }

    /// <summary>The value of the query once it is the expected one (what a handler writes), or the last one read.</summary>
    private static async Task<T> WaitFor<T>(T expected, string sql, object args)
    {
        var value = Scalar<T>(sql, args);
        for (var i = 0; i < 120 && !Equals(value, expected); i++)
        {
            await Task.Delay(250);
            value = Scalar<T>(sql, args);
        }
        return value;
    }

    /// <summary>State of the owner's relation to the contact, once the import handler has written it.</summary>
    private static Task<int?> RelationState(SignedInClient owner, SignedInClient other, int expected) =>
        WaitFor<int?>(expected, @"SELECT ""State"" FROM public.""ChatUserRelations"" WHERE ""OwnerId"" = :o AND ""ContactId"" = :c",
            new { o = owner.UserId, c = ContactId(other) });

    private static Task<(int, string)> Import(SignedInClient owner, SignedInClient other) =>
        owner.SendAsync(HttpMethod.Post, "/api/v2/ChatUserContacts/Import",
            $"{{\"Contacts\":[{{\"Name\":\"{other.Name}\",\"Email\":\"{other.Name}@example.test\"}}]}}");

    /// <summary>
    /// C imports B, then B imports C (both now hold each other: SyncContacts), then A imports B: the recommendation
    /// handler finds C among the confirmed relations of A's contact B and stores it for A.
    /// </summary>
    [Fact]
    public async Task ImportedContactsBecomeRelationsAndTheirConfirmedContactIsRecommended()
    {
        var a = User();
        var b = User();
        var c = User();

        Assert.Equal((200, "true"), await Import(c, b));
        Assert.Equal(0, await RelationState(c, b, 0));
        Assert.Equal((200, "true"), await Import(b, c));
        Assert.Equal(6, await RelationState(b, c, 6));
        Assert.Equal(6, await RelationState(c, b, 6));

        Assert.Equal((200, "true"), await Import(a, b));
        Assert.Equal(0, await RelationState(a, b, 0));
        var type = await WaitFor<int?>(2, 
            @"SELECT ""Type"" FROM public.""ChatUserRecommendations"" WHERE ""OwnerId"" = :o AND ""ContactId"" = :c AND ""Enable""",
            new { o = a.UserId, c = ContactId(c) });
        Assert.Equal(2, type); // FriendsOf (FromRelation)
    }

    /// <summary>
    /// New contacts (each with its own ExternalId, as a phone's address book gives) imported with partial birth dates:
    /// one born on 29 February with no year (the import's default year 1901 has no such day), one born in '85. Both
    /// become relations of the owner, and the second is stored as born in 1985, not 2085.
    /// </summary>
    [Fact]
    public async Task ImportedContactsWithPartialBirthDatesAreSaved()
    {
        var owner = User();
        var leap = "leap" + Guid.NewGuid().ToString("N")[..10];
        var born85 = "born" + Guid.NewGuid().ToString("N")[..10];
        Assert.Equal((200, "true"), await owner.SendAsync(HttpMethod.Post, "/api/v2/ChatUserContacts/Import",
            $"{{\"Contacts\":[{{\"ExternalId\":\"{leap}\",\"Name\":\"{leap}\",\"Email\":\"{leap}@example.test\",\"BirthDay\":29,\"BirthMounth\":2}}," +
            $"{{\"ExternalId\":\"{born85}\",\"Name\":\"{born85}\",\"Email\":\"{born85}@example.test\",\"BirthDay\":3,\"BirthMounth\":4,\"BirthYear\":85}}]}}"));

        const string relations = @"SELECT COUNT(*) FROM public.""ChatUserRelations"" WHERE ""OwnerId"" = :o AND ""Name"" IN (:leap, :born85)";
        Assert.Equal(2L, await WaitFor(2L, relations, new { o = owner.UserId, leap, born85 }));
        Assert.Equal(new DateTime(1985, 4, 3), Scalar<DateTime?>(
            @"SELECT c.""BirthDate"" FROM public.""ChatUserRelations"" r JOIN public.""Contacts"" c ON c.""Id"" = r.""ContactId""
              WHERE r.""OwnerId"" = :o AND r.""Name"" = :born85", new { o = owner.UserId, born85 }));
    }

    private static long? Id(JToken item) => ((JObject)item).GetValue("id", StringComparison.OrdinalIgnoreCase)?.Value<long>();

    /// <summary>
    /// ChatContactsController: the search finds B's contact in the contact index (its new name indexed through the
    /// host's IContactsIndexingService, as a saved contact is); an invitation reaches InviteContactsMessageHandler, which
    /// stores A's relation to B as Invited; a recommendation is listed, then removed; once A's
    /// relation hides B's e-mail for all, B's contact is answered without it.
    /// </summary>
    [Fact]
    public async Task ChatContactRoutesSearchInviteRecommendAndHide()
    {
        var a = User();
        var b = User();
        long contactB = ContactId(b);
        var word = "Zed" + Guid.NewGuid().ToString("N")[..10];
        Scalar<int>(@"UPDATE public.""Contacts"" SET ""FullName"" = :word WHERE ""Id"" = :contactB", new { word, contactB });
        _factory.Services.GetRequiredService<IContactsIndexingService>().Index([new Contact { Id = contactB, FullName = word }]);

        var (status, body) = await a.SendAsync(HttpMethod.Get, "/api/v2/ChatContacts/Search?query=" + word);
        Assert.Equal(200, status);
        Assert.Contains(JArray.Parse(body), x => Id(x) == contactB);

        Assert.Equal((200, "true"), await a.SendAsync(HttpMethod.Get, "/api/v2/ChatContacts/InviteContact?id=" + contactB));
        Assert.Equal(1, await RelationState(a, b, 1)); // Invited

        Scalar<int>(@"INSERT INTO public.""ChatUserRecommendations"" (""OwnerId"", ""ContactId"", ""Name"", ""UserId"", ""Type"")
            VALUES (:o, :c, :word, :u, 5)", new { o = a.UserId, c = contactB, word, u = b.UserId });
        (status, body) = await a.SendAsync(HttpMethod.Get, "/api/v2/ChatContacts/Recommended");
        Assert.Contains(JArray.Parse(body), x => Id(x) == contactB);
        Assert.Equal(200, (await a.SendAsync(HttpMethod.Get, "/api/v2/ChatContacts/RemoveRecommended?id=" + contactB)).Item1);
        (status, body) = await a.SendAsync(HttpMethod.Get, "/api/v2/ChatContacts/Recommended");
        Assert.DoesNotContain(JArray.Parse(body), x => Id(x) == contactB);

        (status, body) = await a.SendAsync(HttpMethod.Get, "/api/v2/ChatContacts/GetContact?id=" + contactB);
        Assert.Contains(b.Name + "@example.test", body);
        Scalar<int>(@"UPDATE public.""ChatUserRelations"" SET ""HideEmail"" = 2 WHERE ""OwnerId"" = :o AND ""ContactId"" = :c",
            new { o = a.UserId, c = contactB });
        (status, body) = await a.SendAsync(HttpMethod.Get, "/api/v2/ChatContacts/GetContact?id=" + contactB);
        Assert.Equal(200, status);
        Assert.DoesNotContain("@example.test", body);
    }

    /// <summary>
    /// An invitation with a groupUid (InviteContact, InviteContacts) stores each contact's pending chat invitation once
    /// (ChatInviteRepository.Save reads its rows as arrays on PostgreSQL).
    /// </summary>
    [Fact]
    public async Task InvitationsWithAGroupAreStoredAsChatInvitesOnce()
    {
        var a = User();
        var b = User();
        var c = User();
        var group = "group-" + Guid.NewGuid().ToString("N");
        Task<long> Invites(long contact) => WaitFor(1L,
            @"SELECT COUNT(*) FROM public.""ChatInvites"" WHERE ""GroupUid"" = :group AND ""ContactId"" = :contact AND ""OwnerUserId"" = :owner",
            new { group, contact, owner = a.UserId });

        Assert.Equal((200, "true"), await a.SendAsync(HttpMethod.Get, $"/api/v2/ChatContacts/InviteContact?id={ContactId(b)}&groupUid={group}"));
        Assert.Equal(1L, await Invites(ContactId(b)));
        Assert.Equal((200, "true"), await a.SendAsync(HttpMethod.Post,
            $"/api/v2/ChatContacts/InviteContacts?ids={ContactId(b)}&ids={ContactId(c)}&groupUid={group}"));
        Assert.Equal(1L, await Invites(ContactId(c)));
        Assert.Equal(1L, await Invites(ContactId(b)));
    }

    /// <summary>
    /// UpdateRole of the v2 ChatController changes roles for an admin of the room only: the owner makes b an admin,
    /// and c, a plain member, is refused when he takes it back.
    /// </summary>
    [Fact]
    public async Task ChatRolesAreChangedByARoomAdminOnly()
    {
        var (a, b, c) = (User(), User(), User());
        var group = "group-" + Guid.NewGuid().ToString("N");
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            connection.Execute(@"INSERT INTO public.""Chats"" (""GroupUid"", ""OwnerId"") VALUES (:group, :id)", new { group, id = a.UserId });
            foreach (var u in new[] { a, b, c })
                connection.Execute(@"INSERT INTO public.""ChatMembers"" (""GroupUid"", ""Jid"", ""UserId"", ""IsAdmin"") VALUES (:group, :jid, :id, :admin)",
                    new { group, jid = u.Name, id = u.UserId, admin = u == a });
        }
        string Role(string isAdmin) => $"[{{\"groupUid\":\"{group}\",\"membersJid\":\"{b.Name}\",\"isAdmin\":{isAdmin}}}]";

        Assert.Equal(200, (await a.SendAsync(HttpMethod.Post, "/api/v2/Chat/UpdateRole", Role("true"))).Item1);
        Assert.NotEqual(200, (await c.SendAsync(HttpMethod.Post, "/api/v2/Chat/UpdateRole", Role("false"))).Item1);
        Assert.True(Scalar<bool>(@"SELECT ""IsAdmin"" FROM public.""ChatMembers"" WHERE ""GroupUid"" = :group AND ""UserId"" = :id",
            new { group, id = b.UserId }));
    }

    /// <summary>InviteContacts answers false when no invitation (no body, or no ids) is given.</summary>
    [Fact]
    public async Task InviteContactsWithoutIdsAnswersFalse()
    {
        var a = User();
        Assert.Equal((200, "false"), await a.SendAsync(HttpMethod.Post, "/api/v2/ChatContacts/InviteContacts"));
        Assert.Equal((200, "false"), await a.SendAsync(HttpMethod.Post, "/api/v2/ChatContacts/InviteContacts", "{}"));
    }

    /// <summary>
    /// Contacts merged as an e-mail confirmation merges them (ContactService.Union): the removed contact has no phone,
    /// so the kept one keeps its own.
    /// </summary>
    [Fact]
    public void MergedContactKeepsItsPhoneWhenTheRemovedOneHasNone()
    {
        var contacts = _factory.Services.GetRequiredService<Storage.Server.Services.Impl.Contacts.IContactService>();
        var suffix = Guid.NewGuid().ToString("N")[..10];
        var saved = contacts.Save([
            new Contact { FullName = "Kept " + suffix, PhoneNumber = "+7916" + Random.Shared.Next(1000000, 10000000), ExternalId = "kept-" + suffix },
            new Contact { FullName = "Removed " + suffix, ExternalId = "removed-" + suffix }]);
        var phone = contacts.GetById(saved[0].Id).PhoneNumber;
        Assert.False(string.IsNullOrEmpty(phone));

        contacts.Union(saved[0].Id, saved[1].Id);
        Assert.Equal(phone, contacts.GetById(saved[0].Id).PhoneNumber);
        Assert.Null(contacts.GetById(saved[1].Id));
    }
}
