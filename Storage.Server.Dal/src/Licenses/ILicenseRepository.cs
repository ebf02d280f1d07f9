using System.Collections.Generic;

namespace Storage.Server.Dal.Licenses;

/// <summary>
/// Licence codes and installed licences.
/// </summary>
public interface ILicenseRepository
{
    List<LicenseCode> GetCodes(long ownerId);

    LicenseCode GetByUserId(long id, string productType);

    LicenseCode Save(LicenseCode item);

    LicenseCode GetByCode(string code);

    /// <summary>
    /// Marks the code as used; returns the number of rows changed.
    /// </summary>
    int Activate(string code);

    /// <summary>
    /// Changes only the status of the licence.
    /// </summary>
    void UpdateStatus(LicenseData item);

    LicenseData Save(LicenseData item);

    List<LicenseData> Get(int customerId);

    List<LicenseData> Get(string machineId, string productType);

    List<LicenseData> Get(string key);
}
