/*
 * Exercises the project routes of the started program as signed-in users: creating projects,
 * sprints and tasks, then checking lists, task keys, copies with their comments, sprint deletion,
 * access refusals, comment mail, saved filter sharing and GitLab push deliveries. Each test makes
 * fresh users through SignedInClient and puts the user's name into project names. Bodies are
 * assembled as JSON strings, and ids from one response feed the next request. The mail test shares
 * a registered customer with a second user and polls the outgoing mail table with Dapper, because
 * the message is queued after the comment request returns.
 */
using System.Text;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Storage.Server.Common;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Storage.Server.Tests.Jobs;
using Xunit;

namespace Storage.Server.Tests.Projects;

/// <summary>
/// Job 8 through the started program: a project that ProjectService creates (state Current) is found by the
/// project list, which keeps Opened projects when the caller names no states.
/// </summary>
public sealed class ProjectListTests : IClassFixture<HostFactory>
{
    /// <summary>
    /// The shared host from the class fixture; every client below talks to the same running
    /// program.
    /// </summary>
    private readonly HostFactory _factory;

    public ProjectListTests(HostFactory factory) => _factory = factory;

    [Fact]
    public async Task CreatedProjectIsInTheCreatorsProjectList()
    {
        var client = new SignedInClient(_factory);
        // The create route answers the new project as JSON whose id is used by the list checks
        // below.
        var created = await client.SendAsync(HttpMethod.Post, "/api/v1/Project", "{\"name\":\"List " + client.Name + "\"}");
        Assert.True(created.Status == 200, created.Status + " " + created.Body);
        var id = (long)JToken.Parse(created.Body)["id"];

        var list = await client.SendAsync(HttpMethod.Get, "/api/v1/Project/Items");
        Assert.True(list.Status == 200, list.Status + " " + list.Body);
        Assert.Contains(JArray.Parse(list.Body), x => (long)x["id"] == id);

        // The filtered form without states applies the default states (Opened, Planned, Closed); projects only.
        var filtered = await client.SendAsync(HttpMethod.Post, "/api/v1/Project/Items", "{\"returnDataType\":1}");
        Assert.True(filtered.Status == 200, filtered.Status + " " + filtered.Body);
        // With returnDataType 1 the answer is an object, and projects are read from its projects
        // array instead of a top-level array.
        Assert.Contains(JObject.Parse(filtered.Body)["projects"]!, x => (long)x["id"] == id);
    }

    /// <summary>A user without rights to another user's project can not archive it: it stays in its owner's list.</summary>
    [Fact]
    public async Task ProjectIsNotArchivedByAUserWithoutRights()
    {
        var owner = new SignedInClient(_factory);
        var other = new SignedInClient(_factory);
        var id = (long)JToken.Parse((await owner.SendAsync(HttpMethod.Post, "/api/v1/Project", "{\"name\":\"Kept " + owner.Name + "\"}")).Body)["id"];

        // The other user gets 404, not a forbidden status, for a project he has no rights to; the
        // owner's list below shows the state did not change.
        Assert.Equal(404, (await other.SendAsync(HttpMethod.Put, "/api/v1/Project/ChangeState?id=" + id + "&state=Archived")).Status);
        Assert.Contains(JArray.Parse((await owner.SendAsync(HttpMethod.Get, "/api/v1/Project/Items")).Body), x => (long)x["id"] == id);
    }

    /// <summary>The tasks of a new project are numbered from 1 on its key (sql/021: its task counter starts at 0).</summary>
    [Fact]
    public async Task TasksOfANewProjectGetNumberedKeys()
    {
        var client = new SignedInClient(_factory);
        // The project is created with one status of type 2, and its response carries the key that
        // task keys are built from.
        var project = JToken.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/Project", "{\"name\":\"Keys " + client.Name + "\",\"taskStatuses\":[{\"name\":\"Open\",\"type\":2,\"order\":1}]}")).Body);
        var sprint = JToken.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/Project/SaveSprint",
            "{\"name\":\"S1\",\"projectId\":" + (long)project["id"] + "}")).Body);
        var keys = new List<string>();
        for (var i = 0; i < 2; i++)
        {
            var task = await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask",
                "{\"title\":\"Task\",\"projectId\":" + (long)project["id"] + ",\"sprintId\":" + (long)sprint["id"] + "}");
            Assert.True(task.Status == 200, task.Status + " " + task.Body);
            keys.Add((string)JToken.Parse(task.Body)["key"]);
        }
        // The JValue key is joined by its text, so a project key K yields K-1 then K-2 for the two
        // tasks.
        Assert.Equal(new[] { project["key"] + "-1", project["key"] + "-2" }, keys);
    }

    /// <summary>
    /// A project's task list answers its tasks; a task copied into it brings its comment along
    /// (ProjectTaskActivityRepository.GetByRequest); a sprint deleted twice (marked, then removed) takes its task along.
    /// </summary>
    [Fact]
    public async Task TasksAreListedCopiedWithCommentsAndGoWithTheirSprint()
    {
        var client = new SignedInClient(_factory);
        var project = (long)JToken.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/Project", "{\"name\":\"Copy " + client.Name + "\",\"taskStatuses\":[{\"name\":\"Open\",\"type\":2,\"order\":1}]}")).Body)["id"];
        // Local helpers reuse the one project: Sprint and NewTask return new ids, and Tasks lists
        // every task of the project through the filtered route.
        async Task<long> Sprint() => (long)JToken.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/Project/SaveSprint", "{\"name\":\"S\",\"projectId\":" + project + "}")).Body)["id"];
        async Task<long> NewTask(long sprint) => (long)JToken.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask", "{\"title\":\"Task\",\"projectId\":" + project + ",\"sprintId\":" + sprint + "}")).Body)["id"];
        async Task<JArray> Tasks() => JArray.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Items", "{\"projectIds\":[" + project + "]}")).Body);
        var kept = await Sprint();
        var task = await NewTask(kept);
        // Adds a comment (activity type 1) to the original task, the thing the copy must carry
        // along.
        Assert.Equal(200, (await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Activity", "{\"taskId\":" + task + ",\"projectId\":" + project + ",\"type\":1,\"description\":\"Note\"}")).Status);

        // Copies into the same project and sprint under a new title, which is how the copy is
        // picked out from the listing next.
        var copy = await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Copy", "{\"ids\":[" + task + "],\"toProjectId\":" + project + ",\"toSprintId\":" + kept + ",\"title\":\"Copied\"}");
        Assert.True(copy.Status == 200, copy.Status + " " + copy.Body);
        var copied = (long)Assert.Single(await Tasks(), x => (string)x["title"] == "Copied")["id"];
        var activities = await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Activities", "{\"taskId\":" + copied + "}");
        Assert.Contains(JArray.Parse(activities.Body), x => (int)x["type"] == 1 && (string)x["description"] == "Note");

        var deleted = await Sprint();
        var gone = await NewTask(deleted);
        Assert.Contains(await Tasks(), x => (long)x["id"] == gone);
        // Each of the two deletes must answer 200; the first marks the sprint and the second
        // removes it.
        for (var i = 0; i < 2; i++)
            Assert.Equal(200, (await client.SendAsync(HttpMethod.Delete, "/api/v1/Project/Sprint?id=" + deleted)).Status);
        // Ids are sorted ascending, so the expected order holds because the original task was
        // created before its copy and got the smaller id.
        Assert.Equal(new[] { task, copied }, (await Tasks()).Select(x => (long)x["id"]).Order());
    }

    /// <summary>A comment of a task copied into a sprint of another project belongs to that project, as the copy does.</summary>
    [Fact]
    public async Task CommentOfATaskCopiedToAnotherProjectBelongsToThatProject()
    {
        var client = new SignedInClient(_factory);
        async Task<(long Project, long Sprint)> ProjectWithSprint(string name)
        {
            // Each call makes a project with one status and a sprint in it, returning both ids.
            var project = (long)JToken.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/Project", "{\"name\":\"" + name + " " + client.Name + "\",\"taskStatuses\":[{\"name\":\"Open\",\"type\":2,\"order\":1}]}")).Body)["id"];
            return (project, (long)JToken.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/Project/SaveSprint", "{\"name\":\"S\",\"projectId\":" + project + "}")).Body)["id"]);
        }
        var (from, fromSprint) = await ProjectWithSprint("From");
        var (to, toSprint) = await ProjectWithSprint("To");
        var task = (long)JToken.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask", "{\"title\":\"Task\",\"projectId\":" + from + ",\"sprintId\":" + fromSprint + "}")).Body)["id"];
        Assert.Equal(200, (await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Activity", "{\"taskId\":" + task + ",\"projectId\":" + from + ",\"type\":1,\"description\":\"Note\"}")).Status);

        // No title is given, so the copy is found as the only task of the target project rather
        // than by name.
        var copy = await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Copy", "{\"ids\":[" + task + "],\"toProjectId\":" + to + ",\"toSprintId\":" + toSprint + "}");
        Assert.True(copy.Status == 200, copy.Status + " " + copy.Body);
        var copied = (long)Assert.Single(JArray.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Items", "{\"projectIds\":[" + to + "]}")).Body))["id"];
        var activities = JArray.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Activities", "{\"taskId\":" + copied + "}")).Body);
        // The copied comment must report the target project's id, not the source's.
        Assert.Equal(to, (long)Assert.Single(activities, x => (int)x["type"] == 1 && (string)x["description"] == "Note")["projectId"]);
    }

    /// <summary>
    /// With the company's notification mailbox and the comment template set, the mail of a comment on a task that has an
    /// attachment carries the comment to the performer, and the attachment's name (the newest attachment's link took
    /// the comment's place).
    /// </summary>
    [Fact]
    public async Task CommentMailOfATaskWithAnAttachmentKeepsTheComment()
    {
        // Registers a fresh customer with its owner; the performer is then added to the same
        // customer, so both share the mail settings saved next.
        var (owner, customerId) = await SignedInClient.RegisterOwnerAsync(_factory);
        using var http = _factory.CreateClient();
        var (_, performer) = await SignedInClient.AddUserAsync(http, owner.Name, customerId, "Mel-pass12");
        // Saves customer settings of type 6 holding the SMTP mailbox that notifications are sent
        // from.
        Assert.Equal(200, (await owner.SendAsync(HttpMethod.Post, "/api/v2/Customer/settings", "{\"customerId\":" + customerId +
            ",\"type\":6,\"settings\":{\"smtp\":{\"email\":{\"id\":1},\"emailAddress\":\"notify@storage.local\",\"smtpServer\":\"127.0.0.1\",\"smtpPort\":25}}}")).Status);
        // The templates are added to the host's own settings service, so the running program
        // renders the comment mail with them.
        var templates = _factory.Services.GetRequiredService<IMessageSettingsService>();
        templates.Add("Notification.ProjectAddComment.Subject", "{{name}}", string.Empty);
        // The HTML body places the comment text and the attachment name in separate paragraphs,
        // which the assertions at the end look for.
        templates.Add("Notification.ProjectAddComment.Html", "<p>{{value}}</p><p>{{attachment}}</p>", string.Empty);
        var project = (long)JToken.Parse((await owner.SendAsync(HttpMethod.Post, "/api/v1/Project", "{\"name\":\"Mail\",\"taskStatuses\":[{\"name\":\"Open\",\"type\":2,\"order\":1}]}")).Body)["id"];
        var sprint = (long)JToken.Parse((await owner.SendAsync(HttpMethod.Post, "/api/v1/Project/SaveSprint", "{\"name\":\"S\",\"projectId\":" + project + "}")).Body)["id"];
        var task = (long)JToken.Parse((await owner.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask",
            "{\"title\":\"Beds\",\"projectId\":" + project + ",\"sprintId\":" + sprint + ",\"performers\":[" + performer + "]}")).Body)["id"];
        // UploadAsync gives a document id; the file id the attachment link needs is read from the
        // document route.
        var document = await owner.UploadAsync(owner.CreateFolder(), "plan.txt", "beds");
        var fileId = (long)JToken.Parse((await owner.SendAsync(HttpMethod.Get, "/api/v1/Documents?id=" + document)).Body)["fileId"];
        Assert.Equal(200, (await owner.SendAsync(HttpMethod.Put, "/api/v1/Project/LinkAttachment?name=plan.txt&entityId=" + task + "&fileId=" + fileId)).Status);

        Assert.Equal(200, (await owner.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Activity",
            "{\"taskId\":" + task + ",\"projectId\":" + project + ",\"type\":1,\"description\":\"Water the beds at dawn\"}")).Status);
        string mail = null;
        // Polls up to 120 times with a 250 ms wait before each query, about 30 seconds, until a
        // queued message exists for this customer.
        for (var i = 0; i < 120 && mail == null; i++)
        {
            await Task.Delay(250);
            using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
            mail = connection.ExecuteScalar<string>(@"SELECT ""Message"" FROM public.""EmailMessageSendItems"" WHERE ""CustomerId"" = :customerId", new { customerId });
        }
        // The stored message is raw MIME text, so MimeKit parses it and its HTML part is checked.
        var html = MimeKit.MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mail))).HtmlBody;
        Assert.Contains("<p>Water the beds at dawn</p>", html);
        Assert.Contains("<p>plan.txt</p>", html);
    }

    /// <summary>
    /// A user who may edit a shared saved filter of a project shared with him for writing, but does not own it, can not
    /// make it private: the filter stays shared and he still reads it.
    /// </summary>
    [Fact]
    public async Task SharedSavedFilterStaysSharedWhenAnEditorAsksForPrivate()
    {
        var owner = new SignedInClient(_factory);
        var editor = new SignedInClient(_factory);
        var project = (long)SignedInClient.Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Project", "{\"name\":\"Filter " + owner.Name + "\"}"))["id"];
        SignedInClient.Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share",
            "{\"ids\":[" + project + "],\"userIds\":[" + editor.UserId + "],\"type\":4,\"entityType\":38}"));
        // Builds the filter body with the given visibility; the owner creates it with 1 and the
        // editor later asks for 0.
        string Body(int visibility) => "{\"name\":\"Mine\",\"query\":\"bug\",\"projectIds\":[" + project + "],\"visibility\":" + visibility + "}";
        var url = "/api/v1/ProjectSavedFilters/" + (long)SignedInClient.Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/ProjectSavedFilters", Body(1)))["id"];
        // Confirms the editor is allowed to edit the filter, so the unchanged visibility below is
        // not just a refused edit.
        Assert.True((bool)SignedInClient.Parse(await editor.SendAsync(HttpMethod.Get, url))["canEdit"]);

        // The response to the editor's update is ignored; only the stored visibility afterwards
        // counts.
        await editor.SendAsync(HttpMethod.Put, url, Body(0));
        Assert.Equal(1, (int)SignedInClient.Parse(await editor.SendAsync(HttpMethod.Get, url))["visibility"]);
    }

    /// <summary>A GitLab push naming a task is delivered to it, and the delivery list tells when it came (sql/021).</summary>
    [Fact]
    public async Task GitLabPushIsListedWithItsTime()
    {
        var client = new SignedInClient(_factory);
        var project = JToken.Parse((await client.SendAsync(HttpMethod.Post, "/api/v1/Project", "{\"name\":\"Git " + client.Name + "\"}")).Body);
        // Enabling the integration answers the webhook path and the secret the push must present.
        var integration = JToken.Parse((await client.SendAsync(HttpMethod.Put, "/api/v1/ProjectGitLabIntegration",
            "{\"projectId\":" + (long)project["id"] + ",\"isEnabled\":true,\"repositoryPath\":\"grp/" + client.Name + "\"}")).Body);
        using var push = new HttpRequestMessage(HttpMethod.Post, (string)integration["webhookPath"])
        {
            Content = new StringContent("{\"ref\":\"refs/heads/main\",\"project\":{\"path_with_namespace\":\"grp/" + client.Name
                + "\"},\"commits\":[{\"id\":\"c1\",\"message\":\"NONE-1 fix\"}]}"),
        };
        push.Headers.Add("X-Gitlab-Event", "Push Hook");
        push.Headers.Add("X-Gitlab-Token", (string)integration["secret"]);
        // Sent from a plain client without the user's token; the call relies on the GitLab event
        // and token headers.
        Assert.Equal(200, (int)(await _factory.CreateClient().SendAsync(push)).StatusCode);

        var deliveries = await client.SendAsync(HttpMethod.Get, "/api/v1/ProjectGitLabIntegration/Deliveries?projectId=" + (long)project["id"]);
        var delivery = Assert.Single(JArray.Parse(deliveries.Body));
        Assert.Equal("NONE-1", (string)delivery["taskKey"]);
        // Only checks the received time falls within five minutes either side of the current UTC
        // time.
        Assert.InRange((DateTime)delivery["received"], DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
    }
}
