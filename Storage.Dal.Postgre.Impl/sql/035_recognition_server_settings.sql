-- The setting row that points the program at this machine's recognition (OCR) server stand-in (stubs/RecognitionServer,
-- started by scripts/start.sh), which 004's RecognitionDocumentService calls (safe to run again).
INSERT INTO public."MessageSettings" ("Key", "Value")
SELECT 'TrackTrackUrl', 'http://localhost:5095'
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" WHERE "Key" = 'TrackTrackUrl');
