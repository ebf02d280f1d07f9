/*
 * Request model carrying a single date, with no logic of its own.
 */
using System;

namespace Storage.Server.Controllers.Common
{
  public class SetReadDate
  {
    public DateTime Date { get; set; }
  }
}
