/*
 * A counter of calls tagged with a string key, incremented atomically.
 */
using System.Text.Json.Serialization;
using System.Threading;

namespace Storage.Server.Contracts.V2.Auth;

public sealed class MethodCallIteration
{
  private int _count;
  
  public MethodCallIteration(string key)
  {
    Key = key;
  }
  
  public string Key { get; set; }
  
  public int Count => _count;

  /// <summary>
  /// Interlocked keeps concurrent increments from being lost.
  /// </summary>
  public void Increment()
  {
    Interlocked.Increment( ref _count );
  }
}
