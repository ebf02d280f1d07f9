using System.Net;
using System.Net.Sockets;
using System.Text;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Users;
using Storage.Server.Tests.Email;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Storage.Server.Tests.Jobs;
using Xunit;
using Xunit.Abstractions;

namespace Storage.Server.Tests.Processing;

/// <summary>
/// Kinds of work of the 009 handlers that no other test drives through the running program's bus: a message is
/// published on the bus the services publish on (ISingleRmqBus of the started program), and the test waits, with a
/// time limit, for what the handler sent or wrote. (File processing, e-mail and user tasks go through the program's
/// bus in StandInJobsTests and MoreRouteJobsTests.)
/// </summary>
public class BusKindsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;
    private readonly ITestOutputHelper _output;

    public BusKindsTests(HostFactory factory, ITestOutputHelper output)
    {
        _factory = factory;
        _output = output;
    }

    private ISingleRmqBus Bus => _factory.Services.GetRequiredService<ISingleRmqBus>();

    /// <summary>
    /// Export: ExportUserActionsMessage (as ExportUserActionsCommand publishes it) → ExportUserActionsMessageHandler →
    /// SiemExportService sends the customer's user action as a CEF line over syslog UDP to the SIEM address of the
    /// customer's settings (a listener of this test), and records the schedule as exported up to that action.
    /// </summary>
    [Fact]
    public async Task ExportOfUserActionsReachesTheSiemListenerAndMovesTheSchedule()
    {
        using var siem = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var userName = "siem-" + Guid.NewGuid().ToString("N")[..10];
        var actionDate = DateTime.UtcNow.AddMinutes(-1);
        actionDate = actionDate.AddTicks(-(actionDate.Ticks % TimeSpan.TicksPerMillisecond));
        int customerId;
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            customerId = connection.ExecuteScalar<int>(
                @"INSERT INTO public.""Customers"" (""Title"", ""Company"", ""Status"") VALUES (:name, :name, :status) RETURNING ""Id""",
                new { name = userName, status = (int)CustomerStatus.Active });
            // Marked as queued, the way ExportUserActionsCommand leaves a schedule when it publishes the message.
            connection.Execute(
                @"INSERT INTO public.""UserActionsExportSchedule"" (""CustomerId"", ""Status"") VALUES (:customerId, 2)", new { customerId });
            connection.Execute(
                @"INSERT INTO public.""UserActions"" (""UserId"", ""UserName"", ""Type"", ""TypeCode"", ""Date"", ""CustomerId"", ""IsAdditional"")
                  VALUES (77, :userName, 1, 'DownloadDocument', :actionDate, :customerId, false)",
                new { userName, actionDate, customerId });
        }

        var settingsService = _factory.Services.GetRequiredService<ICustomerSettingsService>();
        var settings = settingsService.Get(customerId);
        settings.ExportUserActionsSettings = new ExportUserActionsSettings
        {
            Host = "127.0.0.1", Port = ((IPEndPoint)siem.Client.LocalEndPoint!).Port, Format = SiemFormat.CEF,
            Transport = SiemTransport.Udp, IsEnabled = true,
        };
        settingsService.Save(customerId, settings);

        Bus.Publish(new ExportUserActionsMessage { CustomerId = customerId, LastActionDate = null });

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var datagram = Encoding.UTF8.GetString((await siem.ReceiveAsync(timeout.Token)).Buffer);
        _output.WriteLine(datagram);
        Assert.Contains("CEF:0|TORTELIO|", datagram);
        Assert.Contains("suser=" + userName, datagram);
        Assert.Contains("cn1=" + customerId, datagram);

        (int Status, DateTime? LastActionDate) schedule = (2, null);
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            for (var i = 0; i < 120 && schedule.Status != 0; i++)
            {
                await Task.Delay(250);
                schedule = connection.QuerySingle<(int, DateTime?)>(
                    @"SELECT ""Status"", ""LastActionDate"" FROM public.""UserActionsExportSchedule"" WHERE ""CustomerId"" = :customerId",
                    new { customerId });
            }
        }
        Assert.Equal((0, actionDate), (schedule.Status, schedule.LastActionDate));
    }

    /// <summary>
    /// Notification: EmailBellNotificationMessage (as EmailFetchService publishes it for new mail) →
    /// EmailBellNotificationHandler → a bell notification of the mailbox owner, listed by POST /api/v1/Notifications.
    /// </summary>
    [Fact]
    public async Task NewMailBellNotificationIsListedForTheMailboxOwner()
    {
        var owner = new SignedInClient(_factory);
        var subject = "bell " + owner.Name;
        Bus.Publish(new EmailBellNotificationMessage
        {
            Items = [new EmailMessage { Id = 4711, Subject = subject, FromAddress = "alice@storage.local", FromDisplayName = "Alice", OwnerId = owner.UserId }],
        });

        JToken item = null;
        for (var i = 0; i < 120 && item == null; i++)
        {
            await Task.Delay(250);
            var (status, body) = await owner.SendAsync(HttpMethod.Post, "/api/v1/Notifications", "{\"count\":10}");
            Assert.True(status == 200, status + " " + body);
            item = JObject.Parse(body)["items"]!.FirstOrDefault(x => (string)x["payload"]?["subject"] == subject);
        }
        Assert.NotNull(item);
        Assert.Equal((int)UserNotificationType.NewEmailMessage, (int)item["notificationType"]);
        Assert.Equal("Alice", (string)item["name"]);
        Assert.EndsWith("/message/4711", (string)item["payload"]!["url"]);
    }

    /// <summary>
    /// Notification: InviteLinkMessage → InviteLinkMessageHandler → the invite mail, from the company's notification
    /// sender (its settings' SMTP block, the local mailbox alice), reaches the invited user's address (bob+tag).
    /// </summary>
    [Fact]
    public async Task InviteLinkMailReachesTheInvitedUser()
    {
        using var client = _factory.CreateClient();
        var (_, ownerId, customerId) = await SignedInClient.RegisterCompanyAsync(client);
        var settingsService = _factory.Services.GetRequiredService<ICustomerSettingsService>();
        var settings = settingsService.Get(customerId);
        settings.Smtp = new EmailSettingsSerialize
        {
            EmailId = 1, Email = "alice@storage.local", Login = "alice", Password = "alice-password", IsNotPasswordEncrypted = true,
            SmtpServer = "127.0.0.1", SmtpPort = 25, SmtpLoginType = EmailLoginType.Login,
        };
        settingsService.Save(customerId, settings);
        var address = "bob+invite-" + Guid.NewGuid().ToString("N")[..10] + "@storage.local";

        Bus.Publish(new InviteLinkMessage
        {
            LinkItem = new LinkItem { EntityId = 4711, EntityType = EntityTypes.Document },
            User = _factory.Services.GetRequiredService<IUserService>().Get(ownerId),
            ToUser = new User { Email = address, CustomerId = customerId },
        });

        var mail = await LocalMailboxes.WaitForMailAsync("bob", MailKit.Search.SearchQuery.ToContains(address));
        Assert.NotNull(mail);
        Assert.Equal("alice@storage.local", mail.From.Mailboxes.Single().Address);
    }
}
