/*
 * Declares one read that returns every stored setting entity as a list.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Settings.Entities;

namespace Storage.Server.Dal.Settings;

public interface ISettingsRepository
{
    List<Setting> GetAll();
}
