namespace Storage.Server.Contracts.V2.Companies
{
    /// <summary>
    /// Undefined is zero, so an unset status reads as Undefined. Values are implicit, so insert new
    /// ones only at the end.
    /// </summary>
    public enum EmployeeStatus
    {
        /// <summary>
        /// Неопределенный статус
        /// </summary>
        Undefined,

        /// <summary>
        /// В штате
        /// </summary>
        AtWork,

        /// <summary>
        /// На больничном
        /// </summary>
        OnSickLeave,

        /// <summary>
        /// В отпуске
        /// </summary>
        OnVacation
    }
}
