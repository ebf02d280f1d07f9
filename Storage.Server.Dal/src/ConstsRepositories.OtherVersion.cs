/*
 * Holds connection names used by the data layer and a string extension that cuts text to a maximum
 * length.
 */
namespace Storage.Server.Dal;

public static class ConstsRepositories
{
    public static string GetSubstring(this string text, int count = 250)
    {
        if (string.IsNullOrEmpty(text)) 
            return string.Empty;

        // With count 250, a 10-character text comes back whole and a 300-character text comes back
        // as its first 250 characters.
        var substringCount = Math.Min(text.Length, count);
        return text.Substring(0, substringCount);
    }

    public static readonly string StorageServerConnection = "R7StorageServer";
    public static readonly string GeoNamesConnection = "GeoNames";
    
    public static readonly string StorageServerUserActions = "R7StorageServerUserActions";
    
    public static readonly string PagesConnection = "Pages";
    
}
