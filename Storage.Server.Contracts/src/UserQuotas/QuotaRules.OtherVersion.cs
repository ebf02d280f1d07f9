namespace Storage.Server.Contracts.UserQuotas
{
    /// <summary>
    /// Stored as codes 0 to 3. The trailing comments describe each rule.
    /// </summary>
    public enum QuotaRules
    {
        None = 0,      // всем большие квоты
        Large = 1,     // более 1 квоты
        Lower = 2,     // меньшие квоты
        Summary = 3,   // сумма >= 5
    }
}
