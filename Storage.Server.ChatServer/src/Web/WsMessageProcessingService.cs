/*
 * Turns UTF-8 JSON WebSocket frames into replies. Each frame is decoded into a WsCommonMessage,
 * and its client token is settled from the auth cookie or from the message itself. The message is
 * then dispatched by type to token validation, a device lookup or the document sync service, and
 * the reply is serialized back to UTF-8 bytes. Control runs Process(bytes) → Process(message) →
 * FillAuth → FillResponse, with CheckAuthToken handling Auth messages. The incoming message is
 * changed in place before dispatch, and the ProcessingResponse gets a Token and Ok status only
 * when authentication succeeds.
 */
using System;
using System.Text;
using Storage.Server.ChatServer.Services;
using Storage.Server.ChatServer.Services.Entities;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Services;
using Storage.Server.Dal.Auth;
using Storage.Server.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Storage.Server.ChatServer.Web
{
    public sealed class WsMessageProcessingService : IWsMessageProcessingService
    {
        private readonly IDeviceRepository _deviceRepository;
        private readonly IAuthTokenService _authTokenService;
        private readonly IDocumentSyncService _documentSyncService;

        private readonly ILogger _logger;
        private readonly Encoding _encoding;

        public WsMessageProcessingService
        (
            IDeviceRepository deviceRepository,
            IAuthTokenService authTokenService,
            IDocumentSyncService documentSyncService,
            ILoggerFactory localLogger
        )
        {
            // Only the logger factory is null-checked; the three services are stored as given and
            // first used during dispatch.
            ArgumentNullException.ThrowIfNull(localLogger);

            _deviceRepository = deviceRepository;
            _authTokenService = authTokenService;
            _documentSyncService = documentSyncService;

            _logger = localLogger.CreateLogger("WsMessageProcessingService");
            _encoding = Encoding.UTF8;
        }

        /// <summary>
        /// Malformed JSON or bytes throw here from the deserializer, before the try/catch of the
        /// overload below. JSON "null" produces a null message, which that overload answers with an
        /// InternalServerError reply.
        /// </summary>
        public ProcessingResponse Process(byte[] bytes, WebSocketContainer from, string authCookie)
        {
            WsCommonMessage message = JsonConvert.DeserializeObject<WsCommonMessage>(_encoding.GetString(bytes));
            return Process(message, from, authCookie);
        }

        public WsCommonMessage GetMessage(byte[] bytes)
        {
            return JsonConvert.DeserializeObject<WsCommonMessage>(_encoding.GetString(bytes));
        }

        /// <summary>
        /// Always returns a result with Bytes set, because every branch, including the error and
        /// null-message paths, reaches serialization. Token and Status are filled only by
        /// FillResponse on successful auth.
        /// </summary>
        public ProcessingResponse Process(WsCommonMessage message, WebSocketContainer from, string authCookie)
        {
            ProcessingResponse result = new ProcessingResponse();
            WsCommonMessage wsResponse = new WsCommonMessage();

            // The reply starts empty; FillResponse copies Type and RequestId from the request
            // before dispatching.
            if (message != null)
            {
                try
                {
                    // FillAuth must run first, because the Auth and AnonymousUser branches read
                    // message.Auth.ClientToken, which it may replace or create.
                    FillAuth(message, authCookie);

                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("MessageProcessingService Start: {MessageRequestId}", message.RequestId);
                    }

                    FillResponse(from, wsResponse, message, result);
                }
                catch (AccessDeniedException admExp)
                {
                    _logger.LogError(admExp, "{AdMessage}", admExp.Message);
                    wsResponse.Error = new ErrorChatMessage { Error = "Access denied" };
                    wsResponse.Type = WsMessageType.NotAccept;
                }
                catch (Exception exp)
                {
                    _logger.LogError(exp, "{ExMessage}", exp.Message);
                    wsResponse.Error = new ErrorChatMessage { Error = "Bad request " + exp.Message };
                    wsResponse.Type = WsMessageType.InternalServerError;
                }
            }
            else
            {
                wsResponse.Error = new ErrorChatMessage { Error = "500" };
                wsResponse.Type = WsMessageType.InternalServerError;
            }

            var jsonData = JsonConvert.SerializeObject(wsResponse);
            result.Bytes = _encoding.GetBytes(jsonData);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                // The null-conditional is needed because this line is also reached when the
                // message was null.
                _logger.LogInformation("Processed: {MessageRequestId}", message?.RequestId);
            }

            return result;
        }

        /// <summary>
        /// Changes message.Auth in place. For AnonymousUser, the raw cookie becomes the client
        /// token as-is. For other types, a non-empty cookie is parsed with GetAuthTokenEntity and
        /// its AuthToken overrides any token in the message. Without a cookie, a message token
        /// longer than 36 characters is parsed the same way, and shorter tokens are left untouched.
        /// </summary>
        private void FillAuth(WsCommonMessage message, string authCookie)
        {
            try
            {
                if (message.Type == WsMessageType.AnonymousUser)
                {
                    message.Auth = new AuthChatMessage();
                    message.Auth.ClientToken = authCookie;
                }
                else
                {
                    if (!string.IsNullOrEmpty(authCookie))
                    {
                        var authTokenEntity = authCookie.GetAuthTokenEntity();

                        if (message.Auth == null)
                        {
                            message.Auth = new AuthChatMessage();
                            message.Auth.ClientToken = authTokenEntity.AuthToken;
                        }

                        message.Auth.ClientToken = authTokenEntity.AuthToken;
                    }
                    else if (message.Auth?.ClientToken != null)
                    {
                        if (message.Auth?.ClientToken?.Length > 36)
                        {
                            var authTokenEntity = message.Auth.ClientToken.GetAuthTokenEntity();
                            message.Auth.ClientToken = authTokenEntity.AuthToken;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "{EMessage}", exp.Message);
                // Rethrown so that Process turns the failure into an error reply rather than
                // dispatching with a half-filled token.
                throw;
            }
        }

        /// <summary>
        /// Echoes the request's Type and RequestId into the response, then acts by type. The Bind
        /// case only echoes. The document cases need a non-null connection and forward the
        /// DocumentMessage to the sync service. Unknown types get an error and BadRequest.
        /// </summary>
        private void FillResponse(WebSocketContainer @from, WsCommonMessage response, WsCommonMessage message, ProcessingResponse result)
        {
            response.Type = message.Type;
            response.RequestId = message.RequestId;

            switch (message.Type)
            {
                case WsMessageType.Auth:
                    CheckAuthToken(message, result, response);
                    break;
                case WsMessageType.Bind:
                    break;
                case WsMessageType.CloseConnection:
                {
                    _logger.LogWarning("{WsMessageType}", message.Type);

                    if (@from == null)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, "Client was null");
                    }

                    _documentSyncService.CloseConnection(from);
                }
                break;
                case WsMessageType.DocumentChanged:
                {
                    // The DocumentMessage is read here for logging, before the null-connection
                    // check, so a message of this type without a DocumentMessage fails at this
                    // line.
                    _logger.LogWarning("{WsMessageType};{DocumentMessageDocumentId}", message.Type, message.DocumentMessage.DocumentId);

                    if (@from == null)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, "Client was null");
                    }

                    // The reply carries back the same DocumentMessage object that was sent, not a
                    // copy built here.
                    response.DocumentMessage = message.DocumentMessage;
                    _documentSyncService.Changed(@from, message.DocumentMessage);
                }break;
                case WsMessageType.DocumentClosed:
                    {
                        _logger.LogWarning("{WsMessageType};{DocumentMessageDocumentId}", message.Type, message.DocumentMessage.DocumentId);

                        if (@from == null)
                        {
                            throw new ApiException(ApiStatusCode.BadRequest, "Client was null");
                        }

                        response.DocumentMessage = message.DocumentMessage;
                        _documentSyncService.CloseDocument(@from, message.DocumentMessage);
                    }
                    break;
                case WsMessageType.DocumentOpen:
                    {
                        _logger.LogWarning("{WsMessageType};{DocumentMessageDocumentId}", message.Type, message.DocumentMessage.DocumentId);

                        if (@from == null)
                        {
                            throw new ApiException(ApiStatusCode.BadRequest, "Client was null");
                        }

                        // OpenDocument's result supplies the user list, which is written onto the
                        // request's DocumentMessage; that object is the one returned in the reply.
                        var res = _documentSyncService.OpenDocument(from, message.DocumentMessage);
                        response.DocumentMessage = message.DocumentMessage;
                        response.DocumentMessage.Users = res.Users;
                    }
                    break;
                case WsMessageType.DocumentNotification:
                    {
                        _logger.LogWarning("{WsMessageType};{DocumentMessageDocumentId}", message.Type, message.DocumentMessage.DocumentId);

                        if (@from == null)
                        {
                            throw new ApiException(ApiStatusCode.BadRequest, "Client was null");
                        }

                        response.DocumentMessage = message.DocumentMessage;
                        _documentSyncService.SendNotify(from, message.DocumentMessage);
                    }
                    break;
                // FillAuth set ClientToken to the raw cookie for this type, so the device is
                // looked up by that value. If no device is found, the result keeps its defaults
                // and the reply carries no error.
                case WsMessageType.AnonymousUser:
                    var device = _deviceRepository.GetByUid(message.Auth.ClientToken);

                    if (device != null)
                    {
                        result.Token = message.Auth.ClientToken;
                        result.Status = ResponseStatus.Ok;
                    }
                    break;
                default:
                    {
                        // The error text is the string "404", built by concatenation, and the type
                        // is replaced so the reply no longer echoes the request's type.
                        response.Error = new ErrorChatMessage { Error = 404 + "" };
                        response.Type = WsMessageType.BadRequest;
                    }
                    break;
            }
        }

        /// <summary>
        /// Succeeds only when GetValidToken returns non-null for the client token. It then passes
        /// the token and Ok status to the caller through result. Otherwise, and also when Auth is
        /// null, only the error is set, while the response Type stays Auth as copied earlier.
        /// </summary>
        private void CheckAuthToken(WsCommonMessage message, ProcessingResponse result, WsCommonMessage resp)
        {
            var error = new ErrorChatMessage { Error = "Wrong format Auth field can not be null" };
            if (message.Auth != null)
            {
                if (_authTokenService.GetValidToken(message.Auth.ClientToken) != null)
                {
                    result.Token = message.Auth.ClientToken;
                    result.Status = ResponseStatus.Ok;
                    return;
                }

                resp.Error = error;
            }
            else
            {
                resp.Error = error;
            }
        }
    }
}
