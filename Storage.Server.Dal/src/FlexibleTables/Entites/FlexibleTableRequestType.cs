namespace Storage.Server.Dal.FlexibleTables.Entites
{
    /// <summary>
    /// Kind of a flexible table request. No repository reads it yet, so it names no kinds.
    /// </summary>
    public enum FlexibleTableRequestType
    {
    }
}
