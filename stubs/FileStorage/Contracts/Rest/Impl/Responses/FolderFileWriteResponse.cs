// Stand-in for the outside FileStorage library (FileStorage.Contracts.Rest.Impl.Responses), which no registry serves.
// What a write into the folder store reports back, computed from the written content.
namespace FileStorage.Contracts.Rest.Impl.Responses;

public sealed class FolderFileWriteResponse
{
    /// <summary>The store's id of the file (see ITcpFolderStorageService.GetIdByExternal).</summary>
    public string Id { get; set; }

    public long Size { get; set; }

    /// <summary>SHA-1 of the content, upper-case hex.</summary>
    public string Sha1 { get; set; }

    /// <summary>MD5 of the content, upper-case hex.</summary>
    public string Md5 { get; set; }

    /// <summary>The version the caller passed with the write.</summary>
    public string Version { get; set; }
}
