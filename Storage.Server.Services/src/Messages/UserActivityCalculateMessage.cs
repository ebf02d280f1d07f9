namespace Storage.Server.Services.Messages;

/// <summary>
/// Asks for the user activity of one customer to be calculated for one day (UTC, time cut off).
/// Published by UserActivityCalculateCommand for each active customer.
/// </summary>
public sealed class UserActivityCalculateMessage
{
    public int CustomerId { get; set; }

    public DateTime Date { get; set; }
}
