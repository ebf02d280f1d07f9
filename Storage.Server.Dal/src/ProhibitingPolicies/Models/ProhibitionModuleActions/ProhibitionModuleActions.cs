/*
 * Describes which actions a module offers, the entity types each action applies to, and the typed
 * parameters for each, with values read back through Json.NET.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.ProhibitingPolicies;

namespace Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;

public sealed class ModuleAction
{
    public int ActionCode { get; init; }
    public List<ModuleActionEntity> Entities { get; init; }
}


public sealed class ModuleActionEntity
{
    public EntityTypes               EntityType { get; set; }
    public List<ModuleActionEntityParam> Params     { get; set; }
}


public sealed class ModuleActionEntityParam
{
    public ProhibitionParamTypes      ParamType { get; set; }
    public ProhibitingParamInputTypes InputType { get; set; }
    public object                     Value     { get; set; }

    /// <summary>
    /// Value may be a JToken from deserialized JSON or a plain object; both are converted through
    /// JToken, and null gives default(T), for example 0 for int.
    /// </summary>
    public T GetValue<T>()
    {
        return Value switch
        {
            JToken jToken => jToken.ToObject<T>(),
            null          => default,
            _             => JToken.FromObject(Value).ToObject<T>()
        };
    }
}
