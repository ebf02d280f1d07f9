/*
 * Buffers edits to email drafts in memory and writes them to storage in the background, so that
 * frequent autosaves of an existing draft do not each hit the database. SaveDraft and Send run on
 * caller threads and add, update or remove entries in a dictionary keyed by message Id, under a
 * lock on that dictionary. A thread started in the constructor wakes every heartbeat interval.
 * Entries left unedited for longer than the cache timeout are removed from the dictionary, and the
 * thread saves them through IEmailService as drafts. Dispose signals the thread to stop and waits
 * for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Internal;
using Storage.Server.Contracts;
using Storage.Server.Dal;
using Storage.Server.Services.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Bsa.Msa.RabbitMq.Core.Interfaces;

namespace Storage.Server.Services.Impl.Emails
{
    public class EmailDraftsService : IEmailDraftsService, IDisposable
    {
        private readonly IEmailService _emailService;
        private readonly ISystemClock _clock;
        private readonly ISessionProvider _sessionProvider;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ILocalLogger _localLogger;

        /// <summary>
        /// The dictionary is shared between request threads and the background job, so every access
        /// locks on the dictionary itself.
        /// </summary>
        private readonly Dictionary<long, DraftCacheItem> _draftsCache = new Dictionary<long, DraftCacheItem>(256);
        private readonly Thread _job;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        /// <summary>
        /// An entry is flushed once it has not been touched for more than this many seconds.
        /// </summary>
        private int _draftsCacheTimeout = 120; //секунд
        /// <summary>
        /// The pause in milliseconds between background checks, so an expired entry waits up to
        /// about 10 more seconds before it is saved.
        /// </summary>
        private int _heartbeatInterval = 10000; //милисекунд


        public EmailDraftsService(IEmailService emailService, ISystemClock clock,
                                  ISessionProvider sessionProvider, ISingleRmqBus singleRmqBus,
                                  ILocalLogger localLogger)
        {
            _emailService = emailService;
            _clock = clock;
            _sessionProvider = sessionProvider;
            _singleRmqBus = singleRmqBus;
            _localLogger = localLogger;
            // The job runs from construction until Dispose sets _stop, so every instance owns one
            // live thread.
            _job = new Thread(Job);
            _job.Start();
        }

        public EmailMessage SaveDraft(EmailMessage message, User user, bool endEdit)
        {
            // A new draft (Id 0) is saved at once. If editing continues, it is also cached under
            // whatever Id the message carries after that save.
            if (message.Id == 0)
            {
                using (var session = _sessionProvider.Get())
                {
                    _emailService.Save(message, user, EmailFolderType.Draft, session);

                    if (!endEdit)
                    {
                        StoreDraftToCache(message, user);
                    }
                }
            }
            else if (endEdit)
            {
                // The entry is removed before the final save so that a later heartbeat does not
                // write the older cached copy over it.
                RemoveDraftFromCache(message.Id);
                using (var session = _sessionProvider.Get())
                {
                    _emailService.Save(message, user, EmailFolderType.Draft, session);
                }
            }
            else
            {
                // An edit whose attachments include at least one with a positive Id is saved now
                // as well as cached. For example, attachments with Ids 0 and 7 count 1 and trigger
                // the save.
                if ((message.Attachments?.Count(x => x.Id > 0) ?? 0) > 0)
                {
                    using (var session = _sessionProvider.Get())
                    {
                        _emailService.Save(message, user, EmailFolderType.Draft, session);
                    }
                }

                StoreDraftToCache(message, user);
            }

            return message;
        }

        public EmailMessage Send(EmailMessage message, User user)
        {
            if (message.Id > 0)
            {
                // Dropping the cached draft keeps the heartbeat from saving it back into the
                // drafts folder after it has been sent.
                RemoveDraftFromCache(message.Id);
            }

            _emailService.Send(message, user, false);
            return message;
        }

        public void Dispose()
        {
            _stop.Set();
            // Waits at most one minute for the job to exit after the stop signal.
            _job.Join(new TimeSpan(0, 1, 0));
        }


        private void StoreDraftToCache(EmailMessage message, User user)
        {
            lock (_draftsCache)
            {
                // The existing entry and its Message object are updated in place. The new
                // ModifyingTime restarts the timeout before the entry is flushed.
                if (_draftsCache.TryGetValue(message.Id, out var c))
                {
                    c.ModifyingTime = _clock.UtcNow.UtcDateTime;
                    c.Message.Subject = message.Subject;
                    c.Message.Attachments = message.Attachments;
                    c.Message.Bcc = message.Bcc;
                    c.Message.Cc = message.Cc;
                    c.Message.Body = message.Body;
                    c.Message.Important = message.Important;
                    c.Message.HtmlBody = message.HtmlBody;
                    c.Message.Labels = message.Labels;
                    c.Message.To = message.To;
                }
                else
                {
                    _draftsCache.Add(message.Id, new DraftCacheItem(message, user, _clock.UtcNow.UtcDateTime));
                }
            }
        }

        private void RemoveDraftFromCache(long id)
        {
            lock (_draftsCache)
            {
                _draftsCache.Remove(id);
            }
        }

        private void Heartbeat()
        {
            var resend = new List<(EmailMessage, User)>();

            lock (_draftsCache)
            {
                // Cutoff example: at 12:02:00 the cutoff is 12:00:00, so an entry last modified at
                // 11:59:59 is flushed and one modified at 12:00:01 stays.
                var tooOldTime = _clock.UtcNow.UtcDateTime.AddSeconds(-_draftsCacheTimeout);

                foreach (var draft in _draftsCache)
                {
                    // An entry is flushed once left unedited for longer than the timeout, because
                    // an entry added for an existing message may not have been saved.
                    if (draft.Value.ModifyingTime < tooOldTime)
                    {
                        _localLogger.Debug("remove draft from cache");
                        _draftsCache.Remove(draft.Key);
                        resend.Add((draft.Value.Message, draft.Value.User));
                    }
                }
            }

            // Saving happens outside the lock so slow storage does not block SaveDraft. A draft that
            // fails, or all of them when no session can be had, is logged and put back in the cache
            // for a later heartbeat (an entry edited meanwhile is kept); the rest are still saved.
            if (resend.Count > 0)
            {
                ISessionContext session;
                try
                {
                    session = _sessionProvider.Get();
                }
                catch (Exception ex)
                {
                    _localLogger.Error(ex.Message, ex);
                    lock (_draftsCache)
                    {
                        foreach (var r in resend)
                        {
                            // A re-added entry gets the current time as ModifyingTime, so its next
                            // save attempt comes only after a full timeout runs again.
                            _draftsCache.TryAdd(r.Item1.Id, new DraftCacheItem(r.Item1, r.Item2, _clock.UtcNow.UtcDateTime));
                        }
                    }
                    return;
                }

                using (session)
                {
                    foreach (var r in resend)
                    {
                        try
                        {
                            _emailService.Save(r.Item1, r.Item2, EmailFolderType.Draft, session);
                        }
                        catch (Exception ex)
                        {
                            _localLogger.Error(ex.Message, ex);
                            lock (_draftsCache)
                            {
                                _draftsCache.TryAdd(r.Item1.Id, new DraftCacheItem(r.Item1, r.Item2, _clock.UtcNow.UtcDateTime));
                            }
                        }
                    }
                }
            }
        }


        private void Job(object state)
        {
            while (true)
            {
                // WaitOne returns true as soon as _stop is set and false after the interval runs
                // out. The loop therefore exits on stop and otherwise runs Heartbeat roughly every
                // 10 seconds.
                if (_stop.WaitOne(_heartbeatInterval))
                {
                    break;
                }

                Heartbeat();
            }
        }
    }
}
