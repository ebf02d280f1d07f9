/*
 * Data contract holding the list of text messages for a single recipient id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat
{
   [DataContract]
   public class RecepientHistory
   {
      [DataMember]
      public long RecepientId { get; set; }

      [DataMember]
      public List<TextMessage> Messages { get; set; }
   }
}
