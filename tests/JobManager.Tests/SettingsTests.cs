/*
 * Checks which configuration source wins for JobManager:CheckIntervalMs. appsettings.json gives
 * 1000 and a switch gives 7, but a JSON file named as the first argument gives 42, even against a
 * switch and an environment variable.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JobManager.Tests
{
    public class SettingsTests
    {
        private static string? CheckInterval(params string[] args) =>
            Program.CreateHostBuilder(args).Build().Services.GetRequiredService<IConfiguration>()["JobManager:CheckIntervalMs"];

        [Fact]
        public void SettingsFileOverridesCommandLineWhichOverridesAppSettings()
        {
            Assert.Equal("1000", CheckInterval());
            Assert.Equal("7", CheckInterval("--JobManager:CheckIntervalMs=7"));

            File.WriteAllText("custom.json", "{\"JobManager\":{\"CheckIntervalMs\":42}}");
            Environment.SetEnvironmentVariable("JobManager__CheckIntervalMs", "5");
            try
            {
                Assert.Equal("42", CheckInterval("custom.json", "--JobManager:CheckIntervalMs=7"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("JobManager__CheckIntervalMs", null);
            }

            // as for a service, whose working directory is not its content root
            Directory.CreateDirectory("service");
            File.Copy("appsettings.json", "service/appsettings.json", true);
            File.WriteAllText("service/service.json", "{\"JobManager\":{\"CheckIntervalMs\":9}}");
            // service.json is found under the content root given by --contentRoot, not under the
            // working directory, so 9 comes from service/service.json.
            Assert.Equal("9", CheckInterval("service.json", "--contentRoot=service"));
        }
    }
}
