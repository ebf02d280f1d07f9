namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// Disabled is 0, so an unset customer status reads as disabled.
    /// </summary>
    public enum CustomerStatus
    {
        Disabled = 0,
        Active   = 1,

        /// <summary>Name of the same status used by files of another version (UserActionsController).</summary>
        Work = Active,

        /// <summary>Just created, as sent to the other systems (CustomersService of another version); a new value.</summary>
        New = 2,

        /// <summary>Deleted, as sent to the other systems (CustomersService of another version); a new value.</summary>
        Deleted = -1
    }
}
