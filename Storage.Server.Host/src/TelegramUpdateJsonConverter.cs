// Reads the Telegram Bot API's webhook updates in the host's Newtonsoft request bodies: Telegram.Bot's types are
// written for System.Text.Json (unix-time dates, snake_case names), so an Update is handed to that serializer with the
// package's own options.

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Storage.Server.Host;

/// <summary>Newtonsoft converter for <see cref="Telegram.Bot.Types.Update"/> (TelegramWebhookController's body).</summary>
public sealed class TelegramUpdateJsonConverter : JsonConverter<Telegram.Bot.Types.Update>
{
    public override bool CanWrite => false;

    public override Telegram.Bot.Types.Update ReadJson(JsonReader reader, Type objectType, Telegram.Bot.Types.Update existingValue,
        bool hasExistingValue, JsonSerializer serializer) =>
        reader.TokenType == JsonToken.Null
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<Telegram.Bot.Types.Update>(
                JToken.Load(reader).ToString(Formatting.None), Telegram.Bot.JsonBotAPI.Options);

    public override void WriteJson(JsonWriter writer, Telegram.Bot.Types.Update value, JsonSerializer serializer) =>
        throw new NotSupportedException();
}
