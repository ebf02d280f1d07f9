/*
 * Declares token work: logging out, validating a token, logging in with credentials or by SMS for
 * a user and device, and refreshing. It also declares multi-login variants, one returning a
 * context result and one returning an access token for an application.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services.Entities;
using Storage.Server.Contracts.V2.Auth;

namespace Storage.Server.Contracts.Services
{
	public interface IAuthTokenService
	{
		void Logout(string token);
		AccessToken GetValidToken(string token);
		AuthTokenResponse GetAuthValidToken(string token);
		AuthTokenEntity Login(ILoginCredentials credentials);
		AuthTokenEntity LoginSms(User user, Device device);

		/// <summary>
		/// ip and systemName become empty strings when left out.
		/// </summary>
		AuthTokenEntity GetAuthTokenEntity(User user, Device device, string ip = "",
			string systemName = "");
		AuthTokenEntity GetAuthTokenRefresh(GetAuthTokenRefreshData request);
		AuthTokenEntity MultiLogin(ILoginCredentials credentials);
		MultiLoginTokenResult MultiLoginWithContext(ILoginCredentials credentials);
		AccessToken MultiLoginAuth20(ILoginCredentials credentials, Application application,
			string restrictedClientId = null);
    }

}
