using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using MailKit.Net.Imap;
using MailKit.Search;
using Newtonsoft.Json;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>Issue 51 through the started program: the password reset link of Auth/Forgot and Confirm/Password.</summary>
public class PasswordResetJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public PasswordResetJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// A company's owner whose address is a local mailbox (bob+tag) asks for a new password (Auth/Forgot); the mail with
    /// the link (sql/030) reaches the mailbox, the link opened signed out answers the Changed text and mails the new
    /// password, with which the owner signs in; the same link again answers the CodeNotFound text.
    /// </summary>
    [Fact]
    public async Task ForgotLinkFromTheMailSetsTheMailedPassword()
    {
        using var client = _factory.CreateClient();
        var email = "bob+" + Guid.NewGuid().ToString("N")[..8] + "@storage.local";
        await PostAsync(client, "/api/v2/Customer/Register", new
        {
            company = "Forgot " + email, owner = new { email, password = "Owner-pass1", firstName = "Bob", surname = "Owner" }
        });
        await PostAsync(client, "/api/v2/auth/Forgot", new { login = email });

        using var imap = new ImapClient();
        await imap.ConnectAsync("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
        await imap.AuthenticateAsync("bob", "bob-password");
        await imap.Inbox.OpenAsync(MailKit.FolderAccess.ReadOnly);
        var link = Regex.Match(await WaitForMail(imap, email, "Password reset"), @"http\S+code=[0-9A-F]+").Value;
        var path = new Uri(link).PathAndQuery;
        Assert.Equal("Your password is changed.", await client.GetStringAsync(path));

        var password = Regex.Match(await WaitForMail(imap, email, "Your new password"), "password: ([0-9a-f]{16})").Groups[1].Value;
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/User")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + password))) }
        };
        using var signedIn = await client.SendAsync(request);
        Assert.Equal(200, (int)signedIn.StatusCode);
        Assert.Equal("The password reset code is not valid or has already been used.", await client.GetStringAsync(path));
    }

    private static async Task PostAsync(HttpClient client, string url, object body)
    {
        using var response = await client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync());
    }

    /// <summary>The text of the mail to that address with that subject in bob's inbox, waited for up to 30 s.</summary>
    private static async Task<string> WaitForMail(ImapClient imap, string to, string subject)
    {
        var query = SearchQuery.ToContains(to).And(SearchQuery.SubjectContains(subject));
        for (var i = 0; i < 60; i++)
        {
            await imap.NoOpAsync();
            var found = await imap.Inbox.SearchAsync(query);
            if (found.Count > 0)
            {
                return (await imap.Inbox.GetMessageAsync(found[0])).TextBody;
            }
            await Task.Delay(500);
        }
        throw new TimeoutException("no mail '" + subject + "' to " + to);
    }
}
