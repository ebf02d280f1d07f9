using Storage.Server.Contracts.Chat.V2.Contacts;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.Models;

/// <summary> Контекст запросов API </summary>
public sealed class ApiContext
{
    /// <summary> Способ создания токена </summary>
    [JsonIgnore]
    [IgnoreDataMember]
    public AccessTokenSource TokenSource { get; set; }

    /// <summary> IP-адрес пользователя </summary>
    public string? Ip { get; set; }

    /// <summary> User-Agent </summary>
    public string? UserAgent { get; set; }

    /// <summary> Операционная система </summary>
    public string? Os { get; set; }

    /// <summary> Браузер </summary>
    public string? Browser { get; set; }

    /// <summary> Тип устройства </summary>
    public DeviceKindType? DeviceType { get; set; }

    /// <summary> Токен </summary>
    public string? Token { get; set; }

    /// <summary> Приложение по работе с облаком </summary>
    public Modules? Module { get; set; }
}
