/*
 * Shared base for the xUnit tests. Its constructor points XDG_DATA_HOME at a fresh folder under
 * the temp directory and resets static settings and language state, and Dispose undoes that and
 * deletes the folder. Helpers build a LicenseManager on a settable clock and open a MainForm whose
 * timer is stopped, so tests drive time through Advance. Reflection helpers reach private fields,
 * methods and Tag-keyed menu items, and Serve answers one activation request locally. Parallel
 * runs are disabled because environment variables and statics are process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Rise;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rise.Tests
{
    /// <summary>
    /// Each test gets its own data folder and a clock it sets. The README's test command points
    /// HOME (Mono's registry) and XDG_CONFIG_HOME at a temporary folder too.
    /// </summary>
    public abstract class RiseTest : IDisposable
    {
        /// <summary>
        /// Tests set UtcNow to move license time; it starts at the real time when the clock is
        /// made.
        /// </summary>
        internal sealed class TestClock : ILicenseClock { public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow; }

        internal readonly TestClock Clock = new TestClock();
        private readonly List<Form> forms = new List<Form>();

        protected RiseTest()
        {
            // The "N" format gives a dash-free GUID, so every test gets its own empty folder.
            string data = Path.Combine(Path.GetTempPath(), "rise-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // LoadWarning is static, so a warning left by an earlier test would otherwise show up
            // here.
            Settings.LoadWarning = null;
            L10n.Language = "en";
        }

        protected static string Data(string name) { return Path.Combine(AppIdentity.DataFolder, name); }

        internal LicenseManager Manager()
        {
            // Verification uses the production public keys, with "device" as the device identity.
            return new LicenseManager(Clock, new ProtectedLicenseStore(AppIdentity.DataFolder), LicenseVerifier.FromPublicKeys(ProductionTrust.PublicKeys), "device");
        }

        /// <summary>
        /// The form as Program makes it, with its 500 ms timer stopped so that tests feed time
        /// themselves.
        /// </summary>
        internal MainForm Start(bool background = false)
        {
            var form = new MainForm(background, Manager());
            forms.Add(form);
            // Stopping the timer before Show keeps any tick from firing, so only Advance moves
            // time.
            Field<Timer>(form, "timer").Stop();
            form.Show();
            // Pumps pending messages so the shown form's handlers have run before the test
            // inspects it.
            Application.DoEvents();
            return form;
        }

        internal static T Field<T>(object target, string name)
        {
            // Walks up the base types because GetField with NonPublic does not return private
            // fields declared on a base class.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (field != null) return (T)field.GetValue(target);
            }
            throw new MissingFieldException(name);
        }

        internal static object Call(object target, string name, params object[] args)
        {
            // The lookup is by name only, so the method must not be overloaded on the runtime
            // type.
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args);
        }

        internal static ToolStripMenuItem Item(ToolStripItemCollection items, string key)
        {
            // Depth-first search through submenus by Tag; separators and other non-menu items are
            // skipped.
            foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>())
            {
                if ((string)item.Tag == key) return item;
                ToolStripMenuItem inner = Item(item.DropDownItems, key);
                if (inner != null) return inner;
            }
            return null;
        }

        internal static ToolStripMenuItem TrayItem(MainForm form, string key) { return Item(Field<NotifyIcon>(form, "tray").ContextMenuStrip.Items, key); }
        internal static ReminderEngine Engine(MainForm form) { return Field<ReminderEngine>(form, "engine"); }
        internal static ReminderForm Reminder(MainForm form) { return Field<ReminderForm>(form, "reminder"); }
        internal static string Text(MainForm form, string label) { return Field<Label>(form, label).Text; }
        internal static void Advance(MainForm form, double seconds, double idle = 0) { Call(form, "AdvanceTime", seconds, idle); }

        /// <summary>
        /// A one-request HTTP listener on 127.0.0.1 that answers with the given status and body and
        /// hands back what it was sent; RISE_ACTIVATION_URL points at it.
        /// </summary>
        internal static System.Threading.Tasks.Task<string> Serve(int status, string body)
        {
            // Binding port 0 lets the system pick a free port, which is released again so
            // HttpListener can take it.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Environment.SetEnvironmentVariable("RISE_ACTIVATION_URL", url + "redeem");
            // With a null body only the URL is set, and nothing listens on it.
            if (body == null) return null;
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return System.Threading.Tasks.Task.Run(() =>
            {
                // Blocks the worker until the first request arrives; the task's result is that
                // request's body.
                System.Net.HttpListenerContext context = listener.GetContext();
                string request = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] reply = System.Text.Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
                // Closing after one reply means any later request on this URL is refused.
                listener.Close();
                return request;
            });
        }

        public void Dispose()
        {
            // Cleared so later tests are not pointed at a closed listener.
            Environment.SetEnvironmentVariable("RISE_ACTIVATION_URL", null);
            foreach (Form form in forms) form.Dispose();
            Settings.LoadWarning = null;
            // Dispose deletes the parent of AppIdentity.DataFolder recursively, and an IOException
            // from files still in use leaves the folder behind.
            try { Directory.Delete(Path.GetDirectoryName(AppIdentity.DataFolder), true); }
            catch (IOException) { }
        }
    }
}
