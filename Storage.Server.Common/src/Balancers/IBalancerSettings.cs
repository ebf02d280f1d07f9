namespace Storage.Server.Common.Balancers
{
    /// <summary>
    /// Limits of rate-limited operations, by operation name.
    /// </summary>
    public interface IBalancerSettings
    {
        /// <summary>
        /// Length in seconds of the window the calls of the operation are counted in.
        /// </summary>
        int GetPeriodSeconds(string name);

        /// <summary>
        /// Calls of the operation allowed for one key within the window.
        /// </summary>
        int GetMaxCalls(string name);
    }
}
