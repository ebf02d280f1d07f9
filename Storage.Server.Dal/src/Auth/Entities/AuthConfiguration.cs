/*
 * Stores one authentication configuration: its type, JSON settings, an optional PFX certificate
 * with its password, an active flag and a timestamp.
 */
namespace Storage.Server.Dal.Auth.Entities
{
    public sealed class AuthConfiguration
    {
        public long Id { get; set; }

        public AuthConfigurationType Type { get; set; }

        public string Json { get; set; } = string.Empty;

        public byte[]? Pfx { get; set; }

        public string? PfxPassword { get; set; }

        public bool IsActive { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
