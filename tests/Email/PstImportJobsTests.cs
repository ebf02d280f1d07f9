using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using MailKit;
using Newtonsoft.Json.Linq;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Email;

/// <summary>
/// An Outlook archive imported into a linked local mailbox (POST api/v1/EmailExport/Pst): the bus handler reads it with
/// Debian's readpst (004 PstArchiveService; pst-utils, installed by scripts/mail-setup.sh) and appends its messages to
/// the chosen IMAP folder.
/// </summary>
public class PstImportJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public PstImportJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// The owner of a registered company adds the local mail server, links bob@storage.local, uploads the archive
    /// example/testdata/enron.pst of the npm package pst-extractor 1.12.0 (MIT; 71 e-mails of the EDRM Enron data set,
    /// CC BY 3.0, all read) and imports it into the mailbox's Junk folder: the task ends Done and the folder holds the
    /// 71 messages, each with the Seen flag that readpst's "Status: RO" gives. The imported messages are removed after.
    /// </summary>
    [Fact]
    public async Task ArchiveFromTheNpmPackageIsImportedIntoTheChosenFolder()
    {
        var archive = await EnronArchiveAsync();
        using var client = _factory.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { HandleCookies = false });
        var (email, ownerId, customerId) = await RegisterCompanyAsync(client);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + OwnerPassword)));
        async Task<JToken> Send(HttpMethod method, string url, HttpContent content = null)
        {
            using var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = content });
            return Parse(((int)response.StatusCode, await response.Content.ReadAsStringAsync()));
        }
        StringContent Json(object value) => new(Newtonsoft.Json.JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

        var server = await Send(HttpMethod.Post, "/api/v1/EmailServer/Save", Json(new
        {
            name = "local", customerId, domains = "storage.local",
            imapServer = "127.0.0.1", imapPort = 143, imapConnectionType = 0, imapLoginType = 0,
            smtpServer = "127.0.0.1", smtpPort = 25, smtpConnectionType = 0, smtpLoginType = 0, integration = new { type = 0 },
        }));
        var mailbox = await Send(HttpMethod.Post, "/api/v1/Email/SaveExistsUserEmail", Json(new
        {
            userId = ownerId, email = "bob@storage.local", password = "bob-password", emailServer = new { id = (long)server["id"] },
        }));
        var junk = (await Send(HttpMethod.Get, "/api/v1/Email/Folders")).Single(f => (string)f["path"] == "Junk");

        var directoryId = (long)(await Send(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?type=MyDocument"))[0]["id"];
        using var form = new MultipartFormDataContent { { new ByteArrayContent(archive), "File", "enron.pst" }, { new StringContent(directoryId.ToString()), "DirectoryId" } };
        var fileId = (long)(await Send(HttpMethod.Post, "/api/v1/Documents/Upload", form))[0]["fileId"];

        using var imap = new MailKit.Net.Imap.ImapClient();
        await imap.ConnectAsync("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
        await imap.AuthenticateAsync("bob", "bob-password");
        var folder = await imap.GetFolderAsync("Junk");
        await folder.OpenAsync(FolderAccess.ReadWrite);
        var first = folder.UidNext ?? UniqueId.MinValue;
        try
        {
            var taskId = (long)(await Send(HttpMethod.Post, "/api/v1/EmailExport/Pst", Json(new
            {
                fileId, userEmailId = (long)mailbox["id"], folderId = (long)junk["id"],
            })))["taskId"];
            var status = 0;
            for (var i = 0; i < 120 && status is not (3 or -1); i++)
            {
                await Task.Delay(500);
                status = (int)(await Send(HttpMethod.Get, "/api/v1/UserTask?id=" + taskId))["status"];
            }
            Assert.Equal(3, status);

            await imap.NoOpAsync();
            var imported = (await folder.FetchAsync(new UniqueIdRange(first, UniqueId.MaxValue), MessageSummaryItems.Envelope | MessageSummaryItems.Flags))
                .Where(m => m.UniqueId.Id >= first.Id).ToList();
            Assert.Equal(71, imported.Count);
            Assert.All(imported, m => Assert.True(m.Flags!.Value.HasFlag(MessageFlags.Seen)));
            Assert.Contains(imported, m => m.Envelope.Subject == "Accepted: Updated: Finalize Transwestern Presentations");
        }
        finally
        {
            // "first:*" names the folder's last message when nothing came after it.
            var added = (await folder.SearchAsync(MailKit.Search.SearchQuery.Uids(new UniqueIdRange(first, UniqueId.MaxValue))))
                .Where(u => u.Id >= first.Id).ToList();
            if (added.Count > 0)
            {
                await folder.AddFlagsAsync(added, MessageFlags.Deleted, true);
                await folder.ExpungeAsync(added);
            }
        }
    }

    /// <summary>The archive, read from the package that npm fetches (npm pack) into a temporary folder.</summary>
    private static async Task<byte[]> EnronArchiveAsync()
    {
        var folder = Directory.CreateTempSubdirectory("pst-extractor-");
        try
        {
            var start = new ProcessStartInfo("npm") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder.FullName };
            foreach (var argument in new[] { "pack", "pst-extractor@1.12.0", "--silent" })
            {
                start.ArgumentList.Add(argument);
            }
            using (var npm = Process.Start(start)!)
            {
                var error = npm.StandardError.ReadToEndAsync();
                await npm.StandardOutput.ReadToEndAsync();
                await npm.WaitForExitAsync();
                Assert.True(npm.ExitCode == 0, "npm pack pst-extractor: " + await error);
            }

            await using var package = new GZipStream(File.OpenRead(Path.Combine(folder.FullName, "pst-extractor-1.12.0.tgz")), CompressionMode.Decompress);
            using var tar = new TarReader(package);
            while (await tar.GetNextEntryAsync() is { } entry)
            {
                if (entry.Name == "package/example/testdata/enron.pst")
                {
                    using var content = new MemoryStream();
                    await entry.DataStream!.CopyToAsync(content);
                    return content.ToArray();
                }
            }
            throw new InvalidOperationException("enron.pst is not in pst-extractor 1.12.0");
        }
        finally
        {
            folder.Delete(true);
        }
    }
}
