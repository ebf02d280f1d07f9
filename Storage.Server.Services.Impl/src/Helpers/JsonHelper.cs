/*
 * Attempts Newtonsoft.Json deserialization and reports failure as a bool instead of an exception.
 */
namespace Storage.Server.Services.Impl.Helpers;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

public static class JsonHelper
{
    public static bool TryParseJson<T>(this string @this, out T result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(@this))
        {
            return false;
        }

        var success = true;
        // Each error is marked handled, so parsing goes on and only clears success. An unknown
        // property also counts as an error, so result may be partial when false is returned.
        var settings = new JsonSerializerSettings
        {
            Error = delegate(object _, ErrorEventArgs args)
            {
                success = false;
                args.ErrorContext.Handled = true;
            },
            MissingMemberHandling = MissingMemberHandling.Error
        };
        result = JsonConvert.DeserializeObject<T>(@this, settings);
        return success;
    }
}
