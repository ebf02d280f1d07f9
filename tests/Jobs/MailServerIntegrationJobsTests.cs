using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Issues 55 and 56 through the started program: the company mail server's integration over SSH, on the SSH side that
/// scripts/mail-setup.sh gives this machine (sshd on 127.0.0.1:2222 taking the key it makes, the stand-in scripts of
/// stubs/MailServerScripts at /script), and over its admin API (the stand-in stubs/MailServerApi, on a free port), as the
/// owner of a company registered the README's way. Each run makes mailboxes of its own (system users named jobtest-…).
/// </summary>
public class MailServerIntegrationJobsTests : IClassFixture<HostFactory>
{
    /// <summary>The key that scripts/mail-setup.sh makes and authorises for root on its sshd.</summary>
    private const string SshKeyFile = "/var/lib/storage-mail-ssh/id_rsa";

    private readonly HostFactory _factory;

    public MailServerIntegrationJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// A mailbox made through Email/SaveEmail on a server integrated over SSH (create_user.sh run over SSH) is a local
    /// mailbox that signs in over IMAP with the password given.
    /// </summary>
    [Fact]
    public async Task MailboxMadeOnAnSshIntegratedServerSignsInOverImap()
    {
        using var client = _factory.CreateClient();
        var (owner, _, customerId) = await RegisterCompanyAsync(client);
        var server = Parse(await SendAsync(client, owner, HttpMethod.Post, "/api/v1/EmailServer/Save", LocalServer(customerId, new
        {
            ssh = new { server = "127.0.0.1", port = 2222, user = "root", privateKeyBase64 = Convert.ToBase64String(await File.ReadAllBytesAsync(SshKeyFile)) },
        })));

        var (email, password) = NewMailbox();
        Parse(await SendAsync(client, owner, HttpMethod.Post, "/api/v1/Email/SaveEmail", new { email, password, emailServer = new { id = (long)server["id"] } }));

        await SignInOverImapAsync(email, password);
    }

    /// <summary>
    /// A mailbox made through Email/SaveEmail on a server integrated over the admin API (the stand-in makes it with
    /// create_user.sh) signs in over IMAP; linked, its canonical name is added, listed and deleted on the stand-in. The
    /// server is of integration type 3, the one EmailCanonicalNameService answers for, which its Api settings hand to
    /// the API integration.
    /// </summary>
    [Fact]
    public async Task MailboxMadeOnAnApiIntegratedServerSignsInOverImapAndKeepsItsCanonicalNames()
    {
        var url = StandInProcess.FreeUrl();
        using var standIn = StandInProcess.Start("MailServerApi", url, "/api/v1/Domain/All");
        try
        {
            using var client = _factory.CreateClient();
            var (owner, ownerId, customerId) = await RegisterCompanyAsync(client);
            var server = Parse(await SendAsync(client, owner, HttpMethod.Post, "/api/v1/EmailServer/Save", LocalServer(customerId, new
            {
                type = 3, api = new { host = url, login = "admin", password = "mail-admin-password" },
            })));

            var (email, password) = NewMailbox();
            Parse(await SendAsync(client, owner, HttpMethod.Post, "/api/v1/Email/SaveEmail", new { email, password, emailServer = new { id = (long)server["id"] } }));
            await SignInOverImapAsync(email, password);

            var mailbox = Parse(await SendAsync(client, owner, HttpMethod.Post, "/api/v1/Email/SaveExistsUserEmail",
                new { userId = ownerId, email, password, emailServer = new { id = (long)server["id"] } }));
            var canonicalName = new { emailId = (long)mailbox["id"], canonicalName = "alias-" + email };
            Assert.Equal(200, (await SendAsync(client, owner, HttpMethod.Post, "/api/v1/EmailCanonicalName", canonicalName)).Status);
            Assert.Equal(new[] { canonicalName.canonicalName },
                Parse(await SendAsync(client, owner, HttpMethod.Get, "/api/v1/EmailCanonicalName?emailId=" + canonicalName.emailId))["names"].Values<string>());
            Assert.Equal(200, (await SendAsync(client, owner, HttpMethod.Delete, "/api/v1/EmailCanonicalName", canonicalName)).Status);
            Assert.Empty(Parse(await SendAsync(client, owner, HttpMethod.Get, "/api/v1/EmailCanonicalName?emailId=" + canonicalName.emailId))["names"]);
        }
        finally
        {
            standIn.Kill(entireProcessTree: true);
            standIn.WaitForExit(10000);
        }
    }

    /// <summary>
    /// The password rules that EmailServer/passwordrules hands the client for a company's mail server take an ordinary
    /// password that meets them.
    /// </summary>
    [Fact]
    public async Task PasswordRulesOfAMailServerTakeAPasswordThatMeetsThem()
    {
        using var client = _factory.CreateClient();
        var (owner, _, customerId) = await RegisterCompanyAsync(client);
        var server = Parse(await SendAsync(client, owner, HttpMethod.Post, "/api/v1/EmailServer/Save", LocalServer(customerId, new { type = 0 })));

        var rules = Parse(await SendAsync(client, owner, HttpMethod.Get, "/api/v1/EmailServer/passwordrules?serverId=" + (long)server["id"]));
        Assert.Matches((string)rules["sshRules"]["regex"], "Mailbox1");
    }

    /// <summary>The local postfix and dovecot as the company's mail server for storage.local, with its integration.</summary>
    private static object LocalServer(int customerId, object integration) => new
    {
        name = "company mail", customerId, domains = "storage.local",
        imapServer = "127.0.0.1", imapPort = 143, imapConnectionType = 0, imapLoginType = 1,
        smtpServer = "127.0.0.1", smtpPort = 25, smtpConnectionType = 0, smtpLoginType = 1,
        integration,
    };

    private static (string Email, string Password) NewMailbox()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        return ("jobtest-" + tag + "@storage.local", "Mailbox-" + tag[..4] + "1");
    }

    private static async Task SignInOverImapAsync(string email, string password)
    {
        using var imap = new MailKit.Net.Imap.ImapClient();
        await imap.ConnectAsync("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
        await imap.AuthenticateAsync(email.Split('@')[0], password);
        Assert.True(imap.IsAuthenticated);
    }

    private static Task<(int Status, string Body)> SendAsync(HttpClient client, string owner, HttpMethod method, string url, object json = null) =>
        SendBasicAsync(client, method, url, owner, json: json == null ? null : JsonConvert.SerializeObject(json));
}
