-- The applications of the modules whose access ModuleAccessService grants and lists: it maps each module to the
-- application of its key (calendar, mail, payments, draw, contacts, projects, pages, forms) and saves nothing for a
-- module with none; only "api" was a row. Safe to run again.
INSERT INTO public."Applications" ("Name", "Key")
SELECT k, k FROM unnest(ARRAY['calendar', 'mail', 'payments', 'draw', 'contacts', 'projects', 'pages', 'forms']) AS k
WHERE NOT EXISTS (SELECT 1 FROM public."Applications" a WHERE lower(a."Key") = k);
