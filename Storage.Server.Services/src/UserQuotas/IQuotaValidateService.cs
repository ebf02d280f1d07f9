/*
 * Declares a contract with one operation, which checks a directory against quotas using request
 * and response models from the quota entities namespace.
 */
using Storage.Server.Services.UserQuotas.Entities;

namespace Storage.Server.Services.UserQuotas
{
    public interface IQuotaValidateService
    {
        /// <summary>
        /// Проверка квот для директории
        /// </summary>
        CheckDirectoryQuotaResponse CheckDirectoryQuotas(CheckDirectoryQuotaRequest request);
    }
}
