using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Storage.Server.Services.Projects.Entities
{
    /// <summary>
    /// Serialized by member name, so renaming a member breaks stored or sent JSON; the numbers only
    /// matter in binary form.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProjectFeatures
    {
        /// <summary>
        /// Включает использование названий новых задач
        /// </summary>
        Labels = 0,

        /// <summary>
        /// Включает атрибуты задачи
        /// </summary>
        Attributes = 1
    }
}
