using System.Collections.Generic;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Names of the user action types for one culture, as stored in the message settings (JSON).
/// </summary>
public sealed class UserActionLocalizationContainer
{
    /// <summary>
    /// Name by action type code (a <c>UserActionType</c> member name).
    /// </summary>
    public Dictionary<string, string> Types { get; set; }
}
