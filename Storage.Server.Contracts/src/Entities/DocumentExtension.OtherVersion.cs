/*
 * Sorts document types into labels and non-labels: three types, among them Shortcut and WebPage,
 * are labels, and IsNotLabel is the exact negation.
 */
namespace Storage.Server.Contracts.Entities;

public static class DocumentExtension
{
    public static bool IsLabel(this DocumentType type)
    {
        return type is 
            DocumentType.Shortcut or 
            DocumentType.KonturTalk or 
            DocumentType.WebPage;
    }

    public static bool IsNotLabel(this DocumentType type)
    {
        return !type.IsLabel();
    }
}
