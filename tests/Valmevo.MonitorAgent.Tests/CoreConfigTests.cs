/*
 * Tests for ConfigSerializer, ConfigWatcher and Constants.EnsureDirectories. A saved config must
 * load back unchanged, with the API key stored behind an ENC: prefix and note line breaks as
 * [NEWLINE]. A missing file must give defaults and a broken one an error. An in-place rewrite must
 * raise ConfigChanged with the new content, and legacy files must be copied without overwriting
 * newer ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Valmevo.MonitorAgent.Core;
using Xunit;

namespace Valmevo.MonitorAgent.Tests
{
    public class CoreConfigTests : AgentFilesTest
    {
        [Fact]
        public void SavedConfigLoadsBackWithTheApiKeyProtected()
        {
            string path = Path.Combine(Constants.ConfigDirectory, "saved.xml");
            var config = new AgentConfig
            {
                ServerUrl = "monitor.example:8080",
                SiteInfo = "Branch 7",
                SiteNotes = "first line" + Environment.NewLine + "second line",
                ApiKey = "secret-key-123",
                MonitoringEnabled = false,
                TimeIntervalSeconds = 300,
                Devices = new List<MonitoredDevice>
                {
                    new MonitoredDevice { IpAddress = "10.1.1.5", Description = "printer", MacAddress = "AA-BB-CC-00-11-22", Manufacturer = "Acme", Status = "up" }
                }
            };

            ConfigSerializer.Save(path, config);
            string stored = File.ReadAllText(path);
            var loaded = ConfigSerializer.Load(path);

            // The key is stored in a protected form marked ENC:, and the plain value must appear
            // nowhere in the file.
            Assert.Contains("<_ApiKeyTextBox>ENC:", stored);
            Assert.DoesNotContain("secret-key-123", stored);
            // Line breaks in the notes are written as a [NEWLINE] token and turned back into real
            // line breaks on load.
            Assert.Contains("first line[NEWLINE]second line", stored);
            Assert.Equal("secret-key-123", loaded.ApiKey);
            Assert.Equal(config.SiteNotes, loaded.SiteNotes);
            Assert.Equal("monitor.example:8080", loaded.ServerUrl);
            Assert.False(loaded.MonitoringEnabled);
            Assert.Equal(300, loaded.TimeIntervalSeconds);
            var device = Assert.Single(loaded.Devices);
            Assert.Equal(new[] { "10.1.1.5", "printer", "AA-BB-CC-00-11-22", "Acme", "up" },
                new[] { device.IpAddress, device.Description, device.MacAddress, device.Manufacturer, device.Status });
        }

        [Fact]
        public void MissingConfigGivesTheDefaultsAndAnUnreadableOneIsAnError()
        {
            string path = Path.Combine(Constants.ConfigDirectory, "broken.xml");
            Directory.CreateDirectory(Constants.ConfigDirectory);
            // Truncated XML with unclosed elements, so it cannot be parsed.
            File.WriteAllText(path, "<AgentData><Settings>");

            // A missing file is not an error: defaults are monitoring on, 60 seconds, no devices
            // and an empty server URL. Only the unreadable file throws InvalidDataException.
            var loaded = ConfigSerializer.Load(path + ".missing");
            Assert.True(loaded.MonitoringEnabled);
            Assert.Equal(60, loaded.TimeIntervalSeconds);
            Assert.Empty(loaded.Devices);
            Assert.Equal("", loaded.ServerUrl);
            Assert.Throws<InvalidDataException>(() => ConfigSerializer.Load(path));
        }

        [Fact]
        public async Task WatcherHandsOnAChangedFileAsANewConfig()
        {
            string path = Path.Combine(Constants.ConfigDirectory, "watched.xml");
            ConfigSerializer.Save(path, new AgentConfig { SiteInfo = "before" });
            var changed = new TaskCompletionSource<AgentConfig>();
            using (var watcher = new ConfigWatcher(path))
            {
                watcher.ConfigChanged += config => changed.TrySetResult(config);
                // Written in place, as the window's XmlSerializer or an editor writes a file
                ConfigSerializer.Save(path + ".new", new AgentConfig { SiteInfo = "after", Devices = { new MonitoredDevice { IpAddress = "127.0.0.1" } } });
                File.WriteAllText(path, File.ReadAllText(path + ".new"));

                // Waits up to 20 seconds for the event. Assert.Same fails if the delay finished
                // first.
                Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(20000)));
            }
            AgentConfig reloaded = await changed.Task;
            Assert.Equal("after", reloaded.SiteInfo);
            Assert.Equal("127.0.0.1", Assert.Single(reloaded.Devices).IpAddress);
        }

        [Fact]
        public void EnsureDirectoriesCopiesLegacyFilesAndKeepsExistingOnes()
        {
            // The parent of the config directory, where the legacy agent.id sits.
            string commonValmevo = Path.GetDirectoryName(Constants.ConfigDirectory);
            Directory.CreateDirectory(Constants.LegacyConfigDirectory);
            Directory.CreateDirectory(Constants.ConfigDirectory);
            File.WriteAllText(Constants.LegacyConfigFilePath, "legacy config");
            File.WriteAllText(Path.Combine(commonValmevo, "agent.id"), "VIS-LEGACY");
            File.WriteAllText(Path.Combine(Constants.LegacyQueueDirectory, "offline_queue.json"), "[\"legacy\"]");
            File.WriteAllText(Path.Combine(Constants.LegacyQueueDirectory, "agent.protocol"), "http://");
            File.WriteAllText(Constants.ProtocolFilePath, "https://");

            Constants.EnsureDirectories();

            // Each missing file is copied from its legacy location: the config, the agent id and
            // the queue.
            Assert.Equal("legacy config", File.ReadAllText(Constants.ConfigFilePath));
            Assert.Equal("VIS-LEGACY", File.ReadAllText(Constants.AgentIdFilePath));
            Assert.Equal("[\"legacy\"]", File.ReadAllText(Constants.QueueFilePath));
            Assert.Equal("https://", File.ReadAllText(Constants.ProtocolFilePath));
        }
    }
}
