namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Priority from Highest at 1 to Lowest at 5; zero names no member.
    /// </summary>
    public enum TaskPriority
    {
        Highest = 1,
        High = 2,
        Medium = 3,
        Low = 4,
        Lowest = 5
    }
}
