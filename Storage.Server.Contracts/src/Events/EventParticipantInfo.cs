namespace Storage.Server.Contracts.Events;

/// <summary>
/// Участник события
/// </summary>
public class EventParticipantInfo
{
    /// <summary> Идентификатор участника события </summary>
    public long ContactId { get; set; }

    /// <summary> Имя полное участника события </summary>
    public string Name { get; set; }

    /// <summary> Эл. почта участника события </summary>
    public string Email { get; set; }
}
