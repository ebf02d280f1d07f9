// Stand-in for the client of the maker's licence server (R7CommonService: creates a licence for a
// customer and downloads the licence file). That server cannot be had here, so this stand-in ALWAYS
// REFUSES: it creates no licence, makes no key and hands out no licence file.
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Payments;

namespace Payments.Services;

/// <summary>
/// Licence server client that refuses every request: <see cref="CreateLicense"/> and
/// <see cref="DownloadLicense"/> throw <see cref="ApiException"/> (NotAvailable).
/// </summary>
public sealed class R7CommonService : IR7CommonService
{
    private const string Refusal = "The licence server is not available in this build: no licence is issued.";

    private readonly IR7CommonServiceSettings _settings;
    private readonly ILogger _logger;

    public R7CommonService(IR7CommonServiceSettings settings, ILoggerFactory loggerFactory)
    {
        _settings = settings;
        _logger = loggerFactory.CreateLogger<R7CommonService>();
    }

    public string CreateLicense(int userId, int quantity, string sku)
    {
        _logger.LogWarning("Licence refused for user {UserId} ({Quantity} x {Sku}); licence server {ApiUrl} is not available",
            userId, quantity, sku, _settings?.ApiUrl);
        throw new ApiException(ApiStatusCode.NotAvailable, Refusal);
    }

    public CreateLicenseResult DownloadLicense(string id)
    {
        _logger.LogWarning("Licence file {LicenseId} refused; licence server {ApiUrl} is not available", id, _settings?.ApiUrl);
        throw new ApiException(ApiStatusCode.NotAvailable, Refusal);
    }
}
