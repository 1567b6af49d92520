/*
 * Holds the current AutoSaveSettings in memory behind a lock and persists them as XML. The
 * settings are loaded once at construction, falling back to a new instance on any read or parse
 * error. Update writes to disk first and replaces the in-memory value only after the write
 * succeeds, so a failed write leaves the previous settings in effect.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using AutoGuardadoRevit.Models;

namespace AutoGuardadoRevit.Infrastructure
{
    internal sealed class SettingsService
    {
        private readonly object _syncRoot = new object();
        private AutoSaveSettings _current;

        public SettingsService()
        {
            _current = LoadFromDisk();
        }

        public AutoSaveSettings GetSnapshot()
        {
            lock (_syncRoot)
            {
                return _current.Clone();
            }
        }

        /// <summary>
        /// Starts from the current snapshot so other fields carry over, and changes only these two
        /// values.
        /// </summary>
        public void Update(bool enabled, int intervalMinutes)
        {
            AutoSaveSettings next = GetSnapshot();
            next.Enabled = enabled;
            next.IntervalMinutes = intervalMinutes;
            Update(next);
        }

        public void Update(AutoSaveSettings settings)
        {
            settings = settings.Clone(); settings.Normalize();
            // Entries whose Key starts with session: stay in memory but are left out of the
            // written file, so they do not survive a restart.
            AutoSaveSettings diskCopy = settings.Clone(); diskCopy.Documents.RemoveAll(p => p.Key.StartsWith("session:", StringComparison.Ordinal));
            // Writing inside the lock keeps two concurrent updates from racing on the file and the
            // field.
            lock (_syncRoot) { SaveToDisk(diskCopy); _current = settings; }
        }

        private static AutoSaveSettings LoadFromDisk()
        {
            try
            {
                if (!File.Exists(AppPaths.SettingsFile))
                {
                    return new AutoSaveSettings();
                }

                XmlSerializer serializer = new XmlSerializer(typeof(AutoSaveSettings));
                using (FileStream stream = new FileStream(AppPaths.SettingsFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    AutoSaveSettings loaded = serializer.Deserialize(stream) as AutoSaveSettings;
                    // With as, a root of another type yields null, which also falls back to
                    // defaults.
                    if (loaded == null)
                    {
                        return new AutoSaveSettings();
                    }

                    loaded.Normalize();
                    return loaded;
                }
            }
            catch (Exception exception)
            {
                Logger.Error("No se pudo leer la configuracion. Se usaran valores predeterminados.", exception);
                return new AutoSaveSettings();
            }
        }

        private static void SaveToDisk(AutoSaveSettings settings)
        {
            Directory.CreateDirectory(AppPaths.SettingsDirectory);
            // A unique temp name keeps writers from sharing a partial file; Flush(true) pushes the
            // data to disk before the swap.
            string temporaryPath = AppPaths.SettingsFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            XmlSerializer serializer = new XmlSerializer(typeof(AutoSaveSettings));

            using (FileStream stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(stream, settings);
                stream.Flush(true);
            }

            if (File.Exists(AppPaths.SettingsFile))
            {
                // The replaced file is kept as a .previous copy.
                File.Replace(temporaryPath, AppPaths.SettingsFile, AppPaths.SettingsFile + ".previous");
            }
            else
            {
                File.Move(temporaryPath, AppPaths.SettingsFile);
            }
        }
    }
}
