using Storage.Server.Contracts.Projects;

namespace Storage.Server.Contracts.FlexibleTable
{
    /// <summary>
    /// How a project attribute joins another entity, as ProjectAttributes."ValueType" stores it;
    /// the numbers of ProjectAttributeValueType.
    /// </summary>
    public enum EntityJoiningTypes
    {
        /// <summary> An attribute whose Name is the id of a flexible table (ProjectAttributeValueType.FlexibleTable) </summary>
        FlexibleTableField = (int)ProjectAttributeValueType.FlexibleTable
    }
}
