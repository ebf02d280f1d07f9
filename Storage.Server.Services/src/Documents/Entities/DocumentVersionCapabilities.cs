/*
 * Per-action flags for one document version as seen by the current user; each defaults to false,
 * so any flag not set explicitly reads as not permitted.
 */
namespace Storage.Server.Services.Documents.Entities;

#pragma warning disable CS1591

/// <summary>
/// Возможности текущего пользователя для данной версии документа.
/// </summary>
public sealed class DocumentVersionCapabilities
{
    public bool CanView { get; set; }

    public bool CanDownload { get; set; }

    public bool CanRestore { get; set; }

    public bool CanCopy { get; set; }

    public bool CanName { get; set; }

    public bool CanRename { get; set; }

    public bool CanRemoveName { get; set; }

    public bool CanDelete { get; set; }
}
