/*
 * Response for authentication history: a list of UserAuthHistoryInfo entries with a TotalCount
 * alongside. Each entry gives the optional user id and name, the action type, the time, the IP,
 * the OS, the browser and the device kind.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Controllers.Models.V2.UsersHistory;

public class UserAuthHistoryResponse
{
    public List<UserAuthHistoryInfo>? Actions { get; set; }
    public int TotalCount { get; set; }
}

public sealed class UserAuthHistoryInfo
{
    public long? UserId { get; set; }
    public string? Name { get; set; }
    public AuthActionType ActionType { get; set; }
    public DateTime Date { get; set; }
    public string? Ip { get; set; }
    public string? Os { get; set; }
    public string? Browser { get; set; }
    public DeviceKindType? DeviceType { get; set; }
}
