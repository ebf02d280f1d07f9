/*
 * Quota model exchanged over the API that records whether StorageId was assigned, so an explicit
 * null can be told apart from an absent value.
 */
using Newtonsoft.Json;

namespace Storage.Server.Controllers.Models.V2;

public class UserQuotaModel
{
    private long? _storageId;

    public long[]? PolicyIds { get; set; }
    public long Id { get; set; }
    public string? Name { get; set; }
    public long Size { get; set; }
    public int UserCount { get; set; }
    public int? CustomerId { get; set; }

    public long? StorageId
    {
        get => _storageId;
        // Any assignment, including null, marks StorageId as specified.
        set
        {
            _storageId = value;
            StorageIdSpecified = true;
        }
    }

    /// <summary>
    /// Ignored by both Newtonsoft and System.Text.Json, so the flag never appears in JSON.
    /// </summary>
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool StorageIdSpecified { get; private set; }
    public bool? IsDefault { get; set; }
    public long[]? FileGroupIds { get; set; }
}
