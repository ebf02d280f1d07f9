/*
 * Full saved view, adding a value, its JSON form and a timestamp.
 */
using System;

namespace Storage.Server.Contracts.Views
{
  public sealed class CustomView : ShortCustomView
  {
    public object Value
    {
      get;
      set;
    }

    public string Json
    {
      get;
      set;
    }

    public DateTime Timestamp
    {
      get;
      set;
    }
  }
}
