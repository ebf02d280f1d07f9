/*
 * Builds the list of module links for a signed-in user, and the short link list for the login
 * page. For a user, the customer's tails are walked in display order. Each link is replaced by a
 * host-specific URL from the message settings when one is configured. Visibility and access come
 * from comparing each tail against the tails the user has. Per-host URLs come from GetDomainUrls,
 * while the login page resolves its Admin and Draw URLs on its own, with default values as
 * fallback.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.MenuTails;
using Storage.Server.Services.MenuTails.Entities;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Services.Impl.Settings;

public sealed class ModuleUrlDataService : IModuleUrlDataService
{
    #region Properties and fields

    private readonly IMessageSettingsService _messageSettingsService;
    private readonly ICommonSettingsService _commonSettingsService;
    private readonly IMenuTailsService _menuTailsService;
    private readonly IUserPermissionService _userPermissionService;
    private readonly IUserRepository _userRepository;

    private readonly ILogger _logger;

    #endregion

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
        var res = new List<ModuleUrl>();

        // A null user yields an empty list, and no settings or tails are read.
        if (user == null)
        {
            return res;
        }

        var teamSettings = _commonSettingsService.GetCacheSettings().TeamSettings;

        // Built once per call, so each tail needs only a dictionary lookup. An entry is null when
        // the host has no value, except Team, which falls back to an empty string.
        var urls = GetDomainUrls(host, teamSettings);

        // Tails for current user customer
        var customerTails = _menuTailsService.GetTails(user.CustomerId, true);
        // All tails in customer level
        var tails = _menuTailsService.GetUserTails(user);

        // Only tails with a non-empty Url produce an entry, and the output follows each tail's
        // Order value.
        foreach (var tail in customerTails.OrderBy(x => x.Order))
        {
            if (!string.IsNullOrEmpty(tail.Url))
            {
                ModuleUrl moduleUrl;

                res.Add(moduleUrl = new ModuleUrl()
                {
                    Url = tail.Url,
                    Name = tail.Module.ToString(),
                    Icon = tail.IconUrl,
                    TailType = tail.TailType,
                    HasAccess = true
                });

                // The host-specific URL replaces the tail's own URL only when it is present and
                // not whitespace. A null or blank setting keeps tail.Url.
                if (urls.TryGetValue(tail.Module, out var moduleUrlValue) && !string.IsNullOrWhiteSpace(moduleUrlValue))
                {
                    moduleUrl.Url = moduleUrlValue;
                }

                string title;

                // Title stays unset when GetTitle finds no title for the culture.
                if ((title = MenuTailTitles.GetTitle(tail.TitleLocals, culture)) is not null)
                {
                    moduleUrl.Title = title;
                }

                // Admin visibility depends on the user's permission codes. Home is matched on the
                // exact tail Id. Payments is never shown. Any other module is shown when the user
                // has any tail of that module.
                moduleUrl.ShowItem = tail.Module switch
                {
                    Modules.Admin => HasAdminModuleAccess(user),
                    Modules.Home => tails.Any(x => x.Id == tail.Id),
                    Modules.Payments => false,
                    _ => tails.Any(x => x.Module == tail.Module)
                };
                // Overwrites the true set above. Unlike ShowItem, Admin and Payments are judged
                // like other modules here, so a Payments tail the user holds ends up hidden but
                // with HasAccess true.
                moduleUrl.HasAccess = tail.Module == Modules.Home
                    ? tails.Any(x => x.Id == tail.Id)
                    : tails.Any(x => x.Module == tail.Module);
            }
        }

        return res;
    }

    /// <summary>
    /// True when the user holds at least one non-blank permission code that does not start with
    /// "profile." in any letter case. For example, {"profile.edit"} gives false, while
    /// {"profile.edit", "users.view"} gives true.
    /// </summary>
    private bool HasAdminModuleAccess(User user)
    {
        if (user == null)
        {
            return false;
        }

        // Reloads the user by Id so permissions come from the stored record, and falls back to the
        // passed object when the repository returns null.
        var fullUser = _userRepository.Get(user.Id) ?? user;
        var permissions = _userPermissionService.GetPermissionCodes(fullUser);
        return permissions.Any(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("profile.", System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Needs no user and always returns two entries, Admin then Draw. Each URL is the host's
    /// setting or, only when that is null, the default setting, so an empty per-host value is kept
    /// as is.
    /// </summary>
    public IEnumerable<ModuleUrl> GetLoginPage(string culture, string host)
    {
        var domain = host.GetDomain();

        var siteUrl = _messageSettingsService.GetByHost(MessageKeys.AdminUrl, domain)
                      ?? _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
        var drawUrl = _messageSettingsService.GetByHost(MessageKeys.DrawUrl, domain)
                      ?? _messageSettingsService.GetDefault(MessageKeys.DrawUrl, MessageKeys.DrawDefault);

        return new List<ModuleUrl>
        {
            new()
            {
                Url = siteUrl, Name = Modules.Admin.ToString()
            },
            new()
            {
                Url = drawUrl, Name = Modules.Draw.ToString()
            }
        };
    }

    /// <summary>
    /// Maps eleven modules to per-host URLs, adding each enum key once so Add never meets a
    /// duplicate. Team's URL comes from team settings rather than message settings.
    /// </summary>
    private Dictionary<Modules, string> GetDomainUrls(string host, TeamSettings teamSettings)
    {
        var domain = host.GetDomain();

        var urls = new Dictionary<Modules, string>();

        var siteUrl = _messageSettingsService.GetByHost(MessageKeys.SiteUrl, domain);
        var adminUrl = _messageSettingsService.GetByHost(MessageKeys.AdminUrl, domain);
        var calendarUrl = _messageSettingsService.GetByHost(MessageKeys.CalendarUrl, domain);
        var drawUrl = _messageSettingsService.GetByHost(MessageKeys.DrawUrl, domain);
        var mailUrl = _messageSettingsService.GetByHost(MessageKeys.MailUrl, domain);
        var projectUrl = _messageSettingsService.GetByHost(MessageKeys.ProjectsUrl, domain);
        var billingUrl = _messageSettingsService.GetByHost(MessageKeys.PaymentsUrl, domain);
        var contactsUrl = _messageSettingsService.GetByHost(MessageKeys.ContactsUrl, domain);
        var teamUrl = teamSettings?.Url ?? string.Empty;
        var pagesUrl = _messageSettingsService.GetByHost(MessageKeys.PagesUrl, domain);
        var formsUrl = _messageSettingsService.GetByHost(MessageKeys.FormsUrl, domain);

        urls.Add(Modules.Site, siteUrl);
        urls.Add(Modules.Admin, adminUrl);
        urls.Add(Modules.Calendar, calendarUrl);
        urls.Add(Modules.Mail, mailUrl);
        urls.Add(Modules.Draw, drawUrl);
        urls.Add(Modules.Payments, billingUrl);
        urls.Add(Modules.Projects, projectUrl);
        urls.Add(Modules.Contacts, contactsUrl);
        urls.Add(Modules.Team, teamUrl);
        urls.Add(Modules.Pages, pagesUrl);
        urls.Add(Modules.Forms, formsUrl);

        return urls;
    }
}
