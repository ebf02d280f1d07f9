/*
 * Request for a session key by jid, public key uuid and symmetric key uuid, with an optional
 * message date.
 */
using System;

namespace Storage.Server.Contracts.Chat
{
   public class SessionKeyRequest 
   {
      public string Jid { get; set; }
      public string PublicKeyUuid { get; set; }
      public string SymKeyUuid { get; set; }
      public DateTime? MessageDate { get; set; }
   }
}
