/*
 * Period presets for event search, numbered from 0, so CustomRange is 4.
 */
namespace Storage.Server.Services.Events.Entities
{
    public enum EventSearchPeriodPreset
    {
        Today,
        Tomorrow,
        CurrentWeek,
        CurrentMonth,
        CustomRange
    }
}
