/*
 * Declares getting module URLs for a culture, user and host, and the login page entries for a
 * culture and host with no user.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Settings.Entities;

namespace Storage.Server.Services.Settings
{
    public interface IModuleUrlDataService
    {
        IEnumerable<ModuleUrl> GetModuleUrls(string culture, User user, string host);
        IEnumerable<ModuleUrl> GetLoginPage(string culture, string host);
    }
}
