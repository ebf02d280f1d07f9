-- Settings read by key that no other file gives, in their plainest form, under the language '' that every lookup falls
-- back to (safe to run again). CanRegister: LocalAuthenticationService.Register lets a user register himself only when
-- it is set (any value); without it Auth/Register answered 400 "Please set up parameter in MessageSettings CanRegister".
-- NotificationSignInAnEmail|*: the mail that RegistrationManager sends when a code signs a user in on a new device
-- (Auth/CheckCodeWithSetUserPassword); EmailBuilder makes none without a subject and both bodies, and nothing was sent.
-- The bodies take the device as {1} and the user's name as {2}.
INSERT INTO public."MessageSettings" ("Key", "Value", "Lang")
SELECT v.k, v.val, ''
FROM (VALUES
    ('CanRegister', 'true'),
    ('NotificationSignInAnEmail|Subject', 'New sign-in to your account'),
    ('NotificationSignInAnEmail|BodyText', '{2}, a new device signed in to your account: {1}.'),
    ('NotificationSignInAnEmail|BodyHtml', '<p>{2}, a new device signed in to your account: {1}.</p>')) AS v(k, val)
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" s WHERE s."Key" = v.k);
