using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Common;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// One signed-in request per job, through the host to the real services and repositories
/// on PostgreSQL; each answer is checked against what the request (and its user) put in.
/// </summary>
public class RouteJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public RouteJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>Job 4: the first calendar list of a user creates and answers the user's main calendar.</summary>
    [Fact]
    public async Task CalendarsListCreatesTheMainCalendarOfTheUser()
    {
        var client = new SignedInClient(_factory);
        var calendar = Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Calendars")));
        Assert.Equal(client.Name, (string)calendar["name"]);
        Assert.Equal(client.UserId, (long)calendar["ownerId"]);
        Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Calendars")));
    }

    /// <summary>Job 4: a saved event is read back with its place.</summary>
    [Fact]
    public async Task SavedEventIsReadBackWithItsPlace()
    {
        var client = new SignedInClient(_factory);
        var calendarId = (long)Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Calendars"))[0]["id"];
        var saved = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Events/Save", "{\"name\":\"Meeting\",\"place\":\"Room 5\",\"calendarId\":" +
            calendarId + ",\"startDate\":\"2031-03-04T09:00:00Z\",\"endDate\":\"2031-03-04T10:00:00Z\"}"));
        var read = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Events?id=" + (long)saved["id"]));
        Assert.Equal("Room 5", (string)read["place"]);
    }

    /// <summary>Job 4: a user a calendar is shared with as denied (-4096) can not take another user's share of it off.</summary>
    [Fact]
    public async Task UserDeniedACalendarCanNotTakeOffAnotherUsersShare()
    {
        var owner = new SignedInClient(_factory);
        var denied = new SignedInClient(_factory);
        var reader = new SignedInClient(_factory);
        var calendarId = (long)Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/Calendars"))[0]["id"];
        foreach (var (user, type) in new[] { (denied, -4096), (reader, 0) })
            Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Share", "{\"ids\":[" + calendarId + "],\"userIds\":[" + user.UserId + "],\"type\":" + type + ",\"entityType\":14}"));

        Assert.Equal(406, (await denied.SendAsync(HttpMethod.Delete, "/api/v1/Share/Delete?entityType=14&entityId=" + calendarId + "&userId=" + reader.UserId)).Status);
        Assert.Contains(Parse(await reader.SendAsync(HttpMethod.Get, "/api/v1/Calendars")), x => (long)x["id"] == calendarId);
    }

    /// <summary>Job 4: an invited user (its contact active) is listed among the event's participants, by its contact.</summary>
    [Fact]
    public async Task InvitedUserIsListedAmongTheEventsParticipants()
    {
        var organizer = new SignedInClient(_factory);
        var guest = new SignedInClient(_factory);
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            connection.Execute(@"UPDATE public.""Contacts"" SET ""State"" = 1 WHERE ""Id"" = (SELECT ""ContactId"" FROM public.""Users"" WHERE ""Id"" = :id)", new { id = guest.UserId });
        }
        var guestContactId = (long)Parse(await guest.SendAsync(HttpMethod.Get, "/api/v1/User"))["contactId"];
        var calendarId = (long)Parse(await organizer.SendAsync(HttpMethod.Get, "/api/v1/Calendars"))[0]["id"];
        var saved = Parse(await organizer.SendAsync(HttpMethod.Post, "/api/v1/Events/Save", "{\"name\":\"Review\",\"calendarId\":" + calendarId +
            ",\"startDate\":\"2031-03-09T09:00:00Z\",\"endDate\":\"2031-03-09T10:00:00Z\",\"participants\":[{\"contactId\":" + guestContactId + "}]}"));
        var read = Parse(await organizer.SendAsync(HttpMethod.Get, "/api/v1/Events?id=" + (long)saved["id"]));
        var participant = Assert.Single(read["participants"]);
        Assert.Equal(guestContactId, (long)participant["contactId"]);
        Assert.Equal(guest.Name, (string)participant["name"]);
    }

    /// <summary>Job 4: a guest who replied to a daily series from its 2nd day, then from its 3rd, is shown on the 5th with the later reply.</summary>
    [Fact]
    public async Task SeriesShowsTheGuestsLatestReplyBeforeTheShownDay()
    {
        var organizer = new SignedInClient(_factory);
        var guest = new SignedInClient(_factory);
        var contactId = (long)Parse(await guest.SendAsync(HttpMethod.Get, "/api/v1/User"))["contactId"];
        var calendarId = (long)Parse(await organizer.SendAsync(HttpMethod.Get, "/api/v1/Calendars"))[0]["id"];
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        connection.Execute(@"UPDATE public.""Contacts"" SET ""State"" = 1 WHERE ""Id"" = :contactId", new { contactId });
        var id = (long)Parse(await organizer.SendAsync(HttpMethod.Post, "/api/v1/Events/Save", "{\"name\":\"Standup\",\"calendarId\":" + calendarId +
            ",\"startDate\":\"2031-04-01T09:00:00Z\",\"endDate\":\"2031-04-01T09:30:00Z\",\"type\":1,\"recurring\":{\"interval\":1},\"participants\":[{\"contactId\":" + contactId + "}]}"))["id"];
        connection.Execute(@"INSERT INTO public.""EventAttending"" (""EventId"", ""ContactId"", ""StartDate"", ""Type"") VALUES (:id, :contactId, '2031-04-02 09:00', 1), (:id, :contactId, '2031-04-03 09:00', 2)", new { id, contactId });
        var read = Parse(await organizer.SendAsync(HttpMethod.Get, "/api/v1/Events?id=" + id + "&date=2031-04-05T09:00:00Z"));
        Assert.Equal(2, (int)Assert.Single(read["participants"])["attendingType"]);
    }

    /// <summary>Job 4: a daily series of ten, cancelled from its 5th day on (Events/AddException, status 2), keeps four days.</summary>
    [Fact]
    public async Task SeriesCancelledFromADayKeepsTheDaysBeforeIt()
    {
        var client = new SignedInClient(_factory);
        var calendarId = (long)Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Calendars"))[0]["id"];
        var id = (long)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Events/Save", "{\"name\":\"Course\",\"calendarId\":" + calendarId +
            ",\"startDate\":\"2031-04-01T10:00:00Z\",\"endDate\":\"2031-04-01T11:00:00Z\",\"type\":1,\"recurring\":{\"interval\":1,\"count\":10}}"))["id"];
        Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Events/AddException", "{\"eventId\":" + id + ",\"startDate\":\"2031-04-05T10:00:00Z\",\"status\":2}"));
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        Assert.Equal(4, connection.ExecuteScalar<int>(@"SELECT r.""Count"" FROM public.""EventRecurring"" r JOIN public.""EventDetails"" e ON e.""RecurringId"" = r.""Id"" WHERE e.""Id"" = :id", new { id }));
    }

    /// <summary>
    /// Job 4: a daily series whose 3rd and 5th days were each cancelled alone, then cancelled from its 5th day on, keeps
    /// the exception of the 3rd and drops that of the 5th, a day the series no longer reaches.
    /// </summary>
    [Fact]
    public async Task SeriesCancelledFromADayDropsTheExceptionOnThatDay()
    {
        var client = new SignedInClient(_factory);
        var calendarId = (long)Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Calendars"))[0]["id"];
        var id = (long)Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Events/Save", "{\"name\":\"Course\",\"calendarId\":" + calendarId +
            ",\"startDate\":\"2031-04-01T10:00:00Z\",\"endDate\":\"2031-04-01T11:00:00Z\",\"type\":1,\"recurring\":{\"interval\":1,\"count\":10}}"))["id"];
        foreach (var day in new[] { "03", "05" })
        {
            Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Events/AddException", "{\"eventId\":" + id +
                ",\"startDate\":\"2031-04-" + day + "T10:00:00Z\",\"endDate\":\"2031-04-" + day + "T11:00:00Z\",\"status\":2}"));
        }
        Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Events/AddException", "{\"eventId\":" + id + ",\"startDate\":\"2031-04-05T10:00:00Z\",\"status\":2}"));
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        Assert.Equal(new DateTime(2031, 4, 3, 10, 0, 0), Assert.Single(connection.Query<DateTime>(@"SELECT x.""StartDate"" FROM public.""EventExceptions"" x
            JOIN public.""EventDetails"" e ON e.""RecurringId"" = x.""FromRecurringId"" WHERE e.""Id"" = :id", new { id })));
    }

    /// <summary>
    /// Job 4: a guest's copy of an event that stands as a counter-proposal (status 9) shows a user without rights to the
    /// guest's calendar no name, while the guest reads it.
    /// </summary>
    [Fact]
    public async Task CounterProposalCopyShowsAUserWithoutRightsNoName()
    {
        var organizer = new SignedInClient(_factory);
        var guest = new SignedInClient(_factory);
        var stranger = new SignedInClient(_factory);
        long copyId;
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            connection.Execute(@"UPDATE public.""Contacts"" SET ""State"" = 1 WHERE ""Id"" = (SELECT ""ContactId"" FROM public.""Users"" WHERE ""Id"" = :id)", new { id = guest.UserId });
            var guestContactId = (long)Parse(await guest.SendAsync(HttpMethod.Get, "/api/v1/User"))["contactId"];
            var calendarId = (long)Parse(await organizer.SendAsync(HttpMethod.Get, "/api/v1/Calendars"))[0]["id"];
            var saved = Parse(await organizer.SendAsync(HttpMethod.Post, "/api/v1/Events/Save", "{\"name\":\"Review\",\"calendarId\":" + calendarId +
                ",\"startDate\":\"2031-03-10T09:00:00Z\",\"endDate\":\"2031-03-10T10:00:00Z\",\"participants\":[{\"contactId\":" + guestContactId + "}]}"));
            copyId = connection.ExecuteScalar<long>(@"UPDATE public.""EventDetails"" SET ""Status"" = 9 WHERE ""OriginalId"" = :id AND ""OwnerId"" = :guest RETURNING ""Id""",
                new { id = (long)saved["id"], guest = guest.UserId });
        }

        Assert.Equal("Review", (string)Parse(await guest.SendAsync(HttpMethod.Get, "/api/v1/Events?id=" + copyId))["name"]);
        Assert.Null((string)Parse(await stranger.SendAsync(HttpMethod.Get, "/api/v1/Events?id=" + copyId))["name"]);
    }

    /// <summary>
    /// Job 4: another user deleting the id of a user's event category (DELETE /api/v1/Events/Categories) deletes nothing,
    /// and the user's event keeps its category (the events of that id lost it all the same).
    /// </summary>
    [Fact]
    public async Task OtherUsersCategoryDeleteLeavesTheEventsCategory()
    {
        var client = new SignedInClient(_factory);
        var other = new SignedInClient(_factory);
        var category = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Events/Categories", "{\"name\":\"Garden\",\"color\":\"#00aa00\"}"));
        var categoryId = (int)category["id"];
        var calendarId = (long)Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Calendars"))[0]["id"];
        var saved = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Events/Save", "{\"name\":\"Planting\",\"categoryId\":" + categoryId +
            ",\"calendarId\":" + calendarId + ",\"startDate\":\"2031-04-02T09:00:00Z\",\"endDate\":\"2031-04-02T10:00:00Z\"}"));

        Assert.Equal(200, (await other.SendAsync(HttpMethod.Delete, "/api/v1/Events/Categories?id=" + categoryId)).Status);

        var read = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Events?id=" + (long)saved["id"]));
        Assert.Equal(categoryId, (int)read["categoryId"]);
    }

    /// <summary>
    /// Job 6: a user saves a gateway mailbox, which names no mail server (POST /api/v1/Email/SaveEmail, type 2); it is
    /// stored as the user's, with the new row's id (the save sent server and status placeholders it did not bind, and
    /// PostgreSQL refused the statement).
    /// </summary>
    [Fact]
    public async Task GatewayMailboxWithoutServerIsSaved()
    {
        var client = new SignedInClient(_factory);
        var address = "gateway-" + client.Name + "@example.test";
        var saved = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Email/SaveEmail", "{\"email\":\"" + address + "\",\"type\":2}"));

        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        Assert.Equal(client.UserId, connection.ExecuteScalar<long>(
            @"SELECT ""UserId"" FROM public.""UserEmails"" WHERE ""Id"" = :id AND ""Email"" = :address", new { id = (long)saved["id"], address }));
    }

    /// <summary>Job 8: a created project is owned by its creator and given a key; a script in its name is not stored.</summary>
    [Fact]
    public async Task CreatedProjectIsOwnedByItsCreator()
    {
        var client = new SignedInClient(_factory);
        var name = "Project " + client.Name;
        var project = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Project",
            "{\"name\":\"" + name + "<script>alert(1)</script>\"}"));
        Assert.StartsWith(name, (string)project["name"]);
        Assert.DoesNotContain("<script", (string)project["name"]);
        Assert.Equal(client.UserId, (long)project["ownerId"]);
        Assert.False(string.IsNullOrEmpty((string)project["key"]));
    }

    /// <summary>Job 9: the signed-in user's card comes from its user and contact rows.</summary>
    [Fact]
    public async Task CurrentUserAnswersItsOwnUserAndContact()
    {
        var client = new SignedInClient(_factory);
        var user = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/User"));
        Assert.Equal(client.UserId, (long)user["id"]);
        Assert.Equal(client.Name, (string)user["login"]);
        Assert.Equal(client.Name + "@example.test", (string)user["email"]);
    }

    /// <summary>Job 11: a saved group belongs to the caller's customer and is listed by its entity type.</summary>
    [Fact]
    public async Task SavedGroupIsListedByItsType()
    {
        var client = new SignedInClient(_factory);
        var name = "Group " + client.Name;
        var group = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Groups", "{\"name\":\"" + name + "\",\"entityType\":1}"));
        Assert.Equal(client.UserId, (long)group["ownerId"]);
        Assert.Equal(1, (int)group["customerId"]);

        var list = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Groups?type=1&like=" + Uri.EscapeDataString(name)));
        Assert.Equal((long)group["id"], (long)Assert.Single(list)["id"]);
    }

    /// <summary>Job 14: a user switches a notification kind off and reads it back; another user's settings are refused.</summary>
    [Fact]
    public async Task NotificationSettingsAreSavedForTheUserOnly()
    {
        var client = new SignedInClient(_factory);
        var type = (int)UserNotificationType.DocumentComment;
        var save = await client.SendAsync(HttpMethod.Post, "/api/v1/Notifications/settings",
            "{\"userId\":" + client.UserId + ",\"items\":[{\"type\":" + type + ",\"isEnabled\":false}]}");
        Assert.True(save.Status == 200, save.Body);

        var settings = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/Notifications/settings?userId=" + client.UserId));
        Assert.False((bool)settings["items"].Single(i => (int)i["type"] == type)["isEnabled"]);

        var other = new SignedInClient(_factory);
        Assert.Equal(406, (await client.SendAsync(HttpMethod.Get, "/api/v1/Notifications/settings?userId=" + other.UserId)).Status);
    }

    /// <summary>Job 5: an address saved to the user's e-mail address book is found by a pattern of it.</summary>
    [Fact]
    public async Task SavedAddressIsFoundInTheUsersAddressBook()
    {
        var client = new SignedInClient(_factory);
        var address = "ann-" + client.Name + "@example.test";
        var saved = Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/EmailAddressBook/Save", "{\"address\":\"" + address + "\"}"));
        Assert.Equal(client.UserId, (long)saved["ownerId"]);

        var found = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/EmailAddressBook?like=" + Uri.EscapeDataString("%" + client.Name + "%")));
        Assert.Equal(address, (string)Assert.Single(found)["address"]);
    }

    /// <summary>Job 11: a user's first subscription list makes one default subscription per period, once.</summary>
    [Fact]
    public async Task FirstSubscriptionListMakesOneDefaultPerPeriod()
    {
        var client = new SignedInClient(_factory);
        var first = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/EntitiesEventsSubscriptions"));
        Assert.Equal(new[] { 1, 2, 4, 8 }, first.Select(x => (int)x["enititiesEventsSubscriptionType"]));
        var again = Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/EntitiesEventsSubscriptions"));
        Assert.Equal(first.Select(x => (long)x["id"]), again.Select(x => (long)x["id"]));
    }

    /// <summary>Job 9: a user given the mail module by an administrator is listed among its users until taken off.</summary>
    [Fact]
    public async Task UserGivenAModuleIsListedUntilTakenOff()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var user = new SignedInClient(_factory);
        var body = "{\"module\":1,\"ids\":[" + user.UserId + "]}";
        Assert.Contains((long)user.UserId, Parse(await admin.SendAsync(HttpMethod.Post, "/api/v2/ModuleAccess/users", body))["items"]!.Select(x => (long)x["id"]));
        var listed = Parse(await admin.SendAsync(HttpMethod.Get, "/api/v2/ModuleAccess/users?module=1"))["items"]!;
        Assert.Contains(user.UserId, listed.Select(x => (long)x["id"]));
        Assert.Equal(200, (await admin.SendAsync(HttpMethod.Delete, "/api/v2/ModuleAccess/users", body)).Status);
        listed = Parse(await admin.SendAsync(HttpMethod.Get, "/api/v2/ModuleAccess/users?module=1"))["items"]!;
        Assert.DoesNotContain(user.UserId, listed.Select(x => (long)x["id"]));
    }

    /// <summary>
    /// An owner taking a module tile's access off a user of his company and a user of another company takes it off his
    /// own user only.
    /// </summary>
    [Fact]
    public async Task ModuleTileAccessIsTakenOffOnlyTheTilesCompany()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var stranger = new SignedInClient(_factory);
        Parse(await admin.SendAsync(HttpMethod.Post, "/api/v2/ModuleAccess/users", "{\"module\":1,\"ids\":[" + stranger.UserId + "]}"));
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var tile = "/api/v2/MenuTails/" + (long)Parse(await owner.SendAsync(HttpMethod.Get, "/api/v2/MenuTails?customerId=" + customerId)).First(x => (int)x["module"] == 1)["id"] + "/access";
        Assert.Equal(204, (await owner.SendAsync(HttpMethod.Post, tile, "{\"userIds\":[" + owner.UserId + "]}")).Status);

        Assert.Equal(204, (await owner.SendAsync(HttpMethod.Delete, tile, "{\"userIds\":[" + owner.UserId + "," + stranger.UserId + "]}")).Status);
        Assert.DoesNotContain(owner.UserId, Parse(await owner.SendAsync(HttpMethod.Get, tile))["users"]!.Select(x => (long)x["id"]));
        Assert.Contains(stranger.UserId, Parse(await admin.SendAsync(HttpMethod.Get, "/api/v2/ModuleAccess/users?module=1"))["items"]!.Select(x => (long)x["id"]));
    }

    /// <summary>Job 10: an administrator lists the roles it holds; a user without rights is refused.</summary>
    [Fact]
    public async Task AdministratorListsItsRolesAndPlainUserIsRefused()
    {
        var admin = new SignedInClient(_factory, RoleType.Admin);
        var roles = Parse(await admin.SendAsync(HttpMethod.Get, "/api/v1/Role"));
        Assert.Contains(roles.Children(), r => (int)r["type"] == (int)RoleType.Admin && (int)r["customerId"] == 1);

        var plain = new SignedInClient(_factory);
        Assert.Equal(406, (await plain.SendAsync(HttpMethod.Get, "/api/v1/Role")).Status);
    }

    /// <summary>Job 10: the filtered role list of a company's owner, filtered by his and another company's users, holds only his company's roles.</summary>
    [Fact]
    public async Task FilteredRoleListHoldsOnlyTheOwnersCompanyRoles()
    {
        var admin = new SignedInClient(_factory, RoleType.Admin);
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var list = Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Role/FilteredList",
            "{\"count\":100,\"filters\":{\"userIds\":[" + admin.UserId + "," + owner.UserId + "]}}"));
        List<long> ownRoles;
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            ownRoles = connection.Query<long>(@"SELECT ""Id"" FROM public.""Roles"" WHERE ""CustomerId"" = :customerId", new { customerId }).ToList();
        }
        Assert.NotEmpty(list["roles"]);
        Assert.All(list["roles"], r => Assert.Contains((long)r["id"], ownRoles));
    }

    /// <summary>Job 12: a quota added by a super user is read back by its id; a zero size is refused by the controller.</summary>
    [Fact]
    public async Task AddedQuotaIsReadBackAndZeroSizeIsRefused()
    {
        var client = new SignedInClient(_factory, RoleType.SuperUser);
        var name = "Quota " + client.Name[^8..];
        var quota = Parse(await client.SendAsync(HttpMethod.Post, "/api/v2/UserQuotas", "{\"name\":\"" + name + "\",\"size\":1048576,\"customerId\":1}"));
        var read = Parse(await client.SendAsync(HttpMethod.Get, "/api/v2/UserQuotas?id=" + (long)quota["id"]));
        Assert.Equal(name, (string)read["name"]);
        Assert.Equal(1048576L, (long)read["size"]);

        var zero = await client.SendAsync(HttpMethod.Post, "/api/v2/UserQuotas", "{\"name\":\"" + name + "\",\"size\":0,\"customerId\":1}");
        Assert.Equal(400, zero.Status);
    }

    /// <summary>Job 15: an action the host's audit service records for a user is listed to a super user filtering by that user.</summary>
    [Fact]
    public async Task RecordedActionIsListedByItsUser()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var actor = new SignedInClient(_factory);
        await _factory.Services.GetRequiredService<IUserActionService>().SaveAsync(new List<UserActionData>
        {
            new() { UserId = actor.UserId, UserName = actor.Name, Type = UserActionType.EditDirectory, EntityType = EntityTypes.Directory, Date = DateTime.UtcNow,
                  Obj = new DirectoryUserActionJson { Name = "folder-" + actor.Name } },
        });

        var body = "{\"count\":10,\"filterConditions\":[{\"type\":" + (int)FilterType.Users + ",\"numValues\":[" + actor.UserId + "]}]}";
        JToken list = null;
        for (var i = 0; i < 60 && (list == null || (int)list["totalCount"] == 0); i++)
        {
            await Task.Delay(250);
            list = Parse(await admin.SendAsync(HttpMethod.Post, "/api/v2/UserActions/list", body));
        }
        var item = Assert.Single(list["items"]);
        Assert.Equal(actor.UserId, (long)item["userId"]);
        Assert.Contains(item["titles"], t => (string)t["title"] == "folder-" + actor.Name);
    }

    /// <summary>Job 11: a feedback with attached files is read back with its file ids by a super user.</summary>
    [Fact]
    public async Task FeedbackIsListedWithItsFileIds()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        long[] files;
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            files = connection.Query<long>(@"INSERT INTO public.""Files"" (""OwnerId"", ""Name"") VALUES (:owner, 'a'), (:owner, 'b') RETURNING ""Id""",
                new { owner = admin.UserId }).ToArray();
        }
        Parse(await admin.SendAsync(HttpMethod.Post, "/api/v1/Support/Feedback",
            "{\"subject\":\"" + admin.Name + "\",\"text\":\"t\",\"fileIds\":[" + string.Join(",", files) + "]}"));
        var list = Parse(await admin.SendAsync(HttpMethod.Get, "/api/v1/Support/Feedback"));
        Assert.Equal(files, list.Single(x => (string)x["title"] == admin.Name)["fileIds"]!.Select(x => (long)x).Order());
    }

    /// <summary>Job 13: a change journaled for a user is fed to a peer server with the time it was journaled.</summary>
    [Fact]
    public async Task JournaledChangeIsFedWithItsTime()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var key = "key-" + admin.Name;
        Parse(await admin.SendAsync(HttpMethod.Post, "/api/v1/Federation/Servers?customerId=1",
            "{\"name\":\"" + admin.Name + "\",\"endpoint\":\"http://localhost:5999\",\"serviceKey\":\"" + key + "\",\"state\":1}"));
        // The journal is written once this server has its own card, which the first save of it makes.
        Assert.Equal(200, (await admin.SendAsync(HttpMethod.Put, "/api/v1/Federation/Self?customerId=1", "{}")).Status);
        await _factory.Services.GetRequiredService<IFederationOutbox>().RecordUserChangeAsync(admin.UserId, FederationChangeAction.Update, false);

        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/federation/changes?sinceId=0&limit=100000");
        request.Headers.Add("X-Federation-Key", key);
        using var response = await _factory.CreateClient().SendAsync(request);
        var change = JObject.Parse(await response.Content.ReadAsStringAsync())["items"]!.Last(x => (long)x["entityId"] == admin.UserId && (int)x["entityType"] == 1);
        Assert.InRange((DateTime)change["occurredAt"], DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
    }

    /// <summary>Job 10: a prohibition named by its entity and action types is removed from its policy.</summary>
    [Fact]
    public async Task ProhibitionIsRemovedFromItsPolicy()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var policy = Parse(await admin.SendAsync(HttpMethod.Post, "/api/v2/ProhibitingPolicies",
            "{\"name\":\"" + admin.Name + "\",\"customerId\":1,\"prohibitingPolicyRules\":[{\"module\":3,\"actionType\":100003,\"entityType\":1}]}"));
        Assert.Single(policy["prohibitingPolicyRules"]!);
        var edited = Parse(await admin.SendAsync(HttpMethod.Delete, "/api/v2/ProhibitingPolicies/" + policy["id"] + "/prohibitions?entityType=1&actionType=100003"));
        Assert.Empty(edited["prohibitingPolicyRules"]!);
    }

    /// <summary>Job 9: a user who changes his reaction to a folder is counted under the new reaction type only.</summary>
    [Fact]
    public async Task ChangedReactionIsCountedUnderItsNewTypeOnly()
    {
        var client = new SignedInClient(_factory);
        var url = "/api/v1/UserReaction?entityType=3&entityId=" + client.CreateFolder();
        Assert.Equal(200, (await client.SendAsync(HttpMethod.Put, url + "&type=1")).Status);
        Assert.Equal(200, (await client.SendAsync(HttpMethod.Put, url + "&type=2")).Status);
        var count = Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, url)));
        Assert.Equal((2, 1L), ((int)count["type"], (long)count["count"]));
    }

    /// <summary>Job 11: a folder's view setting saved a second time is read back with the second value.</summary>
    [Fact]
    public async Task ResavedViewSettingIsReadBackWithItsNewValue()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder();
        foreach (var column in new[] { "name", "size" })
        {
            Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/GenericView",
                "{\"entityType\":3,\"entityId\":" + folderId + ",\"value\":{\"sort\":\"" + column + "\"}}"));
        }
        var view = Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/GenericView?type=3&id=" + folderId)));
        Assert.Equal("size", (string)view["value"]["sort"]);
    }

    /// <summary>Job 8: sprint views asked with no sprint id and none saved give the stored default, under the placeholder id -1.</summary>
    [Fact]
    public async Task SprintViewsWithoutAnIdGiveTheStoredDefault()
    {
        var client = new SignedInClient(_factory);
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            connection.Execute(@"INSERT INTO public.""MessageSettings"" (""Key"", ""Value"", ""Lang"") SELECT 'GenericView.Sprint.Default', '{""title"":{""order"":0}}', ''
                WHERE NOT EXISTS (SELECT 1 FROM public.""MessageSettings"" WHERE ""Key"" = 'GenericView.Sprint.Default')");
        }
        var view = Assert.Single(Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/GenericView?type=41")));
        Assert.Equal(-1L, (long)view["entityId"]);
        Assert.NotNull(view["value"]["title"]);
    }
}
