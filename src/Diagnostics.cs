using System;
using System.Globalization;
using System.IO;

namespace Rise
{
    internal static class Diagnostics
    {
        /// <summary>
        /// Appends one time-stamped line to diagnostics.log. It runs on every heartbeat and state
        /// change, so a failed write is ignored.
        /// </summary>
        public static void Write(string text)
        {
            try
            {
                Directory.CreateDirectory(AppIdentity.DataFolder);
                File.AppendAllText(Path.Combine(AppIdentity.DataFolder, "diagnostics.log"),
                    DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
