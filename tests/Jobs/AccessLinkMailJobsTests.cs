using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Through the started program: an event of a calendar the reader has no right to, an e-mail attachment's
/// link for the document server, and the refusals of the mail server's admin API.
/// </summary>
public class AccessLinkMailJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public AccessLinkMailJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// Job 4: a user with no right to a calendar gets its event stripped of its private details (Deny); an event of a
    /// calendar shared with him for reading keeps them.
    /// </summary>
    [Fact]
    public async Task EventOfACalendarWithoutRightsIsStripped()
    {
        var owner = new SignedInClient(_factory);
        var reader = new SignedInClient(_factory);
        Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/Calendars")); // his main calendar, which an event needs
        async Task<long> Event(string calendar, string place)
        {
            var calendarId = (long)Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Calendars/Save", Json(new { name = calendar, type = 1 })))["id"];
            return (long)Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Events/Save", Json(new
            {
                name = "Dentist", place, calendarId, startDate = "2031-05-06T09:00:00Z", endDate = "2031-05-06T10:00:00Z",
            })))["id"];
        }
        var kept = await Event("Private", "Clinic");
        var shared = await Event("Team", "Room 7");
        var sharedCalendar = (long)Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/Events?id=" + shared))["calendarId"];
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
            Json(new { ids = new[] { sharedCalendar }, userIds = new[] { reader.UserId }, type = 0, entityType = 14 })));

        var stripped = Parse(await reader.SendAsync(HttpMethod.Get, "/api/v1/Events?id=" + kept));
        Assert.Equal((null, null, -4096), ((string)stripped["name"], (string)stripped["place"], (int)stripped["accessType"]));
        Assert.Equal("Room 7", (string)Parse(await reader.SendAsync(HttpMethod.Get, "/api/v1/Events?id=" + shared))["place"]);
    }

    /// <summary>
    /// Job 2: the document server's address of an e-mail attachment (GetRights, a Day link at /api/v1/Link/ds) answers
    /// the attachment's bytes to a caller who is not signed in, though a document of the same id has an editor key link.
    /// </summary>
    [Fact]
    public async Task EmailAttachmentLinkForTheDocumentServerAnswersItsBytes()
    {
        var owner = new SignedInClient(_factory);
        var documentId = await owner.UploadAsync(owner.CreateFolder(), "minutes.txt", "minutes " + owner.Name);
        var fileId = (long)Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/Documents?id=" + documentId))["fileId"];
        long id;
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            id = connection.ExecuteScalar<long>(@"INSERT INTO public.""EmailAttachments"" (""MessageId"", ""OwnerId"", ""FileId"", ""FileName"", ""MimeType"", ""Size"")
                VALUES (0, :owner, :fileId, 'minutes.txt', 'text/plain', 7) RETURNING ""Id""", new { owner = owner.UserId, fileId });
        }

        _factory.Services.GetRequiredService<ILinkItemRepository>().Save(new LinkItem
        {
            EntityId = id, EntityType = EntityTypes.Document, LifeTime = LinkLifeTimeType.GetKeyOne, UserId = owner.UserId
        });

        var url = new Uri((string)Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/EmailAttachment/GetRights?id=" + id))["link"]["internalUrl"]);
        Assert.Equal("/api/v1/Link/ds", url.AbsolutePath);
        using var http = _factory.CreateClient();
        using var answer = await http.GetAsync(url.PathAndQuery);
        Assert.Equal((200, "minutes " + owner.Name), ((int)answer.StatusCode, await answer.Content.ReadAsStringAsync()));
    }

    /// <summary>
    /// Job 6: on a server integrated over the admin API (the stand-in stubs/MailServerApi, on a free port), a rename of a
    /// mailbox to an address the server holds already is refused (the stand-in's 409) and the stored address stays; a
    /// canonical name added twice is refused the second time.
    /// </summary>
    [Fact]
    public async Task RefusalsOfTheMailServersApiReachTheCaller()
    {
        var url = StandInProcess.FreeUrl();
        using var standIn = StandInProcess.Start("MailServerApi", url, "/api/v1/Domain/All");
        try
        {
            using var client = _factory.CreateClient();
            var (owner, ownerId, customerId) = await RegisterCompanyAsync(client);
            Task<(int Status, string Body)> Send(HttpMethod method, string path, object json) =>
                SendBasicAsync(client, method, path, owner, json: Json(json));
            var server = new
            {
                id = (long)Parse(await Send(HttpMethod.Post, "/api/v1/EmailServer/Save", new
                {
                    name = "company mail", customerId, domains = "storage.local",
                    imapServer = "127.0.0.1", imapPort = 143, imapConnectionType = 0, imapLoginType = 1,
                    smtpServer = "127.0.0.1", smtpPort = 25, smtpConnectionType = 0, smtpLoginType = 1,
                    integration = new { type = 3, api = new { host = url, login = "admin", password = "mail-admin-password" } },
                }))["id"],
            };
            var tag = Guid.NewGuid().ToString("N")[..8];
            var (email, taken, password) = ("jobtest-" + tag + "@storage.local", "jobtest-" + tag + "b@storage.local", "Mailbox-" + tag[..4] + "1");
            foreach (var address in new[] { email, taken })
            {
                Parse(await Send(HttpMethod.Post, "/api/v1/Email/SaveEmail", new { email = address, password, emailServer = server }));
            }
            var mailbox = (long)Parse(await Send(HttpMethod.Post, "/api/v1/Email/SaveExistsUserEmail",
                new { userId = ownerId, email, password, emailServer = server }))["id"];

            Assert.Equal(409, (await Send(HttpMethod.Post, "/api/v1/Email/ChangeEmail", new { id = mailbox, newEmail = taken })).Status);
            using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
            {
                Assert.Equal(email, connection.ExecuteScalar<string>(@"SELECT ""Email"" FROM public.""UserEmails"" WHERE ""Id"" = :mailbox", new { mailbox }));
            }
            var canonicalName = new { emailId = mailbox, canonicalName = "alias-" + email };
            Assert.Equal(200, (await Send(HttpMethod.Post, "/api/v1/EmailCanonicalName", canonicalName)).Status);
            Assert.Equal(409, (await Send(HttpMethod.Post, "/api/v1/EmailCanonicalName", canonicalName)).Status);
        }
        finally
        {
            standIn.Kill(entireProcessTree: true);
            standIn.WaitForExit(10000);
        }
    }

    private static string Json(object value) => JsonConvert.SerializeObject(value);
}
