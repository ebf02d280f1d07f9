using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.UserQuotas;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Services.Impl.Settings;

/// <summary>
/// Customer settings kept as one JSON row per customer. A customer without a row gets the default
/// set (pack or SaaS, after the AppType setting) written on first read, so readers always get
/// settings. Reads are cached for a short time and every write refreshes the entry.
/// </summary>
public sealed class CustomerSettingsService : ICustomerSettingsService, IDisposable
{
    private const int CacheSeconds = 10;

    private readonly ICustomerSettingsRepository _customerSettingsRepository;
    private readonly ICustomerRepository _customerRepository;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly Cache<int, CustomerSettingDataModel> _cache = new(CacheSeconds);

    public CustomerSettingsService(
        ICustomerSettingsRepository customerSettingsRepository,
        ICustomerRepository customerRepository,
        IMessageSettingsService messageSettingsService)
    {
        _customerSettingsRepository = customerSettingsRepository;
        _customerRepository = customerRepository;
        _messageSettingsService = messageSettingsService;
    }

    /// <summary>
    /// Writes the settings; the version read with them must still be the stored one, otherwise
    /// another writer came first and the save is refused with Conflict.
    /// </summary>
    public void Save(int customerId, CustomerSettingDataModel settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!TrySave(customerId, settings))
            throw new ApiException(ApiStatusCode.Conflict, $"Settings of customer {customerId} were changed by another request");
    }

    /// <summary>
    /// Writes the default settings for a customer and returns them; when another request wrote
    /// the first settings meanwhile, those are returned.
    /// </summary>
    public CustomerSettingDataModel SaveDefault(int customerId)
    {
        var settings = _messageSettingsService.IsSaas() ? GetDefaultSaasSettings() : GetDefaultPackSettings();
        var stored = _customerSettingsRepository.Get(customerId);
        settings.Version = stored?.Version ?? 0;
        if (TrySave(customerId, settings))
            return settings;

        stored = _customerSettingsRepository.Get(customerId);
        return Read(stored) ?? settings;
    }

    private bool TrySave(int customerId, CustomerSettingDataModel settings)
    {
        var stored = _customerSettingsRepository.Save(new CustomerSetting
        {
            CustomerId = customerId,
            Json = JsonConvert.SerializeObject(settings),
            Version = settings.Version
        });
        _cache.SetValue(customerId, null);
        if (stored == null)
            return false;

        settings.Version = stored.Version;
        return true;
    }

    private static CustomerSettingDataModel Read(CustomerSetting entity)
    {
        if (entity == null || string.IsNullOrWhiteSpace(entity.Json))
            return null;

        var settings = JsonConvert.DeserializeObject<CustomerSettingDataModel>(entity.Json);
        if (settings != null)
            settings.Version = entity.Version;
        return settings;
    }

    /// <summary>
    /// The stored settings of the customer; a customer with none gets the defaults written first.
    /// The result is a copy, so callers may change it before <see cref="Save"/>.
    /// </summary>
    public CustomerSettingDataModel Get(int customerId)
    {
        if (_cache.TryGetValue(customerId, out var cached) && cached != null)
            return cached.Clone();

        var settings = Read(_customerSettingsRepository.Get(customerId)) ?? SaveDefault(customerId);

        settings.LocalNetworks ??= new Dictionary<string, string>();
        _cache.SetValue(customerId, settings);
        return settings.Clone();
    }

    /// <summary>
    /// True when the customer has an SMTP sender for notifications: a mail account or a server.
    /// </summary>
    public bool HasSettingsSmtpNotifying(int customerId)
    {
        var smtp = Get(customerId).Smtp;
        return smtp != null && (smtp.EmailId.HasValue || !string.IsNullOrWhiteSpace(smtp.SmtpServer));
    }

    /// <inheritdoc />
    public void SetCustomerParentSettings(int customerId, bool set)
    {
        _customerRepository.SetParentSettings(customerId, set);
        _cache.SetValue(customerId, null);
    }

    /// <summary>
    /// Every customer with its settings (defaults written for customers that have none).
    /// </summary>
    public IEnumerable<CustomerWithSettings> GetAll()
    {
        return (_customerRepository.GetAll() ?? new List<Contracts.Models.Customer>())
            .Select(customer => new CustomerWithSettings { Customer = customer, Settings = Get(customer.Id) })
            .ToList();
    }

    /// <inheritdoc />
    public EmailSettingsSerialize MapSettingsSmtp(Contracts.ServerSettings.EmailSettingsModel smtp)
    {
        if (smtp == null)
            return null;

        return new EmailSettingsSerialize
        {
            EmailId = smtp.Email?.Id,
            Email = smtp.EmailAddress ?? smtp.Email?.Name,
            Login = smtp.Login,
            Password = smtp.Password,
            Name = smtp.Name,
            SmtpServer = smtp.SmtpServer,
            SmtpPort = smtp.SmtpPort,
            SmtpConnectionType = smtp.SmtpConnectionType,
            SmtpLoginType = smtp.SmtpLoginType,
            IsNotPasswordEncrypted = smtp.IsNotPasswordEncrypted
        };
    }

    /// <summary>
    /// A mail-server integration names only the mail account that sends; the server comes from it.
    /// </summary>
    public EmailSettingsSerialize MapSettingsSmtp(EmailServerIntegrationSmtp smtp)
    {
        if (smtp == null)
            return null;

        return new EmailSettingsSerialize { EmailId = smtp.EmailId };
    }

    /// <summary>
    /// Active Directory attribute names for the user fields.
    /// </summary>
    public LdapFieldsMappingModel GetDefaultLdapMapFields()
    {
        return new LdapFieldsMappingModel
        {
            UId = "objectGUID",
            Login = "sAMAccountName",
            FirstName = "givenName",
            SecondName = "sn",
            MiddleName = "middleName",
            Email = "mail",
            Phone = "telephoneNumber",
            PrincipalName = "userPrincipalName",
            Position = "title",
            Organization = "company",
            City = "l",
            Department = "department",
            Notes = "description",
            GroupMember = "memberOf",
            Image = "thumbnailPhoto",
            ChangeDate = "whenChanged"
        };
    }

    /// <summary>
    /// Defaults of an on-premises installation.
    /// </summary>
    public CustomerSettingDataModel GetDefaultPackSettings()
    {
        return new CustomerSettingDataModel
        {
            Tabs = new List<Dal.Users.UserTab>(),
            Support = new SupportData(),
            UserIp = new IpSettingsModel { Enabled = false, IpAddresses = new List<string>() },
            AdminIp = new IpSettingsModel { Enabled = false, IpAddresses = new List<string>() },
            PassEnterCount = new PassEnterCountModel { Enabled = false, Count = 5 },
            Ldap = new LdapSettingsModel { Enabled = false, Mapping = GetDefaultLdapMapFields() },
            PasswordSecurity = new PasswordSecurity
            {
                MinLength = 8,
                UseCapitalLetters = true,
                UseDigital = true,
                UseSpecialCharacters = false,
                UseLowLetter = true
            },
            LocalNetworks = new Dictionary<string, string>(),
            QuotaRules = Contracts.UserQuotas.QuotaRules.None,
            // Token lifetime in minutes: one day, the lifetime AuthService gives a token when a customer has no settings.
            SessionDuration = 24 * 60
        };
    }

    /// <summary>
    /// Defaults of the hosted (SaaS) service; the code names no value that differs from the pack
    /// set, so it is the pack set.
    /// </summary>
    public CustomerSettingDataModel GetDefaultSaasSettings()
    {
        return GetDefaultPackSettings();
    }

    /// <summary>
    /// Room sections are open unless the customer limits them to roles; then one of the given
    /// roles must be listed. A disabled limit does not restrict.
    /// </summary>
    public bool HasRoomsAccess(int customerId, IEnumerable<long> roleIds)
    {
        var access = Get(customerId).RoomsRoleAccess;
        if (access == null || access.IsDisabled)
            return true;

        var allowed = access.RoleIds ?? new List<long>(0);
        return roleIds != null && roleIds.Any(allowed.Contains);
    }

    public void Dispose()
    {
        _cache.Dispose();
    }
}
