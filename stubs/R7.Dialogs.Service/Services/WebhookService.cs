// Stand-in for the outside library R7.Dialogs.Service (dialogs-service client); see R7.Dialogs.Service.csproj.
using System.Security.Cryptography;
using R7.Dialogs.Service.Models;

namespace R7.Dialogs.Service.Services;

/// <summary>
/// Chat webhooks: an incoming address (by secret token) that posts messages into the chat as the
/// hook, and the bot commands a hook offers in its chat.
/// </summary>
public sealed class WebhookService : IWebhookService
{
    private readonly DialogsStore _store;

    public WebhookService(DialogsStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public Task<List<WebhookModel>> GetAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            _store.ChatOfMember(chatId, user);
            return Task.FromResult(_store.Webhooks.Values.Where(x => x.ChatId == chatId).OrderBy(x => x.Id).Select(Map).ToList());
        }
    }

    public Task<WebhookModel> CreateAsync(DialogsUser user, long chatId, WebhookRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request?.Name))
            throw DialogsServiceException.BadRequest("Webhook name is required");
        if (request.Url != null && (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri)
                                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)))
            throw DialogsServiceException.BadRequest("Webhook url must be an http(s) address");
        lock (_store.Lock)
        {
            var chat = _store.ChatOfMember(chatId, user);
            if (chat.Type is ChatType.Group or ChatType.Channel)
                DialogsStore.RequireAdmin(chat, user.Id);
            var hook = new WebhookEntry
            {
                Id = _store.NextId(),
                ChatId = chatId,
                Name = request.Name.Trim(),
                Url = request.Url,
                Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
                CreatedBy = user.Id,
                CreatedAt = DateTime.UtcNow,
                Commands = (request.Commands ?? new List<BotCommand>())
                    .Where(x => !string.IsNullOrWhiteSpace(x?.Command))
                    .Select(x => new BotCommand { Command = x.Command.Trim().TrimStart('/'), Description = x.Description })
                    .ToList()
            };
            _store.Webhooks[hook.Id] = hook;
            return Task.FromResult(Map(hook));
        }
    }

    public Task<List<BotCommand>> GetCommandsAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            _store.ChatOfMember(chatId, user);
            var result = _store.Webhooks.Values
                .Where(x => x.ChatId == chatId)
                .SelectMany(x => x.Commands)
                .GroupBy(x => x.Command, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .OrderBy(x => x.Command, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return Task.FromResult(result);
        }
    }

    public Task DeleteAsync(DialogsUser user, long id, CancellationToken cancellationToken)
    {
        lock (_store.Lock)
        {
            if (!_store.Webhooks.TryGetValue(id, out var hook))
                throw DialogsServiceException.NotFound("Webhook " + id);
            var chat = _store.ChatOfMember(hook.ChatId, user);
            if (hook.CreatedBy != user.Id)
                DialogsStore.RequireAdmin(chat, user.Id);
            _store.Webhooks.Remove(id);
        }

        return Task.CompletedTask;
    }

    public Task<MessageModel> PostAsync(string token, WebhookMessageRequest request, CancellationToken cancellationToken)
    {
        if (request == null || (string.IsNullOrWhiteSpace(request.Text) && (request.Attachments == null || request.Attachments.Count == 0)))
            throw DialogsServiceException.BadRequest("A message needs text or attachments");
        lock (_store.Lock)
        {
            var hook = string.IsNullOrWhiteSpace(token)
                ? null
                : _store.Webhooks.Values.FirstOrDefault(x => CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(x.Token), System.Text.Encoding.ASCII.GetBytes(token)));
            if (hook == null || !_store.Chats.TryGetValue(hook.ChatId, out var chat) || chat.Deleted)
                throw DialogsServiceException.NotFound("Webhook");
            // The hook posts as its creator's chat, under its own name.
            var message = _store.AddMessage(chat, hook.CreatedBy, hook.Name, request.Text, request.Attachments, fromWebhook: true);
            return Task.FromResult(_store.Map(message));
        }
    }

    private static WebhookModel Map(WebhookEntry x) => new()
    {
        Id = x.Id,
        ChatId = x.ChatId,
        Name = x.Name,
        Url = x.Url,
        Token = x.Token,
        CreatedBy = x.CreatedBy,
        CreatedAt = x.CreatedAt,
        Commands = x.Commands.ToList()
    };
}
