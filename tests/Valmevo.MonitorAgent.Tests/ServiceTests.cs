/*
 * Checks that the Windows service, started through its protected OnStart, reads the config saved
 * at Constants.ConfigFilePath, runs a cycle that posts with the configured API key, and writes a
 * stop line to its log.
 */
using System.Collections.Generic;
using System.IO;
using Valmevo.MonitorAgent.Core;
using Valmevo.MonitorAgent.Service;
using Xunit;

namespace Valmevo.MonitorAgent.Tests
{
    public class ServiceTests : AgentFilesTest
    {
        /// <summary>
        /// A subclass that exposes the protected OnStart and OnStop, so the test can call them
        /// without the service control manager.
        /// </summary>
        private class HostedService : MonitorAgentService
        {
            public void Start() => OnStart(new string[0]);
            public void StopService() => OnStop();
        }

        [Fact]
        public void ServiceRunsTheEngineFromTheSharedConfigAndStops()
        {
            using (var server = new LoopbackServer())
            {
                ConfigSerializer.Save(Constants.ConfigFilePath, new AgentConfig
                {
                    ServerUrl = server.Url,
                    ApiKey = "service-key",
                    Devices = new List<MonitoredDevice> { new MonitoredDevice { IpAddress = "127.0.0.1" } }
                });
                var service = new HostedService();

                service.Start();
                // The status file appearing shows that a cycle has finished; the service is
                // stopped only after that.
                Assert.True(WaitUntil(() => MonitoringStatus.Load() != null), "no status file");
                service.StopService();

                Assert.Equal("Online", MonitoringStatus.Load().ConnectionState);
                Assert.Equal("service-key", Assert.Single(server.Posts).ApiKey);
                Assert.Contains("MonitoringEngine stopped", File.ReadAllText(Constants.ServiceLogPath));
            }
        }
    }
}
