using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>Jobs 1 and 2 on a shared document: the editor configuration of each right, and "Shared with me".</summary>
public class DocumentRightsJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public DocumentRightsJobsTests(HostFactory factory) => _factory = factory;

    private static JToken Parse((int Status, string Body) response)
    {
        Assert.True(response.Status == 200, response.Status + " " + response.Body);
        return JToken.Parse(response.Body);
    }

    private async Task<long> UploadSharedAsync(SignedInClient owner, params (SignedInClient User, int Type)[] shares)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(Encoding.UTF8.GetBytes("text of " + owner.Name));
        file.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        form.Add(file, "File", "note.txt");
        form.Add(new StringContent(owner.CreateFolder().ToString()), "DirectoryId");
        using var http = _factory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Documents/Upload") { Content = form };
        request.Headers.TryAddWithoutValidation("Authorization", owner.Token);
        using var response = await http.SendAsync(request);
        var id = (long)Assert.Single(Parse(((int)response.StatusCode, await response.Content.ReadAsStringAsync())))["id"];
        foreach (var (user, type) in shares)
        {
            Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
                "{\"ids\":[" + id + "],\"userIds\":[" + user.UserId + "],\"type\":" + type + ",\"entityType\":2}"));
        }
        return id;
    }

    /// <summary>The owner (Full) and a writer open the editor in edit mode, the owner with editing allowed; a commenter views.</summary>
    [Fact]
    public async Task OwnerAndWriterOpenTheEditorInEditModeACommenterViews()
    {
        var owner = new SignedInClient(_factory);
        var writer = new SignedInClient(_factory);
        var commenter = new SignedInClient(_factory);
        var id = await UploadSharedAsync(owner, (writer, 4), (commenter, 1));
        async Task<JToken> Payload(SignedInClient user) =>
            Parse(await user.SendAsync(HttpMethod.Get, "/api/v1/Documents/EditRights?id=" + id))["link"]["payload"];

        var own = await Payload(owner);
        Assert.Equal(("edit", true), ((string)own["editorConfig"]["mode"], (bool)own["document"]["permissions"]["edit"]));
        Assert.Equal("edit", (string)(await Payload(writer))["editorConfig"]["mode"]);
        Assert.Equal("view", (string)(await Payload(commenter))["editorConfig"]["mode"]);
    }

    /// <summary>A document shared with a user is listed in his "Shared with me" folder.</summary>
    [Fact]
    public async Task SharedWithMeListsADocumentSharedWithTheUser()
    {
        var owner = new SignedInClient(_factory);
        var reader = new SignedInClient(_factory);
        var id = await UploadSharedAsync(owner, (reader, 0));
        var roots = Parse(await reader.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get"));
        var sharedId = (long)roots.Single(x => (int)x["type"] == 8)["id"];

        var shared = Assert.Single(Parse(await reader.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?id=" + sharedId)));
        Assert.Equal(new[] { id }, shared["documents"].Select(x => (long)x["id"]).ToArray());
    }
}
