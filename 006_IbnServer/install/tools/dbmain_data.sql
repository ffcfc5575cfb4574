-- Settings given at install: /lng: and /e:.
INSERT INTO SETTINGS (name, value) VALUES (N'Language', N'{Language}')
GO
INSERT INTO SETTINGS (name, value) VALUES (N'Edition', N'{Edition}')
GO
