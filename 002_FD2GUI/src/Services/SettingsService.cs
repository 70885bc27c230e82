/*
 * Loads the user's settings once, at construction, from settings.json under a per-user config
 * folder, and exposes that one object through Current. Callers change it in place and call Save to
 * write it back as indented JSON. A missing, unreadable or unparseable file gives a fresh
 * AppSettings instead of an error.
 */
using System;
using System.IO;
using System.Text.Json;
using FD2GUI.Models;

namespace FD2GUI.Services
{
    public sealed class SettingsService
    {
        private readonly string settingsFilePath;
        private AppSettings settings;

        public SettingsService()
        {
            settingsFilePath = Path.Combine(GetConfigDirectory(), "settings.json");
            // Later changes to the file on disk are not picked up by this instance, because it
            // reads the file only here.
            settings = LoadInternal();
        }

        public AppSettings Current => settings;

        public void Save()
        {
            // The folder is created first because on a first run it may not exist yet. Unlike
            // loading, Save lets I/O and serialization errors reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFilePath)!);
            string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(settingsFilePath, json);
        }

        private AppSettings LoadInternal()
        {
            try
            {
                if (File.Exists(settingsFilePath))
                {
                    string json = File.ReadAllText(settingsFilePath);
                    AppSettings? loaded = JsonSerializer.Deserialize<AppSettings>(json);
                    // A file containing the JSON literal null deserializes to null, so it falls
                    // through to the defaults.
                    if (loaded != null) return loaded;
                }
            }
            catch
            {
                // Ignore and fall back to defaults.
            }

            return new AppSettings();
        }

        private static string GetConfigDirectory()
        {
            string appName = "FD2GUI";
            string? baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // If ApplicationData resolves to an empty path, the home folder's .config is used
            // instead. If home is empty too, the .config folder under the current directory is
            // used.
            if (string.IsNullOrWhiteSpace(baseDir))
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrWhiteSpace(home)) home = ".";
                baseDir = Path.Combine(home, ".config");
            }

            return Path.Combine(baseDir!, appName);
        }
    }
}
