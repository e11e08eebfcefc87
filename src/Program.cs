using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Rise
{
    internal static class Program
    {
        /// <summary>
        /// One copy runs per user session. The mutex name carries a hash of the user name, because
        /// a user name can hold a backslash and a mutex name cannot. A second copy asks the first
        /// to open its window and exits.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string user;
            using (SHA256 sha = SHA256.Create())
                user = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(WindowsIdentity.GetCurrent().Name))).Replace("-", "").ToLowerInvariant();
            bool created;
            using (var mutex = new Mutex(true, AppIdentity.MutexPrefix + user, out created))
            {
                if (!created)
                {
                    Native.PostMessage((IntPtr)0xffff, Native.ShowMessage, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var form = new MainForm(Array.IndexOf(args, "--background") >= 0);
                // Mono's message loop spins without running timers while its main form stays
                // hidden, as it does on a background start, so the loop runs on a context that
                // ends when the form closes.
                var context = new ApplicationContext();
                form.FormClosed += delegate { context.ExitThread(); };
                form.Show();
                Application.Run(context);
                mutex.ReleaseMutex();
            }
        }
    }
}
