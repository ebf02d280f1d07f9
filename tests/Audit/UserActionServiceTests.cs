/*
 * Checks that user-action audit records round-trip through the service and the PostgreSQL
 * database. One service instance is started, saves a record, then is stopped and disposed. A
 * second instance, built by CreateService, lists the records as a super administrator, filtered by
 * user and by action kind. Each test draws its user id from a high random range, so the user
 * filter keeps the counts to the rows that run wrote.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Storage.Dal.Postgre.Impl.Auth;
using Storage.Dal.Postgre.Impl.Files;
using Storage.Dal.Postgre.Impl.Messages;
using Storage.Dal.Postgre.Impl.UserActions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Common;
using Storage.Server.Services.Impl.Customers;
using Storage.Server.Services.Impl.Messages;
using Storage.Server.Services.Impl.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Audit;

public class UserActionServiceTests
{
    /// <summary>
    /// Shared by every service the tests build, and used directly to register the action type whose
    /// Id the kind filter needs.
    /// </summary>
    private readonly UserActionRepository _repository = new(Database.Provider);

    /// <summary>
    /// Each call builds a new service over the same database. The listing therefore runs on an
    /// instance separate from the one that saved and was disposed.
    /// </summary>
    private UserActionService CreateService() => new(
        _repository,
        new UserRepository(Database.Provider, new Lazy<Storage.Server.Dal.Auth.IRoleService>(() => null!)),
        NullLoggerFactory.Instance,
        // Only AuditCustomers is reached, which for a super administrator reads no dependency.
        new CustomersService(null!, null!, null!, null!, null!, null!, null!, null!, null!, null!,
            NullLoggerFactory.Instance, null!, null!, null!, null!, null!),
        new MessageSettingsService(new MessageSettingsRepository(Database.Provider), NullLoggerFactory.Instance),
        new DocumentRepository(Database.Provider));

    /// <summary>
    /// Makes one page of at most 10 items. With no filters, FilterConditions is an empty list.
    /// </summary>
    private static BasePagedRequest Request(params FilterCondition[] filters) => new()
    {
        Count = 10,
        FilterConditions = filters.ToList()
    };

    [Fact]
    public async Task SavedActionIsListedBackByItsUserAndKindFilters()
    {
        // Ids fall between 900,000,001 and 999,999,999. Filtering by this id keeps other runs'
        // rows out of TotalCount.
        var userId = 900_000_000L + Random.Shared.Next(1, 99_999_999);
        var folderName = "audit-" + Guid.NewGuid().ToString("N");
        // Registers EditDirectory for culture "ru" so that GetActionTypeByCode finds it on the
        // next line.
        _repository.SaveActionTypes(new List<UserActionTypeInfo>
        {
            new() { TypeCode = nameof(UserActionType.EditDirectory), Culture = "ru", Name = "Изменение папки", System = "storage" }
        });
        var kindId = _repository.GetActionTypeByCode(nameof(UserActionType.EditDirectory), "ru").Id;

        var service = CreateService();
        // StartAsync comes before SaveAsync, and StopAsync runs before the listing, so the record
        // is written by the time it is read.
        await service.StartAsync(CancellationToken.None);
        await service.SaveAsync(new List<UserActionData>
        {
            new()
            {
                UserId = userId,
                UserName = "auditor",
                Type = UserActionType.EditDirectory,
                EntityType = EntityTypes.Directory,
                Date = DateTime.UtcNow,
                Obj = new DirectoryUserActionJson { Name = folderName }
            }
        });
        // Stopping drains the queue through the repository.
        await service.StopAsync(CancellationToken.None);
        service.Dispose();

        // The viewer's culture is "ru", matching the culture the action type was registered under.
        var admin = new User { Id = 1, Culture = "ru", Roles = new List<Role> { new() { Type = RoleType.SuperAdministrator } } };
        var listed = await CreateService().ViewListAsync(Request(
            new FilterCondition { Type = FilterType.Users, NumValues = new[] { userId } },
            new FilterCondition { Type = FilterType.KindUserAction, NumValues = new[] { kindId } }), admin, CancellationToken.None);

        // TotalCount 1 shows that the two filters together narrow the list to exactly the record
        // saved above.
        Assert.Equal(1, listed.TotalCount);
        var item = Assert.Single(listed.Items);
        Assert.Equal(UserActionType.EditDirectory, item.Type);
        Assert.Equal(userId, item.UserId);
        // The title comes from the Name of the saved DirectoryUserActionJson and carries the
        // record's EntityType.
        Assert.Contains(item.Titles, x => x.Title == folderName && x.Type == EntityTypes.Directory);

        // Same kind filter but a different user: zero rows shows the user filter is applied, not
        // only the kind filter.
        var otherUser = await CreateService().ViewListAsync(Request(
            new FilterCondition { Type = FilterType.Users, NumValues = new[] { userId + 1 } },
            new FilterCondition { Type = FilterType.KindUserAction, NumValues = new[] { kindId } }), admin, CancellationToken.None);
        Assert.Equal(0, otherUser.TotalCount);
    }

    [Fact]
    public async Task RootFolderTitleIsShownInTheViewersCulture()
    {
        var userId = 900_000_000L + Random.Shared.Next(1, 99_999_999);
        var service = CreateService();
        await service.StartAsync(CancellationToken.None);
        await service.SaveAsync(new List<UserActionData>
        {
            new() { UserId = userId, UserName = "auditor", Type = UserActionType.EditDirectory, EntityType = EntityTypes.Directory,
                Date = DateTime.UtcNow, Obj = new DirectoryUserActionJson { Name = "Корзина" } }
        });
        await service.StopAsync(CancellationToken.None);
        service.Dispose();

        // Unlike the first test, the viewer's culture here is "en".
        var admin = new User { Id = 1, Culture = "en", Roles = new List<Role> { new() { Type = RoleType.SuperAdministrator } } };
        var listed = await CreateService().ViewListAsync(Request(
            new FilterCondition { Type = FilterType.Users, NumValues = new[] { userId } }), admin, CancellationToken.None);

        // The record was saved with a Russian root-folder name, and the single title comes back in
        // the viewer's culture as "Recycle bin".
        Assert.Equal("Recycle bin", Assert.Single(Assert.Single(listed.Items).Titles).Title);
    }
}
