/*
 * Holds the user's preferences and reads and writes them as JSON in the application's data folder;
 * it also registers the program to start with Windows. Load never throws: any read or validation
 * failure returns defaults and puts a message in LoadWarning for the caller to show. Save
 * validates first, then writes to a temporary file that replaces the old one and keeps a .bak
 * copy.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;

namespace Rise
{
    [DataContract]
    public class Settings
    {
        [DataMember] public int WorkMinutes = 25;
        [DataMember] public int BreakMinutes = 3;
        [DataMember] public int IdleMinutes = 5;
        [DataMember] public bool ResetAfterMeeting = true;
        [DataMember] public bool WidgetEnabled = true;
        [DataMember] public bool AutoDetectAway = true;
        [DataMember] public bool Sound = false;
        [DataMember] public string Language = L10n.DefaultLanguage;
        [DataMember] public int? WidgetX;
        [DataMember] public int? WidgetY;
        /// <summary>
        /// Set only by Load when reading fails; a later successful load does not clear it.
        /// </summary>
        public static string LoadWarning;

        /// <summary>
        /// The JSON serializer skips constructors and field initializers, so this restores these
        /// four defaults before reading. WorkMinutes, BreakMinutes and IdleMinutes are not reset
        /// here: if they are missing from the file they read as 0, and Validate then rejects the
        /// file.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            ResetAfterMeeting = true;
            WidgetEnabled = true;
            AutoDetectAway = true;
            Language = L10n.DefaultLanguage;
        }

        private static string DirectoryPath { get { return AppIdentity.DataFolder; } }
        private static string FilePath { get { return Path.Combine(DirectoryPath, "settings.json"); } }

        public void Validate()
        {
            // Work must be 1–180 minutes, and break and idle 1–60 minutes each; out-of-range
            // values are rejected, not clamped.
            if (WorkMinutes < 1 || WorkMinutes > 180 || BreakMinutes < 1 || BreakMinutes > 60 || IdleMinutes < 1 || IdleMinutes > 60)
                throw new InvalidDataException(L10n.T("invalid"));
            Language = L10n.Normalize(Language);
        }

        public static Settings Load()
        {
            try
            {
                // A missing file is the normal first run, so it gives defaults without a warning.
                if (!File.Exists(FilePath)) return new Settings();
                using (FileStream stream = File.OpenRead(FilePath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(Settings));
                    var settings = (Settings)serializer.ReadObject(stream);
                    settings.Validate();
                    return settings;
                }
            }
            catch (Exception ex)
            {
                LoadWarning = L10n.T("loadError") + "\n" + ex.Message;
                return new Settings();
            }
        }

        public void Save()
        {
            Validate();
            Directory.CreateDirectory(DirectoryPath);
            // Writing to a side file first means a failed write never truncates the existing
            // settings.
            string temporaryPath = FilePath + ".tmp";
            using (FileStream stream = File.Create(temporaryPath))
            {
                var serializer = new DataContractJsonSerializer(typeof(Settings));
                serializer.WriteObject(stream, this);
            }

            if (File.Exists(FilePath))
            {
                // File.Replace swaps in the new file and keeps the previous one as
                // settings.json.bak.
                File.Replace(temporaryPath, FilePath, FilePath + ".bak");
            }
            else
            {
                File.Move(temporaryPath, FilePath);
            }
        }
    }

    public static class Startup
    {
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public static bool Enabled
        {
            get
            {
                // OpenSubKey returns null when the Run key is absent, which counts as disabled.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key))
                {
                    return key != null && key.GetValue(AppIdentity.StartupName) != null;
                }
            }
        }

        public static void Set(bool enabled, string executable)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
            {
                // The path is quoted so spaces in it survive, and --background is passed when
                // Windows starts the program; removing passes false so a missing value does not
                // throw.
                if (enabled) key.SetValue(AppIdentity.StartupName, "\"" + executable + "\" --background");
                else key.DeleteValue(AppIdentity.StartupName, false);
            }
        }
    }
}
