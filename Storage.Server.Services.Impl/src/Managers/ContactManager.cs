/*
 * Reads a comma-separated list of contact ids from a message setting and parses it into numbers.
 * The text comes either from the cached settings service or directly from the repository, and both
 * paths share the same default list.
 */
using System.Collections.Generic;
using Storage.Server.Common;
using Storage.Server.Contracts.V2;
using Storage.Server.Dal.Messages;

namespace Storage.Server.Services.Impl.Managers
{
    public class ContactManager : IContactManager
    {
        private readonly IMessageSettingsRepository _messageSettingsRepository;
        private readonly IMessageSettingsService _messageSettingsService;

        public ContactManager(IMessageSettingsRepository messageSettingsRepository, IMessageSettingsService messageSettingsService)
        {
            _messageSettingsRepository = messageSettingsRepository;
            _messageSettingsService = messageSettingsService;
        }

        public List<long> GetContactIdsFromSettings(string settingName, bool useCache)
        {
            // useCache picks the settings service, falling back when it returns null, or the
            // repository, which receives the same default text.
            var contactIdsStr = useCache
                ? _messageSettingsService.Get(settingName) ?? "321,313"
                : _messageSettingsRepository.GetDefault(settingName, "321,313");

            var contactIdsNum = contactIdsStr.Split(',');

            var result = new List<long>();
            foreach (var contactIdNum in contactIdsNum)
            {
                // Pieces that do not parse as long are skipped, so "5,,abc,7" yields [5, 7].
                if (long.TryParse(contactIdNum, out var contactIdLong))
                {
                    result.Add(contactIdLong);
                }
            }

            return result;
        }
    }
}
