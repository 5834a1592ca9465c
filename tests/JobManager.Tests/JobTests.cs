/*
 * Runs the job service against PostgreSQL through the TDS listener and checks which rows of
 * system.jobs get run, how they are rescheduled and what status they are left in. Every job
 * procedure records current_setting('application_name') in public.job_runs, so runs are counted by
 * procedure name and the tests rely on the service connecting under each job's procedure name. The
 * one-second public.job_tick job works as a clock: waiting for more of its runs shows that the
 * service has polled again. The tests share one table and so run one at a time.
 */
using System.Diagnostics;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JobManager.Tests
{
    /// <summary>
    /// The supervising jobs, through the service as the program joins it, against the SQL Server stand-in
    /// and PostgreSQL behind it (stubs/start). Each test starts from an empty system.jobs table, with a job
    /// that runs every second to show that the service is polling.
    /// </summary>
    public class JobTests : IDisposable
    {
        private const string Tick = "public.job_tick";
        private const string Database = "Host=localhost;Username=jobmanager;Password=jobmanager;Database=MES";

        public JobTests()
        {
            // The at column defaults to clock_timestamp() rather than now(), so each row holds its
            // own insert time; the first test compares that time with nextexecutiontime.
            Execute("DELETE FROM system.jobs; CREATE TABLE IF NOT EXISTS public.job_runs (job text, at timestamp DEFAULT clock_timestamp()); TRUNCATE public.job_runs");
            foreach (var job in new[] { "job_tick", "job_run", "job_once", "job_disabled", "job_never", "job_ahead", "job_later" })
            {
                Execute($"CREATE OR REPLACE PROCEDURE public.{job}() LANGUAGE sql AS $$ INSERT INTO public.job_runs (job) VALUES (current_setting('application_name')) $$");
            }
            foreach (var job in new[] { "job_fail", "job_fail_restart" })
            {
                // The raised message ends with the session's application name, so each job's last
                // result shows which job failed.
                Execute($"CREATE OR REPLACE PROCEDURE public.{job}() LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'broken %', current_setting('application_name'); END $$");
            }
            // Sleeps for 60 seconds, long enough for the cancel test to catch the call while it is
            // active in pg_stat_activity.
            Execute("CREATE OR REPLACE PROCEDURE public.job_sleep() LANGUAGE sql AS $$ SELECT pg_sleep(60) $$");
            AddJob(Tick, period: 1);
        }

        public void Dispose() => Execute("DELETE FROM system.jobs");

        [Fact]
        public async Task DueJobRunsOnceAndIsRescheduledFromItsCompletion()
        {
            AddJob("public.job_run", period: 60);
            await WithService(() => Completed("public.job_run"));
            Assert.Equal(1L, Runs("public.job_run"));
            // The row reads status P, enabled t, the service's result text, and then the gap
            // between nextexecutiontime and the run's own insert time. For example, a run recorded
            // at 10:00:00.3 and rescheduled to 10:01:00.5 rounds to 60.
            Assert.Equal("P t rows: -1 t 60", Execute("SELECT concat_ws(' ', " + Status + ", lastexecutiontime IS NOT NULL, round(extract(epoch FROM nextexecutiontime - r.at))) FROM system.jobs JOIN public.job_runs r ON r.job = sprocedure WHERE sprocedure = @p0", "public.job_run"));
        }

        [Fact]
        public async Task JobWithoutPeriodIsNotRescheduled()
        {
            AddJob("public.job_once");
            await WithService(() => Completed("public.job_once"));
            Assert.Equal(1L, Runs("public.job_once"));
            // With no period, the next time is set to the largest SQL Server datetime rather than
            // to NULL.
            Assert.Equal(new DateTime(9999, 12, 31, 23, 59, 59, 997), Execute("SELECT nextexecutiontime FROM system.jobs WHERE sprocedure = @p0", "public.job_once"));
        }

        [Fact]
        public async Task JobsThatAreNotDueDoNotRun()
        {
            // Each job is held back in a different way: it is disabled, has no next time, has its
            // next time an hour ahead, or has its start time an hour ahead while its next time is
            // now.
            AddJob("public.job_disabled", enabled: false);
            AddJob("public.job_never", next: null);
            AddJob("public.job_ahead", next: 3600);
            AddJob("public.job_later", start: 3600);
            await WithService(() => Ticks(2));
            Assert.Equal(0L, Execute("SELECT count(*) FROM public.job_runs WHERE job <> @p0", Tick));
        }

        [Fact]
        public async Task FailingJobIsDisabledUnlessItMayRestart()
        {
            AddJob("public.job_fail");
            AddJob("public.job_fail_restart", restart: true);
            await WithService(async () =>
            {
                await Completed("public.job_fail");
                await Completed("public.job_fail_restart");
            });
            Assert.Equal("P f error: broken public.job_fail", StatusOf("public.job_fail"));
            Assert.Equal("P t error: broken public.job_fail_restart", StatusOf("public.job_fail_restart"));
        }

        [Fact]
        public async Task RunningJobThatIsDisabledIsCancelled()
        {
            // first a disabled job running on a session that the service did not start, as after a restart
            AddJob("public.job_elsewhere", enabled: false);
            using var elsewhere = new NpgsqlConnection(Database + ";Application Name=public.job_elsewhere");
            elsewhere.Open();
            var sleeping = new NpgsqlCommand("SELECT pg_sleep(60)", elsewhere).ExecuteNonQueryAsync();
            AddJob("public.job_sleep");
            await WithService(async () =>
            {
                await WaitFor("count(*) = 1 FROM pg_stat_activity WHERE application_name = @p0 AND state = 'active'", "public.job_sleep");
                // Disabling the job while its call is active is what should make the service
                // cancel it; the next wait passes once the backend is no longer active.
                Execute("UPDATE system.jobs SET enabled = false WHERE sprocedure = @p0", "public.job_sleep");
                await WaitFor("count(*) = 0 FROM pg_stat_activity WHERE application_name = @p0 AND state = 'active'", "public.job_sleep");
                await Completed("public.job_sleep");
                await Ticks(Runs(Tick) + 1);
            });
            Assert.Equal("P f error: Operation cancelled by user.", StatusOf("public.job_sleep"));
            // Ends the other session's 60-second sleep so the test need not wait for it; its task
            // must then fail with a PostgresException.
            Execute("SELECT pg_cancel_backend(pid) FROM pg_stat_activity WHERE application_name = @p0", "public.job_elsewhere");
            await Assert.ThrowsAsync<PostgresException>(() => sleeping);
        }

        private const string Status = "currentstatus, enabled, lastexecutionresult";

        private static object? StatusOf(string procedure) =>
            Execute("SELECT concat_ws(' ', " + Status + ") FROM system.jobs WHERE sprocedure = @p0", procedure);

        /// <summary>Adds a job; next and start are seconds from now, null for NULL.</summary>
        private static void AddJob(string procedure, int? period = null, bool enabled = true, bool restart = false, double? next = 0, double? start = null) =>
            Execute("INSERT INTO system.jobs (sprocedure, periodtime, enabled, restartafterfailure, nextexecutiontime, starttime) VALUES (@p0, @p1::int, @p2, @p3, LOCALTIMESTAMP + @p4::float8 * interval '1 second', LOCALTIMESTAMP + @p5::float8 * interval '1 second')",
                procedure, period, enabled, restart, next, start);

        /// <summary>Starts the service with its own appsettings.json, runs the test against it, and stops it.</summary>
        private static async Task WithService(Func<Task> test)
        {
            // Each test builds a fresh host with no arguments, so its settings come from
            // appsettings.json alone.
            using var host = Program.CreateHostBuilder(Array.Empty<string>()).Build();
            await host.StartAsync();
            try
            {
                await test();
            }
            finally
            {
                await host.StopAsync();
            }
        }

        /// <summary>Waits until the job has completed, then until the service has polled on for two more ticks.</summary>
        private static async Task Completed(string procedure)
        {
            await WaitFor("currentstatus = 'P' FROM system.jobs WHERE sprocedure = @p0", procedure);
            // Two more tick runs mean the service has polled again after the job finished, so
            // whatever it writes after completion is in place before the test reads it.
            await Ticks(Runs(Tick) + 2);
        }

        private static Task Ticks(long count) => WaitFor("count(*) >= @p0 FROM public.job_runs WHERE job = @p1", count, Tick);

        private static long Runs(string procedure) => (long)Execute("SELECT count(*) FROM public.job_runs WHERE job = @p0", procedure)!;

        private static async Task WaitFor(string condition, params object?[] values)
        {
            // Polls every 100 ms and fails after 20 seconds. The condition is the rest of a
            // SELECT, and only a boolean true ends the wait: false, NULL or no row keep it going.
            for (var time = Stopwatch.StartNew(); Execute("SELECT " + condition, values) is not true; await Task.Delay(100))
            {
                Assert.True(time.Elapsed < TimeSpan.FromSeconds(20), "Timed out waiting for " + condition);
            }
        }

        /// <summary>
        /// Opens a new connection for each statement, sends nulls as DBNull, and returns the first
        /// column of the first row, or null if there is no row.
        /// </summary>
        private static object? Execute(string sql, params object?[] values)
        {
            using var connection = new NpgsqlConnection(Database);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            }
            return command.ExecuteScalar();
        }
    }
}
