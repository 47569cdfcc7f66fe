-- Stand-in for the wbMaster database on SQL Server, created anew in MariaDB (the database dbo, run
-- in sql_mode=MSSQL by stubs/SqlServerCe): the tables that CalendarSyncDataClassesDataContext maps,
-- the system values that GetSysVal reads, the two procedures that SyncEngine calls, a login for the
-- program, and the system values for this machine.
DROP DATABASE IF EXISTS dbo;
CREATE DATABASE dbo;
USE dbo;

CREATE TABLE Emp (
  EmpId INT PRIMARY KEY,
  EmpName VARCHAR(100),
  DomainLoginName VARCHAR(100),
  ExchSyncStatus INT,
  IsActive BOOL NOT NULL DEFAULT 1
);

CREATE TABLE MsExchSyncWbTodo (
  RecId INT AUTO_INCREMENT PRIMARY KEY,
  ResId INT NOT NULL,
  Type INT NOT NULL DEFAULT 1,
  GUID VARCHAR(200),
  DomainLoginName VARCHAR(100),
  Subject VARCHAR(255),
  Body TEXT,
  StartDate DATETIME(6),
  EndDate DATETIME(6),
  TaskStartTime DATETIME(6),
  TaskEndTime DATETIME(6),
  Priority INT,
  RecCreated DATETIME(6),
  LastSync DATETIME(6),
  DoDelete BOOL NOT NULL DEFAULT 0
);

CREATE TABLE MsExchSyncExchTodo (
  RecId INT AUTO_INCREMENT PRIMARY KEY,
  Type INT NOT NULL,
  GUID VARCHAR(200),
  ExchKey VARCHAR(200),
  DomainLoginName VARCHAR(100),
  Subject VARCHAR(255),
  Body TEXT,
  StartDate DATETIME(6) NOT NULL,
  EndDate DATETIME(6) NOT NULL,
  LastMod DATETIME(6) NOT NULL,
  IsPrivate BOOL NOT NULL,
  Category VARCHAR(255)
);

CREATE TABLE SysVal (
  Name VARCHAR(50) PRIMARY KEY,
  Value VARCHAR(255)
);

CREATE FUNCTION GetSysVal(SysName VARCHAR(50)) RETURNS VARCHAR(255) READS SQL DATA
  RETURN (SELECT Value FROM SysVal WHERE Name = SysName);

-- Plain stand-ins: in wbMaster these move todos between tables that this program doesn't have.
CREATE PROCEDURE MsExchSyncExchWbExport(EmpId INT) DO 0;
CREATE PROCEDURE MsExchSyncExchTodoImport(EmpId INT, Date DATETIME(6), Flag BOOL, INOUT Did INT) DO 0;

CREATE USER IF NOT EXISTS 'wbsync'@'localhost' IDENTIFIED BY 'wbsync';
GRANT ALL ON dbo.* TO 'wbsync'@'localhost';

-- MsExchSyncOWA names the Exchange stand-in's mailbox file, in the program's working directory.
INSERT INTO SysVal VALUES
  ('ExchangeSyncLastAction', '2026-01-01'),
  ('MsExchSyncOWA', 'exchange-mailboxes.xml'),
  ('MsExchSyncDomain', 'WORKBOOK'),
  ('MsExchSyncAdmin', 'syncadmin'),
  ('MsExchSyncPW', 'syncadmin'),
  ('MsExchSyncIgnoreCategories', ''),
  ('MsExchIs2007', '0'),
  ('MsExchSyncWeeks', '9');
