-- The SQL login the services and web applications connect with (install's /pi: password).
EXEC sp_addlogin @loginame = N'{Login}', @passwd = N'{Password}'
GO
