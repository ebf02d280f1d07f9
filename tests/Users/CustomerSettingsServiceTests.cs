/*
 * Runs CustomerSettingsService over the PostgreSQL settings and customer repositories, with each
 * test on a customer of its own. The first read stores default settings at version 1, and a save
 * raises the version to 2. A save that carries an older version is refused with Conflict. Rooms
 * access is open until a RoomsRoleAccess limits it to listed roles, and it opens again when that
 * limit is disabled.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Storage.Dal.Postgre.Impl.Auth;
using Storage.Dal.Postgre.Impl.Messages;
using Storage.Dal.Postgre.Impl.Settings;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Impl.Messages;
using Storage.Server.Services.Impl.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Users;

public class CustomerSettingsServiceTests
{
    private readonly CustomerRepository _customers = new(Database.Provider);
    private readonly CustomerSettingsRepository _settingsRepository = new(Database.Provider);

    /// <summary>
    /// Each call builds a separate service, so the final read in the first test comes from an
    /// instance that did not perform the saves.
    /// </summary>
    private CustomerSettingsService CreateService() => new(_settingsRepository, _customers,
        new MessageSettingsService(new MessageSettingsRepository(Database.Provider), NullLoggerFactory.Instance));

    private int NewCustomer() => _customers.Add(new Customer { Title = "settings-" + Guid.NewGuid().ToString("N"), Company = "test" }).Id;

    [Fact]
    public void FirstReadStoresDefaultsAndAStaleSaveIsRefused()
    {
        var customerId = NewCustomer();
        using var service = CreateService();

        var settings = service.Get(customerId);
        // Reading the repository directly shows that Get itself wrote the defaults.
        Assert.Equal(1, _settingsRepository.Get(customerId).Version);
        Assert.Equal("sAMAccountName", settings.Ldap.Mapping.Login);
        Assert.False(service.HasSettingsSmtpNotifying(customerId));

        settings.TimeZoneId = 42;
        service.Save(customerId, settings);
        Assert.Equal(42, service.Get(customerId).TimeZoneId);
        Assert.Equal(2, _settingsRepository.Get(customerId).Version);

        // The copy read before the last save still carries version 1.
        var stale = settings.Clone();
        stale.Version = 1;
        var error = Assert.Throws<ApiException>(() => service.Save(customerId, stale));
        Assert.Equal(ApiStatusCode.Conflict, error.Code);
        // A fresh service still reads 42, so the refused save changed nothing that was stored.
        Assert.Equal(42, CreateService().Get(customerId).TimeZoneId);
    }

    [Fact]
    public void RoomsAreOpenUnlessLimitedToListedRoles()
    {
        var customerId = NewCustomer();
        using var service = CreateService();
        Assert.True(service.HasRoomsAccess(customerId, new long[] { 5 }));

        var settings = service.Get(customerId);
        settings.RoomsRoleAccess = new RoomsRoleAccess { IsDisabled = false, RoleIds = new List<long> { 5 } };
        service.Save(customerId, settings);
        // One listed role among several is enough. An empty list holds none, so it is refused.
        Assert.True(service.HasRoomsAccess(customerId, new long[] { 6, 5 }));
        Assert.False(service.HasRoomsAccess(customerId, new long[] { 6 }));
        Assert.False(service.HasRoomsAccess(customerId, Array.Empty<long>()));

        settings = service.Get(customerId);
        settings.RoomsRoleAccess.IsDisabled = true;
        service.Save(customerId, settings);
        // With IsDisabled set, the role list no longer applies and role 6 gets in again.
        Assert.True(service.HasRoomsAccess(customerId, new long[] { 6 }));
    }
}
