namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// LockedByUser is negative, which keeps it apart from the Disabled default of 0.
    /// </summary>
    public enum DeviceStatus
    {
        LockedByUser = -1,

        Disabled = 0,
        Active = 1,
        Inactive = 2,

        /// <summary> Blocked; the same as LockedByUser </summary>
        Blocked = LockedByUser,
        /// <summary>A device just registered at sign-in (KerberosService of another version): usable at once, the same as Active.</summary>
        Created = Active
    }
}
