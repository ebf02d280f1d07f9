-- Schema of the pages database that PagesRepository writes to. PagesRepository takes the
-- R7StorageServer connection string with its Database entry swapped for "pagesdb", so this file is
-- applied to a database named pagesdb (owner storage), not to the storage database; it may run
-- again without harm. The repository passes the user id as text.
CREATE TABLE IF NOT EXISTS public.users (
    s_user_id text PRIMARY KEY,
    email text
);
