/*
 * Bundles a project attachment record with its content stream and its file name.
 */
using Storage.Server.Contracts.Projects;
using System.IO;

namespace Storage.Server.Contracts.Entities.Projects;

public sealed class ProjectAttachmentContainer
{
    public ProjectAttachment Attachment { get; set; }

    public Stream Stream { get; set; }

    public string Filename { get; set; }
}
