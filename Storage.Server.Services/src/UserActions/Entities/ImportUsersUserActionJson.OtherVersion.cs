/*
 * Reports how many users were created and the import mode; StringEnumConverter makes
 * Newtonsoft.Json write Mode as its name rather than a number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Storage.Server.Contracts.UserImport;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class ImportUsersUserActionJson : UserActionJsonBase
{
    public int CreatedCount { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public UserImportMode Mode { get; set; }
}
