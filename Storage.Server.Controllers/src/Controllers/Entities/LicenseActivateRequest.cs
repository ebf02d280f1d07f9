/*
 * License activation shapes. The request carries installation, machine, product, subscription and
 * group strings. The internal object holds the product type, company, signature, connection count,
 * key guid, and nullable start and end dates. The answer returns data together with a file name.
 * Property names are lower-case or snake_case, unlike the other models.
 */
namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class LicenseActivateRequest
{
    public string installationGuid { get; set; }

	public string machineHostname { get; set; }

	public string machineID { get; set; }

	public string machineIP { get; set; }

	public string operatingSystem { get; set; }

	public string productType { get; set; }

	public string productVersion { get; set; }

	public string subscriptionId { get; set; }

	public string groupId { get; set; }
}

public sealed class LicenseInternalObject
{
    public string product_type { get; set; }

	public string company { get; set; }

	public string signature { get; set; }

	public int connections { get; set; }

	public string key_guid { get; set; }

	public DateTime? start_date { get; set; }

	public DateTime? end_date { get; set; }
}

public sealed class LicenseActivateAnswer
{
    public string data { get; set; }

	public string fileName { get; set; }
}
