// Stand-in for the Telegram Bot API server (api.telegram.org, not available here): an HTTP server on this machine
// that answers /bot{token}/{method} in the Bot API's envelope ({"ok":true,"result":…} or
// {"ok":false,"error_code":…,"description":…}) for the methods the project calls through the Telegram.Bot package
// (sendMessage, getWebhookInfo, setWebhook). Any well-formed token is a bot (its id is the part before
// ':'); sent messages are kept in memory and listed by GET /sent. POST /updates/{token} {"chat_id":…,"text":…}
// plays a user writing to the bot: the update goes to the bot's webhook with its secret token, as Telegram does.
// Plain http webhooks on this machine are accepted. Listens on "Urls" (default http://localhost:5092).

using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Telegram.BotApi;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["Urls"]))
    builder.WebHost.UseUrls("http://localhost:5092");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var app = builder.Build();
var json = new JsonSerializerOptions
{
    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
};
var bots = new ConcurrentDictionary<string, BotState>(StringComparer.Ordinal);
var sent = new ConcurrentQueue<SentMessage>();
var webhookClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
long lastMessageId = 0, lastUpdateId = 0;

IResult Ok(object result, string description = null) =>
    Results.Json(new ApiResponse(true, result, Description: description), json);
IResult Error(int code, string description) =>
    Results.Json(new ApiResponse(false, ErrorCode: code, Description: description), json, statusCode: code);

// Every Bot API call: parameters come from the query string and a JSON or form body, as the real server takes them.
app.MapMethods("/bot{token}/{method}", ["GET", "POST"], async (string token, string method, HttpRequest request) =>
{
    if (!BotState.TryGetBotId(token, out var botId))
        return Error(404, "Not Found");

    var parameters = await Parameters.ReadAsync(request);
    if (parameters == null)
        return Error(400, "Bad Request: can't parse JSON object");
    var bot = bots.GetOrAdd(token, _ => new BotState(botId));
    app.Logger.LogInformation("bot {BotId} {Method} {Parameters}", botId, method, parameters);
    switch (method.ToLowerInvariant())
    {
        case "sendmessage":
        {
            var chatId = parameters.GetString("chat_id");
            var text = parameters.GetString("text");
            if (string.IsNullOrEmpty(chatId))
                return Error(400, "Bad Request: chat_id is empty");
            // Only numeric chat ids are known here; "@channel" names would need Telegram's directory.
            if (!long.TryParse(chatId, out var chat))
                return Error(400, "Bad Request: chat not found");
            if (string.IsNullOrWhiteSpace(text))
                return Error(400, "Bad Request: message text is empty");
            if (text.Length > 4096)
                return Error(400, "Bad Request: message is too long");

            var message = new SentMessage(botId, Interlocked.Increment(ref lastMessageId), chat, text,
                parameters.GetString("parse_mode"), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            sent.Enqueue(message);
            return Ok(new
            {
                message.MessageId,
                From = bot.Me,
                Chat = new { Id = chat, Type = chat > 0 ? "private" : "group" },
                message.Date,
                message.Text
            });
        }

        case "getwebhookinfo":
            lock (bot)
                return Ok(new { Url = bot.WebhookUrl ?? string.Empty, HasCustomCertificate = false, PendingUpdateCount = 0 });

        case "setwebhook":
        {
            var url = parameters.GetString("url");
            var secret = parameters.GetString("secret_token");
            if (!string.IsNullOrEmpty(url) && (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)))
                return Error(400, "Bad Request: bad webhook: invalid webhook URL specified");
            if (!string.IsNullOrEmpty(secret) && !Regex.IsMatch(secret, "^[A-Za-z0-9_-]{1,256}$"))
                return Error(400, "Bad Request: secret token contains unallowed characters");

            lock (bot)
            {
                var wasSet = !string.IsNullOrEmpty(bot.WebhookUrl);
                bot.WebhookUrl = string.IsNullOrEmpty(url) ? null : url;
                bot.SecretToken = string.IsNullOrEmpty(url) ? null : secret;
                return Ok(true, string.IsNullOrEmpty(url)
                    ? wasSet ? "Webhook was deleted" : "Webhook is already deleted"
                    : "Webhook was set");
            }
        }

        default:
            return Error(404, "Not Found");
    }
});

// Inspection: the messages sent so far, oldest first; ?chat_id= narrows them to one chat.
app.MapGet("/sent", (long? chat_id) =>
    Results.Json(sent.Where(x => chat_id == null || x.ChatId == chat_id).ToList(), json));

// A user writes to the bot: the update is posted to the bot's webhook with its secret token; the webhook's status
// code is answered back.
app.MapPost("/updates/{token}", async (string token, HttpRequest request) =>
{
    if (!BotState.TryGetBotId(token, out var botId))
        return Error(404, "Not Found");
    var parameters = await Parameters.ReadAsync(request);
    if (!long.TryParse(parameters?.GetString("chat_id"), out var chat))
        return Error(400, "Bad Request: chat_id is empty");

    string url, secret;
    var bot = bots.GetOrAdd(token, _ => new BotState(botId));
    lock (bot)
        (url, secret) = (bot.WebhookUrl, bot.SecretToken);
    if (url == null)
        return Error(409, "Conflict: no webhook is set for this bot");

    var update = new
    {
        UpdateId = Interlocked.Increment(ref lastUpdateId),
        Message = new
        {
            MessageId = Interlocked.Increment(ref lastMessageId),
            From = new { Id = chat, IsBot = false, FirstName = "User " + chat },
            Chat = new { Id = chat, Type = "private" },
            Date = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Text = parameters.GetString("text") ?? string.Empty
        }
    };
    using var post = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(update, options: json) };
    if (!string.IsNullOrEmpty(secret))
        post.Headers.Add("X-Telegram-Bot-Api-Secret-Token", secret);
    try
    {
        using var answer = await webhookClient.SendAsync(post);
        return Ok(new { update.UpdateId, Webhook = url, WebhookStatus = (int)answer.StatusCode });
    }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
    {
        return Error(502, "Bad Gateway: webhook can't be reached: " + e.Message);
    }
});

app.Run();

namespace Telegram.BotApi
{
    /// <summary> Stand-in for the Telegram Bot API server: the envelope of every answer. </summary>
    public sealed record ApiResponse(bool Ok, object Result = null, int? ErrorCode = null, string Description = null);

    /// <summary> Stand-in for the Telegram Bot API server: one bot (by token) and its webhook. </summary>
    public sealed class BotState(long id)
    {
        public object Me { get; } = new
        {
            Id = id,
            IsBot = true,
            FirstName = "Bot " + id,
            Username = "bot" + id + "_bot",
            CanJoinGroups = true,
            CanReadAllGroupMessages = false,
            SupportsInlineQueries = false
        };
        public string WebhookUrl { get; set; }
        public string SecretToken { get; set; }

        /// <summary> A token is "{bot id}:{secret}", as Telegram issues them. </summary>
        public static bool TryGetBotId(string token, out long id)
        {
            id = 0;
            var match = Regex.Match(token ?? string.Empty, "^([0-9]{1,16}):[A-Za-z0-9_-]+$");
            return match.Success && long.TryParse(match.Groups[1].Value, out id) && id > 0;
        }
    }

    /// <summary> Stand-in for the Telegram Bot API server: a message a bot sent. </summary>
    public sealed record SentMessage(long BotId, long MessageId, long ChatId, string Text, string ParseMode, long Date);

    /// <summary>
    /// Stand-in for the Telegram Bot API server: a call's parameters from the query string and body (null when the
    /// JSON body is not an object).
    /// </summary>
    public sealed class Parameters
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

        public string GetString(string name) => _values.TryGetValue(name, out var value) ? value : null;

        public override string ToString() => string.Join(", ", _values.Select(x => $"{x.Key}={x.Value}"));

        public static async Task<Parameters> ReadAsync(HttpRequest request)
        {
            var parameters = new Parameters();
            foreach (var (key, value) in request.Query)
                parameters._values[key] = value.ToString();
            if (request.HasFormContentType)
            {
                foreach (var (key, value) in await request.ReadFormAsync())
                    parameters._values[key] = value.ToString();
            }
            else if (request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
            {
                var text = await new StreamReader(request.Body).ReadToEndAsync();
                if (string.IsNullOrWhiteSpace(text))
                    return parameters;
                JsonNode body;
                try { body = JsonNode.Parse(text); }
                catch (JsonException) { return null; }
                if (body is not JsonObject fields)
                    return null;
                foreach (var (key, value) in fields)
                    if (value != null)
                        parameters._values[key] = value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString();
            }
            return parameters;
        }
    }
}
