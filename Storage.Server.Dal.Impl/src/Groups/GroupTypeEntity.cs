namespace Storage.Server.Dal.Impl.Groups
{
    /// <summary>
    /// Row of a unit type of a customer, as <see cref="IGroupTypeRepository"/> saves and lists it.
    /// </summary>
    public sealed class GroupTypeEntity
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
