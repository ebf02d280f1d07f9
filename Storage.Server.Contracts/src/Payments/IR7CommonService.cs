/*
 * Declares licence creation for a user, quantity and sku, and downloading a licence result by id.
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
