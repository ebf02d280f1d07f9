// Stand-in for the outside FileStorage library (FileStorage.Contracts.Rest.Impl.DTO), which no registry serves.
// Record the folder store keeps beside each file: its ids, the last write's version and the content digest.
using FileStorage.Contracts.Rest.Impl.DTO.ApiData;

namespace FileStorage.Contracts.Rest.Impl.DTO;

public sealed class StoredFileDto
{
    public string FolderId { get; set; }

    public string FileId { get; set; }

    public string StorageName { get; set; }

    public string Version { get; set; }

    public DateTime WrittenUtc { get; set; }

    public ContentDigest Digest { get; set; }
}
