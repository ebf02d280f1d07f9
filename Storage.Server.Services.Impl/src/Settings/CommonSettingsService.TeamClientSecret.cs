using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.Settings.Entities;
using ApiStatusCode = Storage.Server.Common.Consts.ApiStatusCode;

namespace Storage.Server.Services.Impl.Settings
{
    public sealed partial class CommonSettingsService
    {
        /// <summary>
        /// Gives the team-space OAuth client ("commands", else "team") a new secret, stores its hash and returns
        /// the plain secret once.
        /// </summary>
        public TeamClientSecretResult RegenerateTeamClientSecret()
        {
            lock (_sync)
            {
                var client = _clientsRepository.GetByApplicationKey("commands") ?? _clientsRepository.GetByApplicationKey("team");
                if (client == null)
                    throw new ApiException(ApiStatusCode.NotFound, "TeamClientNotFound");

                var secret = ClientSecretHasher.Generate();
                client.ClientSecret = ClientSecretHasher.ToStored(secret);
                _clientsRepository.UpdateClientById(client);

                // The cached settings carry the old secret of the client.
                _settings.Delete("settings");

                return new TeamClientSecretResult
                {
                    ClientId = client.ClientId,
                    ClientSecret = secret
                };
            }
        }
    }
}
