using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts.Entities;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Contracts.Entities.Geo;
using Storage.Server.Controllers.Services;
using Storage.Server.Dal;
using Storage.Server.Dal.Geo;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Users;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// The Telegram Bot API stand-in (stubs/Telegram.BotApi) on the address of Telegram:BaseUrl, as scripts/start.sh runs it;
/// started only when nothing answers there (a started program's stand-in is used as it is).
/// </summary>
public sealed class TelegramBotApiFixture : IDisposable
{
    public const string Url = "http://localhost:5092";
    private readonly System.Diagnostics.Process _process;

    public TelegramBotApiFixture()
    {
        if (!StandInProcess.Answers(Url + "/sent"))
        {
            _process = StandInProcess.Start("Telegram.BotApi", Url, "/sent");
        }
    }

    public void Dispose()
    {
        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(10000);
        }
        _process?.Dispose();
    }
}

/// <summary>
/// Parts that nothing called: a bell notification goes out to the user's linked Telegram chat, a saved attribute value
/// marks its task (and the task's copy carries it), and a user deleted by the owner ends deleted.
/// </summary>
public class UncalledPartsJobsTests : IClassFixture<HostFactory>, IClassFixture<TelegramBotApiFixture>
{
    private readonly HostFactory _factory;

    public UncalledPartsJobsTests(HostFactory factory, TelegramBotApiFixture _) => _factory = factory;

    private static async Task<T> PollAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        for (var i = 0; i < 120 && !done(value); i++)
        {
            await Task.Delay(250);
            value = await read();
        }
        return value;
    }

    /// <summary>
    /// The company's bot is set and mel links his chat with a start code; a project shared with him reaches his bell
    /// and, published by BellNotificationsService as SendTelegramNotificationMessage, the Bot API stand-in's /sent.
    /// </summary>
    [Fact]
    public async Task ShareSavedForTheBellIsSentToTheLinkedTelegramChat()
    {
        using var client = _factory.CreateClient();
        var (owner, _, customerId) = await RegisterCompanyAsync(client);
        var (mel, melId) = await AddUserAsync(client, owner, customerId, "Mel-pass12");
        var botToken = Random.Shared.Next(1, int.MaxValue) + ":bakery-bot";
        Assert.Equal(200, (await SendBasicAsync(client, HttpMethod.Put, "/api/v1/telegramsettings/" + customerId, owner,
            json: JsonConvert.SerializeObject(new { isEnabled = true, botToken }))).Status);
        var chatId = Random.Shared.NextInt64(1_000_000, long.MaxValue);
        var code = (string)Parse(await SendBasicAsync(client, HttpMethod.Post, "/api/v1/telegramusers/" + melId + "/code", mel, "Mel-pass12"))["code"];
        Assert.Equal(200, (await SendBasicAsync(client, HttpMethod.Post, "/api/v1/telegramusers/" + melId + "/confirm", mel, "Mel-pass12",
            JsonConvert.SerializeObject(new { chatId, code }))).Status);

        var name = "Rye " + code[..8];
        var project = Parse(await SendBasicAsync(client, HttpMethod.Post, "/api/v1/Project", owner, json: JsonConvert.SerializeObject(new { name })));
        Parse(await SendBasicAsync(client, HttpMethod.Post, "/api/v1/Share", owner,
            json: "{\"ids\":[" + (long)project["id"] + "],\"userIds\":[" + melId + "],\"type\":0,\"entityType\":38}"));

        using var standIn = new HttpClient();
        var sent = await PollAsync(async () => JArray.Parse(await standIn.GetStringAsync(TelegramBotApiFixture.Url + "/sent?chat_id=" + chatId)),
            x => x.Count > 0);
        Assert.Contains(name, (string)Assert.Single(sent)["text"]);
        Assert.Equal(long.Parse(botToken.Split(':')[0]), (long)sent[0]["bot_id"]);
    }

    /// <summary>
    /// A value saved with POST /api/v1/ProjectTask/Attribute marks its task (hasAttributes), and ProjectTask/Copy, which
    /// copies values only of a marked task, gives the copy the value.
    /// </summary>
    [Fact]
    public async Task TaskWithAnAttributeValueIsMarkedAndItsCopyCarriesTheValue()
    {
        var client = new SignedInClient(_factory);
        var project = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Project",
            "{\"name\":\"Attributes " + client.Name + "\",\"taskStatuses\":[{\"name\":\"Open\",\"type\":2,\"order\":1}]}"));
        var sprint = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Project/SaveSprint", "{\"name\":\"S1\",\"projectId\":" + project["id"] + "}"));
        var attribute = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectAttributes",
            "{\"projectId\":" + project["id"] + ",\"name\":\"Flour " + client.Name + "\",\"valueType\":3}"));
        var task = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask",
            "{\"title\":\"Bake\",\"projectId\":" + project["id"] + ",\"sprintId\":" + sprint["id"] + "}"));
        Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Attribute",
            "{\"taskId\":" + task["id"] + ",\"attributeId\":" + attribute["attributeId"] + ",\"value\":\"rye\"}"));

        Assert.True((bool)Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/ProjectTask?id=" + task["id"]))["hasAttributes"]);
        Assert.Equal(200, (await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Copy",
            "{\"ids\":[" + task["id"] + "],\"toProjectId\":" + project["id"] + ",\"toSprintId\":" + sprint["id"] + ",\"title\":\"Bake copy\"}")).Status);
        var copyId = (long)((JArray)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/ProjectTask/Items", "{\"projectIds\":[" + project["id"] + "]}")))
            .Single(x => (string)x["title"] == "Bake copy")["id"];
        var copy = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/ProjectTask?id=" + copyId));
        Assert.True((bool)copy["hasAttributes"]);
        Assert.Equal("rye", (string)Assert.Single(copy["attributes"])["value"]);
    }

    /// <summary>
    /// A user the owner added and then deletes (POST /api/v2/Profile/SafeDeleteUsers) ends deleted: the delete task
    /// succeeds past his built-in folders (each from a pattern), he is no longer active and can no longer sign in.
    /// </summary>
    [Fact]
    public async Task UserDeletedByTheOwnerEndsDeleted()
    {
        using var client = _factory.CreateClient();
        var (owner, _, customerId) = await RegisterCompanyAsync(client);
        var (ned, nedId) = await AddUserAsync(client, owner, customerId, "Ned-pass12");
        // His root folders are copied from the patterns on first use.
        Assert.Contains(Parse(await SendBasicAsync(client, HttpMethod.Get, "/api/v1/DocumentDirectory/Get", ned, "Ned-pass12")), x => (int)x["type"] == 16);

        var tasks = Parse(await SendBasicAsync(client, HttpMethod.Post, "/api/v2/Profile/SafeDeleteUsers", owner,
            json: "{\"users\":[{\"userId\":" + nedId + ",\"transferUserId\":[]}]}"))["taskIds"].ToString(Formatting.None);
        var result = await PollAsync(async () => Assert.Single(Parse(await SendBasicAsync(client, HttpMethod.Post,
                "/api/v2/Profile/SafeDeleteUsersStatus", owner, json: "{\"taskIds\":" + tasks + "}"))["results"]),
            x => (int)x["status"] != (int)SafeUserOperationStatus.None);
        Assert.Equal((int)SafeUserOperationStatus.Success, (int)result["status"]);
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            Assert.Equal((int)Storage.Server.Contracts.Models.UserStatus.Deleted,
                connection.ExecuteScalar<int>(@"SELECT ""Status"" FROM public.""Users"" WHERE ""Id"" = :nedId", new { nedId }));
        }
        Assert.Equal(401, (await SendBasicAsync(client, HttpMethod.Get, "/api/v1/User", ned, "Ned-pass12")).Status);
    }

    /// <summary>
    /// The owner deletes a user without naming anyone to take his files (no transferUserId in the request); the call
    /// answers the delete task (the missing list was walked all the same, and the call failed with 500 before any task).
    /// </summary>
    [Fact]
    public async Task UserDeletedWithoutTransferTargetGetsADeleteTask()
    {
        using var client = _factory.CreateClient();
        var (owner, _, customerId) = await RegisterCompanyAsync(client);
        var (_, ivoId) = await AddUserAsync(client, owner, customerId, "Ivo-pass12");

        var tasks = Parse(await SendBasicAsync(client, HttpMethod.Post, "/api/v2/Profile/SafeDeleteUsers", owner,
            json: "{\"users\":[{\"userId\":" + ivoId + "}]}"))["taskIds"];
        Assert.Single(tasks);
    }

    /// <summary>
    /// The geo names catalogue (GeoNamesRepository, which no route saves to): a country, a city and a place are saved, a
    /// second save of the city by its name in other case answers the same id, and the place is found by name with both.
    /// </summary>
    [Fact]
    public void PlaceSavedWithItsCountryAndCityIsFoundByName()
    {
        var geo = _factory.Services.GetRequiredService<IGeoNamesRepository>();
        var tag = Guid.NewGuid().ToString("N");
        var country = geo.Save(new Country { LocalName = "Country " + tag, Name = "Country " + tag });
        var city = geo.Save(new City { LocalName = "City " + tag, Name = "City " + tag });
        Assert.Equal(city.Id, geo.Save(new City { LocalName = "CITY " + tag, Name = "City " + tag }).Id);
        geo.Save(new GeoName { Name = "Place " + tag, Country = country, City = city, Latitude = 1.5m, Longitude = 2.5m });

        var found = geo.GetByName("place " + tag);
        Assert.Equal((country.Id, city.Id, 1.5m), (found.Country.Id, found.City.Id, found.Latitude));
        Assert.NotEqual(country.Id, 0);
    }

    /// <summary>
    /// An editor session's part read back (DocumentPartialUploadService.GetStream, which no route calls) is removed from
    /// the temp folder once its stream is closed, instead of the cleanup aiming at the session's folder.
    /// </summary>
    [Fact]
    public void PartReadBackIsRemovedWhenItsStreamIsClosed()
    {
        var parts = _factory.Services.GetRequiredService<IDocumentPartialUploadService>();
        var session = Guid.NewGuid().ToString("N");
        Assert.False(parts.WriteBatch(session, "part.txt", new MemoryStream(new byte[] { 1, 2, 3 }), 10, null, _ => { }));

        parts.GetStream(session, "part.txt").Dispose();

        Assert.False(parts.IsExists(session, "part.txt"));
    }

    /// <summary>
    /// The addresses of an e-mail's list that belong to two contacts no user holds, taken twice
    /// (AddressBookService.SaveLink), are linked in the user's Other book once each, each to its own contact.
    /// </summary>
    [Fact]
    public void EmailAddressesOfExistingContactsAreLinkedOnceEachToTheirContacts()
    {
        var reader = new SignedInClient(_factory);
        var tag = Guid.NewGuid().ToString("N")[..8];
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var contactIds = new[] { "pat", "sam" }.Select(name => connection.ExecuteScalar<long>(
            @"INSERT INTO public.""Contacts"" (""FullName"", ""FirstName"", ""Email"", ""Login"", ""Type"", ""Uid"", ""State"")
              VALUES (:name, :name, :email, :email, 0, :uid, :state) RETURNING ""Id""",
            new { name, email = name + "-" + tag + "@example.test", uid = Guid.NewGuid(), state = ContactStateConstants.Active })).ToList();
        var user = _factory.Services.GetRequiredService<IUserService>().Get(reader.UserId);
        var book = _factory.Services.GetRequiredService<IAddressBookService>();
        var emails = new[] { "Pat <pat-" + tag + "@example.test>", "sam-" + tag + "@example.test" };

        book.SaveLink(emails, user);
        book.SaveLink(emails, user);

        Assert.Equal(contactIds, connection.Query<long>(
            @"SELECT ""ContactId"" FROM public.""UserAddressBookLinks"" WHERE ""OwnerId"" = :userId ORDER BY ""ContactId""",
            new { userId = reader.UserId }));
    }

    /// <summary>
    /// A book that its owner saves and then deletes (AddressBookService.Delete) leaves his list of books at once.
    /// </summary>
    [Fact]
    public void DeletedAddressBookLeavesTheOwnersBooks()
    {
        var reader = new SignedInClient(_factory);
        var user = _factory.Services.GetRequiredService<IUserService>().Get(reader.UserId);
        var books = _factory.Services.GetRequiredService<IAddressBookService>();
        var saved = books.Save(new Storage.Server.Dal.Addresses.Entities.UserAddressBook
            { Name = "Club", Type = Storage.Server.Dal.Addresses.Entities.UserAddressBookType.User }, user);
        Assert.Contains(books.GetUserAddressBooks(user), x => x.Id == saved.Id);

        books.Delete(saved.Id, user);

        Assert.DoesNotContain(books.GetUserAddressBooks(user), x => x.Id == saved.Id);
    }
}
