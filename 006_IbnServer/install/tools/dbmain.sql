-- Main database: one row per company; each company keeps its data in its own portal database
-- (db_name), created from portal.sql.
CREATE TABLE COMPANIES (
	company_id INT IDENTITY(1,1) PRIMARY KEY,
	company_name NVARCHAR(255) NOT NULL,
	description NTEXT NULL,
	domain NVARCHAR(255) NOT NULL,
	db_name NVARCHAR(255) NOT NULL,
	app_id NVARCHAR(50) NOT NULL,
	language NVARCHAR(50) NULL
)
GO
-- Companies the Schedule Service works for.
CREATE TABLE SCHEDULER (
	scheduler_id INT IDENTITY(1,1) PRIMARY KEY,
	company_id INT NOT NULL,
	last_run DATETIME NULL
)
GO
-- Server-wide settings given at install (dbmain_data.sql).
CREATE TABLE SETTINGS (
	name NVARCHAR(50) NOT NULL,
	value NVARCHAR(255) NULL
)
GO
-- Companies of the server: @company_id 0 gives all of them; @company_type is not used.
CREATE PROCEDURE ASP_GET_COMPANY @company_type INT, @company_id INT AS
SELECT company_id, company_name, domain, db_name, app_id FROM COMPANIES
WHERE @company_id = 0 OR company_id = @company_id
ORDER BY company_id
GO
