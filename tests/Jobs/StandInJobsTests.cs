using System.Net.Http.Headers;
using Dapper;
using FileStorage.Core;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services.Impl.Contacts;
using Storage.Server.Services.Impl.Searcher;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

[CollectionDefinition(nameof(StandInJobsTests), DisableParallelization = true)]
public class StandInJobsTestsCollection;

/// <summary>
/// The program's paths through the stand-ins of stubs/: an upload stores its content through the FileStorage stand-in
/// and is read back, the messages it queues reach the 009 handlers over the in-process bus (Bsa.Msa), and a contact
/// saved through the host's ContactService is found in the contacts index of the search stand-in (Bsa.Search).
/// Alone: the indexing handler's buffer of small contact batches is static, so with other hosts running beside this
/// one, their handler threads could take the last page of a reindex into their own in-memory indexes.
/// </summary>
[Collection(nameof(StandInJobsTests))]
public class StandInJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public StandInJobsTests(HostFactory factory) => _factory = factory;

    private async Task<JToken> UploadAsync(SignedInClient client, long folderId, string name, byte[] content)
    {
        using var http = _factory.CreateClient();
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        form.Add(file, "File", name);
        form.Add(new StringContent(folderId.ToString()), "DirectoryId");
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Documents/Upload") { Content = form };
        request.Headers.TryAddWithoutValidation("Authorization", client.Token);
        using var response = await http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + body);
        return Assert.Single(JArray.Parse(body));
    }

    private static async Task<T> PollAsync<T>(Func<System.Data.IDbConnection, T> read, Func<T, bool> done)
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var value = read(connection);
        for (var i = 0; i < 120 && !done(value); i++)
        {
            await Task.Delay(250);
            value = read(connection);
        }
        return value;
    }

    /// <summary>
    /// Job 1 over the file-storage stand-in: the uploaded content lies under the configured FileStorage root in the
    /// default storage's folder, and the download answers the same bytes.
    /// </summary>
    [Fact]
    public async Task UploadedFileIsStoredUnderTheStorageRootAndDownloadedBack()
    {
        var client = new SignedInClient(_factory);
        var content = System.Text.Encoding.UTF8.GetBytes("stored through the stand-in " + client.Token);
        var document = await UploadAsync(client, client.CreateFolder(), "stored.txt", content);
        Assert.Equal(client.UserId, (long)document["ownerId"]);
        Assert.Equal(content.Length, (long)document["size"]);

        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            var row = connection.QuerySingle<(string ExternalId, long StorageId)>(
                @"SELECT ""ExternalId"", ""StorageId"" FROM public.""Files"" WHERE ""Id"" = :id", new { id = (long)document["fileId"] });
            var storage = await _factory.Services.GetRequiredService<IExternalStorageFactory>().GetAsync(row.StorageId);
            var path = storage.GetFullFileName(new PersistStorageRequest { ExternalId = row.ExternalId });
            Assert.StartsWith(_factory.Services.GetRequiredService<FileStorageSettings>().RootDirectory, path);
            Assert.Equal(content, await File.ReadAllBytesAsync(path));
        }

        using var http = _factory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/Documents/Download?id=" + (long)document["id"]);
        request.Headers.TryAddWithoutValidation("Authorization", client.Token);
        using var response = await http.SendAsync(request);
        Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync());
        Assert.Equal(content, await response.Content.ReadAsByteArrayAsync());
    }

    /// <summary>
    /// Job 18: the size recalculation that an upload queues is published on the bus, and the 009 handlers write the
    /// document's size and then its folder's (in KiB) to PostgreSQL.
    /// </summary>
    [Fact]
    public async Task UploadQueuesTheSizeRecalculationThatTheHandlersWrite()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder();
        var document = await UploadAsync(client, folderId, "eight-kib.txt", new byte[8192]);

        var sizes = await PollAsync(
            c => c.QuerySingle<(long? Document, long Folder)>(
                @"SELECT d.""Size"", f.""Size"" FROM public.""Documents"" d JOIN public.""DocumentDirectories"" f ON f.""Id"" = d.""DirectoryId""
                  WHERE d.""Id"" = :id", new { id = (long)document["id"] }),
            s => s.Folder != 0);
        Assert.Equal((8192L, 8L), (sizes.Document, sizes.Folder));
        Assert.Equal(folderId, (long)document["directoryId"]);
    }

    /// <summary>
    /// Search over the stand-in (Bsa.Search): a contact saved through the host's ContactService is indexed in the
    /// in-process contacts index (MemoryContactsIndexingService, as 002's ApiContainerInstaller registers it), a word of
    /// its name finds it there and through ContactService.Search, another word finds nothing.
    /// </summary>
    [Fact]
    public void SavedContactIsFoundThroughTheSearchIndex()
    {
        var suffix = Guid.NewGuid().ToString("N")[..10];
        var word = "Quillon" + suffix;
        var contacts = _factory.Services.GetRequiredService<IContactService>();
        var saved = Assert.Single(contacts.Save([new Contact
        {
            FirstName = word, Surname = "Searchable", FullName = word + " Searchable", Login = word.ToLowerInvariant(),
            ExternalId = "search-" + suffix
        }]));
        Assert.True(saved.Id > 0);

        var index = _factory.Services.GetRequiredService<IContactsIndexingService>();
        Assert.Equal(saved.Id, Assert.Single(index.Search(word.ToLowerInvariant())));
        Assert.Equal(saved.Id, Assert.Single(index.Search("searchable " + word[..9])));
        Assert.Empty(index.Search("Nomatch" + suffix));
        Assert.Equal(saved.Id, Assert.Single(contacts.Search(new ContactSearchRequest { Query = word })).Id);
    }

    /// <summary>
    /// The contact reindex: ReindexController publishes the message, ReindexContactMessageHandler empties the index
    /// and pages through ContactRepository.GetAll into the indexing handler, so a contact renamed in the database
    /// alone is found under its new name, and no longer under the old one.
    /// </summary>
    [Fact]
    public async Task ContactReindexReadsTheContactsOfTheDatabase()
    {
        var index = _factory.Services.GetRequiredService<IContactsIndexingService>();
        _factory.Services.GetRequiredService<IContactService>();
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var (before, after) = ("Reindexed" + Guid.NewGuid().ToString("N")[..10], "Renamed" + Guid.NewGuid().ToString("N")[..10]);
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var id = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""Contacts"" (""FullName"", ""FirstName"", ""Login"", ""Type"", ""State"", ""Uid"")
              VALUES (:before, :before, :before, 0, :state, :uid) RETURNING ""Id""",
            new { before, state = ContactStateConstants.Active, uid = Guid.NewGuid() });

        Assert.Equal(200, (await admin.SendAsync(HttpMethod.Get, "/api/v1/Reindex/Contact")).Status);
        Assert.Equal(id, Assert.Single(await PollAsync(_ => index.Search(before), ids => ids.Count > 0)));

        connection.Execute(@"UPDATE public.""Contacts"" SET ""FullName"" = :after, ""FirstName"" = :after, ""Login"" = :after WHERE ""Id"" = :id", new { after, id });
        Assert.Empty(index.Search(after));
        Assert.Equal(200, (await admin.SendAsync(HttpMethod.Get, "/api/v1/Reindex/Contact")).Status);
        Assert.Equal(id, Assert.Single(await PollAsync(_ => index.Search(after), ids => ids.Count > 0)));
        Assert.Empty(index.Search(before));
    }
}
