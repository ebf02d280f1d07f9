-- Settings read by key that no other file gives, in their plainest form, under the language '' that every lookup falls
-- back to (safe to run again). DefaultContactIds: the contacts that every new user is related to
-- (AddDefaultUserRelationMessageHandler, through ContactManager.GetContactIdsFromSettings), none; without the row the
-- code's own "321,313" was read, contacts a fresh database lacks, and the handler failed on every new user before it
-- turned pending chat invites into memberships. ResponseConfirmEmail|*: the answer of Profile/ConfirmEmail
-- (ChatUserManager.ConfirmEmail); without them every code was answered with an empty body.
INSERT INTO public."MessageSettings" ("Key", "Value", "Lang")
SELECT v.k, v.val, ''
FROM (VALUES
    ('DefaultContactIds', ''),
    ('ResponseConfirmEmail|Confirmed', 'Your e-mail address is confirmed.'),
    ('ResponseConfirmEmail|Registred', 'Your e-mail address is confirmed and your registration is complete.'),
    ('ResponseConfirmEmail|NotFound', 'The confirmation code is not valid or has already been used.')) AS v(k, val)
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" s WHERE s."Key" = v.k);
