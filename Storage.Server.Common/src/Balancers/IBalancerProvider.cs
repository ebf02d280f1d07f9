namespace Storage.Server.Common.Balancers
{
    /// <summary>
    /// Rate limiter of operations such as sending confirmation codes.
    /// </summary>
    public interface IBalancerProvider
    {
        /// <summary>
        /// True, and the call is recorded with its value, when the operation may run again for the
        /// key; false when the key used up its calls in the current window.
        /// </summary>
        bool CanSendValue(string name, string key, object value);
    }
}
