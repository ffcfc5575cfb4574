-- Portal database of one company, created by Admin.CreateCompany, which then adds the
-- administrator (Users, UserPreferences).

-- Passwords are kept as given and compared by UserLogin.
CREATE TABLE Users (
	UserId INT IDENTITY(1,1) PRIMARY KEY,
	Login NVARCHAR(250) NOT NULL,
	Password NVARCHAR(250) NOT NULL,
	FirstName NVARCHAR(100) NULL,
	LastName NVARCHAR(100) NULL,
	Email NVARCHAR(250) NULL,
	IsActive BIT NOT NULL
)
GO
CREATE TABLE UserPreferences (
	UserId INT NOT NULL,
	TimeZoneId INT NOT NULL,
	LanguageId INT NOT NULL
)
GO
-- Bias in minutes, the Windows way: UTC = local time + Bias.
CREATE TABLE TimeZones (
	TimeZoneId INT IDENTITY(1,1) PRIMARY KEY,
	Bias INT NOT NULL,
	DisplayName NVARCHAR(100) NOT NULL
)
GO
INSERT INTO TimeZones (Bias, DisplayName) VALUES (0, N'(GMT) Coordinated Universal Time')
INSERT INTO TimeZones (Bias, DisplayName) VALUES (-60, N'(GMT+01:00) Central Europe')
INSERT INTO TimeZones (Bias, DisplayName) VALUES (-120, N'(GMT+02:00) Eastern Europe')
INSERT INTO TimeZones (Bias, DisplayName) VALUES (-180, N'(GMT+03:00) Moscow')
INSERT INTO TimeZones (Bias, DisplayName) VALUES (300, N'(GMT-05:00) Eastern Time')
INSERT INTO TimeZones (Bias, DisplayName) VALUES (480, N'(GMT-08:00) Pacific Time')
GO
CREATE TABLE Languages (
	LanguageId INT IDENTITY(1,1) PRIMARY KEY,
	Locale NVARCHAR(20) NOT NULL,
	FriendlyName NVARCHAR(100) NOT NULL
)
GO
INSERT INTO Languages (Locale, FriendlyName) VALUES (N'en-US', N'English')
INSERT INTO Languages (Locale, FriendlyName) VALUES (N'ru-RU', N'Russian')
GO
-- @retVal: the user's id, -1 unknown login, -2 wrong password, -3 not active.
CREATE PROCEDURE UserLogin @Login NVARCHAR(250), @Password NVARCHAR(250), @retVal INT OUTPUT AS
SELECT @retVal = COALESCE((SELECT CASE WHEN Password <> @Password THEN -2 WHEN IsActive = 0 THEN -3 ELSE UserId END
	FROM Users WHERE Login = @Login), -1)
GO
CREATE PROCEDURE UserGetInfoByLogin @Login NVARCHAR(250) AS
SELECT UserId, Login, FirstName, LastName, Email, IsActive FROM Users WHERE Login = @Login
GO
CREATE PROCEDURE UserGet @PrincipalId INT AS
SELECT UserId, Login, FirstName, LastName, Email, IsActive FROM Users WHERE UserId = @PrincipalId
GO
CREATE PROCEDURE UserPreferencesGet @UserId INT AS
SELECT UserId, TimeZoneId, LanguageId FROM UserPreferences WHERE UserId = @UserId
GO
-- @Bias in hours, as the callers pass it; @retVal -1 when no time zone has it.
CREATE PROCEDURE TimeZoneGetByBias @Bias INT, @retVal INT OUTPUT AS
SELECT @retVal = COALESCE((SELECT MIN(TimeZoneId) FROM TimeZones WHERE Bias = @Bias * 60), -1)
GO
-- Meta classes extending portal objects: each class keeps its field values in the table
-- TableName, one row per object (ObjectId). DataType is a MetaDataType name.
CREATE TABLE MetaClass (
	MetaClassId INT IDENTITY(1,1) PRIMARY KEY,
	Name NVARCHAR(100) NOT NULL,
	TableName NVARCHAR(100) NOT NULL
)
GO
CREATE TABLE MetaField (
	MetaFieldId INT IDENTITY(1,1) PRIMARY KEY,
	MetaClassId INT NOT NULL,
	Name NVARCHAR(100) NOT NULL,
	DataType NVARCHAR(50) NOT NULL,
	IsUser BIT NOT NULL
)
GO
-- Dictionary items: a single-value field holds a MetaDictionaryId, a multi-value field a MetaKey
-- whose items are in MetaMultiValueDictionary.
CREATE TABLE MetaDictionary (
	MetaDictionaryId INT IDENTITY(1,1) PRIMARY KEY,
	MetaFieldId INT NOT NULL,
	Value NVARCHAR(255) NOT NULL
)
GO
CREATE TABLE MetaKey (
	MetaKey INT IDENTITY(1,1) PRIMARY KEY,
	MetaObjectId INT NOT NULL,
	MetaFieldId INT NOT NULL
)
GO
CREATE TABLE MetaMultiValueDictionary (
	MetaKey INT NOT NULL,
	MetaDictionaryId INT NOT NULL
)
GO
-- Meta class UserExtra extends Users (the report data source's entry point Users).
CREATE TABLE UserExtra (
	ObjectId INT NOT NULL,
	Department INT NULL,
	Skills INT NULL,
	HireDate DATETIME NULL
)
GO
INSERT INTO MetaClass (Name, TableName) VALUES (N'UserExtra', N'UserExtra')
INSERT INTO MetaField (MetaClassId, Name, DataType, IsUser) SELECT MetaClassId, N'Department', N'DictionarySingleValue', 1 FROM MetaClass WHERE Name = N'UserExtra'
INSERT INTO MetaField (MetaClassId, Name, DataType, IsUser) SELECT MetaClassId, N'Skills', N'DictionaryMultivalue', 1 FROM MetaClass WHERE Name = N'UserExtra'
INSERT INTO MetaField (MetaClassId, Name, DataType, IsUser) SELECT MetaClassId, N'HireDate', N'DateTime', 1 FROM MetaClass WHERE Name = N'UserExtra'
GO
-- Documents and calendar entries (events). Both keep general categories, resources, attached
-- files and timesheet entries by ObjectTypeId (1 document, 2 event) and ObjectId.
CREATE TABLE Documents (
	DocumentId INT IDENTITY(1,1) PRIMARY KEY,
	Title NVARCHAR(255) NULL,
	Description NTEXT NULL,
	ProjectId INT NOT NULL,
	PriorityId INT NOT NULL,
	StatusId INT NOT NULL,
	TaskTime INT NOT NULL,
	CreationDate DATETIME NOT NULL,
	CreatorId INT NOT NULL
)
GO
CREATE TABLE Events (
	EventId INT IDENTITY(1,1) PRIMARY KEY,
	Title NVARCHAR(255) NULL,
	Description NTEXT NULL,
	Location NVARCHAR(255) NULL,
	ProjectId INT NOT NULL,
	ManagerId INT NOT NULL,
	PriorityId INT NOT NULL,
	TypeId INT NOT NULL,
	StartDate DATETIME NOT NULL,
	FinishDate DATETIME NOT NULL,
	CreationDate DATETIME NOT NULL,
	CreatorId INT NOT NULL
)
GO
CREATE TABLE Categories (
	CategoryId INT IDENTITY(1,1) PRIMARY KEY,
	CategoryName NVARCHAR(255) NOT NULL
)
GO
INSERT INTO Categories (CategoryName) VALUES (N'Business')
INSERT INTO Categories (CategoryName) VALUES (N'Personal')
INSERT INTO Categories (CategoryName) VALUES (N'Important')
GO
CREATE TABLE ObjectCategories (
	ObjectTypeId INT NOT NULL,
	ObjectId INT NOT NULL,
	CategoryId INT NOT NULL
)
GO
-- State: 0 waiting, 1 accepted, 2 declined.
CREATE TABLE ObjectResources (
	ObjectTypeId INT NOT NULL,
	ObjectId INT NOT NULL,
	PrincipalId INT NOT NULL,
	State INT NOT NULL
)
GO
CREATE TABLE ObjectFiles (
	FileId INT IDENTITY(1,1) PRIMARY KEY,
	ObjectTypeId INT NOT NULL,
	ObjectId INT NOT NULL,
	FileName NVARCHAR(255) NOT NULL,
	Data IMAGE NULL
)
GO
CREATE TABLE Timesheets (
	TimesheetId INT IDENTITY(1,1) PRIMARY KEY,
	ObjectTypeId INT NOT NULL,
	ObjectId INT NOT NULL,
	UserId INT NOT NULL,
	StartDate DATETIME NOT NULL,
	Minutes INT NOT NULL
)
GO
