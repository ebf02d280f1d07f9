using Autofac;
using Bsa.Msa.Autofac;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Storage.Dal.Postgre.Impl;
using Storage.HostBase;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.CommonServices;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Processing.Handlers.Notifications;
using Storage.Server.Services.Impl.Messages;
using Storage.Server.Services.Impl.Notifications;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Notifications.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Users;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Notifications;

/// <summary>
/// Bell notifications of a role change: published on the in-process bus as RoleService publishes them,
/// saved by the 009 handler through BellNotificationsService and listed back through it.
/// </summary>
public class BellNotificationBusTests
{
    private static IContainer BuildContainer()
    {
        var builder = new ContainerBuilder();
        // No IConfiguration of its own: the bus installer would hand it to the whole process (MsaConfiguration), whose
        // settings the hosts of test classes running beside this one read.
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        // The PostgreSQL repositories the host's way, on the test database.
        builder.RegisterRepositoryPs();
        builder.RegisterType<Storage.Dal.Postgre.Impl.Settings.UserSettingsRepository>().As<Storage.Server.Dal.Settings.IUserSettingsRepository>().SingleInstance();
        builder.RegisterInstance(Database.Provider).As<IConnectionProvider>();
        // UserRepository reads roles through it; the bell path lists users without roles.
        builder.Register(_ => new Lazy<IRoleService>(() => throw new InvalidOperationException("not used here")));
        builder.RegisterType<MessageSettingsService>().As<IMessageSettingsService>().SingleInstance();
        builder.RegisterType<BellNotificationsService>().As<IBellNotificationsService>().SingleInstance();

        // As Storage.Server.Host/src/Program.cs does.
        AutofacContainerInstaller.InstallServices(builder);
        builder.RegisterAssemblyTypes(typeof(RoleBellNotificationMessageHandler).Assembly)
            .AsClosedTypesOf(typeof(IMessageHandler<>))
            .InstancePerDependency();
        return builder.Build();
    }

    [Fact]
    public async Task PublishedRoleChangeIsListedInTheBellUnlessTheUserSwitchedItsKindOff()
    {
        using var container = BuildContainer();
        var bus = container.Resolve<ISingleRmqBus>();
        var bell = container.Resolve<IBellNotificationsService>();
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);

        var company = "bell-" + Guid.NewGuid().ToString("N");
        var customerId = connection.ExecuteScalar<int>(
            @"INSERT INTO public.""Customers"" (""Title"", ""Company"", ""Status"") VALUES (:company, :company, :status) RETURNING ""Id""",
            new { company, status = (int)CustomerStatus.Active });
        var roleId = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""Roles"" (""CustomerId"", ""Type"", ""Name"") VALUES (:customerId, 0, 'Accountants') RETURNING ""Id""", new { customerId });
        var user = new User { Id = Random.Shared.NextInt64(1_000_000_000, long.MaxValue), CustomerId = customerId };
        var admin = new User { Id = Random.Shared.NextInt64(1_000_000_000, long.MaxValue), Name = "Admin Adminov", CustomerId = customerId };

        // Published as RoleService.SaveUserRoles does for an assigned role.
        bus.Publish(new RoleBellNotificationMessage { ActionType = ActionType.Add, ActionUser = admin, UserId = user.Id, RoleId = roleId });
        Assert.True(await container.Resolve<BusManager>().WaitForIdleAsync(TimeSpan.FromSeconds(30)));

        var list = bell.GetList(new GetNotificationsPagedRequest { Count = 10 }, user);
        var item = Assert.IsType<RoleAssignedUserNotificationModel>(Assert.Single(list.Items));
        Assert.Equal(1, list.UnreadCount);
        Assert.Equal(admin.Id, item.UserId);
        Assert.Equal("Admin Adminov", item.Name);
        Assert.Equal(NotificationState.Unread, item.State);
        var payload = JObject.FromObject(item.Payload!);
        Assert.Equal("Accountants", (string)payload["Subject"]!);
        Assert.Equal(company, (string)payload["CustomerName"]!);

        // The user switches removed-role notifications off: the removal is not saved for them.
        bell.SaveUserNotificationSettings(new SaveUserNotificationSettingsRequest
        {
            UserId = user.Id,
            Items = [new UserNotificationSettingItem { Type = UserNotificationType.RoleDeleted, IsEnabled = false }]
        }, user);
        Assert.False(bell.GetUserNotificationSettings(user.Id, user).Items.Single(x => x.Type == UserNotificationType.RoleDeleted).IsEnabled);
        bus.Publish(new RoleBellNotificationMessage { ActionType = ActionType.Delete, ActionUser = admin, UserId = user.Id, RoleId = roleId });
        Assert.True(await container.Resolve<BusManager>().WaitForIdleAsync(TimeSpan.FromSeconds(30)));

        // Read: gone from the unread list, still in the full one.
        bell.MarkAsRead(null, user, NotificationState.Read);
        var unread = bell.GetList(new GetNotificationsPagedRequest { Count = 10 }, user);
        Assert.Empty(unread.Items);
        Assert.Equal(0, unread.UnreadCount);
        var all = bell.GetList(new GetNotificationsPagedRequest { Count = 10, IsAll = true }, user);
        Assert.Equal(NotificationState.Read, Assert.Single(all.Items).State);

        // Another plain user may not read these settings.
        Assert.Throws<AccessDeniedException>(() => bell.GetUserNotificationSettings(user.Id, new User { Id = admin.Id, CustomerId = customerId }));
    }
}
