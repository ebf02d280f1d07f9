using System;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.McpAudit;
using Storage.Server.Dal.McpAction;
using Storage.Server.Services.McpAudit;

namespace Storage.Server.Services.Impl.McpAudit
{
    /// <summary>
    /// Пишет запись аудита в БД напрямую через репозиторий
    /// </summary>
    public sealed class McpAuditService : IMcpAuditService
    {
        /// <summary>
        /// Репозиторий таблицы лога
        /// </summary>
        private readonly IMcpActionLogRepository _repository;

        /// <summary>
        /// Контекст источника текущего запроса
        /// </summary>
        private readonly IRequestSourceContext _requestSourceContext;

        /// <summary>
        /// Логгер для диагностики сбоев записи
        /// </summary>
        private readonly ILogger<McpAuditService> _logger;

        /// <summary>
        /// Создание сервиса аудита MCP
        /// </summary>
        /// <param name="repository">Репозиторий таблицы лога</param>
        /// <param name="requestSourceContext">Контекст источника запроса</param>
        /// <param name="loggerFactory">Фабрика логгеров</param>
        public McpAuditService(
            IMcpActionLogRepository repository,
            IRequestSourceContext requestSourceContext,
            ILoggerFactory loggerFactory)
        {
            _repository = repository;
            _requestSourceContext = requestSourceContext;
            _logger = loggerFactory.CreateLogger<McpAuditService>();
        }

        /// <inheritdoc />
        public void Log(McpActionLog action)
        {
            // A null action is rejected before the source check, so even skipped background calls
            // throw on null.
            ArgumentNullException.ThrowIfNull(action);

            // Фоновые и служебные запросы не являются действиями пользователя через ассистента
            if (_requestSourceContext.Current != RequestSource.Mcp)
            {
                return;
            }

            // The creation time is set here in UTC and overwrites any value the caller put on the
            // action.
            action.CreatedAt = DateTime.UtcNow;

            // Audit must never fail the caller's operation, so any repository exception is logged
            // and swallowed; the action is then simply not recorded.
            try
            {
                _repository.Add(action);
            }
            catch (Exception exp)
            {
                // The check avoids building the structured log arguments when error logging is
                // off.
                if (_logger.IsEnabled(LogLevel.Error))
                {
                    _logger.LogError(exp,
                        "Не удалось записать аудит MCP. Tool: {ToolName}, EntityId: {EntityId}",
                        action.ToolName, action.EntityId);
                }
            }
        }
    }
}
