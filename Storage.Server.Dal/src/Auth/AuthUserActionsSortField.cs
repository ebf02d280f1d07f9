namespace Storage.Server.Dal.Auth
{
    public enum AuthUserActionsSortField
    {
        /// <summary>
        /// None is 0, the default, when no sort field is chosen.
        /// </summary>
        None = 0,
        ActionType = 1,
        Name = 2,
        Device = 3,
        Os = 4,
        Ip = 5,
        Browser = 6,
        /// <summary>The same as ActionType.</summary>
        AuthActionType = ActionType,
        /// <summary>The same as Device.</summary>
        DeviceType = Device,
    }
}
