/*
 * Plain data models for a user's settings record: identifiers for the record, customer and user,
 * plus a list of tabs, each with an id, a name, a type and an untyped settings object.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.Impl.Settings;

public sealed class UsersTabDataModel
{
    public long Id { get; set; }
    public string Name { get; set; }
    public Storage.Server.Services.Settings.Entities.TabType Type { get; set; }
    public object Settings { get; set; }
}

public sealed class UserSettingDataModel
{
    public long Id { get; set; }

    public long CustomerId { get; set; }

    public long UserId { get; set; }

    public List<UsersTabDataModel> Tabs { get; set; }
}
