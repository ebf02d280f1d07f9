/*
 * Recomputes daily user-activity statistics for one date and writes only the records that differ
 * from what is stored. Handle fetches activities between message.Date and one day later, filtered
 * by message.CustomerId. For each activity it takes a per-process key lock built from the date and
 * customer id, reads the stored record, and updates it when Compare finds a difference. Errors are
 * logged and swallowed, so the caller never sees a failure.
 */
using Bsa.Msa.Common;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.Core.Entities;
using Storage.Server.Dal.Core.Entites;
using Storage.Server.Dal.UserActions;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.Statistics
{
    /// <summary>
    /// Обработчик расчета статистики
    /// </summary>
    public sealed class UserActivityCalculateMessageHandler : IMessageHandler<UserActivityCalculateMessage>
    {
        private readonly IStatisticRepository _statisticRepository;
        private readonly IUserActionRepository _userActionRepository;
        private readonly ILogger _logger;
        
        /// <summary>
        /// The date is formatted with DateTime's default ToString, so the key text follows the
        /// current culture. Within one process, the same date and customer always map to the same
        /// key.
        /// </summary>
        private readonly Func<DateTime, int, string> _getKey = (date, customerId) => $"useractivity_{date}_{customerId}";

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="statisticRepository"></param>
        /// <param name="loggerFactory"></param>
        /// <param name="userActionRepository"></param>
        public UserActivityCalculateMessageHandler(IStatisticRepository statisticRepository, ILoggerFactory loggerFactory,
            IUserActionRepository userActionRepository)
        {
            _statisticRepository = statisticRepository;
            _logger = loggerFactory.CreateLogger<UserActivityCalculateMessageHandler>();
            _userActionRepository = userActionRepository;
        }

        /// <summary>
        /// Обработка сообщения
        /// </summary>
        /// <param name="message"></param>
        public void Handle(UserActivityCalculateMessage message)
        {
            ArgumentNullException.ThrowIfNull(message, nameof(message));

            try
            {
                var date = message.Date;

                var userActivites = _userActionRepository.GetUserActivites(new GetUserActivityRequest
                {
                    From = date,
                    To = date.AddDays(1),
                    CustomerId = message.CustomerId
                });

                // A null result from the repository is treated as an empty list.
                foreach (var newValue in userActivites ?? new List<UserActivity>())
                {
                    var customerId = newValue.CustomerId;
                    var key = _getKey(date, customerId);
                    // If the key is already locked, return leaves both the loop and the method.
                    // Activities after a locked one are not compared in this call.
                    if (ProcessKeyLock.Instance.IsLock(key))
                    {
                        if (_logger.IsEnabled(LogLevel.Information))
                            _logger.LogInformation("Skip user activity {Key}", key);
                        return;
                    }

                    // The lock is held only for the read-compare-update below and is released when
                    // the using block disposes it.
                    using (new ProcessKeyLockOperation(key))
                    {
                        var oldValue = _statisticRepository.GetUserActivity(date, customerId);
                        // The repository is written only when the stored value is missing or
                        // differs.
                        if (!Compare(oldValue, newValue))
                            _statisticRepository.UpdateUserActivity(newValue);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so processing of this message ends
                // quietly.
                _logger.LogError(ex, "Calculate user activity error, {ExMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when both values exist, fall on the same calendar day (time of day is
        /// ignored through Date), and have equal Auths, Visitors, Files and Documents. A missing
        /// stored value therefore always triggers an update.
        /// </summary>
        private static bool Compare(UserActivity oldValue, UserActivity newValue)
        {
            if (oldValue != null && newValue != null 
                && oldValue.Date.Date.CompareTo(newValue.Date.Date) == 0
                && newValue.Auths == oldValue.Auths
                && newValue.Visitors == oldValue.Visitors
                && newValue.Files == oldValue.Files
                && newValue.Documents == oldValue.Documents)
            {
                return true;
            }

            return false;
        }
    }
}
