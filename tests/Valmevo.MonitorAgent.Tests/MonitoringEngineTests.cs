using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Valmevo.MonitorAgent.Core;
using Xunit;

namespace Valmevo.MonitorAgent.Tests
{
    public class MonitoringEngineTests : AgentFilesTest
    {
        /// <summary>
        /// Runs one engine cycle; created in an AppDomain of its own where the program's config
        /// needs another InternetCheckHost than this test assembly's.
        /// </summary>
        public class CycleRunner : MarshalByRefObject
        {
            /// <summary>
            /// Returns only the state string, which crosses the AppDomain boundary by value when
            /// the runner lives in another domain.
            /// </summary>
            public string RunOneCycle(string serverUrl, bool monitoringEnabled)
            {
                var config = new AgentConfig
                {
                    ServerUrl = serverUrl,
                    ApiKey = "site-key",
                    SiteInfo = "Head office",
                    SiteNotes = "Rack A" + Environment.NewLine + "<router>",
                    MonitoringEnabled = monitoringEnabled,
                    Devices = new List<MonitoredDevice> { new MonitoredDevice { IpAddress = "127.0.0.1", Description = "gateway" } }
                };
                var finished = new TaskCompletionSource<MonitoringStatus>();
                using (var engine = new MonitoringEngine(config))
                {
                    engine.StatusChanged += status => finished.TrySetResult(status);
                    engine.Start();
                    // Task.Wait blocks this thread for up to 60 seconds, so the engine must raise
                    // StatusChanged from another thread for this to finish.
                    if (!finished.Task.Wait(60000)) throw new TimeoutException("no cycle finished");
                }
                return finished.Task.Result.ConnectionState;
            }
        }

        private static string RunOneCycle(string serverUrl, bool monitoringEnabled, string checkHost = null)
        {
            // Without a check host, the runner runs here, where the base class has already
            // confirmed that InternetCheckHost is 127.0.0.1.
            if (checkHost == null)
                return new CycleRunner().RunOneCycle(serverUrl, monitoringEnabled);

            string configFile = Path.GetTempFileName();
            // A minimal app config holding only the InternetCheckHost setting.
            File.WriteAllText(configFile, "<configuration><appSettings><add key=\"InternetCheckHost\" value=\"" + checkHost + "\" /></appSettings></configuration>");
            var domain = AppDomain.CreateDomain("check-host", null, new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(typeof(CycleRunner).Assembly.Location),
                ConfigurationFile = configFile
            });
            try
            {
                var runner = (CycleRunner)domain.CreateInstanceAndUnwrap(typeof(CycleRunner).Assembly.FullName, typeof(CycleRunner).FullName);
                return runner.RunOneCycle(serverUrl, monitoringEnabled);
            }
            finally
            {
                // The domain is unloaded and the temporary config deleted even when the cycle
                // times out.
                AppDomain.Unload(domain);
                File.Delete(configFile);
            }
        }

        [Fact]
        public void CycleReportsTheDevicesToTheServer()
        {
            using (var server = new LoopbackServer())
            {
                Assert.Equal("Online", RunOneCycle(server.Url, true));

                var post = Assert.Single(server.Posts);
                Assert.Equal("site-key", post.ApiKey);
                var body = JObject.Parse(post.Body);
                Assert.Equal(common.GetStableMachineId(), (string)body["SiteID"]);
                Assert.Equal("Head office", (string)body["SiteInfo"]);
                Assert.Contains("<div>Rack A</div>", (string)body["SiteNotes"]);
                Assert.Contains("<div>&lt;router&gt;</div>", (string)body["SiteNotes"]);
                Assert.Equal("127.0.0.1", (string)body["ListViewData"][0]["ipCL"]);
                Assert.Equal("up", (string)body["ListViewData"][0]["statusCL"]);
                // The engine also saves its status, including each device's status, where
                // MonitoringStatus.Load reads it back.
                MonitoringStatus saved = MonitoringStatus.Load();
                Assert.Equal("Online", saved.ConnectionState);
                Assert.Equal("up", Assert.Single(saved.Devices).Status);
            }
        }

        [Theory]
        [InlineData(401, true, null, "AuthFailed", 1)]
        [InlineData(200, false, null, "Disabled", 0)]
        [InlineData(200, true, "0.0.0.0", "NoInternet", 0)]
        public void CycleStatesWhenNothingIsReported(int postStatus, bool monitoring, string checkHost, string state, int posts)
        {
            using (var server = new LoopbackServer { PostStatus = postStatus })
            {
                Assert.Equal(state, RunOneCycle(server.Url, monitoring, checkHost));

                Assert.Equal(posts, server.Posts.Count);
                Assert.Equal(state, MonitoringStatus.Load().ConnectionState);
            }
        }
    }
}
