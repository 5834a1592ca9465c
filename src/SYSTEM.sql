-- The SYSTEM schema that JobManager calls, for SQL Server. A job runs while a request is active on a
-- session whose program name is the job's procedure (Worker sets ApplicationName to it).
CREATE SCHEMA SYSTEM;
GO

CREATE TABLE SYSTEM.Jobs (
    sProcedure nvarchar(128) NOT NULL PRIMARY KEY,
    Enabled bit NOT NULL DEFAULT 1,
    RestartAfterFailure bit NOT NULL DEFAULT 0,
    StartTime datetime NULL,
    PeriodTime int NULL,
    NextExecutionTime datetime NULL,
    LastExecutionTime datetime NULL,
    CurrentStatus char(1) NULL,
    LastExecutionResult nvarchar(max) NULL
);
GO

CREATE PROCEDURE SYSTEM.GetJobsStatus
AS
SELECT j.sProcedure, j.Enabled AS enabled, CAST(CASE WHEN r.session_id IS NULL THEN 0 ELSE 1 END AS bit) AS running,
    r.status, r.session_id AS sessionId, j.RestartAfterFailure AS restartAfterFailure, j.NextExecutionTime, j.StartTime, j.PeriodTime
FROM SYSTEM.Jobs j
OUTER APPLY (SELECT TOP 1 q.session_id, q.status FROM sys.dm_exec_sessions s
    JOIN sys.dm_exec_requests q ON q.session_id = s.session_id WHERE s.program_name = j.sProcedure) r;
GO

CREATE PROCEDURE SYSTEM.UpdateInitializedJob @sProcedure nvarchar(128), @LastExecutionTime datetime, @CurrentStatus char(1)
AS
UPDATE SYSTEM.Jobs SET LastExecutionTime = @LastExecutionTime, CurrentStatus = @CurrentStatus WHERE sProcedure = @sProcedure;
GO

CREATE PROCEDURE SYSTEM.UpdateCompletedJob @sProcedure nvarchar(128), @NextStartTime datetime, @CurrentStatus char(1), @LastExecutionResult nvarchar(max)
AS
UPDATE SYSTEM.Jobs SET NextExecutionTime = @NextStartTime, CurrentStatus = @CurrentStatus, LastExecutionResult = @LastExecutionResult
WHERE sProcedure = @sProcedure;
GO

CREATE PROCEDURE SYSTEM.SetJobEnable @sProcedure nvarchar(128), @Enable bit
AS
UPDATE SYSTEM.Jobs SET Enabled = @Enable WHERE sProcedure = @sProcedure;
GO
