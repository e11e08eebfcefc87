/*
 * Fixed names shared across the app, plus a per-user data folder path and a startup entry name.
 */
using System;
using System.IO;

namespace Rise
{
    internal static class AppIdentity
    {
        public const string Name = "RiseReminder.Personal";
        /// <summary>
        /// The Local\ namespace keeps a mutex named with this prefix within the current session.
        /// </summary>
        public const string MutexPrefix = "Local\\RiseReminder.Personal.Desktop.v1.";
        public const string ShowMessage = "RiseReminder.Personal.Show.v1";
        /// <summary>
        /// Recomputed on each read, under the current user's local application data folder.
        /// </summary>
        public static string DataFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name); } }
        public static string StartupName { get { return Name; } }
    }
}
