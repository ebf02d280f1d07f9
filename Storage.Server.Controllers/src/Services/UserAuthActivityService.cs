/*
 * Records an authentication event taken from an HTTP request and publishes it to the message bus
 * in the background. Each call builds an AddUserAuthHistoryMessage from the client IP, the
 * User-Agent header, the action type, the login and the user id. It appends the message to a
 * shared list under a lock, then starts a task that takes the same lock, publishes every queued
 * message and empties the list. An exception while building the message is logged, and the call
 * still returns normally.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Messages;
using Storage.Server.Controllers.Extensions;

namespace Storage.Server.Controllers.Services
{
    public sealed class UserAuthActivityService : IUserAuthActivityService
    {
        private readonly IBusManager _busManager;
        private readonly List<AddUserAuthHistoryMessage> _messages;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards _messages, which the request thread and the background publish tasks both use.
        /// </summary>
        private readonly object _sync = new();

        public UserAuthActivityService(IBusManager busManager,
            ILoggerFactory loggerFactory)
        {
            ArgumentNullException.ThrowIfNull(loggerFactory);
            _busManager = busManager;
            _messages = new List<AddUserAuthHistoryMessage>();
            _logger = loggerFactory.CreateLogger(nameof(UserAuthActivityService));
        }

        #region Public methods

        public void UserAuthActivity(HttpContext context,
            AuthActionType type, long? userId, string login)
        {
            ArgumentNullException.ThrowIfNull(context);
            try
            {
                var ip = context.Request.GetIp();

                // Headers are flattened to strings and looked up by the exact key "User-Agent"; if
                // that header is missing, userAgent is null.
                var userAgent = context.Request.Headers
                .Select(x => new KeyValuePair<string, string>(x.Key, x.Value.ToString()))
                .ToDictionary(x => x.Key, x => x.Value).TryGetValue("User-Agent", out var result) ? result : null;

                var msg = new AddUserAuthHistoryMessage()
                {
                    AuthActionType = type,
                    Login = login,
                    Date = DateTime.UtcNow,
                    UserAgent = userAgent,
                    Ip = ip,
                    UserId = userId
                };

                lock (_sync)
                {
                    _messages.Add(msg);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{ExMessage}", e.Message);
            }

            if (_messages.Count > 0)
            {
                // Publishing runs on the default thread pool, so the request does not wait for the
                // bus.
                Task.Factory.StartNew(() =>
                {
                    lock (_sync)
                    {
                        // Checked again under the lock because an earlier task may already have
                        // published and cleared the list.
                        if (_messages.Count > 0)
                        {
                            foreach (var msg in _messages)
                                _busManager.Publish(msg);

                            _messages.Clear();
                        }
                    }
                }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            }
        }

        #endregion
    }
}
