/*
 * Cache entry that pairs a draft message and its user with the time it entered the cache and the
 * time of its latest edit.
 */
using System;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.Emails;

internal sealed class DraftCacheItem
{
    public DraftCacheItem(EmailMessage message, User user, DateTime addingTime)
    {
        Message = message;
        User = user;
        AddingTime = addingTime;
        // Starts equal to the adding time, so a fresh entry ages from insertion until an edit
        // moves it forward.
        ModifyingTime = addingTime;
    }

    public EmailMessage Message { get; set; }
    public User User { get; }
    public DateTime AddingTime { get; }
    public DateTime ModifyingTime { get; set; } // -V3066
}
