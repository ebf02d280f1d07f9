/*
 * An image carried as Base64 text together with a numeric type code.
 */
namespace Storage.Server.Services.Entities
{
    public sealed class ImageMetaInfo
    {
        public string Base64 { get; set; }

        public int Type { get; set; }
    }
}
