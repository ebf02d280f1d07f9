/*
 * Newtonsoft.Json converter for properties declared exactly as string[] that accepts loose input.
 * A JSON null becomes an empty array, a single string is split on semicolons and commas, and an
 * array of strings has each element split the same way. Every piece is trimmed and blank pieces
 * are dropped, so "a; b,,c" and ["a;b", " c "] both read as ["a","b","c"]. Writing emits a plain
 * JSON array.
 */
using Newtonsoft.Json;

namespace Storage.Server.Controllers.Models.JsonConverters;

public sealed class StringArrayJsonConverter : JsonConverter
{
    /// <summary>
    /// Either separator splits a value, and both can be mixed within one string.
    /// </summary>
    private static readonly char[] ValueSeparators = [';', ','];

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(string[]);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        ArgumentNullException.ThrowIfNull(reader);

        switch (reader.TokenType)
        {
            // A JSON null yields an empty array rather than null.
            case JsonToken.Null:
                return Array.Empty<string>();

            case JsonToken.String:
                return Split(reader.Value as string);

            case JsonToken.StartArray:
                return Normalize(serializer.Deserialize<List<string>>(reader) ?? []);

            // Any other token, such as a number, is read through the serializer as a string and
            // then split like a string value.
            default:
                return Split(serializer.Deserialize<string>(reader));
        }
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        ArgumentNullException.ThrowIfNull(serializer);

        // A null value, or one that is not a sequence of strings, is written as an empty JSON
        // array.
        var items = value as IEnumerable<string> ?? Array.Empty<string>();
        serializer.Serialize(writer, items);
    }

    private static string[] Split(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<string>();

        return Normalize([value]);
    }

    private static string[] Normalize(IEnumerable<string>? source)
    {
        var values = new List<string>();

        if (source == null)
            return Array.Empty<string>();

        foreach (var item in source)
        {
            if (string.IsNullOrWhiteSpace(item))
                continue;

            // RemoveEmptyEntries drops only empty pieces; a whitespace-only piece, like the middle
            // one in "a, ,b", is removed by the trim check below.
            foreach (var value in item.Split(ValueSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmedValue = value?.Trim();
                if (!string.IsNullOrWhiteSpace(trimmedValue))
                    values.Add(trimmedValue!);
            }
        }

        return values.ToArray();
    }
}
