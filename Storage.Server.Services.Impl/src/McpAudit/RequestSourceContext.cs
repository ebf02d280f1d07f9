using System;
using System.Threading;
using Storage.Server.Contracts.McpAudit;
using Storage.Server.Services.McpAudit;

namespace Storage.Server.Services.Impl.McpAudit
{
    /// <summary>
    /// Контекст источника запроса на основе AsyncLocal
    /// </summary>
    public sealed class RequestSourceContext : IRequestSourceContext
    {
        /// <summary>
        /// Текущий источник запроса для этого вызова
        /// </summary>
        private readonly AsyncLocal<RequestSource> _current = new();

        /// <inheritdoc />
        public RequestSource Current => _current.Value;

        /// <inheritdoc />
        public IDisposable Use(RequestSource source)
        {
            // The previous value is kept so nested Use scopes unwind to the outer source rather
            // than to the default.
            var previous = _current.Value;
            // AsyncLocal makes this value visible only to the current call flow and the async work
            // it starts, not to parallel requests sharing this instance.
            _current.Value = source;

            // Dispose the returned object to end the scope; if it is never disposed, the source
            // stays set for the rest of this flow.
            return new Restore(this, previous);
        }

        /// <summary>
        /// Возвращает предыдущий источник запроса при освобождении
        /// </summary>
        private sealed class Restore : IDisposable
        {
            /// <summary>
            /// Контекст, которому возвращается значение
            /// </summary>
            private readonly RequestSourceContext _context;

            /// <summary>
            /// Значение, действовавшее до вызова Use
            /// </summary>
            private readonly RequestSource _previous;

            /// <summary>
            /// Создание объекта возврата значения
            /// </summary>
            /// <param name="context">Контекст, которому возвращается значение</param>
            /// <param name="previous">Значение, действовавшее до вызова Use</param>
            public Restore(RequestSourceContext context, RequestSource previous)
            {
                _context = context;
                _previous = previous;
            }

            /// <inheritdoc />
            public void Dispose()
            {
                // Restores the captured value rather than clearing it, so disposing scopes out of
                // order restores whatever each one captured.
                _context._current.Value = _previous;
            }
        }
    }
}
