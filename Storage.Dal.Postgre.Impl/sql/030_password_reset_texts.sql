-- The texts of the password reset by link that no other file gives, in their plainest form, under the language '' that
-- every lookup falls back to (safe to run again). LoginChange|*: the mail with the link of ChatUserManager.ResetPassword
-- (Auth/Forgot, Auth/BulkForgot; {0} the link, {1} the user's name, {2} the new password) and
-- EmailNewPasswordConfirmation|*: the mail with the new password that ChatUserManager.ConfirmPassword sends once the link
-- is opened ({0} the login, {1} the password); EmailBuilder.GetMessage gives no message without a subject and both
-- bodies, so without them nothing was sent. ResponseConfirmPassword|*: the answer of Confirm/Password; without them every
-- code was answered with an empty body. None of them names the web site's address (UrlWebSite, which no file ships).
INSERT INTO public."MessageSettings" ("Key", "Value", "Lang")
SELECT v.k, v.val, ''
FROM (VALUES
    ('LoginChange|Subject', 'Password reset'),
    ('LoginChange|BodyText', 'Hello, {1}. Your new password will be {2} once you open this link: {0}'),
    ('LoginChange|BodyHtml', '<p>Hello, {1}. Your new password will be {2} once you open this link: <a href="{0}">{0}</a></p>'),
    ('EmailNewPasswordConfirmation|Subject', 'Your new password'),
    ('EmailNewPasswordConfirmation|BodyText', 'Your password is changed. Login: {0}, password: {1}'),
    ('EmailNewPasswordConfirmation|BodyHtml', '<p>Your password is changed. Login: {0}, password: {1}</p>'),
    ('ResponseConfirmPassword|Changed', 'Your password is changed.'),
    ('ResponseConfirmPassword|CodeNotFound', 'The password reset code is not valid or has already been used.')) AS v(k, val)
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" s WHERE s."Key" = v.k);
