using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Rise
{
    /// <summary>
    /// The user32 calls and window helpers that the forms and Program share.
    /// </summary>
    internal static class Native
    {
        public static readonly int ShowMessage = RegisterWindowMessage(AppIdentity.ShowMessage);

        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo { public uint Size; public uint Time; }

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string name);
        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr window, int command);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        public static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        /// <summary>
        /// Both clocks are unsigned milliseconds, so the subtraction stays right after TickCount
        /// wraps every 49.7 days.
        /// </summary>
        public static double IdleSeconds()
        {
            var info = new LastInputInfo { Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
            if (!GetLastInputInfo(ref info)) return 0;
            return unchecked((uint)Environment.TickCount - info.Time) / 1000d;
        }

        /// <summary>
        /// The program ships no icon art, so this is the system application icon at the asked size.
        /// </summary>
        public static Icon LoadAppIcon(Size size) { return new Icon(SystemIcons.Application, size); }

        /// <summary>
        /// The forms are laid out at 96 DPI with automatic scaling off; this scales the form and its
        /// controls by the window's DPI / 96.
        /// </summary>
        public static void ScaleWindow(Form form)
        {
            float factor;
            using (Graphics graphics = form.CreateGraphics()) factor = graphics.DpiX / 96f;
            if (factor != 1f) form.Scale(new SizeF(factor, factor));
        }
    }
}
