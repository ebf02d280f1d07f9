/*
 * Holds the name used for the default storage configuration.
 */
namespace Storage.Server.Contracts.FileStorages
{
    public static class StorageConfigurationConstants
    {
        public const string DefaultStorageName = "default";
    }
}
