/*
 * Request listing the user-data migration pairs, each with a source, a target and a mode.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class MigrateUserDataRequest
    {
        public List<UserDataMigrationPairRequest> Pairs { get; set; }
    }
}
