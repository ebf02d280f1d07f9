/*
 * Resolves a named setting to a list of contact ids, with a flag for whether to use a cache.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.V2
{
    public interface IContactManager
    {
        List<long> GetContactIdsFromSettings(string settingName, bool useCache);
    }
}
