namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// Unknown is 0 and means the device type was not reported.
    /// </summary>
    public enum DeviceType
    {
        Unknown = 0x0,
        Web = 0x1,
        Android = 0x2,
        Ipad = 0x3,
        Iphone = 0x4,
    }
}
