/*
 * Validates arguments and then delegates to IClientApplicationTypesRepository to add, list,
 * update, remove and look up client application types and their versions. Invalid input throws
 * through ArgumentValidation before the repository is reached. Calls that act for a user pass
 * userId to the repository as its first argument.
 */
using System.Collections.Generic;
using Storage.Server.Common.Validation;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Chats;

namespace Storage.Server.Services.Impl.Managers
{
    public class ClientApplicationTypesManager : IClientApplicationTypesManager
    {
        private readonly IClientApplicationTypesRepository _clientApplicationTypesRepository;

        public ClientApplicationTypesManager(IClientApplicationTypesRepository clientApplicationTypesRepository)
        {
            _clientApplicationTypesRepository = clientApplicationTypesRepository;
        }

        public ClientApplicationType Add(ClientApplicationType type, long userId)
        {
            ArgumentValidation.ThrowIfNull(type, nameof(type));

            // Add checks only that type is not null. Unlike Update, it does not require a Name.
            return _clientApplicationTypesRepository.Add(userId, type);
        }

        public IEnumerable<ClientApplicationType> GetTypes()
        {
            return _clientApplicationTypesRepository.GetTypes();
        }

        public ClientApplicationType Update(ClientApplicationType type, long userId)
        {
            ArgumentValidation.ThrowIfNull(type, nameof(type));
            // Update also rejects a null or empty Name, reported under the parameter name "name".
            ArgumentValidation.ThrowIfNullOrEmpty(type.Name, "name");

            return _clientApplicationTypesRepository.Update(userId, type);
        }

        public void Remove(ClientApplicationType type, long userId)
        {
            ArgumentValidation.ThrowIfNull(type, nameof(type));
            // Remove needs only a positive Id from the passed object, because the repository
            // receives type.Id and no other fields.
            ArgumentValidation.ThrowIfZeroOrNegative(type.Id, "clientApplicationTypeId");

            _clientApplicationTypesRepository.Remove(userId, type.Id);
        }

        public ClientApplicationType GetById(long appTypeId)
        {
            // Passes 0 in the user position that the other calls fill with userId, and this is the
            // one lookup here with no argument validation.
            return _clientApplicationTypesRepository.Get(0, appTypeId);
        }

        public IEnumerable<ClientApplicationTypeVersion> GetAppTypeVersions(long appTypeId)
        {
            // Ids of zero or below throw before the repository is queried. The same check guards
            // the two version lookups that follow.
            ArgumentValidation.ThrowIfZeroOrNegative(appTypeId, nameof(appTypeId));

            return _clientApplicationTypesRepository.GetAppTypeVersions(appTypeId);
        }

        public ClientApplicationTypeVersion GetCurrentVersion4AppType(long appTypeId, long userId)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(appTypeId, nameof(appTypeId));

            return _clientApplicationTypesRepository.GetCurrentVersion4AppType(userId, appTypeId);
        }

        public ClientApplicationTypeVersion GetVersionById(long versionId, long userId)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(versionId, nameof(versionId));

            return _clientApplicationTypesRepository.GetVersionById(userId, versionId);
        }
    }
}
