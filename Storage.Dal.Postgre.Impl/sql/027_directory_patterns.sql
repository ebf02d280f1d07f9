-- The root folders a user's tree is copied from (DocumentDirectoryRepository.Copy, called by
-- DirectoryService.GetRootDirectories and CopyPattern; the user import reads them too): the roots the code looks up by
-- type, My documents (16), Shared with me (SharedAccess, 8), Recent (2048), Mail (1<<22) and Trash (1<<27). With no
-- row a user had no roots, so deleting a document (the trash) and the folder tree and WebDAV root had nothing to stand
-- on. Safe to run again.
INSERT INTO public."DirectoryPatterns" ("Name", "Description", "Order", "Type")
SELECT v.name, v.name, v.ord, v.type
FROM (VALUES ('My documents', 1, 16), ('Shared with me', 2, 8), ('Recent', 3, 2048), ('Mail', 4, 4194304),
             ('Trash', 5, 134217728)) AS v(name, ord, type)
WHERE NOT EXISTS (SELECT 1 FROM public."DirectoryPatterns" p WHERE p."Type" = v.type);
