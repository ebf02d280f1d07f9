namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// None is 0 and means the kind is not specified.
    /// </summary>
    public enum DeviceKindType
    {
        None = 0,
        Desktop = 1,
        Mobile = 2,

        /// <summary>Platform that is neither desktop nor mobile (ConnectionModelMapper of another version): the same as None.</summary>
        Other = None,
    }
}
