/*
 * Adds extension checks that split document types into labels and everything else.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Files;

namespace Storage.Server.Contracts.Entities;

public static class DocumentExtension
{
    /// <summary>
    /// True for LabelExternal, Label and DirectoryLabel. Any other value gives false, and
    /// IsNotLabel returns the exact opposite.
    /// </summary>
    public static bool IsLabel(this DocumentType type)
    {
        return type is DocumentType.LabelExternal or DocumentType.Label or DocumentType.DirectoryLabel;
    }

    public static bool IsNotLabel(this DocumentType type)
    {
        return !type.IsLabel();
    }
}
