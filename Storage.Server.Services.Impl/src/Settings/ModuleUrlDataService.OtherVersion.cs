/*
 * Builds the menu module list for a user and host, and the fixed pair of links for the login page.
 * GetModuleUrls walks the customer's tails in Order and skips tails without a URL. It swaps in a
 * per-host URL from GetDomainUrls when one is set, adds a localized title, and sets ShowItem and
 * HasAccess from the user's own tails. Admin visibility also needs a permission check against the
 * user reloaded from the repository. GetLoginPage returns only the admin and Partners links, each
 * from a host setting or its default.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Handlers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Auth;
using Storage.Server.Services.MenuTails;
using Storage.Server.Services.MenuTails.Entities;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;

namespace Storage.Server.Services.Impl.Settings;

public sealed class ModuleUrlDataService : IModuleUrlDataService
{
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly ICommonSettingsService _commonSettingsService;
    private readonly IMenuTailsService _menuTailsService;
    private readonly IUserPermissionService _userPermissionService;
    private readonly IUserRepository _userRepository;
    private readonly ILogger _logger;

    public ModuleUrlDataService(IMessageSettingsService messageSettingsService,
        ILoggerFactory loggerFactory,
        ICommonSettingsService commonSettingsService,
        IMenuTailsService menuTailsService,
        IUserPermissionService userPermissionService,
        IUserRepository userRepository)
    {
        _messageSettingsService = messageSettingsService;
        _logger = loggerFactory.CreateLogger<ModuleUrlDataService>();
        _commonSettingsService = commonSettingsService;
        _menuTailsService = menuTailsService;
        _userPermissionService = userPermissionService;
        _userRepository = userRepository;
    }

    public IEnumerable<ModuleUrl> GetModuleUrls(string culture, User user, string host)
    {
        var result = new List<ModuleUrl>();
        if (user == null)
        {
            // With no user there is nothing to match against, so an empty list is returned.
            return result;
        }

        var teamSetting = _commonSettingsService.GetCacheSettings().TeamSettings;
        var domainUrls = GetDomainUrls(host, teamSetting);
        var tails = _menuTailsService.GetTails(user.CustomerId, true);
        var userTails = _menuTailsService.GetUserTails(user);

        // A tail without a URL is skipped even when a per-host URL exists for its module.
        foreach (var tail in tails.OrderBy(x => x.Order))
        {
            if (string.IsNullOrEmpty(tail.Url))
            {
                continue;
            }

            var moduleRow = new ModuleUrl
            {
                Url = tail.Url,
                Name = tail.Module.ToString(),
                Icon = tail.IconUrl,
                TailType = tail.TailType,
                HasAccess = true
            };

            result.Add(moduleRow);
            // Only a non-blank host URL replaces the tail URL. If DrawUrl for the host is blank, a
            // Partners tail keeps its own URL.
            if (domainUrls.TryGetValue(tail.Module, out var url) && !string.IsNullOrWhiteSpace(url))
            {
                moduleRow.Url = url;
            }
            // Title is set only when the culture has an entry; otherwise it stays unset.
            if (tail.TitleLocals != null && tail.TitleLocals.TryGetValue(culture, out var localTitle))
            {
                moduleRow.Title = localTitle;
            }
            // Admin shows on permissions and Home on an exact tail id match. EConsulting is never
            // shown, and other modules show when the user has any tail of the same module.
            moduleRow.ShowItem = tail.Module == Modules.Admin
                ? HasAdminModuleAccess(user)
                : tail.Module == Modules.Home
                    ? userTails.Any(x => x.Id == tail.Id)
                    : tail.Module == Modules.EConsulting
                        ? false
                        : userTails.Any(x => x.Module == tail.Module);

            // HasAccess ignores the admin permission rule, and EConsulting can have access here
            // while ShowItem stays false.
            moduleRow.HasAccess = tail.Module == Modules.Home ? userTails.Any(x => x.Id == tail.Id) : userTails.Any(x => x.Module == tail.Module);
        }

        return result;
    }

    private bool HasAdminModuleAccess(User user)
    {
        if (user == null)
        {
            return false;
        }

        // Permissions are read from the repository copy of the user, with the passed user used
        // when none is found.
        var freshUser = _userRepository.Get(user.Id) ?? user;
        var permissions = _userPermissionService.GetPermissionCodes(freshUser);
        // Any code that is not blank and does not start with "profile." (ignoring case) grants
        // admin. ["profile.edit"] gives false, while ["profile.edit", "users.view"] gives true.
        return permissions.Any(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("profile.", System.StringComparison.OrdinalIgnoreCase));
    }

    public IEnumerable<ModuleUrl> GetLoginPage(string culture, string host)
    {
        var domain = host.GetDomain();
        // The host-specific URL wins; with none, the default setting with its fallback is used.
        var urlAdmin = _messageSettingsService.GetByHost(MessageKeys.AdminUrl, domain) ??
                       _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
        var urlDraw = _messageSettingsService.GetByHost(MessageKeys.DrawUrl, domain) ??
                      _messageSettingsService.GetDefault(MessageKeys.DrawUrl, MessageKeys.DrawDefault);
        return new List<ModuleUrl>
        {
            new()
            {
                Url = urlAdmin,
                Name = Modules.Admin.ToString()
            },
            new()
            {
                Url = urlDraw,
                Name = Modules.Partners.ToString()
            }
        };
    }

    private Dictionary<Modules, string> GetDomainUrls(string host, TeamSettings teamSettings)
    {
        var domain = host.GetDomain();
        var result = new Dictionary<Modules, string>();

        var urlSite = _messageSettingsService.GetByHost(MessageKeys.SiteUrl, domain);
        var urlAdmin = _messageSettingsService.GetByHost(MessageKeys.AdminUrl, domain);
        var urlCal = _messageSettingsService.GetByHost(MessageKeys.CalendarUrl, domain);
        var urlDraw = _messageSettingsService.GetByHost(MessageKeys.DrawUrl, domain);
        var urlMail = _messageSettingsService.GetByHost(MessageKeys.MailUrl, domain);
        var urlProjects = _messageSettingsService.GetByHost(MessageKeys.ProjectsUrl, domain);
        var urlPayments = _messageSettingsService.GetByHost(MessageKeys.PaymentsUrl, domain);
        var urlContacts = _messageSettingsService.GetByHost(MessageKeys.ContactsUrl, domain);
        var urlPages = _messageSettingsService.GetByHost(MessageKeys.PagesUrl, domain);
        var urlForms = _messageSettingsService.GetByHost(MessageKeys.FormsUrl, domain);
        // The null-forgiving operator does not change the value, so unset host URLs are stored as
        // null; GetModuleUrls skips them with its blank check. Partners takes DrawUrl and
        // EConsulting takes PaymentsUrl.
        result.Add(Modules.SiteMaps, urlSite!);
        result.Add(Modules.Admin, urlAdmin!);
        result.Add(Modules.Calendar, urlCal!);
        result.Add(Modules.Mail, urlMail!);
        result.Add(Modules.Partners, urlDraw!);
        result.Add(Modules.EConsulting, urlPayments!);
        result.Add(Modules.Projects, urlProjects!);
        result.Add(Modules.NotificationSenders, urlContacts!);
        // Teams comes from team settings rather than a host setting, and is empty when they or
        // their URL are missing.
        result.Add(Modules.Teams, teamSettings?.Url ?? string.Empty);
        result.Add(Modules.Pages, urlPages!);
        result.Add(Modules.Forms, urlForms!);

        return result;
    }
}
