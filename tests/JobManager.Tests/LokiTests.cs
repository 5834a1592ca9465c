/*
 * Starts the host with shipping to Loki switched on through command-line settings and aimed at an
 * HttpListener on a free local port. It then checks the first push for its path, Basic
 * authorization built from the credentials, the labels app, machine_name and team, and a first log
 * line containing "starting...".
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace JobManager.Tests
{
    public class LokiTests
    {
        [Fact]
        public async Task ServiceShipsItsLogToLokiWithLabelsAndCredentials()
        {
            // Binding port 0 makes the system pick a free port, which is released again so the
            // HttpListener can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using var loki = new HttpListener();
            loki.Prefixes.Add($"http://localhost:{port}/");
            loki.Start();
            var push = loki.GetContextAsync();

            using var host = Program.CreateHostBuilder(new[] { "--Serilog:EnableLoki=true", $"--Serilog:LokiUrl=http://localhost:{port}",
                "--Serilog:LokiLabels:team=jobs", "--Serilog:LokiCredentials:Login=shipper", "--Serilog:LokiCredentials:Password=secret" }).Build();
            await host.StartAsync();
            try
            {
                // Fails after 20 seconds if no push has arrived, instead of hanging.
                Assert.Same(push, await Task.WhenAny(push, Task.Delay(20000)));
                var context = await push;
                var request = context.Request;
                using var body = await JsonDocument.ParseAsync(request.InputStream);
                context.Response.StatusCode = 204;
                context.Response.Close();

                Assert.Equal("/loki/api/v1/push", request.Url!.AbsolutePath);
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("shipper:secret")), request.Headers["Authorization"]);
                var stream = body.RootElement.GetProperty("streams")[0];
                Assert.Equal("JobManager", stream.GetProperty("stream").GetProperty("app").GetString());
                Assert.Equal(Environment.MachineName, stream.GetProperty("stream").GetProperty("machine_name").GetString());
                Assert.Equal("jobs", stream.GetProperty("stream").GetProperty("team").GetString());
                Assert.Contains("starting...", stream.GetProperty("values")[0][1].GetString());
            }
            finally
            {
                // Unanswered, the sink's last push would hold the stop up until its HTTP timeout.
                loki.Close();
                await host.StopAsync();
            }
        }
    }
}
