/*
 * Data contract for a contact's geolocation, with decimal latitude and longitude, a textual
 * address and a flag set when the contact does not allow location.
 */
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
   [DataContract]
   public class ChatUserGeolocation
   {
      [DataMember]
      public long ContactId { get; set; }
      [DataMember]
      public decimal Latitide { get; set; }
      [DataMember]
      public decimal Longitude { get; set; }
      [DataMember]
      public string Address { get; set; }
      [DataMember]
      public bool LocationNotAllowed { get; set; }

   }
}
