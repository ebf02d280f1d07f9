/*
 * Receives GitLab webhooks on two anonymous POST routes and applies each event to one or more
 * project integrations. The id route authenticates one integration from the URL id and the
 * X-Gitlab-Token header before reading the body. The shared route reads the body first, takes
 * project.path_with_namespace from it and asks the integration service for every integration of
 * that repository whose secret matches the token. Both routes validate input through
 * ReadEventAsync and then call ProcessEvent, which runs HandleEvent per integration: it
 * deserializes the payload by event type, calls the webhook service and writes a delivery entry to
 * the integration journal.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Projects.Entities;
using Storage.Server.Controllers.Services;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Projects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Controllers.Projects
{
    /// <summary>
    /// Контроллер для обработки вебхуков GitLab.
    /// </summary>
    [Route("api/v1/[controller]")]
    public class GitLabWebhookController : BaseController2
    {
        /// <summary>
        /// Receives the deserialized push, merge request and note events.
        /// </summary>
        private readonly IGitLabWebhookService _service;
        /// <summary>
        /// Authenticates integrations by token and stores the delivery journal entries.
        /// </summary>
        private readonly IProjectGitLabIntegrationService _integrations;
        private readonly ILogger _logger;

        /// <inheritdoc />
        public GitLabWebhookController(
            IGitLabWebhookService service,
            IProjectGitLabIntegrationService integrations,
            ILoggerFactory loggerFactory)
        {
            _service = service;
            _integrations = integrations;
            _logger = loggerFactory.CreateLogger<GitLabWebhookController>();
        }

        /// <summary>
        /// Принимает вебхук GitLab по адресу, включающему id интеграции проекта.
        /// </summary>
        /// <param name="integrationId">Идентификатор интеграции проекта.</param>
        [HttpPost("webhook/{integrationId:guid}")]
        [AllowAnonymous]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        public async Task<IActionResult> ReceiveWebhook(Guid integrationId)
        {
            // Authentication comes before the body is read, so a request with a wrong token is
            // rejected without touching its body.
            var integration = _integrations.Authenticate(integrationId, GetWebhookToken());
            if (integration == null)
            {
                _logger.LogWarning("Неверный или отсутствующий токен вебхука GitLab, интеграция {IntegrationId}", integrationId);
                return Unauthorized(new { message = "Invalid webhook token" });
            }

            // The body is read only after the token check has passed.
            var (gitLabEvent, payload, errorResult) = await ReadEventAsync().ConfigureAwait(false);
            if (errorResult != null)
                return errorResult;

            // Wrapping the single integration in a list lets both routes share the same loop and
            // result selection.
            return ProcessEvent(new List<ProjectGitLabIntegration> { integration }, gitLabEvent, payload);
        }

        /// <summary>
        /// Принимает вебхук GitLab единым URL для всех интеграций репозиториев.
        /// Интеграция определяется по пути репозитория из самого события GitLab
        /// и общему секрету интеграций, поэтому один вебхук на уровне группы
        /// GitLab может обслуживать веб-проект, API и библиотеки одновременно.
        /// </summary>
        [HttpPost("webhook")]
        [AllowAnonymous]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        public async Task<IActionResult> ReceiveRepositoryWebhook()
        {
            // Here the body must be read before authentication, because the repository path used
            // for matching comes from the payload.
            var (gitLabEvent, payload, errorResult) = await ReadEventAsync().ConfigureAwait(false);
            if (errorResult != null)
                return errorResult;

            // Null when the body is not a JSON object; it is still passed on, so authentication
            // finds no integrations and the request ends with 401.
            var repositoryPath = GetRepositoryPath(payload);
            // Several integrations can be returned when more than one project connects the same
            // repository, and each of them handles the event.
            var integrations = _integrations.AuthenticateByRepository(repositoryPath, GetWebhookToken());
            if (integrations.Count == 0)
            {
                // Отличаем неверный/отсутствующий токен от события репозитория,
                // которого среди интеграций просто нет: одинаковый ответ 401
                // в журнал писать нельзя.
                if (_integrations.IsRepositoryConnected(repositoryPath))
                    _logger.LogWarning("Вебхук GitLab отклонён: токен не совпал с секретом интеграций репозитория {RepositoryPath}", repositoryPath);
                else
                    _logger.LogWarning("Вебхук GitLab отклонён: репозиторий {RepositoryPath} не подключён ни к одному проекту", repositoryPath);

                return Unauthorized(new { message = "Invalid webhook token" });
            }

            return ProcessEvent(integrations, gitLabEvent, payload);
        }

        /// <summary>
        /// Обрабатывает событие для одной или нескольких интеграций. Интеграции
        /// обрабатываются по очереди: ошибки одной не прерывают остальные.
        /// </summary>
        private IActionResult ProcessEvent(List<ProjectGitLabIntegration> integrations, string gitLabEvent, string payload)
        {
            // failedResult keeps only the first non-OK result, while successResult is overwritten,
            // so the last OK result is the one kept.
            IActionResult failedResult = null;
            IActionResult successResult = null;
            foreach (var integration in integrations)
            {
                try
                {
                    var result = HandleEvent(integration, gitLabEvent, payload);
                    // A BadRequest from a payload that deserializes to null counts as a failure; a
                    // disabled integration returns Ok and counts as a success.
                    if (result is OkObjectResult)
                        successResult = result;
                    else if (failedResult == null)
                        failedResult = result;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Ошибка при обработке вебхука GitLab, интеграция {IntegrationId}", integration.Id);
                    // The exception path records a Failed delivery so that the journal still gets
                    // an entry for this integration.
                    RecordDelivery(integration, gitLabEvent, ProjectGitLabDeliveryResult.Failed);

                    if (failedResult == null)
                        failedResult = StatusCode(500);
                }
            }

            // Example: integration A returns Ok and B returns BadRequest, so the caller gets 400
            // although A processed the event. If every integration succeeded, the last Ok result
            // is returned.
            return failedResult ?? successResult;
        }

        /// <summary>
        /// Обрабатывает событие по одной интеграции проекта. Доставка всегда
        /// записывается в журнал интеграции, даже если событие не поддерживается
        /// или интеграция отключена.
        /// </summary>
        private IActionResult HandleEvent(ProjectGitLabIntegration integration, string gitLabEvent, string payload)
        {
            // The guard skips building the log message when Information is off.
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Получено событие GitLab: {EventType}, интеграция {IntegrationId}", gitLabEvent, integration.Id);
            }

            // The disabled check runs before deserialization, so a disabled integration answers
            // 200 even for a malformed payload.
            if (!integration.IsEnabled)
            {
                RecordDelivery(integration, gitLabEvent, ProjectGitLabDeliveryResult.Disabled);
                return Ok(new { message = "Integration is disabled" });
            }

            // The X-Gitlab-Event value is compared exactly, with case, against the three supported
            // names.
            switch (gitLabEvent)
            {
                case "Push Hook":
                    // Malformed JSON makes this call throw; ProcessEvent catches the exception and
                    // turns it into a 500 with a Failed delivery. A body of literal null reaches
                    // the null check below instead.
                    var pushWebhook = JsonConvert.DeserializeObject<GitLabPushWebhook>(payload);
                    if (pushWebhook == null)
                    {
                        _logger.LogWarning("Не удалось десериализовать Push Hook");
                        return BadRequest(new { message = "Invalid Push Hook payload" });
                    }

                    // The push handler returns both the outcome and a task key, and both are
                    // stored with the delivery.
                    var (pushResult, taskKey) = _service.HandlePush(pushWebhook, integration);
                    RecordDelivery(integration, gitLabEvent, pushResult, taskKey);
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Обработан Push Hook для проекта {Project}: {Result}", pushWebhook.Project?.Name, pushResult);
                    }
                    return Ok(new { message = "Push Hook processed" });

                case "Merge Request Hook":
                    var mrWebhook = JsonConvert.DeserializeObject<GitLabMergeRequestWebhook>(payload);
                    if (mrWebhook == null)
                    {
                        _logger.LogWarning("Не удалось десериализовать Merge Request Hook");
                        return BadRequest(new { message = "Invalid Merge Request Hook payload" });
                    }

                    // Merge request deliveries are recorded as Ignored, whatever the service did
                    // with the event.
                    _service.HandleMergeRequest(mrWebhook);
                    RecordDelivery(integration, gitLabEvent, ProjectGitLabDeliveryResult.Ignored);
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Обработан Merge Request Hook для MR !{Iid}", mrWebhook.MergeRequest?.Iid);
                    }
                    return Ok(new { message = "Merge Request Hook processed" });

                case "Note Hook":
                    var noteWebhook = JsonConvert.DeserializeObject<GitLabNoteWebhook>(payload);
                    if (noteWebhook == null)
                    {
                        _logger.LogWarning("Не удалось десериализовать Note Hook");
                        return BadRequest(new { message = "Invalid Note Hook payload" });
                    }

                    _service.HandleNote(noteWebhook);
                    // Note deliveries are likewise recorded as Ignored after the service call.
                    RecordDelivery(integration, gitLabEvent, ProjectGitLabDeliveryResult.Ignored);
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Обработан Note Hook для заметки #{NoteId}", noteWebhook.ObjectAttributes?.Id);
                    }
                    return Ok(new { message = "Note Hook processed" });

                default:
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        // The full payload is logged only for unsupported event types, to help
                        // inspect what GitLab sent.
                        _logger.LogInformation("Получено неподдерживаемое событие: {EventType}. Тело: {Payload}", gitLabEvent, payload);
                    }
                    RecordDelivery(integration, gitLabEvent, ProjectGitLabDeliveryResult.Ignored);
                    // Unsupported events still get 200, so GitLab sees the delivery as successful.
                    return Ok(new { message = $"Event '{gitLabEvent}' received but not processed" });
            }
        }

        /// <summary>
        /// Читает тип события из заголовка и тело запроса. Возвращает либо
        /// прочитанные данные, либо готовый ответ с кодом 400.
        /// </summary>
        private async Task<(string EventType, string Payload, IActionResult ErrorResult)> ReadEventAsync()
        {
            // The header is checked before the body is read, so a request without it costs no body
            // read.
            if (!Request.Headers.TryGetValue("X-Gitlab-Event", out var eventTypeValues))
            {
                _logger.LogWarning("Отсутствует заголовок X-Gitlab-Event");
                return (null, null, BadRequest(new { message = "Missing X-Gitlab-Event header" }));
            }

            var payload = await ReadRequestBodyAsync().ConfigureAwait(false);
            // A body of only whitespace is rejected just like an empty one.
            if (string.IsNullOrWhiteSpace(payload))
            {
                _logger.LogWarning("Пустое тело запроса");
                return (null, null, BadRequest(new { message = "Empty request body" }));
            }

            // StringValues.ToString joins repeated header values with commas; a single value comes
            // back unchanged.
            return (eventTypeValues.ToString(), payload, null);
        }

        /// <summary>
        /// Вытаскивает из тела вебхука путь репозитория (<c>group/project</c>),
        /// по которому подбираются интеграции. <c>null</c>, если тело не
        /// распознано — тогда ответ будет 401, как и при неизвестном репозитории.
        /// </summary>
        private static string GetRepositoryPath(string payload)
        {
            try
            {
                // JObject.Parse throws a JsonException subclass for text that is not a JSON
                // object, which yields null below; a missing "project" key gives null through the
                // indexer.
                var projectInfo = Newtonsoft.Json.Linq.JObject.Parse(payload)["project"];
                return projectInfo?["path_with_namespace"]?.ToString();
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Токен интеграции, присланный GitLab в заголовке. Если заголовка нет,
        /// возвращается пустая строка — она заведомо не совпадёт ни с одним
        /// секретом, в том числе с пустым в старых интеграциях.
        /// </summary>
        private string GetWebhookToken()
        {
            // A missing header yields an empty string rather than null, so Authenticate always
            // gets a string.
            if (!Request.Headers.TryGetValue("X-Gitlab-Token", out var tokenValues))
                return string.Empty;

            // Repeated token headers are joined with commas and will not equal a single stored
            // secret.
            return tokenValues.ToString();
        }

        /// <summary>
        /// Записывает доставку вебхука в журнал интеграции, не прерывая
        /// обработку события при ошибке записи.
        /// </summary>
        private void RecordDelivery(
            ProjectGitLabIntegration integration,
            string gitLabEvent,
            ProjectGitLabDeliveryResult result,
            string taskKey = null)
        {
            // Journal errors are logged as warnings and swallowed, so an event that has been
            // processed still gets its normal response.
            try
            {
                _integrations.AddDelivery(integration.Id, gitLabEvent, result, taskKey);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Не удалось записать доставку вебхука GitLab в журнал");
            }
        }

        /// <summary>
        /// Читает тело входящего запроса как строку.
        /// </summary>
        private async Task<string> ReadRequestBodyAsync()
        {
            // Buffering makes the body seekable, which the rewind below needs.
            Request.EnableBuffering();

            // leaveOpen keeps Request.Body open after the reader is disposed, since the framework
            // owns that stream.
            using var reader = new StreamReader(Request.Body, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
            var body = await reader.ReadToEndAsync().ConfigureAwait(false);
            // The body is rewound so that any later reader in the pipeline starts from the first
            // byte.
            Request.Body.Position = 0;

            return body;
        }
    }
}
