using System.Net.Http.Headers;
using System.Xml.Linq;
using Dapper;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Microsoft.Extensions.DependencyInjection;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Jobs 1 to 3 over the routes that run from the start: a folder listed with its document, a document renamed and
/// copied into a new subfolder, a document shared with another user, and the WebDAV lock store on DavWWWRoot.
/// </summary>
public class FileJobsTests : IClassFixture<HostFactory>
{
    private static readonly XNamespace D = "DAV:";
    private readonly HostFactory _factory;

    public FileJobsTests(HostFactory factory) => _factory = factory;

    private async Task<(int Status, byte[] Body)> SendAsync(SignedInClient client, HttpMethod method,
        string url, HttpContent content = null, params (string Name, string Value)[] headers)
    {
        using var http = _factory.CreateClient();
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.TryAddWithoutValidation("Authorization", client.Token);
        foreach (var (name, value) in headers)
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }
        using var response = await http.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync());
    }

    private async Task<long> UploadAsync(SignedInClient client, long folderId, string name, byte[] content, string type = "text/plain")
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue(type);
        form.Add(file, "File", name);
        form.Add(new StringContent(folderId.ToString()), "DirectoryId");
        var response = await SendAsync(client, HttpMethod.Post, "/api/v1/Documents/Upload", form);
        var body = System.Text.Encoding.UTF8.GetString(response.Body);
        Assert.True(response.Status == 200, response.Status + " " + body);
        return (long)Assert.Single(JArray.Parse(body))["id"];
    }

    /// <summary>Job 1: a folder is listed with the document uploaded into it.</summary>
    [Fact]
    public async Task FolderIsListedWithTheDocumentUploadedIntoIt()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder();
        var id = await UploadAsync(client, folderId, "listed.txt", System.Text.Encoding.UTF8.GetBytes("listed"));

        var folder = Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?id=" + folderId)));
        Assert.Equal(folderId, (long)folder["id"]);
        var document = Assert.Single(folder["documents"]);
        Assert.Equal((id, "listed.txt", 6L), ((long)document["id"], (string)document["name"], (long)document["size"]));
    }

    /// <summary>
    /// Job 1: an .svg uploaded as application/octet-stream is listed as image/svg+xml, the type browsers draw; the name
    /// was typed image/svg, a group read later that took .svg over.
    /// </summary>
    [Fact]
    public async Task SvgUploadedWithoutATypeIsListedAsSvgXml()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder();
        await UploadAsync(client, folderId, "logo.svg", System.Text.Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\"/>"),
            "application/octet-stream");

        var folder = Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?id=" + folderId)));
        Assert.Equal("image/svg+xml", (string)Assert.Single(folder["documents"])["mimeType"]);
    }

    /// <summary>The document counters of a folder, asked for one owner (DocumentRepository.GetCountGroup), count their documents.</summary>
    [Fact]
    public async Task FolderCountersOfAnOwnerCountTheirDocuments()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder();
        await UploadAsync(client, folderId, "counted.txt", System.Text.Encoding.UTF8.GetBytes("counted"));

        var counters = _factory.Services.GetRequiredService<IDocumentRepository>()
            .GetCountGroup(new GetDocument { DirectoryIds = [folderId], OwnerId = client.UserId });
        Assert.Equal((folderId, 1L), (Assert.Single(counters).Id, counters[0].TotalCount));
    }

    /// <summary>
    /// Job 1: a renamed document keeps its new name; copied into a subfolder made by AddSubDirectory, the copy is a new
    /// document of that folder, found there by the new name, with the same content.
    /// </summary>
    [Fact]
    public async Task RenamedDocumentIsCopiedIntoANewSubfolder()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder();
        var content = System.Text.Encoding.UTF8.GetBytes("draft of " + client.Token);
        var id = await UploadAsync(client, folderId, "draft.txt", content);

        var newName = "final-" + client.Name[^8..] + ".txt";
        var renamed = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/Rename?id=" + id + "&name=" + newName));
        Assert.Equal(newName, (string)renamed["name"]);

        var subfolder = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory",
            "{\"parentId\":" + folderId + ",\"name\":\"archive\"}"));
        Assert.Equal(folderId, (long)subfolder["parentId"]);
        var subfolderId = (long)subfolder["id"];

        var copy = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/Copy?id=" + id + "&directoryId=" + subfolderId));
        Assert.NotEqual(id, (long)copy["id"]);
        Assert.Equal((subfolderId, newName), ((long)copy["directoryId"], (string)copy["name"]));
        var found = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/GetIdByName?name=" + newName + "&directoryId=" + subfolderId));
        Assert.Equal((long)copy["id"], (long)found["result"]);

        var download = await SendAsync(client, HttpMethod.Get, "/api/v1/Documents/Download?id=" + (long)copy["id"]);
        Assert.Equal(200, download.Status);
        Assert.Equal(content, download.Body);
    }

    /// <summary>
    /// Job 2: a document is refused to another user until it is shared with them; then that user sees their right and
    /// downloads it and finds it in "Shared with me", and after leaving the share is refused again.
    /// </summary>
    [Fact]
    public async Task SharedDocumentIsReadByTheOtherUserUntilTheyLeaveTheShare()
    {
        var owner = new SignedInClient(_factory);
        var other = new SignedInClient(_factory);
        var content = System.Text.Encoding.UTF8.GetBytes("shared by " + owner.Token);
        var id = await UploadAsync(owner, owner.CreateFolder(), "shared.txt", content);
        var download = "/api/v1/Documents/Download?id=" + id;
        Assert.Equal(406, (await SendAsync(other, HttpMethod.Get, download)).Status);

        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
            "{\"ids\":[" + id + "],\"userIds\":[" + other.UserId + "],\"type\":0,\"entityType\":2}"));
        var access = Parse(await other.SendAsync(HttpMethod.Get, "/api/v1/Share/Access?entityType=2&entityId=" + id));
        Assert.True((bool)access["hasRights"]);
        var right = Assert.Single(access["userAccessRights"]);
        Assert.Equal((other.UserId, owner.UserId), ((long)right["principalId"], (long)right["ownerId"]));
        var read = await SendAsync(other, HttpMethod.Get, download);
        Assert.Equal(200, read.Status);
        Assert.Equal(content, read.Body);
        // "Shared with me" lists the document.
        var sharedId = (long)Parse(await other.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get")).Single(x => (int)x["type"] == 8)["id"];
        var shared = Assert.Single(Parse(await other.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?id=" + sharedId)));
        Assert.Equal(new[] { id }, shared["documents"].Select(x => (long)x["id"]).ToArray());

        Assert.Equal(200, (await other.SendAsync(HttpMethod.Put, "/api/v1/Share/UnShare?entityType=2&entityId=" + id)).Status);
        Assert.Equal(406, (await SendAsync(other, HttpMethod.Get, download)).Status);
    }

    /// <summary>
    /// Job 2: a user who leaves a shared folder, and then one whose access the owner revokes, loses his personal
    /// category on it; the owner's own personal category stays.
    /// </summary>
    [Fact]
    public async Task LeavingOrRevokedShareTakesOnlyThatUsersPersonalCategory()
    {
        var owner = new SignedInClient(_factory);
        var other = new SignedInClient(_factory);
        var folderId = owner.CreateFolder();
        async Task<long> Category(SignedInClient client) =>
            (long)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Category", "{\"name\":\"Mine\",\"type\":2}"))["id"];
        var (ownerCategory, otherCategory) = (await Category(owner), await Category(other));
        async Task ShareAndAssignAsync(SignedInClient client, long category)
        {
            Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
                "{\"ids\":[" + folderId + "],\"userIds\":[" + other.UserId + "],\"type\":4,\"entityType\":3}"));
            Assert.Equal(200, (await client.SendAsync(HttpMethod.Post, "/api/v1/Category/Assign",
                "{\"categoryId\":" + category + ",\"entityId\":" + folderId + ",\"entityType\":3}")).Status);
        }
        async Task<long[]> CategoriesAsync() => Parse(await owner.SendAsync(HttpMethod.Get,
            "/api/v1/Category/ByEntity?entityType=3&entityId=" + folderId))["categories"].Select(x => (long)x["id"]).ToArray();

        await ShareAndAssignAsync(owner, ownerCategory);
        await ShareAndAssignAsync(other, otherCategory);
        Assert.Equal(200, (await other.SendAsync(HttpMethod.Put, "/api/v1/Share/UnShare?entityType=3&entityId=" + folderId)).Status);
        Assert.Equal(new[] { ownerCategory }, await CategoriesAsync());

        await ShareAndAssignAsync(other, otherCategory);
        Assert.Equal(200, (await owner.SendAsync(HttpMethod.Delete,
            "/api/v1/Share/Delete?entityType=3&entityId=" + folderId + "&userId=" + other.UserId)).Status);
        Assert.Equal(new[] { ownerCategory }, await CategoriesAsync());
    }

    /// <summary>
    /// Job 3: a LOCK on DavWWWRoot answers the lock with the requested depth, owner and timeout and a new token; another
    /// user's LOCK is refused as locked and their UNLOCK without the token forbidden; with the token the lock goes.
    /// </summary>
    [Fact]
    public async Task DavRootLockHoldsAgainstAnotherUserUntilUnlocked()
    {
        var holder = new SignedInClient(_factory);
        var other = new SignedInClient(_factory);
        static StringContent LockInfo(string owner) => new(
            "<?xml version=\"1.0\"?><d:lockinfo xmlns:d=\"DAV:\"><d:lockscope><d:exclusive/></d:lockscope>" +
            "<d:locktype><d:write/></d:locktype><d:owner>" + owner + "</d:owner></d:lockinfo>", System.Text.Encoding.UTF8, "application/xml");

        var locked = await SendAsync(holder, new HttpMethod("LOCK"), "/DavWWWRoot/", LockInfo(holder.Name), ("Timeout", "Second-120"), ("Depth", "0"));
        Assert.Equal(200, locked.Status);
        var active = XDocument.Load(new MemoryStream(locked.Body)).Descendants(D + "activelock").Single();
        Assert.Equal(("0", holder.Name, "Second-120"),
            (active.Element(D + "depth")!.Value, active.Element(D + "owner")!.Value, active.Element(D + "timeout")!.Value));
        var token = active.Element(D + "locktoken")!.Element(D + "href")!.Value;
        Assert.StartsWith("urn:uuid:", token);

        try
        {
            Assert.Equal(423, (await SendAsync(other, new HttpMethod("LOCK"), "/DavWWWRoot/", LockInfo(other.Name))).Status);
            Assert.Equal(403, (await SendAsync(other, new HttpMethod("UNLOCK"), "/DavWWWRoot/", null,
                ("Lock-Token", "<urn:uuid:" + Guid.NewGuid() + ">"))).Status);
        }
        finally
        {
            Assert.Equal(204, (await SendAsync(holder, new HttpMethod("UNLOCK"), "/DavWWWRoot/", null, ("Lock-Token", "<" + token + ">"))).Status);
        }
        var relocked = await SendAsync(other, new HttpMethod("LOCK"), "/DavWWWRoot/", LockInfo(other.Name));
        Assert.Equal(200, relocked.Status);
        var otherToken = XDocument.Load(new MemoryStream(relocked.Body)).Descendants(D + "locktoken").Single().Value;
        Assert.Equal(204, (await SendAsync(other, new HttpMethod("UNLOCK"), "/DavWWWRoot/", null, ("Lock-Token", "<" + otherToken + ">"))).Status);
    }
    /// <summary>
    /// Job 1: an upload policy is updated with the version it was read with, which the update raises by one; an update
    /// with the old version is refused as a conflict.
    /// </summary>
    [Fact]
    public async Task UploadPolicyIsUpdatedOnlyWithItsCurrentVersion()
    {
        var admin = new SignedInClient(_factory, Storage.Server.Contracts.Models.RoleType.SuperUser);
        string Body(string name, long version) =>
            "{\"customerId\":1,\"name\":\"" + name + admin.Name + "\",\"mode\":0,\"extensions\":[\".exe\"],\"version\":" + version + "}";
        var created = Parse(await admin.SendAsync(HttpMethod.Post, "/api/v2/FileUploadPolicies", Body("policy-", 0)));
        var url = "/api/v2/FileUploadPolicies/" + (long)created["id"];
        var version = (long)created["version"];

        var updated = Parse(await admin.SendAsync(HttpMethod.Put, url, Body("renamed-", version)));
        Assert.Equal(("renamed-" + admin.Name, version + 1), ((string)updated["name"], (long)updated["version"]));
        var stale = await admin.SendAsync(HttpMethod.Put, url, Body("again-", version));
        Assert.Equal(400, stale.Status);
        Assert.Contains("PolicyVersionConflict", stale.Body);
    }

    /// <summary>
    /// Job 1: HasWritable answers for a user with write rights to a shared folder from their right to the "arm"
    /// application.
    /// </summary>
    [Fact]
    public async Task SharedFolderIsWritableForAUserWithTheApplicationRight()
    {
        var owner = new SignedInClient(_factory);
        var other = new SignedInClient(_factory);
        var folderId = owner.CreateFolder();
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
            "{\"ids\":[" + folderId + "],\"userIds\":[" + other.UserId + "],\"type\":4,\"entityType\":3}"));
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            connection.Execute(
                @"INSERT INTO public.""UserAccessRights"" (""UserId"", ""EntityId"", ""EntityType"", ""Type"", ""OwnerId"")
                  SELECT :userId, ""Id"", 16, 0, :userId FROM public.""Applications"" WHERE ""Key"" = 'arm'",
                new { userId = other.UserId });
        }

        Assert.True((bool)Parse(await other.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory?id=" + folderId)));
    }
    /// <summary>
    /// Job 1: a batch DLP check (Documents/DlpCheckBatch) given a document and a folder answers for the listed document
    /// as well as for the folder's.
    /// </summary>
    [Fact]
    public async Task BatchDlpCheckAnswersForListedDocumentAndFolderDocument()
    {
        var client = new SignedInClient(_factory);
        var listed = await UploadAsync(client, client.CreateFolder(), "listed.txt", System.Text.Encoding.UTF8.GetBytes("listed"));
        var folderId = client.CreateFolder();
        var inFolder = await UploadAsync(client, folderId, "in-folder.txt", System.Text.Encoding.UTF8.GetBytes("in folder"));

        var result = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Documents/DlpCheckBatch",
            "{\"action\":2,\"documentIds\":[" + listed + "],\"directoryIds\":[" + folderId + "]}"));
        Assert.Equal(new[] { listed, inFolder }, result["items"].Select(x => (long)x["documentId"]).OrderBy(x => x).ToArray());
    }

    /// <summary>
    /// Job 1: a version named through the v2 versions route keeps the name, its metadata revision raised by one; a name
    /// sent with the old revision is refused as changed meanwhile.
    /// </summary>
    [Fact]
    public async Task DocumentVersionIsNamed()
    {
        var client = new SignedInClient(_factory);
        var id = await UploadAsync(client, client.CreateFolder(), "named.txt", System.Text.Encoding.UTF8.GetBytes(client.Token));
        var versions = "/api/v2/documents/" + id + "/versions";
        var fileId = (long)Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, versions))["items"])["fileId"];

        Parse(await client.SendAsync(HttpMethod.Patch, versions + "/" + fileId, "{\"name\":\"first draft\",\"expectedMetadataRevision\":0}"));
        var named = Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, versions))["items"]);
        Assert.Equal(("first draft", 1), ((string)named["name"], (int)named["metadataRevision"]));
        var stale = await client.SendAsync(HttpMethod.Patch, versions + "/" + fileId, "{\"name\":\"late\",\"expectedMetadataRevision\":0}");
        Assert.Equal(409, stale.Status);
        Assert.Contains("53005", stale.Body);
    }

    /// <summary>
    /// Job 1: the editor configuration (Documents/EditRights) opens the owner (Full) and a writer in edit mode, the owner
    /// with editing allowed, and a commenter in view mode.
    /// </summary>
    [Fact]
    public async Task OwnerAndWriterOpenTheEditorInEditModeACommenterViews()
    {
        var owner = new SignedInClient(_factory);
        var writer = new SignedInClient(_factory);
        var commenter = new SignedInClient(_factory);
        var id = await UploadAsync(owner, owner.CreateFolder(), "note.txt", System.Text.Encoding.UTF8.GetBytes("note"));
        foreach (var (user, type) in new[] { (writer, 4), (commenter, 1) })
        {
            Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
                "{\"ids\":[" + id + "],\"userIds\":[" + user.UserId + "],\"type\":" + type + ",\"entityType\":2}"));
        }
        async Task<JToken> Payload(SignedInClient user) =>
            Parse(await user.SendAsync(HttpMethod.Get, "/api/v1/Documents/EditRights?id=" + id))["link"]["payload"];

        var own = await Payload(owner);
        Assert.Equal(("edit", true), ((string)own["editorConfig"]["mode"], (bool)own["document"]["permissions"]["edit"]));
        Assert.Equal("edit", (string)(await Payload(writer))["editorConfig"]["mode"]);
        Assert.Equal("view", (string)(await Payload(commenter))["editorConfig"]["mode"]);
    }

    /// <summary>Job 1: a folder renamed through DocumentDirectory/Update keeps the icon it was made with.</summary>
    [Fact]
    public async Task RenamedFolderKeepsItsIcon()
    {
        var client = new SignedInClient(_factory);
        var folderId = (long)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory",
            "{\"parentId\":" + client.CreateFolder() + ",\"name\":\"iconic\",\"iconId\":7}"))["id"];

        var renamed = Parse(await client.SendAsync(HttpMethod.Put, "/api/v1/DocumentDirectory/Update",
            "{\"id\":" + folderId + ",\"name\":\"renamed\"}"));
        Assert.Equal(("renamed", 7L), ((string)renamed["name"], (long?)renamed["iconId"]));
    }

    /// <summary>Job 1: a folder with no parent, a root the user owns, takes a new colour through DocumentDirectory/Update.</summary>
    [Fact]
    public async Task RootFolderIsUpdated()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder();

        var updated = Parse(await client.SendAsync(HttpMethod.Put, "/api/v1/DocumentDirectory/Update",
            "{\"id\":" + folderId + ",\"color\":\"#00ff00\"}"));
        Assert.Equal((folderId, "#00ff00"), ((long)updated["id"], (string)updated["color"]));
    }

    /// <summary>
    /// Job 2: a recursive unshare of a folder by a user who may manage its shares takes a third user's access away from
    /// the folder, but not from a subfolder where the unsharing user may only read.
    /// </summary>
    [Fact]
    public async Task RecursiveUnshareSkipsASubfolderTheUserMayNotShare()
    {
        var owner = new SignedInClient(_factory);
        var manager = new SignedInClient(_factory);
        var third = new SignedInClient(_factory);
        var folderId = owner.CreateFolder();
        var childId = (long)Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory",
            "{\"parentId\":" + folderId + ",\"name\":\"child\"}"))["id"];
        foreach (var (id, user, type) in new[] { (folderId, third, 0), (childId, third, 0), (childId, manager, 0), (folderId, manager, 262144) })
        {
            Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
                "{\"ids\":[" + id + "],\"userIds\":[" + user.UserId + "],\"type\":" + type + ",\"entityType\":3}"));
        }
        async Task<int> ThirdReads(long id) =>
            (await third.SendAsync(HttpMethod.Get, "/api/v1/Share/Access?entityType=3&entityId=" + id)).Status;
        Assert.Equal(200, await ThirdReads(childId));

        Assert.Equal(200, (await manager.SendAsync(HttpMethod.Post, "/api/v1/DocumentDirectory/UnShare",
            "{\"ids\":[" + folderId + "],\"toUserIds\":[" + third.UserId + "],\"accessType\":0}")).Status);
        Assert.Equal((406, 200), (await ThirdReads(folderId), await ThirdReads(childId)));
    }

    /// <summary>
    /// Job 1: a file given by its address (a new version, the editor's save) is read only from the document server
    /// (DocumentServerUrl); another server of this machine is not asked.
    /// </summary>
    [Fact]
    public async Task FileIsReadByAddressOnlyFromTheDocumentServer()
    {
        using var listener = new System.Net.HttpListener();
        var url = StandInProcess.FreeUrl() + "/";
        listener.Prefixes.Add(url);
        listener.Start();
        var asked = listener.GetContextAsync().ContinueWith(context => context.Result.Response.Close());

        var service = _factory.Services.GetRequiredService<Storage.Server.Controllers.Services.ILocalDocumentService>();
        Assert.Throws<Storage.Server.Common.Exceptions.ApiException>(() => service.GetBytes(url + "file.txt"));
        Assert.NotSame(asked, await Task.WhenAny(asked, Task.Delay(500)));
    }
}
