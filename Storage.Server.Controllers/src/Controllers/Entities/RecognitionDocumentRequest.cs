/*
 * Holds a document id, a target directory id and a type string for recognition.
 */
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Common.Validation;
using System.ComponentModel.DataAnnotations;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class RecognitionDocumentRequest
{
    public long DocumentId { get; set; }

    public long ToDirectoryId { get; set; }

    public string Type { get; set; }
}
