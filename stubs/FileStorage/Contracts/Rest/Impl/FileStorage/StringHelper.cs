// Stand-in for the outside FileStorage library (FileStorage.Contracts.Rest.Impl.FileStorage), which no registry serves.
// String helpers of the contracts part: SHA-1 text (used for generated passwords) and the empty-text test.
namespace FileStorage.Contracts.Rest.Impl.FileStorage;

public static class StringHelper
{
    /// <summary>SHA-1 of the UTF-8 bytes of the text, as 40 upper-case hex digits.</summary>
    public static string GetSha1Hash(string value) => global::FileStorage.Core.Helpers.StringHelper.GetSha1Hash(value);

    /// <summary>True for null or "".</summary>
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
}
