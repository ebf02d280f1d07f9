/*
 * Plain data shapes for user settings: a model ties a customer and user to a list of tabs, each
 * with id, name, type and untyped settings.
 */
using System.Collections.Generic;
using Storage.Server.Services.Settings.Entities;

namespace Storage.Server.Services.Impl.Settings;

public sealed class UsersTabDataModel
{
    public long Id { get; set; }
    public string Name { get; set; }
    public TabType Type { get; set; }
    public object Settings { get; set; }
}

public sealed class UserSettingDataModel
{
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public long UserId { get; set; }
    public List<UsersTabDataModel> Tabs { get; set; }
}
