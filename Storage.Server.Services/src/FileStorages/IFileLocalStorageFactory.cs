using FileStorage.Core;

namespace Storage.Server.Services.FileStorages
{
    /// <summary>
    /// Storage factory keyed by string through IFileStorageFactory&lt;string&gt;.
    /// </summary>
    public interface IFileLocalStorageFactory : IFileStorageFactory<string>
    {
        /// <summary>
        /// Возвращает путь к ./temp директории
        /// </summary>
        string GetTempDir();
    }
}
