namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// Disabled is 0, so an unset customer status reads as disabled.
    /// </summary>
    public enum CustomerStatus
    {
        Disabled = 0,
        Active   = 1
    }
}
