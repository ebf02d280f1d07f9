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
        Attributes = 1,

        /// <summary>
        /// Task estimates in story points (GenericViewService shows the story points column by it). No value in the code: the next free number.
        /// </summary>
        InStoryPoints = 2,
        /// <summary>
        /// Labels on tasks (ProjectLabelService of 006, another version); the next free number.
        /// </summary>
        TaskLabels = 3
    }
}
