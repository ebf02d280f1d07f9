/*
 * Pairs a string key with a call counter that threads can increment concurrently.
 */
namespace Storage.Server.Contracts.V2.Auth;

using System.Threading;

public sealed class MethodCallIteration
{
    private int _count;

    public MethodCallIteration(string key)
	{
        Key = key;
    }

    public string Key { get; set; }

    public int Count => _count;

	public void Increment()
	{
        // Atomic, so simultaneous increments from several threads are not lost.
        Interlocked.Increment(ref _count);
    }
}
