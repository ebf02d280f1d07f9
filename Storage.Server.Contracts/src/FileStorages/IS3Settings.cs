/*
 * Settings contract for an S3 store: key and secret, a system name, a bucket and a URL.
 */
namespace Storage.Server.Contracts.FileStorages
{
    public interface IS3Settings
    {
        public string Key { get; set; }
        public string Secret { get; set; }
        public string SystemName { get; set; }
        public string Bucket { get; set; }
        public string Url { get; set; }
    }
}
