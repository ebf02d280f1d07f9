/*
 * Contract for checking license validity and the availability of license modules.
 */
using Storage.Server.Common;

namespace Storage.Server.Services;

public interface ILicenseService
{
    bool IsValid();
    bool IsAvailable(LicenseModules modules);
}
