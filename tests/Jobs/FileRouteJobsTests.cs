using System.Net.Http.Headers;
using System.Text;
using Bsa.Msa.RabbitMq.Core;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Users;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Jobs 1 to 3 that stand on the root folders a new user gets from the shipped patterns (sql/027): the trash, the
/// folder tree of each section, the WebDAV root, and the links of a document opened signed out.
/// </summary>
public class FileRouteJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public FileRouteJobsTests(HostFactory factory) => _factory = factory;

    private async Task<(int Status, string Body)> SendAsync(SignedInClient client, HttpMethod method, string url,
        HttpContent content = null, string depth = null)
    {
        using var http = _factory.CreateClient();
        using var request = new HttpRequestMessage(method, url) { Content = content };
        if (client != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", client.Token);
        }
        if (depth != null)
        {
            request.Headers.TryAddWithoutValidation("Depth", depth);
        }
        using var response = await http.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private async Task<long> UploadAsync(SignedInClient client, long folderId, string name, string content)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(Encoding.UTF8.GetBytes(content));
        file.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        form.Add(file, "File", name);
        form.Add(new StringContent(folderId.ToString()), "DirectoryId");
        return (long)Assert.Single(Parse(await SendAsync(client, HttpMethod.Post, "/api/v1/Documents/Upload", form)))["id"];
    }

    private static async Task<long> MyDocumentsAsync(SignedInClient client) =>
        (long)Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?type=MyDocument")))["id"];

    /// <summary>
    /// Job 1: a deleted document goes to the user's trash, which lists it alone; restored, it is back in its folder;
    /// deleted twice, it is gone for good.
    /// </summary>
    [Fact]
    public async Task DeletedDocumentIsRestoredFromTheTrashThenDeletedForGood()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder();
        var kept = await UploadAsync(client, folderId, "kept.txt", "kept");
        var id = await UploadAsync(client, folderId, "trashed.txt", "trashed");
        async Task<long[]> Listed(string query) =>
            Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?" + query)))["documents"]
                .Select(x => (long)x["id"]).OrderBy(x => x).ToArray();

        Assert.Equal((200, "true"), await client.SendAsync(HttpMethod.Delete, "/api/v1/Documents?id=" + id));
        Assert.Equal(new[] { id }, await Listed("type=Trash"));
        Assert.Equal(new[] { kept }, await Listed("id=" + folderId));

        Assert.True((bool)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Documents/Restore", "{\"ids\":[" + id + "]}")));
        Assert.Equal(new[] { kept, id }, await Listed("id=" + folderId));

        var delete = "{\"ids\":[" + id + "],\"ignoreCache\":true}";
        Assert.True((bool)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Documents/Delete", delete)));
        Assert.True((bool)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Documents/Delete", delete)));
        Assert.Empty(await Listed("type=Trash"));
        Assert.Equal(new[] { kept }, await Listed("id=" + folderId));
    }

    /// <summary>
    /// Job 1: a cleared folder (DocumentDirectory/Clear, run as a task) sends its document to the user's trash, which
    /// lists it; the folder is left empty.
    /// </summary>
    [Fact]
    public async Task ClearedFolderSendsItsDocumentToTheTrash()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder();
        var id = await UploadAsync(client, folderId, "cleared.txt", "cleared");
        var taskId = (long)Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Clear?id=" + folderId))["taskId"];
        var status = 0;
        for (var i = 0; i < 60 && status != 3; i++)
        {
            await Task.Delay(250);
            status = (int)Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/UserTask?id=" + taskId))["status"];
        }
        Assert.Equal(3, status);

        async Task<long[]> Listed(string query) =>
            Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?" + query)))["documents"]
                .Select(x => (long)x["id"]).ToArray();
        Assert.Equal(new[] { id }, await Listed("type=Trash"));
        Assert.Empty(await Listed("id=" + folderId));
    }

    /// <summary>Job 1: a clear refused to a user without the right to delete in the folder leaves him no task running.</summary>
    [Fact]
    public async Task RefusedClearLeavesNoTaskRunning()
    {
        var other = new SignedInClient(_factory);
        var folderId = new SignedInClient(_factory).CreateFolder();
        Assert.Equal(406, (await other.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Clear?id=" + folderId)).Status);
        Assert.Empty(Parse(await other.SendAsync(HttpMethod.Get, "/api/v1/UserTask")));
    }

    /// <summary>
    /// Job 1: deleting a trashed document for good together with one shared read-only, which is kept, leaves the kept
    /// one among the user's favourites.
    /// </summary>
    [Fact]
    public async Task DeletionForGoodKeepsTheFavouriteOfAKeptDocument()
    {
        var owner = new SignedInClient(_factory);
        var reader = new SignedInClient(_factory);
        var shared = await UploadAsync(owner, owner.CreateFolder(), "shared.txt", "shared");
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
            "{\"ids\":[" + shared + "],\"userIds\":[" + reader.UserId + "],\"type\":0,\"entityType\":2}"));
        var trashed = await UploadAsync(reader, reader.CreateFolder(), "trashed.txt", "trashed");
        Parse(await reader.SendAsync(HttpMethod.Get, "/api/v1/Documents/Favorite?status=1&id=" + shared));
        Parse(await reader.SendAsync(HttpMethod.Delete, "/api/v1/Documents?id=" + trashed));
        Parse(await reader.SendAsync(HttpMethod.Get, "/api/v1/Documents/Favorite?status=1&id=" + trashed));

        Parse(await reader.SendAsync(HttpMethod.Post, "/api/v1/Documents/Delete", "{\"ids\":[" + trashed + "," + shared + "],\"ignoreCache\":true}"));
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        Assert.Equal(new[] { shared }, connection.Query<long>(
            @"SELECT ""EntityId"" FROM public.""UserFavorites"" WHERE ""UserId"" = :userId", new { userId = reader.UserId }));
    }

    /// <summary>
    /// Job 2: a reader's Write on a document turned into the right to share it, which writes nothing, is published as an
    /// access change (which ends his editor session); the Write granted first is not.
    /// </summary>
    [Fact]
    public async Task ShareRightInPlaceOfWriteIsPublishedAsAnAccessChange()
    {
        var owner = new SignedInClient(_factory);
        var reader = new SignedInClient(_factory);
        var id = await UploadAsync(owner, owner.CreateFolder(), "shared.txt", "shared");
        var bus = _factory.Services.GetRequiredService<BusManager>();
        var changed = new System.Collections.Concurrent.ConcurrentQueue<long>();
        using var responder = bus.Respond<DocumentAccessChangedMessage, object>(x => { changed.Enqueue(x.UserId); return null; });
        foreach (var type in new[] { AccessType.Write, AccessType.ShareManage })
        {
            Assert.Equal(200, (await owner.SendAsync(HttpMethod.Post, "/api/v1/Documents/Share",
                "{\"ids\":[" + id + "],\"toUserIds\":[" + reader.UserId + "],\"accessType\":" + (int)type + "}")).Status);
        }

        Assert.True(await bus.WaitForIdleAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal(new[] { reader.UserId }, changed);
    }

    /// <summary>
    /// Job 1: the folder tree of the My documents section lists the user's subfolder, that of the Shared section a
    /// folder another user shared; a section the tree does not serve is refused.
    /// </summary>
    [Fact]
    public async Task FolderTreeListsEachSection()
    {
        var owner = new SignedInClient(_factory);
        var reader = new SignedInClient(_factory);
        var shared = owner.CreateFolder();
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
            "{\"ids\":[" + shared + "],\"userIds\":[" + reader.UserId + "],\"type\":0,\"entityType\":3}"));
        var child = (long)Parse(await reader.SendAsync(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory",
            "{\"parentId\":" + await MyDocumentsAsync(reader) + ",\"name\":\"tree-child\"}"))["id"];

        var mine = Assert.Single(Parse(await reader.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Tree")));
        Assert.Equal((child.ToString(), "tree-child"), ((string)mine["id"], (string)mine["name"]));
        var theirs = Parse(await reader.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Tree?sectionType=Shared"));
        Assert.Equal(shared.ToString(), (string)Assert.Single(theirs)["id"]);
        Assert.Equal(400, (await reader.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Tree?sectionType=Trash")).Status);
    }

    /// <summary>
    /// Job 1: the Favourites section (no root of its own) opens in a folder of the user's, not in a newer root of the
    /// user who came after him.
    /// </summary>
    [Fact]
    public async Task FavouritesSectionOpensInTheUsersOwnFolder()
    {
        var client = new SignedInClient(_factory);
        await MyDocumentsAsync(client);
        await MyDocumentsAsync(new SignedInClient(_factory));

        var folder = Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?type=Favorite")));
        Assert.Equal(client.UserId, (long)folder["ownerId"]);
    }

    /// <summary>
    /// Job 3: the WebDAV root lists the user's root folders; a PUT over a file of My documents gives the document
    /// its new content as a new version, listed with its size and type, and the editor history serves each version
    /// through its link signed out.
    /// </summary>
    [Fact]
    public async Task WebDavPutOverAFileAddsAVersionThatTheEditorHistoryServes()
    {
        var client = new SignedInClient(_factory);
        var root = await SendAsync(client, new HttpMethod("PROPFIND"), "/DavWWWRoot/", depth: "1");
        Assert.Equal(207, root.Status);
        Assert.Contains("<d:href>/DavWWWRoot/My%20documents/</d:href>", root.Body);

        // LinkService reads a link whose version equals its document's id as the document's current file, so the file
        // ids are first moved well past the document ids: no version of this document takes the document's id.
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            connection.Execute(@"SELECT setval(pg_get_serial_sequence('public.""Files""', 'Id'), GREATEST(
                nextval(pg_get_serial_sequence('public.""Files""', 'Id')), nextval(pg_get_serial_sequence('public.""Documents""', 'Id')) + 1000))");
        }

        var path = "/DavWWWRoot/My%20documents/dav-" + client.Name + ".txt";
        foreach (var (text, status) in new[] { ("first", 201), ("second", 204), ("third", 204) })
        {
            Assert.Equal(status, (await SendAsync(client, HttpMethod.Put, path, new StringContent(text))).Status);
        }
        Assert.Equal((200, "third"), await SendAsync(client, HttpMethod.Get, path));

        var document = Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?type=MyDocument")))["documents"].Single();
        var id = (long)document["id"];
        Assert.Equal((5L, "text/plain"), ((long)document["size"], (string)document["mimeType"]));
        // Versions of the same minute are thinned to one per ten seconds (DocumentVersionRotationPolicy): two at least.
        Assert.True(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/Versions?id=" + id)).Count() >= 2);
        var data = Parse(await client.SendAsync(HttpMethod.Get,
            "/api/v1/Documents/EditorHistoryData?id=" + id + "&versionId=" + (long)document["fileId"]));
        static string Link(JToken url) => "/api/v1/Link?uid=" + System.Web.HttpUtility.ParseQueryString(new Uri((string)url).Query)["uid"];
        Assert.Equal((200, "third"), await SendAsync(null, HttpMethod.Get, Link(data["url"])));
        Assert.Equal((200, "second"), await SendAsync(null, HttpMethod.Get, Link(data["previous"]["url"])));
    }

    /// <summary>
    /// Job 2: a link generated for outside readers opens signed out, again and again: a document's gives its content,
    /// a folder's lists the folder with its document.
    /// </summary>
    [Fact]
    public async Task UnlimitedLinksForReadersOpenSignedOut()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder();
        var id = await UploadAsync(client, folderId, "linked.txt", "linked " + client.Token);
        async Task<string> Generate(long entityId, string type) => (string)Parse(await client.SendAsync(HttpMethod.Get,
            "/api/v1/Link/Generate?id=" + entityId + "&type=" + type + "&lifeTime=Unlimited&accessType=Read"))["uid"];
        var uid = await Generate(id, "Document");

        Assert.Equal((200, "true"), await client.SendAsync(HttpMethod.Get, "/api/v1/Link/CheckRights?uid=" + uid));
        for (var i = 0; i < 2; i++)
        {
            Assert.Equal((200, "linked " + client.Token), await SendAsync(null, HttpMethod.Get, "/api/v1/Link?uid=" + uid));
        }
        var folder = Assert.Single(Parse(await SendAsync(null, HttpMethod.Get, "/api/v1/Link?uid=" + await Generate(folderId, "Directory"))));
        Assert.Equal((folderId, id), ((long)folder["id"], (long)Assert.Single(folder["documents"])["id"]));
    }

    /// <summary>Job 2: a permanent link to a document (the kind an e-mail's inline picture gets) opens again after its first read.</summary>
    [Fact]
    public async Task PermanentLinkOpensAgainAfterItsFirstRead()
    {
        var client = new SignedInClient(_factory);
        var id = await UploadAsync(client, client.CreateFolder(), "inline.txt", "inline " + client.Token);
        var uid = (string)Parse(await client.SendAsync(HttpMethod.Get,
            "/api/v1/Link/Generate?id=" + id + "&type=Document&lifeTime=Permanent&accessType=Read"))["uid"];
        for (var i = 0; i < 2; i++)
        {
            Assert.Equal((200, "inline " + client.Token), await SendAsync(null, HttpMethod.Get, "/api/v1/Link?uid=" + uid));
        }
    }

    /// <summary>
    /// Job 2: the user's links (Link/All) are listed page by page and by entity type, as the query asks.
    /// </summary>
    [Fact]
    public async Task UserLinksAreListedByPageAndType()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder();
        var id = await UploadAsync(client, folderId, "listed.txt", "listed");
        foreach (var (entityId, type) in new[] { (id, "Document"), (folderId, "Directory") })
        {
            Parse(await client.SendAsync(HttpMethod.Get,
                "/api/v1/Link/Generate?id=" + entityId + "&type=" + type + "&lifeTime=Unlimited&accessType=Read"));
        }

        Assert.True(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Link/All")).Count() >= 2);
        Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Link/All?count=1")));
        var folderLink = Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Link/All?type=Directory")));
        Assert.Equal(folderId, (long)folderLink["entityId"]);
    }

    /// <summary>
    /// Job 2: the rights check of a folder's link (GET /api/v1/Link/CheckRights) reads the folder's tree for the caller:
    /// it answers true to the folder's owner and refuses a user who has no right to the folder.
    /// </summary>
    [Fact]
    public async Task FolderLinkRightsCheckPassesForTheOwnerOnly()
    {
        var owner = new SignedInClient(_factory);
        var folderId = owner.CreateFolder();
        var uid = (string)Parse(await owner.SendAsync(HttpMethod.Get,
            "/api/v1/Link/Generate?id=" + folderId + "&type=Directory&lifeTime=Unlimited&accessType=Read"))["uid"];

        Assert.Equal((200, "true"), await owner.SendAsync(HttpMethod.Get, "/api/v1/Link/CheckRights?uid=" + uid));
        Assert.NotEqual(200, (await new SignedInClient(_factory).SendAsync(HttpMethod.Get, "/api/v1/Link/CheckRights?uid=" + uid)).Status);
    }

    /// <summary>
    /// Job 2: a full-rights link to one folder gives no link with its rights to a document of another folder, even to a
    /// user who may read that document.
    /// </summary>
    [Fact]
    public async Task FolderLinkGivesNoLinkToADocumentOutsideTheFolder()
    {
        var owner = new SignedInClient(_factory);
        var reader = new SignedInClient(_factory);
        var id = await UploadAsync(owner, owner.CreateFolder(), "outside.txt", "outside");
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
            "{\"ids\":[" + id + "],\"userIds\":[" + reader.UserId + "],\"type\":0,\"entityType\":2}"));
        var uid = (string)Parse(await owner.SendAsync(HttpMethod.Get,
            "/api/v1/Link/Generate?id=" + owner.CreateFolder() + "&type=Directory&lifeTime=Unlimited&accessType=Full"))["uid"];

        Assert.NotEqual(200, (await reader.SendAsync(HttpMethod.Get,
            "/api/v1/Link/Generate?id=" + id + "&type=Document&lifeTime=Unlimited&accessType=Read&uid=" + uid)).Status);
    }

    /// <summary>Job 2: a link saved for a user with no right to its document is refused and not kept.</summary>
    [Fact]
    public async Task LinkRefusedToAUserWithoutRightsIsNotKept()
    {
        var owner = new SignedInClient(_factory);
        var other = new SignedInClient(_factory);
        var id = await UploadAsync(owner, owner.CreateFolder(), "private.txt", "private");
        var links = _factory.Services.GetRequiredService<ILinkService>();
        var user = _factory.Services.GetRequiredService<IUserService>().Get(other.UserId);
        var uid = Guid.NewGuid().ToString();

        Assert.ThrowsAny<Exception>(() => links.Save(new LinkItem
        {
            EntityId = id, EntityType = EntityTypes.Document, LifeTime = LinkLifeTimeType.GetKeyFive, UserId = other.UserId, Uid = uid
        }, user));
        Assert.Null(links.GetLink(uid));
    }

    /// <summary>
    /// Job 2: a document's link for writers creates a document signed out beside the linked one, but not in another
    /// folder.
    /// </summary>
    [Fact]
    public async Task DocumentLinkCreatesOnlyBesideItsDocument()
    {
        var owner = new SignedInClient(_factory);
        var folderId = owner.CreateFolder();
        var id = await UploadAsync(owner, folderId, "linked.txt", "linked");
        var uid = (string)Parse(await owner.SendAsync(HttpMethod.Get,
            "/api/v1/Link/Generate?id=" + id + "&type=Document&lifeTime=Unlimited&accessType=Write"))["uid"];
        Task<(int, string)> Create(long directoryId) => SendAsync(null, HttpMethod.Post, "/api/v1/Documents/Create",
            new StringContent("{\"directoryId\":" + directoryId + ",\"name\":\"new.txt\",\"uid\":\"" + uid + "\"}", Encoding.UTF8, "application/json"));

        Assert.NotEqual(200, (await Create(new SignedInClient(_factory).CreateFolder())).Item1);
        Parse(await Create(folderId));
    }

    /// <summary>
    /// Job 1: the editor's reference request (POST /api/v1/Documents/reference) with the uid of a folder's link for writers
    /// answers 404, as one with the id of a missing document does, instead of reading the folder's id as a document's.
    /// </summary>
    [Fact]
    public async Task ReferenceByAFolderLinkAnswersNotFound()
    {
        var owner = new SignedInClient(_factory);
        var uid = (string)Parse(await owner.SendAsync(HttpMethod.Get,
            "/api/v1/Link/Generate?id=" + owner.CreateFolder() + "&type=Directory&lifeTime=Unlimited&accessType=Write"))["uid"];

        Assert.Equal(404, (await owner.SendAsync(HttpMethod.Post, "/api/v1/Documents/reference",
            "{\"link\":\"http://localhost/doc?uid=" + uid + "\"}")).Status);
    }
}
