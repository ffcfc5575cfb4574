-- Options of the new main database; runs in master.
ALTER DATABASE [{Database}] SET RECOVERY SIMPLE
GO
