/*
 * Records a user import for one owner and customer: its mode, two fingerprints, the stored confirm
 * response, and creation and expiry times in UTC.
 */
using Storage.Server.Contracts.UserImport;

namespace Storage.Server.Dal.UserImport;

public sealed class UserImportOperation
{
    public string ImportId { get; set; }

    public long OwnerUserId { get; set; }

    public int CustomerId { get; set; }

    public UserImportMode Mode { get; set; }

    public string Fingerprint { get; set; }

    public string RequestFingerprint { get; set; }

    public string ConfirmResponse { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime ExpiresAtUtc { get; set; }
}
