using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Job 1 through the started program: the document search (GET api/v1/DocumentDirectory/Search) applies its filters to
/// the documents, and reads a document's categories and exclusions under the type they are stored with.
/// </summary>
public class DocumentSearchJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public DocumentSearchJobsTests(HostFactory factory) => _factory = factory;

    private static async Task<long[]> FoundAsync(SignedInClient client, string query) =>
        Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Search?" + query))["documents"]["items"]
            .Select(x => (long)x["id"]).ToArray();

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
        var root = Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get")).Single(x => (int)x["type"] == 16);
        var folder = (long)Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory",
            "{\"parentId\":" + root["id"] + ",\"name\":\"Search\"}"))["id"];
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
