/*
 * Filters client applications by device, optionally including hidden ones.
 */
namespace Storage.Server.Dal.ClientApplications
{
    public sealed class ClientApplicationListRequest
    {
        public bool ShowHidden { get; set; }

        public string? Device { get; set; }
    }
}
