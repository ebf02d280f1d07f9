using System.Diagnostics;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// The program as it starts, listening where the shipped settings say it is (SiteUrl of sql/013 and the Urls of
/// appsettings.json: http://localhost:5080), beside the document server stand-in at its DocumentServerUrl
/// (http://localhost:8085, started here when nothing answers there): the converter fetches the files it converts
/// from the program.
/// </summary>
public sealed class SiteHostFactory : HostFactory
{
    private readonly object _sync = new();
    private Process _documentServer;

    public SiteHostFactory()
    {
        UseKestrel(5080);
        // The program sets its cookies for the domain "localhost", which the client's cookie jar refuses for 127.0.0.1.
        ClientOptions.HandleCookies = false;
    }

    public void EnsureDocumentServer()
    {
        lock (_sync)
        {
            if (_documentServer == null && !StandInProcess.Answers("http://localhost:8085/healthcheck"))
            {
                _documentServer = StandInProcess.Start("DocumentServer", "http://localhost:8085", "/healthcheck");
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && _documentServer is { HasExited: false })
        {
            _documentServer.Kill(entireProcessTree: true);
            _documentServer.WaitForExit(10000);
        }
        _documentServer?.Dispose();
        _documentServer = null;
    }
}

/// <summary>Job 1: an uploaded text file is converted by the document server, indexed and found by its content.</summary>
public class ContentSearchJobsTests : IClassFixture<SiteHostFactory>
{
    private readonly SiteHostFactory _factory;

    public ContentSearchJobsTests(SiteHostFactory factory) => _factory = factory;

    /// <summary>
    /// The upload queues the indexing, whose conversion the document server fetches through the program's link; the
    /// text it gives back is indexed, so a search by a word of the content finds the document, and its preview is made
    /// the same way.
    /// </summary>
    [Fact]
    public async Task UploadedTextIsFoundByItsContent()
    {
        _factory.EnsureDocumentServer();
        var client = new SignedInClient(_factory);
        var word = "quartz" + Guid.NewGuid().ToString("N")[..10];
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("A note that mentions " + word + " once."));
        file.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        form.Add(file, "File", "note.txt");
        form.Add(new StringContent(client.CreateFolder().ToString()), "DirectoryId");
        using var http = _factory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Documents/Upload") { Content = form };
        request.Headers.TryAddWithoutValidation("Authorization", client.Token);
        using var response = await http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + body);
        var id = (long)Assert.Single(JArray.Parse(body))["id"];

        JToken found = new JArray();
        JToken document = null;
        for (var i = 0; i < 120 && (!found.Any() || document?["previewFileId"]?.Type is null or JTokenType.Null); i++)
        {
            await Task.Delay(500);
            found = JToken.Parse((await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/Search?field=Content&text=" + word)).Body);
            document = JToken.Parse((await client.SendAsync(HttpMethod.Get, "/api/v1/Documents?id=" + id)).Body);
        }
        Assert.Equal(id, (long)Assert.Single(found)["id"]);
        Assert.NotEqual(JTokenType.Null, document["previewFileId"].Type);
        Assert.Empty(JToken.Parse((await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/Search?field=Content&text=absent" + word)).Body));
    }
}
