using System.Collections.Generic;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails;

/// <summary>
/// Репозиторий по работе с данными о почтовых серверах
/// </summary>
public interface IEmailServerRepository
{
    /// <summary>
    /// Получить почтовые сервера по указанному клиенту
    /// </summary>
    /// <param name="customerId">Id клиента</param>
    /// <returns>Почтовый сервер</returns>
    List<EmailServer> GetServer(int customerId);

    /// <summary>
    /// Получить информацию о почтовом сервере
    /// </summary>
    /// <param name="id">Id сервера</param>
    /// <returns>Почтовый сервер</returns>
    EmailServer Get(long id);
    
    /// <summary>
    /// Получить информацию о почтовых серверах
    /// </summary>
    /// <returns>Почтовые сервера</returns>
    List<EmailServer> GetAll();

    /// <summary>
    /// Сохранить информацию о почтовом сервере
    /// </summary>
    /// <param name="item">Информация о почтовом сервере</param>
    /// <returns>Почтовый сервер</returns>
    EmailServer Save(EmailServer item);

    /// <summary>
    /// Удаление информации о почтовом сервере
    /// </summary>
    /// <param name="id">Id сервера</param>
    void Delete(long id);

    /// <summary>
    /// Получить почтовый сервер по домену и id клиента
    /// </summary>
    /// <param name="domain">Домен почтового сервера</param>
    /// <param name="customerId">Id клиента</param>
    /// <returns>Почтовый сервер</returns>
    [System.Obsolete("Не использовать", true)]
    EmailServer GetByDomain(string domain, int customerId);
}
