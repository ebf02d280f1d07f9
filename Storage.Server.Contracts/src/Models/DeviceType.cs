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

        /// <summary>Names of the same types used by files of another version (ConnectionModelMapper).</summary>
        MobileAndroid = Android,
        MobileIOS = Iphone,
        /// <summary>Huawei phone (no Google services), ConnectionModelMapper of another version; a new value.</summary>
        MobileHuawei = 0x5,
        /// <summary> Desktop computer, the type of a device first seen by DeviceManager.GetOrAddDevice (another version); a new value </summary>
        Pc = 0x6,
    }
}
