/*
 * Message attachment tied to its message by MessageId, whose content can come as a Stream or
 * Base64 text or be stored as a file through FileId.
 */
namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailMessageAttachment
{
    public long Id { get; set; }
    public string Hash { get; set; }
    public long MessageId { get; set; }
    public long OwnerId { get; set; }
    public long? FileId { get; set; }
    public string FileName { get; set; }
    public string MimeType { get; set; }
    public long Size { get; set; }
    public Stream Stream { get; set; }
    public string Base64 { get; set; }
    /// <summary>
    /// Cid holds the MIME Content-ID, which parts of the message body can refer to.
    /// </summary>
    public string Cid { get; set; }
    public string ContentType { get; set; }
    public bool IsBodyPart { get; set; }
    public long? PreviewFileId { get; set; }
}
