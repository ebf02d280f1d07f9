// Stand-in for the outside library Service.Registry (not served by any package registry): runs a call on one of
// a service's nodes (RandomService.RunFunc, called by the project's search services).

namespace Service.Registry.Common;

/// <summary>Runs a call on a node picked at random, trying the others in turn when it fails.</summary>
public static class RandomService
{
    /// <summary>
    /// The result of <paramref name="func"/> on the first node that answers, starting from a random one. When
    /// every node fails, the last failure is thrown; with no node, an InvalidOperationException.
    /// </summary>
    public static TResult RunFunc<TService, TResult>(this IList<TService> services, Func<TService, TResult> func)
    {
        ArgumentNullException.ThrowIfNull(func);
        if (services == null || services.Count == 0)
        {
            throw new InvalidOperationException("No service node is available.");
        }

        var start = Random.Shared.Next(services.Count);
        Exception last = null;
        for (var i = 0; i < services.Count; i++)
        {
            var service = services[(start + i) % services.Count];
            if (service == null)
            {
                continue;
            }

            try
            {
                return func(service);
            }
            catch (Exception exception)
            {
                last = exception;
            }
        }

        throw last ?? new InvalidOperationException("No service node is available.");
    }
}
