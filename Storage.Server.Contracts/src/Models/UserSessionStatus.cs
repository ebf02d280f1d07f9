using System;

namespace Storage.Server.Contracts.Models
{
    /// <summary> Статус сессии </summary>
    public enum UserSessionStatus : Int16
    {
        /// <summary> Активна </summary>
        Active  = 0x1,
        /// <summary> Сброшена </summary>
        Revoked = 0x2
    }
}
