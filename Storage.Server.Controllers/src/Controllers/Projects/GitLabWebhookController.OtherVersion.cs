/*
 * Receives GitLab webhook POSTs without user authentication and routes each one by its event name
 * to IGitLabWebhookService. A request passes three checks in order before its payload is handled.
 * First, the X-Gitlab-Token header must match the secret read from message settings at
 * construction. Second, an X-Gitlab-Event header must be present. Third, the raw body must be
 * non-blank. The body is then deserialized with Newtonsoft.Json into the payload type for that
 * event and passed to the matching handler. Any exception is logged and rethrown.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Storage.Server.Common;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Storage.Server.Controllers.Controllers.Projects
{
    [Route("api/v1/[controller]")]
    public class GitLabWebhookController : BaseController2
    {
        private readonly IGitLabWebhookService _service;
        private readonly ILogger _logger;
        /// <summary>
        /// Secret loaded once in the constructor; an empty value makes VerifyWebhookToken reject
        /// every request.
        /// </summary>
        private readonly string _webhookSecret;

        public GitLabWebhookController(
            IGitLabWebhookService service,
            ILoggerFactory loggerFactory,
            IMessageSettingsService messageSettingsService)
        {
            // Only this dependency is null-checked; it must be usable before the secret lookup on
            // the next lines.
            ArgumentNullException.ThrowIfNull(messageSettingsService);
            _service = service;
            // Looks up "GitLab.WebHook.Secret" with empty-string defaults, so a missing setting
            // leaves the secret empty rather than null.
            _webhookSecret = messageSettingsService.GetByKey("GitLab.WebHook.Secret", string.Empty, string.Empty);
            _logger = loggerFactory.CreateLogger<GitLabWebhookController>();
        }

        /// <summary>
        /// Route resolves to api/v1/GitLabWebhook/webhook; with AllowAnonymous the token header is
        /// the only gate on this endpoint.
        /// </summary>
        [HttpPost("webhook")]
        [AllowAnonymous]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        public async Task<IActionResult> ReceiveWebhook()
        {
            try
            {
                // The token is checked before any header parsing or body reading, so an
                // unauthenticated call gets 401 without its body being read.
                if (!await VerifyWebhookToken().ConfigureAwait(false))
                {
                    _logger.LogWarning("Неверный или отсутствующий токен вебхука");
                    return new UnauthorizedObjectResult(new { error = "Invalid webhook token" });
                }

                if (!Request.Headers.TryGetValue("X-Gitlab-Event", out var eventHeader))
                {
                    _logger.LogWarning("Отсутствует заголовок X-Gitlab-Event");
                    return BadRequest(new { error = "Missing X-Gitlab-Event header" });
                }

                // StringValues.ToString joins repeated header values with commas, so a header sent
                // twice matches no case below and falls to default.
                string gitLabEvent = eventHeader.ToString();

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Получено событие GitLab: {EventType}", gitLabEvent);
                }

                string requestBody = await ReadRequestBodyAsync().ConfigureAwait(false);

                // A whitespace-only body is refused here, before any deserialization.
                if (string.IsNullOrWhiteSpace(requestBody))
                {
                    _logger.LogWarning("Пустое тело запроса");
                    return BadRequest(new { error = "Empty request body" });
                }

                // Event names match exactly and case-sensitively; any other value reaches the
                // default branch.
                switch (gitLabEvent)
                {
                    case "Push Hook":
                        // Null only results from a JSON null literal; malformed JSON makes
                        // Newtonsoft throw, which reaches the catch and is rethrown instead of
                        // producing this 400.
                        var pushData = JsonConvert.DeserializeObject<GitLabPushWebhook>(requestBody);
                        if (pushData == null)
                        {
                            _logger.LogWarning("Не удалось десериализовать Push Hook");
                            return BadRequest(new { error = "Invalid Push Hook payload" });
                        }
                        // If the handler throws, no Ok is returned and the exception goes to the
                        // catch block.
                        _service.HandlePush(pushData);
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            // Null-conditional access logs an empty project name rather than
                            // throwing when the payload has no project.
                            _logger.LogInformation("Обработан Push Hook для проекта {Project}", pushData.Project?.Name);
                        }
                        return Ok(new { message = "Push Hook processed" });

                    case "Merge Request Hook":
                        var mrData = JsonConvert.DeserializeObject<GitLabMergeRequestWebhook>(requestBody);
                        if (mrData == null)
                        {
                            _logger.LogWarning("Не удалось десериализовать Merge Request Hook");
                            return BadRequest(new { error = "Invalid Merge Request Hook payload" });
                        }
                        _service.HandleMergeRequest(mrData);
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Обработан Merge Request Hook для MR !{Iid}", mrData.MergeRequest?.Iid);
                        }
                        return Ok(new { message = "Merge Request Hook processed" });

                    case "Note Hook":
                        var noteData = JsonConvert.DeserializeObject<GitLabNoteWebhook>(requestBody);
                        if (noteData == null)
                        {
                            _logger.LogWarning("Не удалось десериализовать Note Hook");
                            return BadRequest(new { error = "Invalid Note Hook payload" });
                        }
                        _service.HandleNote(noteData);
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Обработан Note Hook для заметки #{NoteId}", noteData.ObjectAttributes?.Id);
                        }
                        return Ok(new { message = "Note Hook processed" });

                    // Unsupported events still get 200 with the event name echoed, and the full
                    // body is logged at Information level.
                    default:
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Получено неподдерживаемое событие: {EventType}. Тело: {Payload}", gitLabEvent, requestBody);
                        }
                        return Ok(new { message = $"Event '{gitLabEvent}' received but not processed" });
                }
            }
            catch (Exception ex)
            {
                // Rethrowing leaves the error response to the framework's exception handling after
                // logging.
                _logger.LogError(ex, "Ошибка при обработке вебхука GitLab");
                throw;
            }
        }

        /// <summary>
        /// Returns false in three cases: no configured secret, an absent header, or a mismatch. The
        /// comparison is ordinal, so "Abc" against "abc" fails.
        /// </summary>
        private async Task<bool> VerifyWebhookToken()
        {
            if (string.IsNullOrEmpty(_webhookSecret))
            {
                _logger.LogWarning("Секрет вебхука не настроен, запрос отклонён");
                return false;
            }

            if (!Request.Headers.TryGetValue("X-Gitlab-Token", out var tokenHeader))
            {
                _logger.LogWarning("Отсутствует заголовок X-Gitlab-Token");
                return false;
            }

            return string.Equals(tokenHeader.ToString(), _webhookSecret, StringComparison.Ordinal);
        }

        private async Task<string> ReadRequestBodyAsync()
        {
            // Buffering makes the body seekable, which the rewind below needs so later readers can
            // read it again.
            Request.EnableBuffering();
            // leaveOpen keeps Request.Body alive when the reader is disposed; BOM detection is
            // off, so the text is always decoded as UTF-8.
            using var reader = new StreamReader(Request.Body, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
            var body = await reader.ReadToEndAsync().ConfigureAwait(false);
            // Rewinds to the start after reading so the buffered body is positioned as it was on
            // entry.
            Request.Body.Position = 0;
            return body;
        }
    }
}
