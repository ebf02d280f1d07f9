using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Job 1 through the started program: the document search (GET api/v1/DocumentDirectory/Search) applies its filters to
/// the documents, reads a document's categories and exclusions under the type they are stored with, and reads rights for
/// a member of a group (a role of type User) as for anyone.
/// </summary>
public class DocumentSearchJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public DocumentSearchJobsTests(HostFactory factory) => _factory = factory;

    private static async Task<long[]> FoundAsync(SignedInClient client, string query) =>
        Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Search?" + query))["documents"]["items"]
            .Select(x => (long)x["id"]).ToArray();

    private static async Task<long> MyDocumentsAsync(SignedInClient client) =>
        (long)Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get")).Single(x => (int)x["type"] == 16)["id"];

    /// <summary>
    /// The owner of a registered company, who makes the group Garden staff (api/v2/roles, type User) and adds a user in it
    /// (api/v2/Profile/Add), in the company's administrator role too when asked; answers the owner and the user.
    /// </summary>
    private async Task<(SignedInClient Owner, SignedInClient Member)> AddGroupMemberAsync(bool administrator)
    {
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var group = (long)Parse(await owner.SendAsync(HttpMethod.Post, "/api/v2/roles",
            "{\"name\":\"Garden staff\",\"type\":0,\"customer\":{\"id\":" + customerId + "}}"))["id"];
        var roles = Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/User"))["roles"]
            .Where(x => administrator && (int)x["type"] == 1).Select(x => (long)x["id"]).Append(group)
            .Select(x => (object)new { id = x }).ToArray();
        using var client = _factory.CreateClient();
        var (email, id) = await AddUserAsync(client, owner.Name, customerId, OwnerPassword, roles: roles);
        return (owner, new SignedInClient(_factory, id, email));
    }

    /// <summary>An administrator who is in a group lists his company's documents, not another company's.</summary>
    [Fact]
    public async Task AdministratorInAGroupFindsOnlyHisCompanysDocuments()
    {
        var (other, _) = await RegisterOwnerAsync(_factory);
        await other.UploadAsync(await MyDocumentsAsync(other), "foreign.txt", "foreign");
        var (owner, administrator) = await AddGroupMemberAsync(true);
        var own = await owner.UploadAsync(await MyDocumentsAsync(owner), "own.txt", "own");

        Assert.Equal(new[] { own }, await FoundAsync(administrator, ""));
    }

    /// <summary>A member of a group lists the document shared with him, not another of the owner's.</summary>
    [Fact]
    public async Task GroupMemberFindsTheDocumentSharedWithHim()
    {
        var (owner, member) = await AddGroupMemberAsync(false);
        var root = await MyDocumentsAsync(owner);
        var shared = await owner.UploadAsync(root, "seed-list.txt", "seeds");
        await owner.UploadAsync(root, "diary.txt", "diary");
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
            "{\"ids\":[" + shared + "],\"userIds\":[" + member.UserId + "],\"type\":2,\"entityType\":2}"));

        Assert.Equal(new[] { shared }, await FoundAsync(member, ""));
    }

    /// <summary>Of two documents, the Recent scope lists the read one and a name mask the one it matches.</summary>
    [Fact]
    public async Task RecentScopeAndNameMaskFilterTheDocuments()
    {
        var client = new SignedInClient(_factory);
        var folder = client.CreateFolder();
        var read = await client.UploadAsync(folder, "read.txt", "read");
        var other = await client.UploadAsync(folder, "other.txt", "other");
        Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/Read?id=" + read));

        Assert.Equal(new[] { read }, await FoundAsync(client, "scope=4&customScopes=2048"));
        Assert.Equal(new[] { other }, await FoundAsync(client, "id=" + folder + "&name=oth*"));
    }

    /// <summary>
    /// Of three documents, the category filter lists the one linked through api/v1/Category; once a prohibiting policy
    /// hides that category from the owner, it and the one he excluded leave his search, the third stays.
    /// </summary>
    [Fact]
    public async Task HiddenCategoryAndExclusionLeaveTheSearch()
    {
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var folder = (long)Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory",
            "{\"parentId\":" + await MyDocumentsAsync(owner) + ",\"name\":\"Search\"}"))["id"];
        var secret = await owner.UploadAsync(folder, "secret.txt", "secret");
        var excluded = await owner.UploadAsync(folder, "excluded.txt", "excluded");
        var kept = await owner.UploadAsync(folder, "kept.txt", "kept");
        var category = (long)Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Category", "{\"name\":\"Secret\",\"type\":1}"))["id"];
        Assert.Equal(200, (await owner.SendAsync(HttpMethod.Post, "/api/v1/Category/Assign",
            "{\"categoryId\":" + category + ",\"entityId\":" + secret + ",\"entityType\":2}")).Status);
        Assert.Equal(new[] { secret }, await FoundAsync(owner, "id=" + folder + "&categoryIds=" + category));
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v2/ProhibitingPolicies", "{\"name\":\"Hide secret " + customerId +
            "\",\"customerId\":" + customerId + ",\"prohibitingPolicyRules\":[{\"module\":3,\"actionType\":100004,\"entityType\":1}]," +
            "\"roles\":[],\"users\":[" + owner.UserId + "],\"categories\":[" + category + "]}"));
        Assert.Equal(200, (await owner.SendAsync(HttpMethod.Post, "/api/v1/UserAccessExcludes",
            "{\"entityIds\":[" + excluded + "],\"entityTypes\":2}")).Status);

        Assert.Equal(new[] { kept }, await FoundAsync(owner, "id=" + folder));
    }
}
