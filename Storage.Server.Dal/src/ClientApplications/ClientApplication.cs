/*
 * Describes an uploaded client application build: device, bundle identifier and version,
 * description, stored package file id, status, release date and upload time.
 */
namespace Storage.Server.Dal.ClientApplications
{
    public sealed class ClientApplication
    {
        public int Id { get; set; }

        public string? Device { get; set; }

        public string BundleIdentifier { get; set; } = null!;

        public string BundleVersion { get; set; } = null!;

        public string? Description { get; set; }

        public long IpaFileId { get; set; }

        public ClientApplicationStatus Status { get; set; }

        /// <summary>
        /// Kept separate from UploadedAt, the upload time.
        /// </summary>
        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// Время загрузки на сервер
        /// </summary>
        public DateTime UploadedAt { get; set; }
    }
}
