/*
 * Holds the service identity strings and every file path the agent uses, all of them under
 * ConfigDirectory in the machine-wide application data folder. EnsureDirectories creates that
 * folder and copies in the config, agent ID, offline queue and protocol files from their older
 * locations. Each copy happens only when the new file is missing and the old one exists. Copies
 * never overwrite, the old files are left in place, and copy errors are ignored, so a failed copy
 * is tried again on the next call.
 */
using System;
using System.IO;

namespace Valmevo.MonitorAgent.Core
{
    /// <summary>
    /// Shared constants and paths.
    /// </summary>
    public static class Constants
    {
        // Windows Service Identity
        public static readonly string ServiceName = "LanreTra";
        public static readonly string DisplayName = "Valmevo Monitor Agent";
        public static readonly string Description = "Monitors network devices and reports status to Valmevo server";

        // Shared config path
        public static readonly string ConfigDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Valmevo", "Agent");

        public static readonly string ConfigFilePath = Path.Combine(ConfigDirectory, "MonitoringAgentSetting.xml");
        public static readonly string AgentIdFilePath = Path.Combine(ConfigDirectory, "agent.id");
        /// <summary>
        /// CommunicationsClass keeps its offline queue of unsent payloads here as a JSON list.
        /// </summary>
        public static readonly string QueueFilePath = Path.Combine(ConfigDirectory, "offline_queue.json");
        public static readonly string ProtocolFilePath = Path.Combine(ConfigDirectory, "agent.protocol");
        /// <summary>
        /// MonitoringStatus.Save rewrites this file after each cycle, and MonitoringStatus.Load
        /// reads it back.
        /// </summary>
        public static readonly string StatusFilePath = Path.Combine(ConfigDirectory, "MonitoringStatus.json");
        /// <summary>
        /// SimpleLogger rotates this log to service.log.old once it grows past 5 MB.
        /// </summary>
        public static readonly string ServiceLogPath = Path.Combine(ConfigDirectory, "service.log");

        // Legacy config path (migrated from earlier versions)
        public static readonly string LegacyConfigDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valmevo", "Agent");

        /// <summary>
        /// This path is under the per-user LocalApplicationData folder, so it resolves to a
        /// different location for each account that runs the code.
        /// </summary>
        public static readonly string LegacyConfigFilePath = Path.Combine(
            LegacyConfigDirectory, "MonitoringAgentSetting.xml");

        public static readonly string LegacyQueueDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valmevo");

        public static void EnsureDirectories()
        {
            Directory.CreateDirectory(ConfigDirectory);

            if (!File.Exists(ConfigFilePath) && File.Exists(LegacyConfigFilePath))
            {
                try { File.Copy(LegacyConfigFilePath, ConfigFilePath, false); } catch { }
            }

            // This older agent ID file sits one level above ConfigDirectory in the machine-wide
            // folder.
            var legacyMachineIdPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Valmevo", "agent.id");
            if (!File.Exists(AgentIdFilePath) && File.Exists(legacyMachineIdPath))
            {
                try { File.Copy(legacyMachineIdPath, AgentIdFilePath, false); } catch { }
            }

            var legacyQueue = Path.Combine(LegacyQueueDirectory, "offline_queue.json");
            var legacyProtocol = Path.Combine(LegacyQueueDirectory, "agent.protocol");
            // The queue and the cached protocol each migrate on their own condition, so either one
            // can be copied without the other.
            if (!File.Exists(QueueFilePath) && File.Exists(legacyQueue))
            {
                try { File.Copy(legacyQueue, QueueFilePath, false); } catch { }
            }
            if (!File.Exists(ProtocolFilePath) && File.Exists(legacyProtocol))
            {
                try { File.Copy(legacyProtocol, ProtocolFilePath, false); } catch { }
            }
        }
    }
}
