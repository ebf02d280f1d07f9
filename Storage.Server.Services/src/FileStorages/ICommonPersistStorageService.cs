namespace Storage.Server.Services.FileStorages
{
    public interface ICommonPersistStorageService
    {
        /// <summary>
        /// Base for both the file and the folder persist storage services, which extend this
        /// interface.
        /// </summary>
        bool IsEncryptionEnabled { get; }

        /// <summary>
        /// Выбранное хранилище. Если null, тогда будут использоваться старые локальные диски
        /// </summary>
        long? StorageId { get; }
    }
}
