using System.Runtime.Serialization;

namespace Storage.Server.Controllers.Models.V2.ChatEncryption;

/// <summary>
/// Содержит в себе данные для отправки кода
/// </summary>
[DataContract]
public sealed class SendCodeRequest
{
	/// <summary>
	/// Адрес электронной почты
	/// </summary>
	/// <value>Строка формата, совместимого с форматом email-адреса</value>
	[DataMember]
	public string? Email { get; set; }

	/// <summary>
	/// Номер телефона
	/// </summary>
	/// <value>Строка формата, совместимого с форматом номера телефона</value>
	[DataMember]
	public string? Phone { get; set; }

    /// <summary>
    /// Уникальный идентификатор устройства
    /// </summary>
    [DataMember]
    public string? DeviceId { get; set; }

    /// <summary>
    /// Пароль
    /// </summary>
    [DataMember]
    public string? UserPassword { get; set; }
}
