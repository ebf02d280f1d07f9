/*
 * Each verb helper turns its WebHandlerExtensions call into a closure over url and token, so Send
 * or SendAsync can replay the same request with a new token. Void calls return a dummy true to fit
 * the generic signature.
 */
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services.Web;

namespace Storage.Server.Services.Impl.ApiEmailServer;

/// <summary>
/// Base of the mail server admin API proxies: resolves the path against the host, adds the
/// Authorization token from the auth proxy and sends JSON through WebHandlerExtensions.
/// A rejected token (401) is retried once with the other token scheme, then once with a fresh
/// login on the default scheme.
/// </summary>
public abstract class ServiceProxyBase
{
    /// <summary>
    /// Supplies the token for every request. Its scheme state is changed by the retry steps below
    /// and is not restored after a successful retry.
    /// </summary>
    private readonly IWebAuthServiceProxy _authServiceProxy;

    protected ServiceProxyBase(IWebAuthServiceProxy authServiceProxy)
    {
        _authServiceProxy = authServiceProxy;
    }

    protected T Get<T>(WebHostInfo hostInfo, string path)
        => Send(hostInfo, path, (url, token) => WebHandlerExtensions.Get<T>(url, token));

    protected T Post<T>(WebHostInfo hostInfo, string path, object body)
        => Send(hostInfo, path, (url, token) => WebHandlerExtensions.Post<T>(url, body, token));

    protected void Post(WebHostInfo hostInfo, string path, object body)
        => Send(hostInfo, path, (url, token) =>
        {
            WebHandlerExtensions.Post(url, body, token);
            return true;
        });

    protected Task<T> PostAsync<T>(WebHostInfo hostInfo, string path, object body)
        => SendAsync(hostInfo, path, (url, token) => WebHandlerExtensions.PostAsync<T>(url, body, token));

    protected T Put<T>(WebHostInfo hostInfo, string path, object body = null)
        => Send(hostInfo, path, (url, token) => WebHandlerExtensions.Put<T>(url, body, token));

    protected void Put(WebHostInfo hostInfo, string path, object body = null)
        => Send(hostInfo, path, (url, token) =>
        {
            WebHandlerExtensions.Put(url, body, token);
            return true;
        });

    protected void Delete(WebHostInfo hostInfo, string path, object body = null)
        => Send(hostInfo, path, (url, token) =>
        {
            WebHandlerExtensions.Delete(url, body, token);
            return true;
        });

    /// <summary>
    /// Makes at most three attempts. Only an ApiException with code Unauthorized moves on to the
    /// next attempt; any other error propagates from the attempt that raised it.
    /// </summary>
    private T Send<T>(WebHostInfo hostInfo, string path, Func<string, string, T> call)
    {
        ArgumentNullException.ThrowIfNull(hostInfo);

        // The URL is built once and reused by all attempts. A null hostInfo throws before any
        // request is made.
        var url = StringHelper.UrlCombine(hostInfo.Host, path);
        try
        {
            return call(url, _authServiceProxy.GetAuthToken(hostInfo));
        }
        catch (ApiException e) when (e.Code == ApiStatusCode.Unauthorized)
        {
        }

        // The token is fetched again after switching, so the second attempt carries a token of the
        // other scheme.
        _authServiceProxy.SwitchTokenScheme(hostInfo);
        try
        {
            return call(url, _authServiceProxy.GetAuthToken(hostInfo));
        }
        catch (ApiException e) when (e.Code == ApiStatusCode.Unauthorized)
        {
        }

        // Scheme reset and Clear run before the last GetAuthToken. An Unauthorized from this third
        // attempt is not caught and reaches the caller.
        _authServiceProxy.ResetTokenScheme(hostInfo);
        _authServiceProxy.Clear();
        return call(url, _authServiceProxy.GetAuthToken(hostInfo));
    }

    /// <summary>
    /// Same three attempts as Send. Because the call is awaited inside each try, the filter sees
    /// the failure when the awaited task faults.
    /// </summary>
    private async Task<T> SendAsync<T>(WebHostInfo hostInfo, string path, Func<string, string, Task<T>> call)
    {
        ArgumentNullException.ThrowIfNull(hostInfo);

        var url = StringHelper.UrlCombine(hostInfo.Host, path);
        try
        {
            return await call(url, _authServiceProxy.GetAuthToken(hostInfo)).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Code == ApiStatusCode.Unauthorized)
        {
        }

        _authServiceProxy.SwitchTokenScheme(hostInfo);
        try
        {
            return await call(url, _authServiceProxy.GetAuthToken(hostInfo)).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Code == ApiStatusCode.Unauthorized)
        {
        }

        _authServiceProxy.ResetTokenScheme(hostInfo);
        _authServiceProxy.Clear();
        return await call(url, _authServiceProxy.GetAuthToken(hostInfo)).ConfigureAwait(false);
    }
}
