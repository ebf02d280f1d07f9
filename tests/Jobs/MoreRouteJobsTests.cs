using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Dapper;
using MailKit;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Email;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// The program as it starts, beside the payment provider stand-in (stubs/EShop.PaymentProvider, run on a free port that
/// Payments:EShopUrl names, as scripts/start.sh does on 5091) and an export data folder, with the e-mail outbox's cancel window and the inbox
/// fetch interval shortened so that a sent message comes back within the test.
/// </summary>
public sealed class MoreRouteJobsFactory : WebApplicationFactory<Program>
{
    private readonly object _sync = new();
    private Process _paymentStandIn;

    public string PaymentStandInUrl { get; }

    /// <summary>The earlier server's data for the export (CommunityServer:DataFolder), written by the tests.</summary>
    public string CommunityServerDataFolder { get; } = Directory.CreateTempSubdirectory("cs-export-").FullName;

    public MoreRouteJobsFactory()
    {
        PaymentStandInUrl = StandInProcess.FreeUrl();
    }

    /// <summary>Starts the payment stand-in (built on first use) and waits until it answers.</summary>
    public void EnsurePaymentStandIn()
    {
        lock (_sync)
        {
            if (_paymentStandIn != null)
            {
                return;
            }

            _paymentStandIn = StandInProcess.Start("EShop.PaymentProvider", PaymentStandInUrl, "/orders/none");
        }
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ChatServer:Port"] = "0",
            ["Payments:EShopUrl"] = PaymentStandInUrl,
            ["EmailMessageOutboxService:CancellableDelaySeconds"] = "1",
            ["EmailTasks:FetchMinIntervalSeconds"] = "1",
            ["CommunityServer:DataFolder"] = CommunityServerDataFolder,
        }));

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && _paymentStandIn is { HasExited: false })
        {
            _paymentStandIn.Kill(entireProcessTree: true);
            _paymentStandIn.WaitForExit(10000);
        }
        _paymentStandIn?.Dispose();
        _paymentStandIn = null;
        if (Directory.Exists(CommunityServerDataFolder))
        {
            Directory.Delete(CommunityServerDataFolder, true);
        }
    }
}

/// <summary>
/// Jobs 4, 6, 7, 13, 16 and 17: one signed-in request chain each, through the host to the real
/// controllers, services and repositories on PostgreSQL, the local mail servers and the stand-ins.
/// </summary>
public class MoreRouteJobsTests : IClassFixture<MoreRouteJobsFactory>
{
    private readonly MoreRouteJobsFactory _factory;

    public MoreRouteJobsTests(MoreRouteJobsFactory factory) => _factory = factory;

    private static string Json(object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value);

    /// <summary>
    /// Job 6: a user links the local mailbox alice@storage.local (a wrong password is refused by the IMAP check; the
    /// answer gives the new mailbox's id, which its folders carry), sends a message to it, and finds it in the mailbox's
    /// inbox listed in both orders: out through the outbox and SMTP (postfix), back through the inbox fetch over IMAP
    /// (dovecot, which gives the mailbox its Drafts and Sent: scripts/mail-setup.sh).
    /// </summary>
    [Fact]
    public async Task MessageSentFromALinkedMailboxIsListedInItsInbox()
    {
        var server = await SaveLocalEmailServer();
        var user = new SignedInClient(_factory);
        object Link(string password) => new
        {
            userId = user.UserId, email = "alice@storage.local", password, emailServer = new { id = (long)server["id"] },
        };
        Assert.Equal(400, (await user.SendAsync(HttpMethod.Post, "/api/v1/Email/SaveExistsUserEmail", Json(Link("not-alice-password")))).Status);
        var mailbox = Parse(await user.SendAsync(HttpMethod.Post, "/api/v1/Email/SaveExistsUserEmail", Json(Link("alice-password"))));
        Assert.Equal(user.UserId, (long)mailbox["userId"]);

        var folders = Parse(await user.SendAsync(HttpMethod.Get, "/api/v1/Email/Folders"));
        var inbox = folders.Single(f => (int)f["type"] == 1);
        Assert.Equal((long)mailbox["id"], (long)inbox["userEmailId"]);

        var subject = "route job " + user.Name + " " + Guid.NewGuid().ToString("N")[..8];
        var sent = Parse(await user.SendAsync(HttpMethod.Post, "/api/v1/Email/Send", Json(new
        {
            subject, body = "sent by " + user.Name, fromAddress = "alice@storage.local", to = new[] { "alice@storage.local" },
        })));
        Assert.Equal(user.UserId, (long)sent["ownerId"]);

        // sortOrder=0 lists the newest first, 1 (the default) the oldest first: the message is among the last ten either way.
        JToken received = null, list = null;
        for (var i = 0; i < 120 && received == null; i++)
        {
            await Task.Delay(500);
            list = Parse(await user.SendAsync(HttpMethod.Get,
                $"/api/v1/Email/Messages?folderId={(long)inbox["id"]}&size=10&sortOrder=0&withoutHtmlBody=true"));
            received = list["items"].FirstOrDefault(m => (string)m["subject"] == subject);
        }
        Assert.NotNull(received);
        var oldestFirst = Parse(await user.SendAsync(HttpMethod.Get,
            $"/api/v1/Email/Messages?folderId={(long)inbox["id"]}&offset={Math.Max(0, (int)list["count"] - 10)}&size=20&sortOrder=1&withoutHtmlBody=true"));
        Assert.Contains(oldestFirst["items"], m => (string)m["subject"] == subject);
        Assert.Equal(list["items"].Select(m => (DateTime)m["date"]).OrderByDescending(d => d), list["items"].Select(m => (DateTime)m["date"]));
        Assert.Equal(oldestFirst["items"].Select(m => (DateTime)m["date"]).OrderBy(d => d), oldestFirst["items"].Select(m => (DateTime)m["date"]));
        Assert.Equal("alice@storage.local", (string)received["fromAddress"]);
        Assert.Equal("sent by " + user.Name, ((string)received["body"]).Trim());
        Assert.Equal(user.UserId, (long)received["ownerId"]);
    }

    /// <summary>
    /// Job 6: a message sent right after linking the mailbox bob@storage.local, before any folder is listed, goes out (the
    /// send makes the Drafts and Outbox it needs) and reaches alice's IMAP inbox.
    /// </summary>
    [Fact]
    public async Task MessageSentRightAfterLinkingArrives()
    {
        var server = await SaveLocalEmailServer();
        var user = new SignedInClient(_factory);
        Parse(await user.SendAsync(HttpMethod.Post, "/api/v1/Email/SaveExistsUserEmail", Json(new
        {
            userId = user.UserId, email = "bob@storage.local", password = "bob-password", emailServer = new { id = (long)server["id"] },
        })));

        var subject = "first send " + user.Name + " " + Guid.NewGuid().ToString("N")[..8];
        Parse(await user.SendAsync(HttpMethod.Post, "/api/v1/Email/Send", Json(new
        {
            subject, body = "x", fromAddress = "bob@storage.local", to = new[] { "alice@storage.local" },
        })));

        Assert.NotNull(await LocalMailboxes.WaitForMailAsync("alice", MailKit.Search.SearchQuery.SubjectContains(subject)));
    }

    /// <summary>
    /// Job 6: a message with two attachments that reaches the linked mailbox alice@storage.local is downloaded with all its
    /// attachments at once (Email/Attachments without a file name): the zip opens and holds both files. The message is
    /// removed from the mailbox after.
    /// </summary>
    [Fact]
    public async Task AllAttachmentsOfAReceivedMessageComeAsOneZip()
    {
        var server = await SaveLocalEmailServer();
        var user = new SignedInClient(_factory);
        Parse(await user.SendAsync(HttpMethod.Post, "/api/v1/Email/SaveExistsUserEmail", Json(new
        {
            userId = user.UserId, email = "alice@storage.local", password = "alice-password", emailServer = new { id = (long)server["id"] },
        })));
        var inbox = Parse(await user.SendAsync(HttpMethod.Get, "/api/v1/Email/Folders")).Single(f => (int)f["type"] == 1);

        var subject = "zip " + user.Name;
        var body = new MimeKit.BodyBuilder { TextBody = "two files" };
        body.Attachments.Add("a.txt", System.Text.Encoding.UTF8.GetBytes("first"));
        body.Attachments.Add("b.txt", System.Text.Encoding.UTF8.GetBytes("second"));
        var mail = new MimeKit.MimeMessage(new[] { MimeKit.MailboxAddress.Parse("bob@storage.local") },
            new[] { MimeKit.MailboxAddress.Parse("alice@storage.local") }, subject, body.ToMessageBody());
        using var imap = new MailKit.Net.Imap.ImapClient();
        await imap.ConnectAsync("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
        await imap.AuthenticateAsync("alice", "alice-password");
        await imap.Inbox.OpenAsync(FolderAccess.ReadWrite);
        var uid = await imap.Inbox.AppendAsync(mail);
        try
        {
            JToken received = null;
            for (var i = 0; i < 120 && received == null; i++)
            {
                await Task.Delay(500);
                received = Parse(await user.SendAsync(HttpMethod.Get,
                        $"/api/v1/Email/Messages?folderId={(long)inbox["id"]}&size=10&sortOrder=0&withoutHtmlBody=true"))["items"]
                    .FirstOrDefault(m => (string)m["subject"] == subject);
            }
            Assert.NotNull(received);

            using var client = _factory.CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"/api/v1/Email/Attachments?externalId=0&id={(long)received["id"]}&folderId={(long)inbox["id"]}&fileName=");
            request.Headers.TryAddWithoutValidation("Authorization", user.Token);
            using var response = await client.SendAsync(request);
            using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
            Assert.Equal(new[] { "a.txt:first", "b.txt:second" },
                zip.Entries.OrderBy(e => e.Name).Select(e => e.Name + ":" + new StreamReader(e.Open()).ReadToEnd()));
        }
        finally
        {
            if (uid != null)
            {
                await imap.Inbox.AddFlagsAsync(uid.Value, MessageFlags.Deleted, true);
                await imap.Inbox.ExpungeAsync(new[] { uid.Value });
            }
        }
    }

    /// <summary>
    /// Job 6: a search of the linked mailbox alice@storage.local by subject, no folder named (Email/Messages with a search
    /// context only), runs over the user's folders and lists the one of two received messages that it names.
    /// </summary>
    [Fact]
    public async Task SearchWithoutAFolderListsOnlyTheMatchingMessage()
    {
        var server = await SaveLocalEmailServer();
        var user = new SignedInClient(_factory);
        Parse(await user.SendAsync(HttpMethod.Post, "/api/v1/Email/SaveExistsUserEmail", Json(new
        {
            userId = user.UserId, email = "alice@storage.local", password = "alice-password", emailServer = new { id = (long)server["id"] },
        })));
        var inbox = Parse(await user.SendAsync(HttpMethod.Get, "/api/v1/Email/Folders")).Single(f => (int)f["type"] == 1);

        var subjects = new[] { "wanted " + user.Name, "other " + user.Name };
        using var imap = new MailKit.Net.Imap.ImapClient();
        await imap.ConnectAsync("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
        await imap.AuthenticateAsync("alice", "alice-password");
        await imap.Inbox.OpenAsync(FolderAccess.ReadWrite);
        var uids = new List<UniqueId>();
        try
        {
            foreach (var subject in subjects)
            {
                uids.Add((await imap.Inbox.AppendAsync(new MimeKit.MimeMessage(new[] { MimeKit.MailboxAddress.Parse("bob@storage.local") },
                    new[] { MimeKit.MailboxAddress.Parse("alice@storage.local") }, subject, new MimeKit.TextPart("plain") { Text = "x" })))!.Value);
            }
            var listed = 0;
            for (var i = 0; i < 120 && listed < 2; i++)
            {
                await Task.Delay(500);
                listed = Parse(await user.SendAsync(HttpMethod.Get,
                        $"/api/v1/Email/Messages?folderId={(long)inbox["id"]}&size=20&sortOrder=0&withoutHtmlBody=true"))["items"]
                    .Count(m => subjects.Contains((string)m["subject"]));
            }
            Assert.Equal(2, listed);

            var found = Parse(await user.SendAsync(HttpMethod.Post, "/api/v1/Email/Messages",
                Json(new { searchContext = new { subject = subjects[0] }, size = 10 })));
            Assert.Equal(subjects[0], (string)Assert.Single(found["items"])["subject"]);
        }
        finally
        {
            await imap.Inbox.AddFlagsAsync(uids, MessageFlags.Deleted, true);
            await imap.Inbox.ExpungeAsync(uids);
        }
    }

    /// <summary>
    /// Job 4: an event whose only participant is a guest (the organizer not listed among them) sends the guest his
    /// invitation from the organizer's linked mailbox; it reaches bob's IMAP inbox at the guest's bob+tag address.
    /// </summary>
    [Fact]
    public async Task GuestOfAnEventWithoutTheOrganizerListedGetsTheInvitation()
    {
        var server = await SaveLocalEmailServer();
        var organizer = new SignedInClient(_factory);
        var guest = new SignedInClient(_factory);
        var address = "bob+" + guest.Name + "@storage.local";
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            connection.Execute(@"UPDATE public.""Contacts"" SET ""State"" = 1, ""Email"" = :address WHERE ""Id"" = (SELECT ""ContactId"" FROM public.""Users"" WHERE ""Id"" = :id)",
                new { id = guest.UserId, address });
        }
        Parse(await organizer.SendAsync(HttpMethod.Post, "/api/v1/Email/SaveExistsUserEmail", Json(new
        {
            userId = organizer.UserId, email = "alice@storage.local", password = "alice-password", emailServer = new { id = (long)server["id"] },
        })));
        var guestContactId = (long)Parse(await guest.SendAsync(HttpMethod.Get, "/api/v1/User"))["contactId"];
        var calendarId = (long)Parse(await organizer.SendAsync(HttpMethod.Get, "/api/v1/Calendars"))[0]["id"];
        Parse(await organizer.SendAsync(HttpMethod.Post, "/api/v1/Events/Save", Json(new
        {
            name = "Plant garlic", place = "Bed 3", calendarId, startDate = "2031-01-10T09:00:00Z", endDate = "2031-01-10T10:00:00Z",
            participants = new[] { new { contactId = guestContactId } },
        })));

        Assert.NotNull(await LocalMailboxes.WaitForMailAsync("bob",
            MailKit.Search.SearchQuery.ToContains(address).And(MailKit.Search.SearchQuery.BodyContains("Plant garlic"))));
    }

    /// <summary>
    /// Job 6: a user with two mailboxes, each with a message with an attachment, deletes one (Email/DeleteUserEmail): the
    /// deleted mailbox's folder and attachment file are removed on the bus, the attachment file of his other mailbox stays.
    /// </summary>
    [Fact]
    public async Task DeletedMailboxRemovesOnlyItsOwnAttachmentFiles()
    {
        var user = new SignedInClient(_factory);
        (long Mailbox, long Folder, long File) AddMailbox(System.Data.IDbConnection connection, string email)
        {
            var mailbox = connection.ExecuteScalar<long>(
                @"INSERT INTO public.""UserEmails"" (""Email"", ""Login"", ""UserId"") VALUES (:email, :email, :userId) RETURNING ""Id""",
                new { email, userId = user.UserId });
            var folder = connection.ExecuteScalar<long>(
                @"INSERT INTO public.""EmailFolders"" (""Name"", ""OwnerId"", ""Type"", ""UserEmailId"", ""Status"", ""Path"", ""Version"")
                  VALUES ('Inbox', :userId, 1, :mailbox, 0, 'Inbox', 1) RETURNING ""Id""", new { userId = user.UserId, mailbox });
            var message = connection.ExecuteScalar<long>(
                @"INSERT INTO public.""EmailMessages"" (""FolderId"", ""OwnerId"", ""Subject"", ""HasAttachments"")
                  VALUES (:folder, :userId, 'with a file', true) RETURNING ""Id""", new { folder, userId = user.UserId });
            var file = connection.ExecuteScalar<long>(
                @"INSERT INTO public.""Files"" (""OwnerId"", ""Name"") VALUES (:userId, 'a.txt') RETURNING ""Id""", new { userId = user.UserId });
            connection.Execute(
                @"INSERT INTO public.""EmailAttachments"" (""FileId"", ""MessageId"", ""OwnerId"", ""FileName"")
                  VALUES (:file, :message, :userId, 'a.txt')", new { file, message, userId = user.UserId });
            return (mailbox, folder, file);
        }

        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var deleted = AddMailbox(connection, "first-" + user.Name + "@example.test");
        var kept = AddMailbox(connection, "second-" + user.Name + "@example.test");

        Assert.Equal(200, (await user.SendAsync(HttpMethod.Delete, "/api/v1/Email/DeleteUserEmail?emailId=" + deleted.Mailbox)).Status);
        long Count(string table, long id) =>
            connection.ExecuteScalar<long>(@"SELECT COUNT(*) FROM public.""" + table + @""" WHERE ""Id"" = :id", new { id });
        for (var i = 0; i < 120 && Count("EmailFolders", deleted.Folder) != 0; i++)
        {
            await Task.Delay(250);
        }

        Assert.Equal(0, Count("EmailFolders", deleted.Folder));
        Assert.Equal(0, Count("Files", deleted.File));
        Assert.Equal(1, Count("EmailFolders", kept.Folder));
        Assert.Equal(1, Count("Files", kept.File));
    }

    /// <summary>
    /// Job 6: the owner (an administrator) of another registered company is refused the deletion of a user's mailbox
    /// (Email/DeleteUserEmail), which stays.
    /// </summary>
    [Fact]
    public async Task AdministratorOfAnotherCompanyCannotDeleteAMailbox()
    {
        var user = new SignedInClient(_factory);
        var (admin, _) = await RegisterOwnerAsync(_factory);
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var mailbox = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""UserEmails"" (""Email"", ""Login"", ""UserId"") VALUES (:email, :email, :userId) RETURNING ""Id""",
            new { email = user.Name + "@example.test", userId = user.UserId });

        Assert.Equal(406, (await admin.SendAsync(HttpMethod.Delete, "/api/v1/Email/DeleteUserEmail?emailId=" + mailbox)).Status);
        Assert.Equal(1, connection.ExecuteScalar<long>(@"SELECT COUNT(*) FROM public.""UserEmails"" WHERE ""Id"" = :mailbox", new { mailbox }));
    }

    /// <summary>
    /// Job 6: the sending status of a user's message (Email/messages/{id}/sending-status) is answered to him and refused
    /// to another user.
    /// </summary>
    [Fact]
    public async Task SendingStatusIsAnsweredOnlyToTheMessagesOwner()
    {
        var user = new SignedInClient(_factory);
        var other = new SignedInClient(_factory);
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var mailbox = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""UserEmails"" (""Email"", ""Login"", ""UserId"") VALUES (:email, :email, :userId) RETURNING ""Id""",
            new { email = user.Name + "@example.test", userId = user.UserId });
        var folder = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""EmailFolders"" (""Name"", ""OwnerId"", ""Type"", ""UserEmailId"", ""Status"", ""Path"", ""Version"")
              VALUES ('Sent', :userId, 4, :mailbox, 0, 'Sent', 1) RETURNING ""Id""", new { userId = user.UserId, mailbox });
        var message = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""EmailMessages"" (""FolderId"", ""OwnerId"", ""Subject"") VALUES (:folder, :userId, 'sent') RETURNING ""Id""",
            new { folder, userId = user.UserId });
        connection.Execute(
            @"INSERT INTO public.""EmailMessageSendItems"" (""EmailMessageId"", ""UserEmailId"", ""SmtpStatus"", ""LastSmtpError"")
              VALUES (:message, :mailbox, 1, 'refused')", new { message, mailbox });

        var url = $"/api/v1/Email/messages/{message}/sending-status";
        Assert.Equal("refused", (string)Parse(await user.SendAsync(HttpMethod.Get, url))["lastSmtpError"]);
        Assert.Equal(403, (await other.SendAsync(HttpMethod.Get, url)).Status);
    }

    /// <summary>The local postfix and dovecot as a mail server of customer 1, saved by a super user.</summary>
    private async Task<JToken> SaveLocalEmailServer()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        return Parse(await admin.SendAsync(HttpMethod.Post, "/api/v1/EmailServer/Save", Json(new
        {
            name = "local " + admin.Name, customerId = 1, domains = "storage.local",
            imapServer = "127.0.0.1", imapPort = 143, imapConnectionType = 0, imapLoginType = 0,
            smtpServer = "127.0.0.1", smtpPort = 25, smtpConnectionType = 0, smtpLoginType = 0,
            integration = new { type = 0 },
        })));
    }

    /// <summary>
    /// Job 7: a user opens a dialog with another user and posts to it; the other member reads the message back, a user
    /// who is no member is refused.
    /// </summary>
    [Fact]
    public async Task DialogMessageIsReadByTheOtherMemberOnly()
    {
        var author = new SignedInClient(_factory);
        var member = new SignedInClient(_factory);
        var chat = Parse(await author.SendAsync(HttpMethod.Post, "/api/v1/dialogs/chats",
            Json(new { title = "Dialog " + author.Name, memberIds = new[] { member.UserId } })));
        Assert.Equal(author.UserId, (long)chat["ownerId"]);
        Assert.Equal(2, (int)chat["membersCount"]);

        var text = "hello from " + author.Name;
        var posted = Parse(await author.SendAsync(HttpMethod.Post, $"/api/v1/dialogs/chats/{(long)chat["id"]}/messages", Json(new { text })));

        var read = Parse(await member.SendAsync(HttpMethod.Get, $"/api/v1/dialogs/chats/{(long)chat["id"]}/messages"));
        var message = Assert.Single(read["items"]);
        Assert.Equal((long)posted["id"], (long)message["id"]);
        Assert.Equal(text, (string)message["text"]);
        Assert.Equal(author.UserId, (long)message["senderId"]);
        Assert.Equal(author.Name, (string)message["senderName"]);

        var stranger = new SignedInClient(_factory);
        Assert.Equal(403, (await stranger.SendAsync(HttpMethod.Get, $"/api/v1/dialogs/chats/{(long)chat["id"]}/messages")).Status);
    }

    /// <summary>
    /// Job 13: the OIDC discovery document names the token endpoint; a client registered by a super user gets a code for
    /// a signed-in user, refuses a wrong secret, and trades the code for tokens whose id token and user info name that user.
    /// </summary>
    [Fact]
    public async Task AuthorizationCodeIsTradedForTokensOfTheSignedInUser()
    {
        using var anonymous = _factory.CreateClient();
        var discovery = JObject.Parse(await anonymous.GetStringAsync("/.well-known/openid-configuration"));
        Assert.Equal((string)discovery["issuer"] + "/v2/OAuth20/token", (string)discovery["token_endpoint"]);
        Assert.Contains("RS256", discovery["id_token_signing_alg_values_supported"].Values<string>());

        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var clientId = "client-" + admin.Name;
        var secret = "secret-" + admin.Token;
        const string redirect = "https://app.example.test/callback";
        Parse(await admin.SendAsync(HttpMethod.Post, "/api/v1/OAuthClients", Json(new
        {
            name = "App " + admin.Name, clientId, clientSecret = secret, validRedirectUris = new[] { redirect },
            allowedScopes = new[] { "openid", "email" },
        })));

        var user = new SignedInClient(_factory);
        var authorize = await user.SendAsync(HttpMethod.Get,
            $"/api/v1/OAuth20/authorize?client_id={clientId}&redirect_uri={Uri.EscapeDataString(redirect)}&response_type=code&scope=openid%20email&state=s1&nonce=n-{user.Name}");
        Assert.Equal(200, authorize.Status);
        var code = Regex.Match(authorize.Body, @"code=([^&""]+)").Groups[1].Value;
        Assert.NotEmpty(code);

        async Task<(int Status, JObject Body)> TokenAsync(string clientSecret)
        {
            using var response = await anonymous.PostAsync("/api/v2/OAuth20/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["client_id"] = clientId, ["client_secret"] = clientSecret,
                ["code"] = code, ["redirect_uri"] = redirect,
            }));
            return ((int)response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
        }

        var refused = await TokenAsync("wrong-secret");
        Assert.Equal(400, refused.Status);
        Assert.Equal("invalid_grant", (string)refused.Body["error"]);

        var tokens = await TokenAsync(secret);
        Assert.True(tokens.Status == 200, tokens.Body.ToString());
        var idToken = tokens.Body["id_token"].ToString().Split('.')[1];
        var claims = JObject.Parse(System.Text.Encoding.UTF8.GetString(
            Convert.FromBase64String(idToken.Replace('-', '+').Replace('_', '/').PadRight(idToken.Length + (4 - idToken.Length % 4) % 4, '='))));
        Assert.Equal(clientId, (string)claims["aud"]);
        Assert.Equal("n-" + user.Name, (string)claims["nonce"]);
        Assert.Equal(user.Name + "@example.test", (string)claims["email"]);

        using var userInfo = new HttpRequestMessage(HttpMethod.Get, "/api/v1/oidc/userinfo");
        userInfo.Headers.TryAddWithoutValidation("Authorization", "Bearer " + tokens.Body["access_token"]);
        using var info = await anonymous.SendAsync(userInfo);
        Assert.Equal(user.Name + "@example.test", (string)JObject.Parse(await info.Content.ReadAsStringAsync())["email"]);
    }

    /// <summary>
    /// Job 16: an order for a tariff is priced from the tariff and the quantity for the caller's own customer (not the one
    /// the request names), placed with the payment provider stand-in, and stays unpaid there and in the program; another
    /// customer's user does not see it.
    /// </summary>
    [Fact]
    public async Task NewOrderIsPricedForTheCallersCustomerAndStaysUnpaid()
    {
        _factory.EnsurePaymentStandIn();
        var user = new SignedInClient(_factory);
        int customerId, tariffId;
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            customerId = connection.ExecuteScalar<int>(
                @"INSERT INTO public.""Customers"" (""Title"", ""Alias"", ""Status"", ""OwnerId"", ""Uid"")
                  VALUES (:name, :name, 1, :userId, :uid) RETURNING ""Id""", new { name = "Tenant " + user.Name, userId = user.UserId, uid = Guid.NewGuid() });
            connection.Execute(@"UPDATE public.""Users"" SET ""CustomerId"" = :customerId WHERE ""Id"" = :userId", new { customerId, userId = user.UserId });
            // 500 a licence a month plus 10 a GB of its 20 GB (DiskSpace is in MB).
            tariffId = connection.ExecuteScalar<int>(
                @"INSERT INTO public.""Tariffs"" (""Name"", ""Price"", ""Type"", ""Period"", ""IsEnabled"", ""DiskSpace"", ""DiskSpacePrice"", ""Discount"", ""PeriodType"")
                  VALUES (:name, 500, 0, 1, 1, 20480, 10, 0, 0) RETURNING ""Id""", new { name = "Tariff " + user.Name });
        }

        var order = Parse(await user.SendAsync(HttpMethod.Post, "/api/Payment/create", Json(new { tariffId, quantity = 3, userId = 1 })));
        Assert.Equal(customerId, (int)order["userId"]);
        Assert.Equal((500 + 10 * 20) * 3, (double)order["amount"]);
        Assert.Equal(0, (int)order["status"]); // PaymentStatus.Pending
        Assert.StartsWith(_factory.PaymentStandInUrl + "/pay/", (string)order["url"]);

        using (var http = new HttpClient())
        {
            var placed = JObject.Parse(await http.GetStringAsync(_factory.PaymentStandInUrl + "/orders/" + (string)order["externalId"]));
            Assert.Equal((string)order["orderId"], (string)placed["orderId"]);
            Assert.Equal(1, (int)placed["paymentState"]); // IsNotPaid
        }

        var stored = Parse(await user.SendAsync(HttpMethod.Get, "/api/Payment?id=" + (long)order["id"]));
        Assert.Equal(0, (int)stored["status"]);
        Assert.Equal((string)order["externalId"], (string)stored["externalId"]);

        var other = new SignedInClient(_factory);
        Assert.Equal(404, (await other.SendAsync(HttpMethod.Get, "/api/Payment?id=" + (long)order["id"])).Status);
    }

    /// <summary>
    /// Job 17: an export of one user of the earlier server (its data read from CommunityServer:DataFolder) is registered
    /// as a task of the caller, run on the bus, and brings the user in; without a user nothing starts, and a user without
    /// the right to create users is refused.
    /// </summary>
    [Fact]
    public async Task ExportOfOneEarlierServerUserBringsItIn()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var suffix = admin.Token[..8];
        var login = "cs" + suffix;
        await File.WriteAllTextAsync(Path.Combine(_factory.CommunityServerDataFolder, "users.json"), Json(new[]
        {
            new
            {
                externalId = "cs-" + suffix, login, name = "Carla Export", firstName = "Carla", lastName = "Export" + suffix,
                email = login + "@example.test", createdOn = DateTime.UtcNow, modifiedOn = DateTime.UtcNow, tenant = 1, status = 1,
            },
        }));

        var task = Parse(await admin.SendAsync(HttpMethod.Get, "/api/v1/ExportFromCs/StartCalendarSingleUser?userId=cs-" + suffix));
        Assert.Equal(admin.UserId, (long)task["ownerId"]);
        Assert.Equal(9, (int)task["type"]); // UserTaskType.StartExportFromCs

        (int Status, string Name, int CustomerId) imported = default;
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            for (var i = 0; i < 120 && imported.Status != 3; i++)
            {
                await Task.Delay(250);
                imported = connection.QuerySingle<(int, string, int)>(
                    @"SELECT t.""Status"", u.""Name"", COALESCE(u.""CustomerId"", 0) FROM public.""Tasks"" t
                      LEFT JOIN public.""Users"" u ON u.""Login"" = :login WHERE t.""Id"" = :id", new { login, id = (long)task["id"] });
            }
        }
        Assert.Equal(3, imported.Status); // UserTaskStatus.Done
        Assert.Contains("Export" + suffix, imported.Name);
        Assert.Equal(1, imported.CustomerId);

        Assert.Equal("false", (await admin.SendAsync(HttpMethod.Get, "/api/v1/ExportFromCs/StartCalendarSingleUser")).Body);
        var plain = new SignedInClient(_factory);
        Assert.Equal(406, (await plain.SendAsync(HttpMethod.Get, "/api/v1/ExportFromCs/StartCalendarSingleUser?userId=cs-" + suffix)).Status);
    }
}
