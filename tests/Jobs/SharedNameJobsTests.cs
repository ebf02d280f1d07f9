using System.Net.Http.Headers;
using System.Text;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Jobs whose writer and reader named one thing differently, through the started program: a calendar shared for
/// reading, a task's subtasks, the history of a document, a favourite and a read mark, the contact search.
/// </summary>
public class SharedNameJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public SharedNameJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>Job 4: a calendar shared for reading (Read, 0) is listed for the reader; one not shared is not.</summary>
    [Fact]
    public async Task CalendarSharedForReadingIsListedForTheReader()
    {
        var owner = new SignedInClient(_factory);
        var reader = new SignedInClient(_factory);
        async Task<long> Calendar(string name) =>
            (long)Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Calendars/Save", "{\"name\":\"" + name + "\",\"type\":1}"))["id"];
        var shared = await Calendar("Team");
        var kept = await Calendar("Private");
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
            "{\"ids\":[" + shared + "],\"userIds\":[" + reader.UserId + "],\"type\":0,\"entityType\":14}"));

        var listed = Parse(await reader.SendAsync(HttpMethod.Get, "/api/v1/Calendars"));
        Assert.Equal(0, (int)Assert.Single(listed, x => (long)x["id"] == shared)["accessType"]);
        Assert.DoesNotContain(listed, x => (long)x["id"] == kept);
    }

    /// <summary>Job 8: a task lists its two subtasks (stored Active), and its copy carries them.</summary>
    [Fact]
    public async Task TaskListsItsSubtasksAndItsCopyCarriesThem()
    {
        var client = new SignedInClient(_factory);
        var project = (long)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Project",
            "{\"name\":\"Subtasks " + client.Name + "\",\"taskStatuses\":[{\"name\":\"Open\",\"type\":2,\"order\":1}]}"))["id"];
        var sprint = (long)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Project/SaveSprint", "{\"name\":\"S\",\"projectId\":" + project + "}"))["id"];
        async Task<long> NewTask(string title, string parent = "null") => (long)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask",
            "{\"title\":\"" + title + "\",\"projectId\":" + project + ",\"sprintId\":" + sprint + ",\"parentId\":" + parent + "}"))["id"];
        async Task<string[]> SubTasks(long id)
        {
            var task = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/ProjectTask?id=" + id));
            Assert.True((bool)task["hasChildren"]);
            return task["subTasks"].Select(x => (string)x["title"]).Order().ToArray();
        }
        var parent = await NewTask("Bake");
        await NewTask("Knead", parent.ToString());
        await NewTask("Proof", parent.ToString());

        Assert.Equal(new[] { "Knead", "Proof" }, await SubTasks(parent));
        Assert.Equal(200, (await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Copy",
            "{\"ids\":[" + parent + "],\"toProjectId\":" + project + ",\"toSprintId\":" + sprint + ",\"title\":\"Copied\"}")).Status);
        var tasks = JArray.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Items", "{\"projectIds\":[" + project + "]}")).Body);
        Assert.Equal(new[] { "Knead", "Proof" }, await SubTasks((long)Assert.Single(tasks, x => (string)x["title"] == "Copied")["id"]));
    }

    /// <summary>Job 1: a document's history lists its upload, rename and move; its first folder's history the upload.</summary>
    [Fact]
    public async Task DocumentHistoryListsTheUploadRenameAndMove()
    {
        var client = new SignedInClient(_factory);
        var folder = client.CreateFolder();
        var target = (long)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory",
            "{\"parentId\":" + folder + ",\"name\":\"archive\"}"))["id"];
        var id = await client.UploadAsync(folder, "draft.txt", "draft");
        Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/Rename?id=" + id + "&name=final.txt"));
        Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Documents/Move", "{\"ids\":[" + id + "],\"toDirectoryId\":" + target + "}"));

        // The actions are written by the user-action queue, after the answers.
        async Task<int[]> History(string url)
        {
            var types = Array.Empty<int>();
            for (var i = 0; i < 40 && types.Length < 3; i++, await Task.Delay(250))
            {
                types = Parse(await client.SendAsync(HttpMethod.Get, url + "&count=20&offset=0"))["items"].Select(x => (int)x["type"]).Order().ToArray();
            }
            return types;
        }
        Assert.Equal(new[] { 123, 189, 199 }, await History("/api/v1/Documents/History?id=" + id)); // UploadFile, RenameDocument, MoveDocument
        Assert.Contains(123, await History("/api/v1/DocumentDirectory/History?id=" + folder));
    }

    /// <summary>Job 1: a document's history is paged by count and offset, while the total counts every action.</summary>
    [Fact]
    public async Task DocumentHistoryIsPagedByCountAndOffset()
    {
        var client = new SignedInClient(_factory);
        var id = await client.UploadAsync(client.CreateFolder(), "draft.txt", "draft");
        Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/Rename?id=" + id + "&name=final.txt"));

        // The actions are written by the user-action queue, after the answers.
        JToken page = null;
        for (var i = 0; i < 40 && (int?)page?["totalCount"] != 2; i++, await Task.Delay(250))
        {
            page = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/History?id=" + id + "&count=1&offset=1"));
        }
        Assert.Equal(2, (int)page["totalCount"]);
        Assert.Single(page["items"]);
    }

    /// <summary>Job 1: a document marked favourite and read shows both marks, and is found in the Favourites scope (another is not).</summary>
    [Fact]
    public async Task FavouriteAndReadMarksShowOnTheDocumentAndInFavourites()
    {
        var client = new SignedInClient(_factory);
        var folder = client.CreateFolder();
        var id = await client.UploadAsync(folder, "liked.txt", "liked");
        await client.UploadAsync(folder, "other.txt", "other");
        Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/Favorite?id=" + id + "&status=1"));
        Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Documents/Read?id=" + id));

        var document = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Documents?id=" + id));
        Assert.True((bool)document["isFavorite"]);
        Assert.True((bool)document["isRead"]);
        var favourites = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Search?scope=4&customScopes=512"));
        Assert.Equal(new[] { id }, favourites["documents"]["items"].Select(x => (long)x["id"]).ToArray());
    }

    /// <summary>Job 9: a user that the owner of a registered company adds is found by the contact search under his surname.</summary>
    [Fact]
    public async Task AddedUserIsFoundByTheContactSearch()
    {
        using var http = _factory.CreateClient();
        var (owner, _, customerId) = await RegisterCompanyAsync(http);
        var surname = "Digger" + Guid.NewGuid().ToString("N")[..8];
        await AddUserAsync(http, owner, customerId, "Mel-pass12", surname);

        var found = Parse(await SendBasicAsync(http, HttpMethod.Get, "/api/v2/Search/SearchContacts?query=" + surname, owner));
        Assert.Equal(surname + " Mel", (string)Assert.Single(found)["FullName"]);
    }
}
