using Storage.Server.Contracts;

namespace Storage.Server.Dal.Core
{
    /// <summary>
    /// Entity type numbers for the int entityType of IEntityLifetimeRepository; the numbers of
    /// EntityTypes, which ExpirableEntityService reads back from a lifetime row.
    /// </summary>
    public static class EntityTypeRepository
    {
        /// <summary> A file (EntityTypes.File) </summary>
        public const int File = (int)EntityTypes.File;
    }
}
