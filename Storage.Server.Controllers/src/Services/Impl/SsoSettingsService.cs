using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.HostBase.Entities;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;

namespace Storage.Server.Controllers.Services.Impl;

/// <summary>
/// SAML single sign-on settings kept in the active Saml2 row of the auth configurations
/// (IAuthConfigurationRepository), the row that AuthConfigurationService reads: the settings as
/// flat JSON, the signing certificate (PKCS#12) and its password in their own columns. The row is
/// installation-wide, so the operation context only names who made the change in the log.
/// </summary>
public sealed class SsoSettingsService : ISsoSettingsService
{
    private readonly IAuthConfigurationRepository _repository;
    private readonly ILogger<SsoSettingsService> _logger;

    public SsoSettingsService(IAuthConfigurationRepository repository, ILogger<SsoSettingsService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// The password travels in the Pfx row, not in the JSON: a non-empty SigningCertificatePassword
    /// replaces the stored one, an empty one keeps it.
    /// </summary>
    public void Save(SamlConfiguration configuration, SsoSettingsOperationContext operationContext)
    {
        if (configuration == null)
            throw new ApiException(ApiStatusCode.BadRequest, "Empty SAML configuration");

        var active = _repository.GetActiveByType(AuthConfigurationType.Saml2);
        var password = string.IsNullOrEmpty(configuration.SigningCertificatePassword)
            ? active?.PfxPassword
            : configuration.SigningCertificatePassword;

        var json = ToJson(configuration);
        var saved = Store(active, json, active?.Pfx, password);

        _logger.LogInformation("SAML settings saved. ConfigurationId={Id};UserId={UserId};CustomerId={CustomerId}",
            saved.Id, operationContext.UserId, operationContext.CustomerId);
    }

    /// <summary>
    /// The stored settings without the certificate password; null while none are saved.
    /// </summary>
    public SamlConfiguration Get(SsoSettingsOperationContext operationContext)
    {
        var active = _repository.GetActiveByType(AuthConfigurationType.Saml2);
        if (active == null)
            return null;

        var configuration = FromJson(active.Json);
        configuration.SigningCertificatePassword = null;
        return configuration;
    }

    /// <summary>
    /// The file must open as PKCS#12 with the password; it then becomes the signing certificate of
    /// the active row (a row is made when none exists) and its name the SigningCertificateFile.
    /// </summary>
    public void UploadCertificate(Stream stream, string password, string originalFileName, SsoSettingsOperationContext operationContext)
    {
        if (stream == null)
            throw new ApiException(ApiStatusCode.BadRequest, "Empty certificate file");

        byte[] pfx;
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            pfx = memory.ToArray();
        }

        if (pfx.Length == 0)
            throw new ApiException(ApiStatusCode.BadRequest, "Empty certificate file");

        try
        {
            using var certificate = X509CertificateLoader.LoadPkcs12(pfx, password);
        }
        catch (CryptographicException e)
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"The certificate can not be opened: {e.Message}");
        }

        var active = _repository.GetActiveByType(AuthConfigurationType.Saml2);
        var configuration = active == null ? new JObject() : ParseObject(active.Json);
        configuration[nameof(SamlConfiguration.SigningCertificateFile)] = originalFileName;
        var json = configuration.ToString(Formatting.None);

        var saved = Store(active, json, pfx, password);

        _logger.LogInformation("SAML signing certificate uploaded. ConfigurationId={Id};File={File};UserId={UserId};CustomerId={CustomerId}",
            saved.Id, originalFileName, operationContext.UserId, operationContext.CustomerId);
    }

    /// <summary>Writes the active SAML row (a new one when none exists) and deactivates the others.</summary>
    private AuthConfiguration Store(AuthConfiguration active, string json, byte[] pfx, string password)
    {
        var item = new AuthConfiguration
        {
            Id = active?.Id ?? 0,
            Type = AuthConfigurationType.Saml2,
            Json = json,
            Pfx = pfx,
            PfxPassword = password,
            IsActive = true
        };
        var saved = active == null ? _repository.Insert(item) : _repository.Update(item);
        _repository.DeactivateAllExcept(AuthConfigurationType.Saml2, saved.Id);
        return saved;
    }

    private static string ToJson(SamlConfiguration configuration)
    {
        var value = JObject.FromObject(configuration);
        value.Remove(nameof(SamlConfiguration.SigningCertificatePassword));
        return value.ToString(Formatting.None);
    }

    /// <summary>
    /// Reads flat JSON or a nested "Saml2" object, as AuthConfigurationService does.
    /// </summary>
    private static SamlConfiguration FromJson(string json)
    {
        var value = ParseObject(json);
        if (value.GetValue("Saml2", StringComparison.OrdinalIgnoreCase) is JObject section)
            value = section;

        return value.ToObject<SamlConfiguration>() ?? new SamlConfiguration();
    }

    private static JObject ParseObject(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new JObject();

        return JToken.Parse(json) as JObject ?? new JObject();
    }
}
