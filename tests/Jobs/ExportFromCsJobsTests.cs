using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Dal;
using Storage.Server.Services.Auth;
using Storage.Server.Tests.Dal;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// A company registered the README's way, then the program started again with the earlier server's data in a folder of
/// its own (CommunityServer:DataFolder, read by 007 CommunityServerRepository) and the export handlers' settings as its
/// administrator gives them: the files' folder and the customer, his company.
/// </summary>
public sealed class ExportFromCsJobsFactory : WebApplicationFactory<Program>
{
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("cs-export-").FullName;

    /// <summary>The owner's e-mail (signed in with SignedInClient.OwnerPassword) and his company.</summary>
    public (string Owner, int CustomerId) Company { get; }

    public ExportFromCsJobsFactory()
    {
        using var first = new Host.HostFactory();
        var (owner, _, customerId) = Task.Run(() => RegisterCompanyAsync(first.CreateClient())).GetAwaiter().GetResult();
        Company = (owner, customerId);
    }

    public string FilesFolder => Path.Combine(DataFolder, "Files");

    private Task<ExportFromCsJobsTests.Earlier> _imported;

    /// <summary>The earlier server's data, written and exported with ExportFromCs/Start once for the class.</summary>
    public Task<ExportFromCsJobsTests.Earlier> ImportedAsync()
    {
        lock (DataFolder)
        {
            return _imported ??= ExportFromCsJobsTests.ImportAsync(this);
        }
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ChatServer:Port"] = "0",
            ["CommunityServer:DataFolder"] = DataFolder,
            ["services:0:handlers:2:type"] = "ExportDataFromCsMessageHandler",
            ["services:0:handlers:2:attributes:folder"] = FilesFolder,
            ["services:0:handlers:2:attributes:customer"] = Company.CustomerId.ToString(),
            ["services:0:handlers:3:type"] = "EmailStatusExportDataFromCsMessageHandler",
            ["services:0:handlers:3:attributes:customer"] = Company.CustomerId.ToString(),
        }));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Directory.Exists(DataFolder))
        {
            Directory.Delete(DataFolder, true);
        }
    }
}

/// <summary>
/// Job 17: the export from the earlier server, started with ExportFromCs/Start and
/// StartMail by the owner of the company. Anna owns a folder with three files (one in two versions, one shared to Bob, one
/// not), a folder shared to Bob with a file, two calendars (one shared to Bob) and a mailbox that the owner made on the
/// local mail server (over SSH).
/// </summary>
public class ExportFromCsJobsTests : IClassFixture<ExportFromCsJobsFactory>
{
    private const string Password = "Garden-pass1";

    private readonly ExportFromCsJobsFactory _factory;

    public ExportFromCsJobsTests(ExportFromCsJobsFactory factory) => _factory = factory;

    public sealed record Earlier(string Tag, string Anna, string Bob, long Plan, long Letter, long Diary, long Beds);

    private static string Json(object value) => JsonConvert.SerializeObject(value);

    private static T Scalar<T>(string sql, object args)
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        return connection.ExecuteScalar<T>(sql, args);
    }

    /// <summary>The document that a file of the earlier server was exported to.</summary>
    private static long Document(long fromId) =>
        Scalar<long>(@"SELECT ""ToId"" FROM public.""ExportedDocuments"" WHERE ""FromId"" = :fromId", new { fromId });

    private Task<(int Status, string Body)> As(string email, string url, HttpMethod method = null, object json = null) =>
        SendBasicAsync(_factory.CreateClient(), method ?? HttpMethod.Get, url, email, Password, json == null ? null : Json(json));

    internal static async Task<Earlier> ImportAsync(ExportFromCsJobsFactory factory)
    {
        var (owner, customerId) = factory.Company;
        using var client = factory.CreateClient();
        var tag = Guid.NewGuid().ToString("N")[..8];
        var (anna, bob) = ("jobtest-" + tag + "@storage.local", "bob-" + tag + "@example.test");
        var server = Parse(await SendBasicAsync(client, HttpMethod.Post, "/api/v1/EmailServer/Save", owner, json: Json(new
        {
            name = "company mail", customerId, domains = "storage.local",
            imapServer = "127.0.0.1", imapPort = 143, imapConnectionType = 0, imapLoginType = 1,
            smtpServer = "127.0.0.1", smtpPort = 25, smtpConnectionType = 0, smtpLoginType = 1,
            integration = new { ssh = new { server = "127.0.0.1", port = 2222, user = "root",
                privateKeyBase64 = Convert.ToBase64String(await File.ReadAllBytesAsync("/var/lib/storage-mail-ssh/id_rsa")) } },
        })));
        Parse(await SendBasicAsync(client, HttpMethod.Post, "/api/v1/Email/SaveEmail", owner,
            json: Json(new { email = anna, password = Password, emailServer = new { id = (long)server["id"] } })));

        var id = Random.Shared.NextInt64(1_000_000, 1_000_000_000) * 10;
        var (root, reports, shared, plan, letter, diary, beds) = (id, id + 1, id + 2, id + 3, id + 4, id + 5, id + 6);
        var (annaId, bobId) = ("cs-anna-" + tag, "cs-bob-" + tag);
        var hash = factory.Services.GetRequiredService<IPasswordService>();
        object User(string externalId, string email) => new
        {
            externalId, login = email, email, firstName = externalId, lastName = "Gardener", passwordHash = hash.GetHash(Password, externalId),
            createdOn = DateTime.UtcNow, modifiedOn = DateTime.UtcNow, tenant = 1, status = 1,
        };
        object Folder(long folderId, long parentId, string title, int folderType = 0) =>
            new { id = folderId, parentId, title, folderType, createBy = annaId };
        object Right(long entityId, int entityType, string subject) => new { entityId, entityType, subject, security = 2 };
        object Version(long fileId, long folderId, int version, string title) =>
            new { id = fileId, folderId, version, title, createBy = annaId, length = 20 };
        var calendar = (int)(id % 1_000_000_000);
        var data = new Dictionary<string, object>
        {
            ["users.json"] = new[] { User(annaId, anna), User(bobId, bob) },
            ["folders.json"] = new[] { Folder(root, 0, "My documents", 5), Folder(reports, root, "Reports"), Folder(shared, root, "Shared") },
            ["files.json"] = new[] { Version(plan, reports, 1, "plan.txt"), Version(plan, reports, 2, "plan.txt"), Version(letter, reports, 1, "letter.txt"), Version(diary, reports, 1, "diary.txt"), Version(beds, shared, 1, "beds.txt") },
            ["filerights.json"] = new[] { Right(letter, 2, bobId), Right(shared, 1, bobId) },
            ["emails.json"] = new[] { new { userId = annaId, address = anna, password = Password } },
            ["calendars.json"] = new[] { new { id = calendar, ownerId = annaId, name = "Garden plan " + tag }, new { id = calendar + 1, ownerId = annaId, name = "Private plans " + tag } },
            ["sharedcalendars.json"] = new Dictionary<string, int[]> { [bobId] = [calendar] },
            ["events.json"] = new[] { new { id, ownerId = annaId, calendarId = calendar, name = "Plant garlic", startDate = "2031-03-10T09:00:00Z", endDate = "2031-03-10T10:00:00Z" } },
        };
        foreach (var (name, value) in data)
        {
            await File.WriteAllTextAsync(Path.Combine(factory.DataFolder, name), Json(value));
        }
        foreach (var (fileId, version, text) in new[] { (plan, 1, "plan, version one"), (plan, 2, "plan, version two"), (letter, 1, "a letter for Bob"), (diary, 1, "Anna's diary"), (beds, 1, "beds to water") })
        {
            var folder = Directory.CreateDirectory(Path.Combine(factory.FilesFolder, "00", "00", "01",
                $"folder_{(1 + fileId / 1000) * 1000}", $"file_{fileId}", $"v{version}")).FullName;
            await File.WriteAllTextAsync(Path.Combine(folder, "content.txt"), text);
        }

        Parse(await SendBasicAsync(client, HttpMethod.Get, "/api/v1/ExportFromCs/Start", owner));
        for (var i = 0; i < 240 && Scalar<int>(@"SELECT count(*) FROM public.""ExportedDocuments"" WHERE ""FromId"" IN (:plan, :letter, :diary, :beds)",
                 new { plan, letter, diary, beds }) < 4; i++)
        {
            await Task.Delay(250);
        }
        return new Earlier(tag, anna, bob, plan, letter, diary, beds);
    }

    /// <summary>Mend 1: an imported sub-folder is a plain one, so its owner downloads his document and lists its versions.</summary>
    [Fact]
    public async Task OwnerOpensAnImportedDocument()
    {
        var earlier = await _factory.ImportedAsync();
        var plan = Document(earlier.Plan);

        Assert.Equal((200, "plan, version two"), await As(earlier.Anna, "/api/v1/Documents/Download?id=" + plan));
        Assert.Equal(2, Parse(await As(earlier.Anna, "/api/v1/Documents/Versions?id=" + plan)).Count());
    }

    /// <summary>Mend 2: a file shared to a user on the earlier server is his to download (a document right), one not shared is not.</summary>
    [Fact]
    public async Task FileSharedOnTheEarlierServerIsShared()
    {
        var earlier = await _factory.ImportedAsync();

        Assert.Equal((200, "a letter for Bob"), await As(earlier.Bob, "/api/v1/Documents/Download?id=" + Document(earlier.Letter)));
        Assert.Equal(406, (await As(earlier.Bob, "/api/v1/Documents/Download?id=" + Document(earlier.Diary))).Status);
    }

    /// <summary>
    /// A folder shared to a user on the earlier server (a folder right) lets him download its document: the rights of
    /// the folders a document lies in are read as folder rights (DirectoryService.HasRightsToDirectory read them as
    /// document rights).
    /// </summary>
    [Fact]
    public async Task DocumentInAFolderSharedOnTheEarlierServerIsRead()
    {
        var earlier = await _factory.ImportedAsync();

        Assert.Equal((200, "beds to water"), await As(earlier.Bob, "/api/v1/Documents/Download?id=" + Document(earlier.Beds)));
    }

    /// <summary>Mend 3: the run that exports everyone shares a calendar shared on the earlier server; the one not shared stays Anna's.</summary>
    [Fact]
    public async Task CalendarSharedOnTheEarlierServerIsShared()
    {
        var earlier = await _factory.ImportedAsync();

        var calendars = Parse(await As(earlier.Bob, "/api/v1/Calendars"));
        var shared = Assert.Single(calendars, x => ((string)x["name"]).Contains(" plan", StringComparison.Ordinal));
        Assert.Equal("Garden plan " + earlier.Tag, (string)shared["name"]);
        var events = Parse(await As(earlier.Bob, "/api/v1/Calendars/Events", HttpMethod.Post, new
        {
            ids = new[] { (long)shared["id"] }, startDate = "2031-03-01T00:00:00Z", endDate = "2031-04-01T00:00:00Z",
        }));
        Assert.Equal("Plant garlic", (string)Assert.Single(events)["name"]);
    }

    /// <summary>Mend 4: the mailbox the export links keeps its password encrypted, so its Inbox is listed.</summary>
    [Fact]
    public async Task ExportedMailboxListsItsInbox()
    {
        var earlier = await _factory.ImportedAsync();

        var folders = Parse(await As(earlier.Anna, "/api/v1/Email/Folders"));
        Assert.Contains(folders, x => (int)x["type"] == 1);
    }

    /// <summary>
    /// A file whose document its owner deleted for good comes back on the next run of her files (StartSingleUser), and
    /// the file's mapping names the new document (the run removed the mapping keyed by the document id instead of the
    /// file id, so it kept naming the deleted document).
    /// </summary>
    [Fact]
    public async Task FileWhoseDocumentWasDeletedIsMappedToItsNewDocument()
    {
        var earlier = await _factory.ImportedAsync();
        var deleted = Document(earlier.Diary);
        const string exists = @"SELECT count(*) FROM public.""Documents"" WHERE ""Id"" = :deleted";
        for (var i = 0; i < 3 && Scalar<int>(exists, new { deleted }) > 0; i++)
        {
            Assert.Equal(200, (await As(earlier.Anna, "/api/v1/Documents/Delete", HttpMethod.Post, new { ids = new[] { deleted }, ignoreCache = true })).Status);
        }
        Assert.Equal(0, Scalar<int>(exists, new { deleted }));
        await File.WriteAllTextAsync(Path.Combine(_factory.DataFolder, "users.json"), Json(new[]
        {
            new { externalId = "cs-anna-" + earlier.Tag, login = earlier.Anna, email = earlier.Anna, tenant = 1, status = 1 },
        }));

        Assert.Equal("true", (await SendBasicAsync(_factory.CreateClient(), HttpMethod.Get,
            "/api/v1/ExportFromCs/StartSingleUser?onlyFiles=true&userId=cs-anna-" + earlier.Tag, _factory.Company.Owner)).Body);
        for (var i = 0; i < 240 && Document(earlier.Diary) == deleted; i++)
        {
            await Task.Delay(250);
        }
        Assert.Equal((200, "Anna's diary"), await As(earlier.Anna, "/api/v1/Documents/Download?id=" + Document(earlier.Diary)));
    }

    /// <summary>Mend 5: StartMail makes a user of the earlier server not exported yet in the handler's customer.</summary>
    [Fact]
    public async Task StartMailMakesItsNewUsersInTheCompany()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        var login = "carl-" + tag + "@example.test";
        await File.WriteAllTextAsync(Path.Combine(_factory.DataFolder, "users.json"), Json(new[]
        {
            new { externalId = "cs-carl-" + tag, login, email = login, firstName = "Carl", lastName = "Gardener", tenant = 1, status = 1 },
        }));

        Assert.Equal("true", (await SendBasicAsync(_factory.CreateClient(), HttpMethod.Get, "/api/v1/ExportFromCs/StartMail", _factory.Company.Owner)).Body);
        int? customerId = null;
        for (var i = 0; i < 120 && customerId == null; i++)
        {
            await Task.Delay(250);
            customerId = Scalar<int?>(@"SELECT COALESCE(""CustomerId"", 0) FROM public.""Users"" WHERE ""Login"" = :login", new { login });
        }
        Assert.Equal(_factory.Company.CustomerId, customerId);
    }
}
