namespace Storage.Server.Contracts.Emails;

public static class CompareTypeExtensions
{
    /// <summary>
    /// The SQL comparison operator for the compare type, for example "&gt;=" for MoreOrEqual.
    /// </summary>
    public static string GetConditionSing(this CompareType compareType)
    {
        return compareType switch
        {
            CompareType.MoreThan => ">",
            CompareType.LessThan => "<",
            CompareType.MoreOrEqual => ">=",
            CompareType.LessOrEqual => "<=",
            _ => "="
        };
    }
}
