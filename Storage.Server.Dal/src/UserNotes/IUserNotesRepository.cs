/*
 * Gets and updates one UserNote per user id; marked Obsolete.
 */
using System;
using Storage.Server.Dal.UserNotes.Entities;

namespace Storage.Server.Dal.UserNotes;

[Obsolete("Old")]
public interface IUserNotesRepository
{
    UserNote Get(long userId);

    void Update(UserNote userNote);
}
