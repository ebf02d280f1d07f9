-- The e-mail templates that EmailNotifyService and CalendarEventNotificationDispatcher read by key and no other file
-- gives, in their plainest form, under the language '' that every lookup falls back to (safe to run again). Without
-- them a user added by an administrator (POST /api/v2/Profile/Add, GET or POST /api/v1/Profile/Add) is answered 400
-- NotExistsEmailConfirmTemplate, a password reset (EmailNotifyService.ResetPasswordByUser) sends nothing, the reminder an
-- hour before an event and a proposal of another date go out with no subject and an empty body, and an event's change
-- with an empty HTML part, as do an invitation and a cancellation; a reminder sent through Events/SendReminder (and its
-- report of failed recipients) and the credentials of users imported from CSV fail as "not configured". The bodies hold
-- the placeholders that the code replaces; the reminders' and the proposal's subjects take the event's name as {0} (and
-- the reminder's date as {1}).
INSERT INTO public."MessageSettings" ("Key", "Value", "Lang")
SELECT v.k, v.val, ''
FROM (VALUES
    ('EmailConfirm.Html|Subject', 'Confirm your e-mail address'),
    ('EmailConfirm.Html|BodyHtml', '<p>Confirm your e-mail address: <a href="@confirmUrl">@confirmUrl</a></p>'),
    ('ResetPassword.Html|Subject', 'Password reset'),
    ('ResetPassword.Html|BodyHtml', 'To set a new password, open @passwordUrl'),
    ('Email.OneHour|Subject', 'Reminder: {0} at {1}'),
    ('Email.OneHour|BodyHtml', '<p>@eventname starts at @eventdate.</p><p>Place: @eventplace</p><p>@eventdescription</p>'
        || '<p>Organizer: @owneremail</p><p>Participants:<br>@participantsemails</p><p><a href="@eventview">Open the event</a></p>'),
    ('Email.ChangeEvent|BodyHtml', '<p>The event @eventname was changed.</p>@changesblock<p>Date: @eventdate</p>'
        || '<p>Place: @eventplace</p><p>@eventdescription</p><p>Organizer: @owneremail</p><p>Participants:<br>@participantsemails</p>'
        || '<p><a href="@eventview">Open the event</a></p>'),
    ('Email.EventProposalDate|Subject', 'New date proposed: {0}'),
    ('Email.EventProposalDate|BodyHtml', '<p>@ownername proposes another date for @eventname: @eventproposeddate '
        || '(now @eventdate).</p><p>@comment</p>'),
    ('Email.EventInvite|BodyHtml', '<p>@owneremail invites you to @eventname.</p><p>Date: @eventdate</p>'
        || '<p>Place: @eventplace</p><p>@eventdescription</p><p>Participants:<br>@participantsemails</p>@file_links'
        || '<p><a href="@eventview">Open the event</a></p>'),
    ('Email.EventInvite|BodyHtml-FileLinks', '<p>Materials:</p><ul>@file_links_items</ul>'),
    ('Email.CancelEvent|BodyHtml', '<p>@owneremail cancelled @eventname.</p><p>Date: @eventdate</p>'
        || '<p>Place: @eventplace</p><p>@eventdescription</p><p><a href="@eventview">Open the event</a></p>'),
    ('Email.EventReminder|Subject', 'Reminder: {0} at {1}'),
    ('Email.EventReminder|BodyHtml', '<p>@organizername reminds you of @eventname at @eventdate.</p>'
        || '<!-- @eventplace --><p>Place: @eventplace</p><!-- /@eventplace -->'
        || '<!-- @eventcomment --><p>@eventcomment</p><!-- /@eventcomment -->'),
    ('Email.EventReminderReport|Subject', 'Reminder not delivered: {0}'),
    ('Email.EventReminderReport|BodyHtml', '<p>The reminder of @eventname at @eventdate did not reach:<br>@failedrecipients</p>'
        || '<!-- @eventplace --><p>Place: @eventplace</p><!-- /@eventplace -->'
        || '<!-- @eventcomment --><p>@eventcomment</p><!-- /@eventcomment -->'),
    ('ImportedUserCredentials.Html|Subject', 'Your account at @portalName'),
    ('ImportedUserCredentials.Html|BodyText', 'Hello, @userName. Your account at @portalName: login @login, '
        || 'password @generatedPassword. Sign in at @loginUrl'),
    ('ImportedUserCredentials.Html|BodyHtml', '<p>Hello, @userName.</p><p>Your account at @portalName: login @login, '
        || 'password @generatedPassword.</p><p><a href="@loginUrl">Sign in</a></p>')) AS v(k, val)
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" s WHERE s."Key" = v.k);
