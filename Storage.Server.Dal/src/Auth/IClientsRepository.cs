using Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Storage.Server.Dal.Auth
{
    /// <summary>
    /// Репозиторий приложений.
    /// </summary>
    public interface IClientsRepository
    {
        /// <summary>
        /// Получить приложение по id клиента.
        /// </summary>
        /// <param name="clientId">Id клиента.</param>
        AuthClient GetByClientId(string clientId);

        /// <summary>
        /// Все приложения.
        /// </summary>
        IReadOnlyList<AuthClient> GetAll();

        /// <summary>
        /// Приложение по Id.
        /// </summary>
        /// <param name="id">Id из бд</param>
        AuthClient GetById(long id);

        /// <summary>
        /// Удалить приложение.
        /// </summary>
        /// <param name="id">Id из бд</param>
        void Delete(long id);

        /// <summary>
        /// Обновить или добавить приложение.
        /// </summary>
        /// <param name="client">Приложение.</param>
        /// <returns>Приложение.</returns>
        AuthClient UpsertByClientId(AuthClient client);

        /// <summary>
        /// Создать приложение.
        /// </summary>
        /// <param name="client">Приложение.</param>
        /// <returns>Приложение с id.</returns>
        AuthClient AddClient(AuthClient client);

        /// <summary>
        /// Обновить приложение.
        /// </summary>
        /// <param name="client">Приложение.</param>
        /// <returns>Приложение.</returns>
        AuthClient UpdateClientByApplicationKey(AuthClient client);

        /// <summary>
        /// Обновить приложение по id.
        /// </summary>
        /// <param name="client">Приложение.</param>
        AuthClient UpdateClientById(AuthClient client);

        /// <summary>
        /// Сохранить код авторизации.
        /// </summary>
        /// <param name="code">Код авторизации.</param>
        void SaveCode(AuthorizationCode code);

        /// <summary>
        /// Получить информацию о коде авторизации из БД по коду авторизации.
        /// </summary>
        /// <param name="code">Код авторизации.</param>
        /// <returns>Воркфлоу процесса авторизации.</returns>
        AuthorizationCode GetCode(string code);

        /// <summary>
        /// Удалить код авторизации из БД.
        /// </summary>
        /// <param name="code">Код авторизации.</param>
        void DeleteCode(string code);

        /// <summary>
        /// Получить клиента по ключу.
        /// </summary>
        /// <param name="key">Ключ.</param>
        /// <returns>Приложение.</returns>
        AuthClient GetByApplicationKey(string key);

        /// <summary>
        /// Get existing or create a new opaque UID for a user in auth_connection_uids.
        /// </summary>
        Guid? GetOrCreateUserUid(long userId);
    }
}
