/*
 * Keeps the plugin's settings (Config) in an XML file beside Storage.sdf in the host's data
 * storage folder. The file is read at first use, or a default is created and saved. A changed EFR
 * address is saved and announced through EfrAddressChanged; CheckVersions audits a new application
 * or plugin version against the stored ones and then stores the running versions. A default file
 * already holds the running versions, so a fresh install audits no version change.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Brarovo.Front.Api.EfstaAt.LocalStorage;

namespace Brarovo.Front.Api.EfstaAt.EfstServices
{
    /// <summary>
    /// Static and process-wide: every caller shares one Config instance, which is loaded once and
    /// then changed in place and rewritten to disk by the update methods.
    /// </summary>
    internal static class ConfigService
    {
        private const string ConfigFileName = "Config.xml";

        /// <summary>
        /// Guards the lazy load and each read-modify-save, so a concurrent UpdateEfrAddress and
        /// CheckVersions cannot interleave their changes to the shared instance or the file.
        /// </summary>
        private static readonly object SyncObj = new object();
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Config));

        private static Config config;

        internal static event EventHandler<(string host, int port)> EfrAddressChanged;

        /// <summary>
        /// Built on each use from PluginContext.Integration, which must already be set before the
        /// first Config access.
        /// </summary>
        private static string ConfigFilePath => Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), ConfigFileName);

        internal static Config Config
        {
            get
            {
                lock (SyncObj)
                {
                    // After one successful load the file is not read again, so later edits to it
                    // on disk are not picked up while the process runs.
                    if (config == null)
                    {
                        config = Load();
                    }
                    return config;
                }
            }
        }

        private static Config Load()
        {
            if (File.Exists(ConfigFilePath))
            {
                // A file that does not deserialize throws out of the getter and config stays null,
                // so the next access tries to load again.
                using (var stream = File.OpenRead(ConfigFilePath))
                {
                    return (Config)Serializer.Deserialize(stream);
                }
            }
            Log.Info($"{nameof(ConfigService)}. {ConfigFilePath} not found, creating default settings.");
            var result = Config.CreateDefault();
            Save(result);
            return result;
        }

        private static void Save(Config value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var stream = File.Create(ConfigFilePath))
            {
                Serializer.Serialize(stream, value);
            }
        }

        internal static void UpdateEfrAddress(string host, int port, string source)
        {
            lock (SyncObj)
            {
                // Reading Config here re-enters SyncObj on the same thread, which Monitor allows.
                var current = Config;
                // An unchanged address neither saves nor raises the event.
                if (current.Host == host && current.Port == port)
                    return;

                Log.Info($"{nameof(ConfigService)}. EFR address changed by {source}: {current.Host}:{current.Port} -> {host}:{port}");
                current.Host = host;
                current.Port = port;
                Save(current);
            }
            // Raised after the lock is released, with a null sender, so handlers run without
            // SyncObj held.
            EfrAddressChanged?.Invoke(null, (host, port));
        }

        internal static void CheckVersions()
        {
            lock (SyncObj)
            {
                var current = Config;
                var appVersion = PluginContext.Integration.GetApplicationVersion();
                var pluginVersion = AssemblyHelpers.GetPluginVersion();
                // Compared before the running versions overwrite the stored ones; swapping these
                // steps would always see equal versions and audit nothing.
                CheckVersion(current.LastAppVersion, appVersion, AuditEvent.AppMajorVersionChanged, AuditEvent.AppMinorVersionChanged);
                CheckVersion(current.LastPluginVersion, pluginVersion, AuditEvent.PluginMajorVersionChanged, AuditEvent.PluginMinorVersionChanged);
                current.LastAppVersion = appVersion;
                current.LastPluginVersion = pluginVersion;
                // Saved on every call, even when both versions are unchanged.
                Save(current);
            }
        }

        private static void CheckVersion(string lastVersion, string newVersion, AuditEvent majorChanged, AuditEvent minorChanged)
        {
            // Plain string equality, so any textual difference goes on to parsing and gets
            // audited.
            if (lastVersion == newVersion)
                return;

            var last = AssemblyHelpers.TryParseVersion(lastVersion);
            var next = AssemblyHelpers.TryParseVersion(newVersion);
            Log.Info($"{nameof(ConfigService)}. Version changed: {lastVersion} -> {newVersion}");
            // A failed parse on either side counts as a major change; otherwise only the Major
            // parts decide, so stored and running majors of 8 and 8 audit the minor event while 7
            // and 8 audit the major one.
            EfstaAtService.RegisterAudit(last == null || next == null || last.Major != next.Major ? majorChanged : minorChanged, null, newVersion);
        }
    }
}
