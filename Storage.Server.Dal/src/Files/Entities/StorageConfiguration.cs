/*
 * Stored storage configuration whose settings are held as text in Json; Clone returns a
 * field-by-field copy.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Entities;

public sealed class StorageConfiguration
{
    public long Id { get; set; }
    
    public string Name { get; init; } = string.Empty;

    public int Status { get; init; }

    public StorageConfigurationType Type { get; set; }

    public bool IsDefault { get; init; }

    public string Json { get; init; } = string.Empty;

    public bool IsEnabled { get; set; }
    
    public long? MigrationTaskId { get; set; }

    public long OwnerId { get; set; }

    /// <summary>
    /// Copies all nine properties, and the strings it copies are immutable. A property added later
    /// must also be added here, or Clone drops it and leaves the default value.
    /// </summary>
    public StorageConfiguration Clone() =>
        new()
        {
            Id = Id,
            Name = Name,
            Status = Status,
            Type = Type,
            IsDefault = IsDefault,
            Json = Json,
            IsEnabled = IsEnabled,
            MigrationTaskId = MigrationTaskId,
            OwnerId = OwnerId
        };
}
