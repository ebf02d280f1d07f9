using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Entities.ExternalLinks.Dtos;
using Storage.Server.Contracts.Entities.ExternalLinks.Models;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Statistics;
using Storage.Server.Services.Common;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using BaseExternalLinkExportRequest = Storage.Server.Contracts.Entities.ExternalLinks.Dtos.ExternalLinkExportRequest;

namespace Storage.Server.Controllers.Controllers.V2
{
    /// <summary>
    /// API для страницы "Статистика -> Внешние ссылки".
    /// </summary>
    [ApiController]
    [Authorize]
    [Route("api/v2/ExternalLinks")]
    public sealed class ExternalLinksController : BaseControllerV2
    {
        /// <summary>
        /// Every query and change goes through this service with the caller's roles, so the visible
        /// set of links depends on the roles passed in.
        /// </summary>
        private readonly IExternalLinkStatisticsService _service;
        private readonly ILogger<ExternalLinksController> _logger;

        /// <summary>
        /// Создает новый экземпляр <see cref="ExternalLinksController"/>.
        /// </summary>
        /// <param name="service">Сервис внешних ссылок.</param>
        /// <param name="logger">Логгер.</param>
        public ExternalLinksController(
            IExternalLinkStatisticsService service,
            ILogger<ExternalLinksController> logger)
        {
            _service = service;
            _logger = logger;
        }

        /// <summary>
        /// Получает список внешних ссылок.
        /// </summary>
        /// <param name="request">Параметры поиска и пагинации.</param>
        /// <returns>Список внешних ссылок.</returns>
        /// <response code="200">Список успешно получен.</response>
        /// <response code="400">Некорректные входные данные.</response>
        /// <response code="500">Ошибка при получении списка внешних ссылок.</response>
        [HttpPost("list")]
        [RequiresPermission("statistics.externallinks.read")]
        public IActionResult GetList([FromBody] ExternalLinkStatisticsRequest request)
        {
            // A body that fails to bind reaches here as null; throwing stops the service from
            // being called without a filter.
            ArgumentNullException.ThrowIfNull(request);
            // Roles are passed so the service can limit the list to links the caller may see; the
            // same request with other roles can return fewer items.
            List<ExternalLinkStatisticsItem> result = _service.GetExternalLinks(request, CurrentUser.Roles);
            return Ok(result);
        }

        /// <summary>
        /// Возвращает количество внешних ссылок по фильтру.
        /// </summary>
        /// <param name="request">Фильтры внешних ссылок.</param>
        /// <returns>Количество внешних ссылок.</returns>
        /// <response code="200">Количество успешно получено.</response>
        /// <response code="400">Некорректные входные данные.</response>
        /// <response code="500">Ошибка при получении количества внешних ссылок.</response>
        [HttpPost("count")]
        [RequiresPermission("statistics.externallinks.read")]
        public IActionResult GetCount([FromBody] ExternalLinkStatisticsRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            // The count takes the same request and roles as the list, so a paged list and its
            // total stay consistent for one user.
            long count = _service.GetExternalLinksCount(request, CurrentUser.Roles);
            return Ok(count);
        }

        /// <summary>
        /// Устанавливает состояние "Включена" или "Отозвана" для списка внешних ссылок.
        /// </summary>
        /// <param name="request">
        /// Список Id внешних ссылок (Id файла), а также новое состояние "Включена" или "Отозвана".
        /// </param>
        /// <returns>Результат выполнения операции.</returns>
        /// <response code="200">
        /// Операция выполнена.
        /// Тело ответа пустое.
        /// </response>
        /// <response code="400">
        /// <para>Некорректный запрос: переданы неверные данные или не переданы Id.</para>
        /// <para>Текст ошибки в Body</para>
        /// </response>
        /// <response code="500">
        /// Серверная ошибка. Произошла ошибка при выполнении операции.
        /// Тело ответа пустое.
        /// </response>
        [HttpPatch("enabled")]
        [RequiresPermission("statistics.externallinks.management")]
        public IActionResult SetEnabled([FromBody] Models.Statistics.SetEnabledExternalLinksRequest request)
        {
            // A null body is rejected before the Ids check, which would otherwise dereference it.
            ArgumentNullException.ThrowIfNull(request);

            // An empty or missing Ids list is answered with 400 and a text body, so the service is
            // never asked to change nothing.
            if (!request.Ids.FastAny())
                return BadRequest("Ids are required.");

            // Only the links the service returns as changed are logged, so Ids the caller cannot
            // reach or that do not exist leave no log entry.
            var updated = _service.SetEnabled(
                request.Ids,
                request.IsEnabled,
                CurrentUser.Roles);

            foreach (var link in updated)
            {
                // The check skips building the argument list per link when Information logging is
                // off; with many Ids this avoids work for each item.
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation(
                        "Изменено состояние внешней ссылки. LinkId={LinkId};EntityType={EntityType};EntityId={EntityId};IsEnabled={IsEnabled};ModifiedByUserId={ModifiedByUserId};LinkFormat={LinkFormat}",
                        link.Id,
                        link.EntityType,
                        link.EntityId,
                        request.IsEnabled,
                        CurrentUser.Id,
                        link.UrlType);
            }

            // The response body stays empty even when fewer links changed than Ids were sent.
            return Ok();
        }

        /// <summary>
        /// Удаляет список внешних ссылок на любой тип сущности.
        /// </summary>
        /// <param name="request">
        /// Список Id внешних ссылок (Id файла), которые обрабатываются
        /// </param>
        /// <returns>Результат выполнения операции.</returns>
        /// <response code="200">
        /// Операция выполнена.
        /// Тело ответа пустое.
        /// </response>
        /// <response code="400">
        /// <para>Некорректный запрос: переданы неверные данные или не переданы Id.</para>
        /// <para>Текст ошибки в Body</para>
        /// </response>
        /// <response code="500">
        /// Серверная ошибка. Произошла ошибка при выполнении операции.
        /// Тело ответа пустое.
        /// </response>
        [HttpDelete]
        [RequiresPermission("statistics.externallinks.management")]
        public IActionResult Delete([FromBody] Models.Statistics.DeleteExternalLinksRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Same rule as for enabling: an empty Ids list returns 400 before any deletion.
            if (!request.Ids.FastAny())
                return BadRequest("Ids are required.");

            // The returned links are the ones actually deleted; they are used only to write one
            // audit log entry each.
            var updated = _service.Delete(
                request.Ids,
                CurrentUser.Roles);

            foreach (var link in updated)
            {
                // The user is logged as RevokedByUserId, since deletion here is recorded as an
                // administrator's action on the link.
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation(
                        "Удалена внешняя ссылка администратором. LinkId={LinkId};EntityType={EntityType};EntityId={EntityId};RevokedByUserId={RevokedByUserId};LinkFormat={LinkFormat}",
                        link.Id,
                        link.EntityType,
                        link.EntityId,
                        CurrentUser.Id,
                        link.UrlType);
            }

            return Ok();
        }

        /// <summary>
        /// Экспортирует список внешних ссылок в формате CSV.
        /// </summary>
        /// <param name="request">Параметры поиска и пагинации.</param>
        /// <returns>CSV-файл со списком внешних ссылок.</returns>
        /// <response code="200">Экспорт успешно сформирован.</response>
        /// <response code="400">Некорректные входные данные.</response>
        /// <response code="500">Ошибка при экспорте списка внешних ссылок.</response>
        [HttpPost("export")]
        [RequiresPermission("statistics.externallinks.read")]
        public IActionResult Export([FromBody] BaseExternalLinkExportRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Roles and culture are read into locals now, while the request context is live,
            // because the callback below runs later, when the response body is being written.
            IReadOnlyList<Storage.Server.Contracts.Models.Role> roles = CurrentUser.Roles;
            string userCulture = CurrentUser.Culture;
            // The CSV is streamed straight into the response by the callback instead of being
            // built in memory first, so a large export does not need a full buffer.
            return new FileCallbackResult(
                "text/csv; charset=utf-8",
                (outputStream) => _service.WriteExportCsvAsync(request, roles.ToList(), outputStream, userCulture))
            {
                FileDownloadName = _service.GetExportFileName(userCulture)
            };
        }

        /// <summary>
        /// Получает список управляемых фильтров
        /// </summary>
        /// <returns>Список фильтров</returns>
        [HttpGet("filters")]
        [RequiresPermission("statistics.externallinks.read")]
        public IActionResult GetFilters() => Ok(_service.GetFilters(CurrentUser.Id));

        /// <summary>
        /// Сохраняет пользовательский фильтр на поиск внешних ссылок.
        /// </summary>
        /// <param name="filters">Параметры запроса, включая имя фильтра, если фильтр сохранен ранее, то заменяет его.</param>
        /// <returns>Id сохраненного фильтра.</returns>
        [HttpPost("filters")]
        [RequiresPermission("statistics.externallinks.read")]
        public IActionResult SaveFilter([FromBody] ExternalLinkSearchFilters filters)
        {
            ArgumentNullException.ThrowIfNull(filters);

            // Saving with a name that already exists replaces that filter; the id returned
            // identifies the stored filter.
            var id = _service.SaveFilter(filters, CurrentUser.Id);
            return Ok(id);
        }

        /// <summary>
        /// Удаляет сохраненный фильтр по его идентификатору.
        /// </summary>
        /// <param name="id">Идентификатор сохраненного фильтра.</param>
        [HttpDelete("filters/{id:long}")]
        [RequiresPermission("statistics.externallinks.read")]
        public IActionResult DeleteFilter(long id)
        {
            // The user id goes with the filter id, so a filter is looked up within the caller's
            // own saved filters.
            _service.DeleteFilter(id, CurrentUser.Id);
            return Ok();
        }
        /// <summary>
        /// Получает данные для фильтра, например, список уникальных email-адресов получателей внешних ссылок.
        /// </summary>
        /// <returns>Данные для фильтра</returns>
        [HttpPost("filterdata")]
        [RequiresPermission("statistics.externallinks.read")]
        public async Task<IActionResult> GetSingleFilter([FromBody] ExternalLinkFilterDataRequest dataRequest)
        {
            // Takes roles like the list does, so the values offered for a filter come only from
            // links the caller may see.
            ExternalLinksListFilterItem result = await _service.GetExternalLinkFilterAsync(dataRequest, CurrentUser.Roles)
                .ConfigureAwait(false);
            return Ok(result);
        }
    }
}
