using Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Storage.Server.Dal.Auth
{
    /// <summary>Репозиторий для работы с ключами подписи OAuth токенов</summary>
    public interface IOAuthSigningKeyRepository
    {
        /// <summary>Возвращает все ключи подписи (активный и retired в grace-окне)</summary>
        List<OAuthSigningKey> GetAll();

        /// <summary>Добавляет новый ключ подписи (идемпотентно по kid)</summary>
        void AddIfNotExists(OAuthSigningKey key);

        /// <summary>Переводит все активные ключи (кроме указанного) в статус retired с указанным временем</summary>
        void RetireOthers(string currentKid, DateTime retiredAt);

        /// <summary>Удаляет retired ключи, истекшие до указанной даты</summary>
        void DeleteRetiredBefore(DateTime before);
    }
}
