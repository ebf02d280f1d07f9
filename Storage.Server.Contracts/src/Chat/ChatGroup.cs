/*
 * Data contract for a chat group: a chat member that adds an administrator id, a list of member
 * users and a session status, and always reports its member type as Group.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
   [DataContract]
   public class ChatGroup : Chat.Entities.ChatMember, IIdentifyed 
   {
      [DataMember]
      public long AdministratorId { get; set; }
      public ChatMemberType MemberType
      {
         get { return ChatMemberType.Group; }
      }

      [DataMember]
      public List<ChatUser> Members { get; set; }
      public ChatSerializationType SerializationType { get; set; }

      [DataMember]
      public ChatSessionStatus Status { get; set; }
   }
}
