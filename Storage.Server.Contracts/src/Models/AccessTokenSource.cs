using System;

namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// The underlying type is Int16, so values must fit in 16 bits.
    /// </summary>
    public enum AccessTokenSource : Int16
    {
        /// <summary> Не определен </summary>
        Unknown = 0x0,
        /// <summary> Право на доступ было получено через внутреннюю авторизацию по логину-паролю (стандартный вход в систему) </summary>
        Standard = 0x1,
        /// <summary> Право на доступ было получено по протоколу OAuth-2 (федерация) </summary>
        OAuth2 = 0x2,
        /// <summary> Базовая авторизация (basic) </summary>
        Basic = 0x3,
        /// <summary> Пароль устройства </summary>
        DevicePassword = 0x4,
        /// <summary> Доверенное устройство </summary>
        TrustedDevice = 0x5,
        /// <summary> Краткоживущий токен корпоративной учётной записи </summary>
        EnterpriseIdentityShortLived = 0x6,
        /// <summary> Соединение со старым узлом (токен и refresh-токен — Guid) </summary>
        Connections = 0x7,
        /// <summary> Remote access session; the next free number after Connections </summary>
        RemoteAccess = 0x8,
        /// <summary> Session opened through the user broker; counted as remote access </summary>
        UserBroker = 0x9,
        /// <summary> Token issued without a known source (older sign-in paths); the next free number after UserBroker </summary>
        Legacy = 0xA
    }
}
