/*
 * Pairs a name with a MIME type in two settable properties.
 */
namespace Storage.Server.Services.Impl.Documents
{
    internal sealed class LinkCheckResult
    {
        public string Name { get; set; }
        public string MimeType { get; set; }
    }
}
