using System.Net.Http.Headers;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Storage.Server.Dal;
using Storage.Server.Services.CustomViews;
using Storage.Server.Services.Users;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Jobs 10, 11 and 12 through the started program, signed in as the owner of a registered company: the names that a
/// caller and its callee gave one thing differently (access policy members, quota relations of folders, an e-mail
/// attachment's link, a custom view's privacy, a document in an events subscription).
/// </summary>
public class OrganisationNamesJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public OrganisationNamesJobsTests(HostFactory factory) => _factory = factory;

    private static string Json(object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value);

    private static long Scalar(string sql, object args)
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        return connection.ExecuteScalar<long>(sql, args);
    }

    private static long RoleId(int customerId, int type) =>
        Scalar(@"SELECT ""Id"" FROM public.""Roles"" WHERE ""CustomerId"" = :customerId AND ""Type"" = :type", new { customerId, type });

    /// <summary>A new folder in the owner's My documents.</summary>
    private static async Task<long> FolderAsync(SignedInClient owner, string name)
    {
        var root = Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get")).Single(x => (int)x["type"] == 16);
        return (long)Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory",
            Json(new { parentId = (long)root["id"], name })))["id"];
    }

    /// <summary>Job 10: an access policy's role member is replaced by the one a PATCH sends (the service replaced Folder members).</summary>
    [Fact]
    public async Task AccessPolicyUpdateReplacesItsRoleMember()
    {
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var (admins, everyone) = (RoleId(customerId, 1), RoleId(customerId, 4));
        var policy = Parse(await owner.SendAsync(HttpMethod.Post, "/api/v2/AccessPolicies",
            Json(new { name = "Office", customerId, roles = new[] { admins }, users = new[] { owner.UserId } })));

        Parse(await owner.SendAsync(HttpMethod.Patch, "/api/v2/AccessPolicies/" + (long)policy["id"],
            Json(new { name = "Office", customerId, roles = new[] { everyone } })));

        var members = Parse(await owner.SendAsync(HttpMethod.Get, $"/api/v2/AccessPolicies/{(long)policy["id"]}/members"));
        Assert.Equal(new[] { everyone }, members.Where(x => (int)x["entityType"] == 34).Select(x => (long)x["entityId"]));
        Assert.Equal(new[] { owner.UserId }, members.Where(x => (int)x["entityType"] == 5).Select(x => (long)x["entityId"]));
    }

    /// <summary>
    /// Job 10: an access policy made with a role and no users (users sent as null) is answered with its role member (the
    /// null list was counted after the policy was stored, and the call failed with 500).
    /// </summary>
    [Fact]
    public async Task AccessPolicyWithARoleAndNullUsersIsMade()
    {
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var admins = RoleId(customerId, 1);
        var policy = Parse(await owner.SendAsync(HttpMethod.Post, "/api/v2/AccessPolicies",
            Json(new { name = "Office", customerId, roles = new[] { admins }, users = (long[])null })));

        var members = Parse(await owner.SendAsync(HttpMethod.Get, $"/api/v2/AccessPolicies/{(long)policy["id"]}/members"));
        Assert.Equal(admins, (long)Assert.Single(members)["entityId"]);
    }

    /// <summary>Job 12: a folder given a quota is listed with its name and owner (the list joined folders as documents).</summary>
    [Fact]
    public async Task FolderQuotaRelationIsListedWithNameAndOwner()
    {
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var folderId = await FolderAsync(owner, "Reports");
        var quotaId = Scalar(@"SELECT ""Id"" FROM public.""UserQuotas"" WHERE ""CustomerId"" = :customerId AND ""IsDefault"" LIMIT 1", new { customerId });
        Assert.Equal(200, (await owner.SendAsync(HttpMethod.Post, "/api/v1/QuotaRelations",
            Json(new { quotaId, entityType = 3, url = "http://localhost/docs/" + folderId, customerId }))).Status);

        var list = Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/QuotaRelations/list",
            Json(new { customerId, offset = 0, count = 10, query = "Reports" })));
        var folder = Assert.Single(list["items"]);
        Assert.Equal((folderId, "Reports"), ((long)folder["entity"]["id"], (string)folder["entity"]["name"]));
        Assert.Equal(owner.UserId, (long)folder["owner"]["id"]);
    }

    /// <summary>
    /// Job 11: GetRights of an e-mail attachment answers its link and name to its owner and 406 to another user (the link
    /// service knew the attachment under another name and failed).
    /// </summary>
    [Fact]
    public async Task EmailAttachmentRightsAreAnsweredToItsOwner()
    {
        var (owner, _) = await RegisterOwnerAsync(_factory);
        var id = Scalar(@"INSERT INTO public.""EmailAttachments"" (""MessageId"", ""OwnerId"", ""FileName"", ""MimeType"", ""Size"")
                          VALUES (0, :owner, 'minutes.txt', 'text/plain', 7) RETURNING ""Id""", new { owner = owner.UserId });

        var rights = Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/EmailAttachment/GetRights?id=" + id));
        Assert.Equal((id, "minutes.txt"), ((long)rights["document"]["id"], (string)rights["document"]["name"]));
        Assert.Equal(33, (int)rights["linkItem"]["entityType"]);
        Assert.NotEmpty((string)rights["link"]["uid"]);

        Assert.Equal(406, (await new SignedInClient(_factory).SendAsync(HttpMethod.Get, "/api/v1/EmailAttachment/GetRights?id=" + id)).Status);
    }

    /// <summary>Job 11: a custom view saved as private stays private: another user's list of the folder's views leaves it out.</summary>
    [Fact]
    public async Task PrivateCustomViewIsNotListedToAnotherUser()
    {
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var folderId = await FolderAsync(owner, "Plans");
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
            Json(new { ids = new[] { folderId }, roleIds = new[] { RoleId(customerId, 1) }, type = 0, entityType = 3 })));
        var view = Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/CustomViews",
            Json(new { name = "Mine", entityType = 3, entityId = folderId, isPrivate = true, order = 1, value = new { columns = new[] { "name" } } })));

        var listed = Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/CustomViews/ShortItems?type=3&entityIds=" + folderId));
        Assert.True((bool)Assert.Single(listed)["isPrivate"]);
        var other = Parse(await new SignedInClient(_factory).SendAsync(HttpMethod.Post, "/api/v1/CustomViews/ShortItems?type=3&entityIds=" + folderId));
        Assert.DoesNotContain(other, x => (long)x["id"] == (long)view["id"]);
    }

    /// <summary>
    /// Job 11: a view saved at the place of the first of two views in a row moves both of them one down: the folder's
    /// views are listed at 1, 2 and 3, not with the view at 1 moved onto the one at 2.
    /// </summary>
    [Fact]
    public async Task NewCustomViewMovesTheViewsAfterItsPlaceDown()
    {
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var folderId = await FolderAsync(owner, "Plans");
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
            Json(new { ids = new[] { folderId }, roleIds = new[] { RoleId(customerId, 1) }, type = 0, entityType = 3 })));
        foreach (var (name, order) in new[] { ("First", 1), ("Second", 2), ("New", 1) })
        {
            Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/CustomViews",
                Json(new { name, entityType = 3, entityId = folderId, isPrivate = true, order, value = new { columns = new[] { "name" } } })));
        }

        var listed = Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/CustomViews/ShortItems?type=3&entityIds=" + folderId));
        Assert.Equal(new[] { "New", "First", "Second" }, listed.OrderBy(x => (long)x["order"]).Select(x => (string)x["name"]));
        Assert.Equal(new long[] { 1, 2, 3 }, listed.Select(x => (long)x["order"]).Order());
    }

    /// <summary>Job 11: removing all views of a folder asks for the right to delete it: a reader is refused, the owner is not.</summary>
    [Fact]
    public async Task OnlyAUserWhoMayDeleteTheFolderRemovesAllItsViews()
    {
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var folderId = await FolderAsync(owner, "Plans");
        using var http = _factory.CreateClient();
        var (_, readerId) = await AddUserAsync(http, owner.Name, customerId, OwnerPassword);
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share", Json(new { ids = new[] { folderId }, roleIds = new[] { RoleId(customerId, 1) }, type = 8, entityType = 3 })));
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share", Json(new { ids = new[] { folderId }, userIds = new[] { readerId }, type = 0, entityType = 3 })));
        var view = (long)Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/CustomViews",
            Json(new { name = "Mine", entityType = 3, entityId = folderId, isPrivate = true, order = 1, value = new { columns = new[] { "name" } } })))["id"];
        var (views, users) = (_factory.Services.GetRequiredService<ICustomViewService>(), _factory.Services.GetRequiredService<IUserService>());
        async Task<bool> Listed() => Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/CustomViews/ShortItems?type=3&entityIds=" + folderId)).Any(x => (long)x["id"] == view);

        Assert.Throws<Storage.Server.Common.Exceptions.ApiException>(() => views.RemoveByEntity(folderId, Storage.Server.Contracts.EntityTypes.Directory, users.Get(readerId)));
        Assert.True(await Listed());
        views.RemoveByEntity(folderId, Storage.Server.Contracts.EntityTypes.Directory, users.Get(owner.UserId));
        Assert.False(await Listed());
    }

    /// <summary>Job 11: a document sent in an events subscription is kept and listed with its name (it was refused).</summary>
    [Fact]
    public async Task DocumentIsKeptInAnEventsSubscription()
    {
        var (owner, _) = await RegisterOwnerAsync(_factory);
        var folderId = await FolderAsync(owner, "Minutes");
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent("minutes"u8.ToArray());
        file.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        form.Add(file, "File", "minutes.txt");
        form.Add(new StringContent(folderId.ToString()), "DirectoryId");
        using var http = _factory.CreateClient();
        using var upload = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Documents/Upload") { Content = form };
        upload.Headers.TryAddWithoutValidation("Authorization", owner.Token);
        using var uploaded = await http.SendAsync(upload);
        var documentId = (long)Assert.Single(Parse(((int)uploaded.StatusCode, await uploaded.Content.ReadAsStringAsync())))["id"];

        var subscriptionId = (long)Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/EntitiesEventsSubscriptions"))[0]["id"];
        var saved = Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/EntitiesEventsSubscriptions",
            Json(new { id = subscriptionId, isEnabled = true, notificationChannels = 1, subscribedEntities = new[] { new { entityId = documentId, entityType = 2 } } })));
        Assert.Empty(saved["rejectedEntities"]);
        var entity = Assert.Single(saved["subscribedEntities"]);
        Assert.Equal((documentId, 2), ((long)entity["entityId"], (int)entity["entityType"]));

        var listed = Assert.Single(Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/EntitiesEventsSubscriptions/Entities")));
        Assert.Equal(("minutes.txt", true), ((string)listed["name"], (bool)listed["isAvailable"]));
    }
}
