/*
 * Declares a record that locates a stored file's original content by file id, external id and
 * storage, plus a set of storage-name constants.
 */
using FileStorage.Core;
using Storage.Server.Services.Encryption;

namespace Storage.Server.Services.FileStorages;

public sealed class FileOriginalData
{
    public string FileId { get; set; }

    public string ExternalId { get; set; }

    public string StorageName { get; set; }
        
    public long? StorageId { get; set; }

    public FolderStorageInfo StorageInfo { get; set; }

    /// <summary>
    /// This is a plain boolean flag, not an IDisposable implementation.
    /// </summary>
    public bool Dispose { get; set; }

    public bool PreserveSourceState { get; set; }

    public string MachineKey { get; set; }
}

public static class FileStorageConsts
{
    /// <summary>
    /// These are static readonly rather than const, so callers read the value at run time instead
    /// of having it compiled in.
    /// </summary>
    public static readonly string Default = "Default";
    
    public static readonly string Emails = "Emails";

    public static readonly string Avatar = "Avatar";
    
    public static readonly string DocDefault = "R7Default";
}
