/*
 * Generic record of one action applied to an IIdentifyed entity, with the action's time.
 */
using System;
using Storage.Server.Contracts.Chat;

#nullable enable
namespace Storage.Server.Services.Chats.Entities;

public class EntityChange<TEntity> where TEntity : IIdentifyed {
    public ActionType ActionType { get; set; }
    public TEntity Element { get; set; }
    public DateTime AccureTime { get; set; }
}
