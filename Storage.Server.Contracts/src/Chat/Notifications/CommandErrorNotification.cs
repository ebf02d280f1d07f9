/*
 * Notification for a failed chat command, with its type fixed to CommandError, carrying the
 * sender's unique id, an error message, the command type and details.
 */
using System;
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
   [DataContract]
   public class CommandErrorNotification : Notification
   {
      public CommandErrorNotification()
      { }

      /// <summary>
      /// Copies only the exception's Message and leaves the other fields unset; a null exception
      /// throws NullReferenceException here.
      /// </summary>
      public CommandErrorNotification(Exception exception) {
         Message = exception.Message;
      }

      [DataMember]
      public override NotificationType NotificationType => NotificationType.CommandError;

      [DataMember]
      public string SenderUniqueId { get; set; }

      [DataMember]
      public string Message { get; set; }

      [DataMember]
      public ChatCommandType ChatCommandType { get; set; }

      [DataMember]
      public string Details { get; set; }
   }
}
