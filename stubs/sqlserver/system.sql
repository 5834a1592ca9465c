-- The SYSTEM schema of src/SYSTEM.sql for PostgreSQL, behind the SQL Server stand-in: same names
-- (folded to lower case), same behaviour. A job runs while a session named after its procedure is active.
CREATE SCHEMA IF NOT EXISTS system;

CREATE TABLE IF NOT EXISTS system.jobs (
    sprocedure text PRIMARY KEY,
    enabled boolean NOT NULL DEFAULT true,
    restartafterfailure boolean NOT NULL DEFAULT false,
    starttime timestamp(3),
    periodtime integer,
    nextexecutiontime timestamp(3),
    lastexecutiontime timestamp(3),
    currentstatus char(1),
    lastexecutionresult text
);

CREATE OR REPLACE FUNCTION system.getjobsstatus()
RETURNS TABLE (sprocedure text, enabled boolean, running boolean, status text, sessionid smallint,
    restartafterfailure boolean, nextexecutiontime timestamp, starttime timestamp, periodtime integer)
LANGUAGE sql AS $$
    SELECT j.sprocedure, j.enabled, a.pid IS NOT NULL, a.state, a.pid::smallint,
        j.restartafterfailure, j.nextexecutiontime, j.starttime, j.periodtime
    FROM system.jobs j
    LEFT JOIN LATERAL (SELECT s.pid, s.state FROM pg_stat_activity s
        WHERE s.application_name = j.sprocedure AND s.state = 'active' LIMIT 1) a ON true
$$;

CREATE OR REPLACE PROCEDURE system.updateinitializedjob(sprocedure text, lastexecutiontime timestamp, currentstatus text)
LANGUAGE sql AS $$
    UPDATE system.jobs j SET lastexecutiontime = $2, currentstatus = $3 WHERE j.sprocedure = $1
$$;

CREATE OR REPLACE PROCEDURE system.updatecompletedjob(sprocedure text, nextstarttime timestamp, currentstatus text, lastexecutionresult text)
LANGUAGE sql AS $$
    UPDATE system.jobs j SET nextexecutiontime = $2, currentstatus = $3, lastexecutionresult = $4 WHERE j.sprocedure = $1
$$;

CREATE OR REPLACE PROCEDURE system.setjobenable(sprocedure text, enable boolean)
LANGUAGE sql AS $$
    UPDATE system.jobs j SET enabled = $2 WHERE j.sprocedure = $1
$$;
