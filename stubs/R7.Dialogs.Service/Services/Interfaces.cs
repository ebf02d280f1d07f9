// Stand-in for the outside library R7.Dialogs.Service (dialogs-service client); see R7.Dialogs.Service.csproj.
using R7.Dialogs.Service.Models;

namespace R7.Dialogs.Service.Services;

public interface IChatService
{
    Task<List<ChatModel>> GetChatsAsync(DialogsUser user, CancellationToken cancellationToken);
    Task<ChatModel> GetChatAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task<ChatModel> CreateChatAsync(DialogsUser user, Ks24Credentials credentials, CreateChatRequest request, CancellationToken cancellationToken);
    Task<ChatModel> UpdateChatAsync(DialogsUser user, long chatId, UpdateChatRequest request, CancellationToken cancellationToken);
    Task DeleteChatAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task LeaveChatAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task<List<MemberModel>> GetMembersAsync(DialogsUser user, Ks24Credentials credentials, long chatId, CancellationToken cancellationToken);
    Task AddMembersAsync(DialogsUser user, Ks24Credentials credentials, long chatId, MembersRequest request, CancellationToken cancellationToken);
    Task RemoveMemberAsync(DialogsUser user, long chatId, long userId, CancellationToken cancellationToken);
    Task SetMemberRoleAsync(DialogsUser user, long chatId, long userId, MemberRoleRequest request, CancellationToken cancellationToken);
    Task UpdateSettingsAsync(DialogsUser user, long chatId, MemberSettingsRequest request, CancellationToken cancellationToken);
    Task MarkReadAsync(DialogsUser user, long chatId, ReadRequest request, CancellationToken cancellationToken);
    Task MarkDeliveredAsync(DialogsUser user, DeliveredRequest request, CancellationToken cancellationToken);
    Task<ChatModel> GetOrCreateSavedAsync(DialogsUser user, CancellationToken cancellationToken);
    Task<long> GetUploadFolderAsync(DialogsUser user, Ks24Credentials credentials, long chatId, CancellationToken cancellationToken);
    Task<string> GetEditLinkAsync(DialogsUser user, long documentId, CancellationToken cancellationToken);
    Task ClearHistoryAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task TypingAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task SetDraftAsync(DialogsUser user, long chatId, DraftRequest request, CancellationToken cancellationToken);
}

public interface IMessageService
{
    Task<MessagesPage> GetMessagesAsync(DialogsUser user, long chatId, MessagesQuery query, CancellationToken cancellationToken);
    Task<MessageModel> GetMessageAsync(DialogsUser user, long messageId, CancellationToken cancellationToken);
    Task<MessageModel> SendAsync(DialogsUser user, Ks24Credentials credentials, long chatId, SendMessageRequest request, CancellationToken cancellationToken);
    Task<MessageModel> EditAsync(DialogsUser user, long messageId, EditMessageRequest request, CancellationToken cancellationToken);
    Task DeleteAsync(DialogsUser user, long messageId, CancellationToken cancellationToken);
    Task DeleteManyAsync(DialogsUser user, DeleteMessagesRequest request, CancellationToken cancellationToken);
    Task<List<MessageModel>> ForwardAsync(DialogsUser user, Ks24Credentials credentials, ForwardMessagesRequest request, CancellationToken cancellationToken);
    Task<MessageModel> AddReactionAsync(DialogsUser user, long messageId, ReactionRequest request, CancellationToken cancellationToken);
    Task<MessageModel> RemoveReactionAsync(DialogsUser user, long messageId, string emoji, CancellationToken cancellationToken);
    Task<MessageModel> SetPinnedAsync(DialogsUser user, long messageId, bool pinned, CancellationToken cancellationToken);
    Task<List<MessageModel>> GetPinnedAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task UnpinAllAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task<List<ReaderModel>> GetReadersAsync(DialogsUser user, long messageId, CancellationToken cancellationToken);
    Task<MessageModel> CreateTopicAsync(DialogsUser user, long chatId, string title, CancellationToken cancellationToken);
    Task<MediaSummary> GetMediaSummaryAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task<List<MediaItem>> GetMediaAsync(DialogsUser user, long chatId, MediaQuery query, CancellationToken cancellationToken);
}

public interface ICallService
{
    Task<CallConnection> JoinAsync(DialogsUser user, long chatId, CallRequest request, CancellationToken cancellationToken);
    Task<CallConnection> AcceptAsync(DialogsUser user, long callId, CancellationToken cancellationToken);
    Task DeclineAsync(DialogsUser user, long callId, CancellationToken cancellationToken);
    Task EndAsync(DialogsUser user, long callId, CancellationToken cancellationToken);
    Task<List<CallHistoryItem>> GetHistoryAsync(DialogsUser user, long? beforeId, int limit, CancellationToken cancellationToken);
}

public interface ICallExtrasService
{
    Task InviteAsync(DialogsUser user, long chatId, CallInviteRequest request, CancellationToken cancellationToken);
    Task<GuestLink> CreateGuestLinkAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task<CallConnection> JoinAsGuestAsync(string code, string name, CancellationToken cancellationToken);
    Task<RecordingModel> GetRecordingAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task<RecordingModel> StartRecordingAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task StopRecordingAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
}

public interface ILinkPreviewService
{
    Task<LinkPreview> GetAsync(string url, CancellationToken cancellationToken);
}

public interface IWebhookService
{
    Task<List<WebhookModel>> GetAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task<WebhookModel> CreateAsync(DialogsUser user, long chatId, WebhookRequest request, CancellationToken cancellationToken);
    Task<List<BotCommand>> GetCommandsAsync(DialogsUser user, long chatId, CancellationToken cancellationToken);
    Task DeleteAsync(DialogsUser user, long id, CancellationToken cancellationToken);
    Task<MessageModel> PostAsync(string token, WebhookMessageRequest request, CancellationToken cancellationToken);
}
