/*
 * Holds one user action as a flat set of settable properties, with nullable strings for text that
 * may be missing and enum values for action, entity and module; no checks or conversions happen
 * here.
 */
using System;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions;

public sealed class UserActionExportItem
{
    public long Id { get; set; }
    public string? Ip { get; set; }
    public string? Os { get; set; }
    public string? Browser { get; set; }
    public DateTime Date { get; set; }
    public string? User { get; set; }
    public string? Email { get; set; }
    public string? Login { get; set; }
    public string? Page { get; set; }
    public string? Description { get; set; }
    public string? NewValue { get; set; }
    public string? OldValue { get; set; }
    public UserActionType ActionType { get; set; }
    public EntityTypes EntityType { get; set; }
    public string? TypeName { get; set; }
    public string? Product { get; set; }
    public Modules Module { get; set; }
    public string? System { get; set; }
    public string? ObjectId { get; set; }
    public string? TypeCode { get; set; }
    /// <summary>
    /// Both period bounds are nullable, so an item can carry neither, one or both, and nothing here
    /// keeps them in order.
    /// </summary>
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
}
