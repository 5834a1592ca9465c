/*
 * Supervises stored procedures listed by the database. Each cycle reads SYSTEM.GetJobsStatus,
 * launches every enabled, idle job whose next execution time has come, and cancels runs this
 * process started for jobs now disabled. A launch records its start with
 * SYSTEM.UpdateInitializedJob and then runs the procedure on its own connection on a pool thread.
 * When the run ends, SYSTEM.UpdateCompletedJob stores the result and the next start time. A
 * failure is answered with SYSTEM.SetJobEnable unless restartAfterFailure is set. Finished runs
 * are dropped from the in-memory table at the end of each cycle.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace JobManager
{
    /// <summary>
    /// One run started by this process: the procedure name, the task returned by LaunchProcedure,
    /// and the source whose cancellation aborts that run's SQL command.
    /// </summary>
    public class JobTask
    {
        public string sProcedure;
        public Task Task;
        public CancellationTokenSource CancellationTokenSource;
    }

    /// <summary>
    /// Only the ExecuteAsync loop reads or changes JobTasks, through UpsertJobTask, the stop branch
    /// and CleanupCompletedTasks. The procedure runs themselves execute on pool threads and touch
    /// the database only.
    /// </summary>
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly int _checkIntervalMs;

        private IConfiguration _configuration { get; }
        /// <summary>
        /// Keyed by procedure name, it holds at most one entry per name: the most recent launch not
        /// yet cleaned up.
        /// </summary>
        private Dictionary<string, JobTask> JobTasks = new Dictionary<string, JobTask>();

        public Worker(ILogger<Worker> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;

            // Pause between successful polls, 1000 ms when the key is absent. Errors use a
            // separate fixed 10 second wait.
            _checkIntervalMs = _configuration.GetValue<int>("JobManager:CheckIntervalMs", 1000);

            string version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "Unknown";
            _logger.LogInformation("JobManager v" + version + " starting...");

            _logger.LogInformation($"Worker Initialized with check interval: {_checkIntervalMs}ms");
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Task Initialized");
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A fresh connection from the MES connection string is opened each cycle and
                    // closed by the using block before cleanup and the delay.
                    using (SqlConnection conn = new SqlConnection(_configuration.GetConnectionString("MES")))
                    {
                        conn.Open();
                        using (SqlCommand dcmd = new SqlCommand())
                        {
                            dcmd.Connection = conn;
                            dcmd.CommandType = System.Data.CommandType.StoredProcedure;
                            dcmd.CommandText = "SYSTEM.GetJobsStatus";

                            using (SqlDataReader dr = dcmd.ExecuteReader())
                            {
                                // An empty result is only logged; the row loop then does nothing,
                                // and cleanup and the delay still run.
                                if (!dr.HasRows)
                                {
                                    _logger.LogInformation("No Procedures to supervise");
                                }

                                while (dr.Read())
                                {
                                    // enabled, running and restartAfterFailure are read without a
                                    // NULL check. A NULL there, or a missing column, throws and
                                    // ends the cycle through the catch below.
                                    var sProcedure = dr.GetString("sProcedure");
                                    var Enabled = dr.GetBoolean("enabled");
                                    var Running = dr.GetBoolean("running");
                                    var Status = "null";
                                    if (!dr.IsDBNull("status"))
                                    {
                                        Status = dr.GetString("status");
                                    }
                                    var sessionId = "null";
                                    if (!dr.IsDBNull("sessionId"))
                                    {
                                        // sessionId is read as a 16-bit integer and, like Status,
                                        // is used only in the stop message. Both show the text
                                        // "null" when the column is NULL.
                                        sessionId = dr.GetInt16("sessionId").ToString();
                                    }
                                    var restartAfterFailure = dr.GetBoolean("restartAfterFailure");

                                    DateTime? NextExecutionTime = dr.IsDBNull("NextExecutionTime") ? null : dr.GetDateTime("NextExecutionTime");
                                    DateTime? StartTime = dr.IsDBNull("StartTime") ? null : dr.GetDateTime("StartTime");
                                    // A NULL PeriodTime becomes 0, which UpdateCompletedJob takes
                                    // as no automatic reschedule.
                                    int PeriodTime = dr.IsDBNull("PeriodTime") ? 0 : dr.GetInt32("PeriodTime");
                                    // Local time, compared directly with the database times.
                                    DateTime now = DateTime.Now;

                                    // A NULL StartTime counts as now and never blocks. For
                                    // example, with NextExecutionTime 09:00, StartTime 09:30 and
                                    // now 09:15, the job waits; at 09:30 it launches. A NULL
                                    // NextExecutionTime never launches.
                                    if (Enabled && !Running && NextExecutionTime != null && now >= NextExecutionTime && now >= (StartTime ?? now))
                                    {
                                        var cancellationTokenSource = new CancellationTokenSource();

                                        // Records the launch time before the run starts. Errors
                                        // are only logged inside, so the launch goes ahead even if
                                        // this update fails.
                                        UpdateInitializedJob(sProcedure, now);

                                        // Returns as soon as the work is queued on the pool, so
                                        // the loop moves to the next row while the procedure runs.
                                        var task = LaunchProcedure(sProcedure, cancellationTokenSource.Token, restartAfterFailure, PeriodTime);

                                        var jt = new JobTask { sProcedure = sProcedure, Task = task, CancellationTokenSource = cancellationTokenSource };
                                        // A later launch of the same name replaces the earlier
                                        // entry, so only the newest run can be cancelled from
                                        // here.
                                        UpsertJobTask(sProcedure, jt);
                                    }
                                    else if (!Enabled && Running)
                                    {
                                        _logger.LogInformation($"Stopping {sProcedure}  {sessionId} {Status}");
                                        // A run that this process did not start, as after a
                                        // restart, has no entry and is left alone.
                                        JobTasks.GetValueOrDefault(sProcedure)?.CancellationTokenSource.Cancel();
                                    }
                                }
                            }
                        }
                    }

                    // Cleanup completed tasks
                    CleanupCompletedTasks();

                    // The delay ignores stoppingToken, so a stop request is noticed at the loop
                    // test after this pause ends.
                    await Task.Delay(_checkIntervalMs);
                }
                catch (Exception ex)
                {
                    // Any exception, even part way through the rows, skips the remaining rows and
                    // this cycle's cleanup until the next pass.
                    _logger.LogError(ex, "Main Loop exception");

                    await Task.WhenAny(Task.Delay(10000, stoppingToken)); // Let the system recover; a stop ends the wait
                }
            }
            _logger.LogInformation("Task Exiting");
        }

        /// <summary>
        /// Adds the entry or overwrites the existing one for the same name.
        /// </summary>
        private void UpsertJobTask(string sProcedure, JobTask jt)
        {
            if (JobTasks.ContainsKey(sProcedure))
            {
                JobTasks[sProcedure] = jt;
            }
            else
            {
                JobTasks.Add(sProcedure, jt);
            }
        }


        /// <summary>
        /// Runs one procedure to completion on a pool thread, then hands the outcome to
        /// UpdateCompletedJob. The returned task finishes only after that database update has run.
        /// </summary>
        private async Task LaunchProcedure(string sProcedure, CancellationToken ct, bool RestartAfterFailure, int periodicTime)
        {
            var connectionString = _configuration.GetConnectionString("MES");
            var csb = new SqlConnectionStringBuilder(connectionString);
            // Each run's session carries the procedure name as its application name, so the server
            // shows which job a session belongs to.
            csb.ApplicationName = sProcedure;

            // Shared by both lambdas: it is written inside the run and read by the continuation,
            // which starts only after the run is over.
            string resultMessage = "";

            await Task.Run(() =>
            {
                try
                {
                    using var connection = new SqlConnection(csb.ConnectionString);
                    connection.Open();
                    var cmd = connection.CreateCommand();

                    // Cancelling the token calls cmd.Cancel, which makes ExecuteNonQuery throw.
                    // The catch then sees the cancellation and neither logs an error nor disables
                    // the job.
                    ct.Register(() => cmd.Cancel());

                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = sProcedure;
                    // Zero means no time limit, so a run lasts until the procedure returns or is
                    // cancelled.
                    cmd.CommandTimeout = 0;

                    var res = cmd.ExecuteNonQuery();
                    // The affected-row count can be -1 when the procedure reports no row counts.
                    resultMessage = $"rows: {res}";

                    _logger.LogInformation(sProcedure + " End");
                }
                catch (Exception ex)
                {
                    resultMessage = "error: " + ex.Message;

                    if (ct.IsCancellationRequested)
                    {
                        _logger.LogInformation(sProcedure + " Execution Cancelled ");

                    }
                    else
                    {
                        _logger.LogInformation("Exception " + sProcedure + " " + ex.Message);
                        _logger.LogError(ex, sProcedure);
                        // A failed job with restartAfterFailure false is disabled; with it true,
                        // the job stays enabled and its next time is still set by the
                        // continuation.
                        if (!RestartAfterFailure)
                        {
                            DisableJob(sProcedure);
                        }

                    }
                }
            }).ContinueWith((Task temp) =>
           {
               // Runs however the run ended; because the body catches every exception, the
               // completion update always follows.
               UpdateCompletedJob(sProcedure, periodicTime, resultMessage);
           });
        }

        /// <summary>
        /// Writes the outcome and next start time for a finished run. Its own errors are logged and
        /// swallowed, so the task returned by LaunchProcedure does not fault.
        /// </summary>
        private void UpdateCompletedJob(string sProcedure, int periodicTime, string message)
        {
            try
            {
                DateTime NextStartTime;

                if (periodicTime > 0)
                {
                    // Counted from when the run finished, not from when it started. With
                    // PeriodTime 300 and completion at 10:00:00, the next start is 10:05:00.
                    NextStartTime = DateTime.Now.AddSeconds(periodicTime);
                    _logger.LogInformation($"{sProcedure} Result:{message} - Next execution: {NextStartTime}");
                }
                else
                {
                    // DateTime.MaxValue is later than any now, so a job stored with it is not
                    // launched again while it reads back unchanged.
                    NextStartTime = DateTime.MaxValue;
                    _logger.LogInformation($"{sProcedure} Result:{message} - No automatic re-schedule (PeriodTime is NULL/0)");
                }

                using (SqlConnection conn = new SqlConnection(_configuration.GetConnectionString("MES")))
                {
                    conn.Open();
                    using (SqlCommand dcmd = new SqlCommand())
                    {
                        dcmd.Connection = conn;
                        dcmd.CommandType = System.Data.CommandType.StoredProcedure;
                        dcmd.CommandText = "SYSTEM.UpdateCompletedJob";
                        dcmd.Parameters.AddWithValue("@sProcedure", sProcedure);
                        dcmd.Parameters.AddWithValue("@NextStartTime", NextStartTime);
                        // The next start time is stored together with the status character 'P' and
                        // the result text, either the row count or the error message.
                        dcmd.Parameters.AddWithValue("@CurrentStatus", 'P');
                        dcmd.Parameters.AddWithValue("@LastExecutionResult", message);

                        dcmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Exception updating " + sProcedure + " " + ex.Message);
                _logger.LogError(ex, "Error on updating " + sProcedure);
            }
        }

        /// <summary>
        /// Stores the launch time with status 'E' for the job about to start; called from the loop
        /// before LaunchProcedure.
        /// </summary>
        private void UpdateInitializedJob(string sProcedure, DateTime lastExecutionTime)
        {
            try
            {
                _logger.LogInformation(sProcedure + " Start");

                using (SqlConnection conn = new SqlConnection(_configuration.GetConnectionString("MES")))
                {
                    conn.Open();
                    using (SqlCommand dcmd = new SqlCommand())
                    {
                        dcmd.Connection = conn;
                        dcmd.CommandType = System.Data.CommandType.StoredProcedure;
                        dcmd.CommandText = "SYSTEM.UpdateInitializedJob";
                        dcmd.Parameters.AddWithValue("@sProcedure", sProcedure);
                        dcmd.Parameters.AddWithValue("@LastExecutionTime", lastExecutionTime);
                        dcmd.Parameters.AddWithValue("@CurrentStatus", 'E');

                        dcmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Exception updating " + sProcedure + " " + ex.Message);
                _logger.LogError(ex, "Error on updating " + sProcedure);
            }
        }

        /// <summary>
        /// Clears the job's enabled flag in the database. Later polls then read it as disabled and
        /// do not launch it again.
        /// </summary>
        private void DisableJob(string sProcedure)
        {
            try
            {
                _logger.LogInformation(sProcedure + " To be Disabled");

                using (SqlConnection conn = new SqlConnection(_configuration.GetConnectionString("MES")))
                {
                    conn.Open();
                    using (SqlCommand dcmd = new SqlCommand())
                    {
                        dcmd.Connection = conn;
                        dcmd.CommandType = System.Data.CommandType.StoredProcedure;
                        dcmd.CommandText = "SYSTEM.SetJobEnable";
                        dcmd.Parameters.AddWithValue("@sProcedure", sProcedure);
                        dcmd.Parameters.AddWithValue("@Enable", false);

                        dcmd.ExecuteNonQuery();
                    }
                }
                _logger.LogInformation(sProcedure + " Disabled");
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Exception disabling " + sProcedure + " " + ex.Message);
                _logger.LogError(ex, "Error on Disabling " + sProcedure);
            }

        }

        private void CleanupCompletedTasks()
        {
            try
            {
                // ToList copies the finished entries first, because removing from the dictionary
                // while enumerating it would throw.
                var completedTasks = JobTasks.Where(kvp => kvp.Value.Task.IsCompleted).ToList();
                foreach (var completedTask in completedTasks)
                {
                    JobTasks.Remove(completedTask.Key);
                    // The entry is removed before its source is disposed, so a later stop request
                    // for that name finds nothing and cannot reach the disposed source.
                    completedTask.Value.CancellationTokenSource?.Dispose();
                }

                if (completedTasks.Count > 0)
                {
                    _logger.LogDebug($"Cleaned up {completedTasks.Count} completed job tasks");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during task cleanup");
            }
        }
    }
}
