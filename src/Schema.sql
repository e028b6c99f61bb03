-- The tables and procedures of the advanced search, with only the columns that its SQL uses.
CREATE TABLE Patient (
    PatientID INT NOT NULL PRIMARY KEY,
    Birthday DATETIME NULL,
    SessionTimestamp DATETIME NULL
)
GO
CREATE TABLE Session (
    PatientID INT NOT NULL,
    Timestamp DATETIME NOT NULL,
    ActionID INT NOT NULL,
    ActionType INT NULL
)
GO
CREATE TABLE LastAction (
    ActionID INT NOT NULL PRIMARY KEY,
    LastActionType INT NOT NULL,
    UserType NVARCHAR(50) NULL,
    UserName NVARCHAR(100) NULL,
    FirstName NVARCHAR(100) NULL,
    LastName NVARCHAR(100) NULL,
    Birthday DATETIME NULL,
    Sex INT NULL
)
GO
CREATE TABLE Action (
    Id INT NOT NULL PRIMARY KEY,
    ActionName NVARCHAR(100) NULL,
    NodeData VARBINARY(MAX) NULL,
    NodeDataFromNode VARBINARY(MAX) NULL
)
GO
CREATE TABLE GUInformation (
    PatientID INT NOT NULL,
    NOAHGUID NVARCHAR(100) NULL,
    DatabaseID INT NULL
)
GO
CREATE TABLE OtherInformation (
    PatientID INT NOT NULL,
    SessionTimestamp DATETIME NULL,
    CompanyData NVARCHAR(100) NULL,
    CompanyAgentName NVARCHAR(100) NULL,
    DoctorName NVARCHAR(100) NULL,
    NurseName NVARCHAR(100) NULL,
    PatientNumber NVARCHAR(100) NULL,
    OtherData NVARCHAR(100) NULL
)
GO
CREATE TABLE PatientCategory (
    PatientID INT NOT NULL,
    CategoryID INT NOT NULL
)
GO
-- Distinct IDs of the patients with sessions between the dates whose last action has the type
-- @LAT (and whose session action has the type @ActionType, when given).
CREATE PROCEDURE GetPatientsWithActionsInDateInterval
    @LAT INT,
    @MinDate DATETIME,
    @MaxDate DATETIME,
    @ActionType NVARCHAR(10) = NULL
AS
SELECT DISTINCT S.PatientID FROM Session S
INNER JOIN LastAction LA ON S.ActionID = LA.ActionID
WHERE S.Timestamp >= @MinDate AND S.Timestamp <= @MaxDate AND LA.LastActionType = @LAT
AND (@ActionType IS NULL OR S.ActionType = @ActionType)
GO
-- As GetPatientsWithActionsInDateInterval, for the last actions of one user.
CREATE PROCEDURE GetPatientsWithActionsInDateIntervalByUser
    @UserName NVARCHAR(100),
    @LastActionType INT,
    @MinDate DATETIME,
    @MaxDate DATETIME,
    @ActionType NVARCHAR(10) = NULL
AS
SELECT DISTINCT S.PatientID FROM Session S
INNER JOIN LastAction LA ON S.ActionID = LA.ActionID
WHERE S.Timestamp >= @MinDate AND S.Timestamp <= @MaxDate AND LA.LastActionType = @LastActionType
AND LA.UserName = @UserName
AND (@ActionType IS NULL OR S.ActionType = @ActionType)
GO
