/*
 * Loads and saves RoutingSettings as JSON in settings.json under the user's roaming
 * application-data folder, using DataContractJsonSerializer for both reading and writing. Loading
 * returns a new RoutingSettings when the file is absent, when it deserializes to null, or when
 * anything throws. Saving logs failures and does not throw.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using ConduitRouteIQ.Shared;

namespace ConduitRouteIQ.Services
{
    public static class SettingsStore
    {
        private static string SettingsDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ConduitRouteIQ");

        private static string SettingsFilePath => Path.Combine(SettingsDirectory, "settings.json");

        public static RoutingSettings LoadOrDefaults()
        {
            try
            {
                string path = SettingsFilePath;
                if (!File.Exists(path))
                {
                    return new RoutingSettings();
                }

                using (var stream = File.OpenRead(path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(RoutingSettings));
                    // The as cast turns a result of another type into null, which the next line
                    // replaces with defaults.
                    var settings = serializer.ReadObject(stream) as RoutingSettings;
                    return settings ?? new RoutingSettings();
                }
            }
            catch (Exception ex)
            {
                RunLogger.Warn("Settings load failed — using defaults. " + ex.Message);
                return new RoutingSettings();
            }
        }

        public static void Save(RoutingSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            try
            {
                // CreateDirectory does nothing when the folder exists, so the first save on a
                // machine works too.
                Directory.CreateDirectory(SettingsDirectory);
                string path = SettingsFilePath;
                // Serializing into a temporary file first means a serializer exception leaves the
                // existing settings.json as it was.
                string tempPath = path + ".tmp";

                using (var stream = File.Create(tempPath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(RoutingSettings));
                    serializer.WriteObject(stream, settings);
                }

                if (File.Exists(path))
                {
                    // The two-argument File.Move throws when the destination exists, so the old
                    // file is removed just before the rename.
                    File.Delete(path);
                }

                File.Move(tempPath, path);
            }
            catch (Exception ex)
            {
                RunLogger.Warn("Settings save failed. " + ex.Message);
            }
        }
    }
}
