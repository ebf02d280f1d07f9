using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Models;

/// <summary> Клиентское приложение </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class ClientApplicationType
{
    /// <summary> Id </summary>
    public long Id { get; set; }

    /// <summary> Name </summary>
    public string? Name { get; set; }

    /// <summary> Title </summary>
    public string? Title { get; set; }

    /// <summary> Version </summary>
    public string? Version { get; set; }

    /// <summary> URL distributive server</summary>
    public string? DistributiveServerUrl { get; set; }

    /// <summary> Deploy date</summary>
    public DateTime DeployDate { get; set; }

    /// <summary> Name push certificate file</summary>
    public string? PushCertificateFileName { get; set; }

    /// <summary> Password push certificate file</summary>
    public string? PushCertificatePassword { get; set; }

    /// <summary> Тип разрешенного устройства для установки app </summary>
    public DeviceType? AllowedDeviceType { get; set; }

    /// <summary> Тип сущности </summary>
    public EntityTypes EntityType => EntityTypes.ClientApplication;
}
