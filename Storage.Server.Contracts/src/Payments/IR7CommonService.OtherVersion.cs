/*
 * Creates a license from a user id, a quantity and a sku, and downloads one by id.
 */
using Storage.Server.Contracts.Payments.Entities;

namespace Storage.Server.Contracts.Payments
{
    public interface IR7CommonService
    {
        string CreateLicense(int userId, int quantity, string sku);

        CreateLicenseResult DownloadLicense(string id);
    }
}
