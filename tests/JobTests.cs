using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Rise;
using Xunit;

namespace Rise.Tests
{
    public class JobTests : RiseTest
    {
        [Fact]
        public void StartShowsWindowTrayAndFloatingTimer()
        {
            MainForm form = Start();
            Assert.True(form.Visible);
            Assert.True(Field<NotifyIcon>(form, "tray").Visible);
            Assert.True(Field<FloatingTimerForm>(form, "widget").Visible);
            // Default settings give a 25-minute focus period.
            Assert.Equal("25:00", Text(form, "countdown"));
            Assert.Equal("Focusing", Text(form, "state"));
        }

        [Fact]
        public void BackgroundStartTicksWithoutWindowAndToggleWritesRunValue()
        {
            // These are written on the UI thread inside Invoke and read only after the entry point
            // returns.
            string log = null, runValue = null;
            bool hidden = false;
            // The entry point runs its message loop on this thread and blocks, so a second thread
            // plays the user and must end the app for the test to continue.
            var user = new System.Threading.Thread(() =>
            {
                // Gives the background start time to create the floating timer and write its first
                // log lines.
                System.Threading.Thread.Sleep(2000);
                FloatingTimerForm widget = Application.OpenForms.OfType<FloatingTimerForm>().Single();
                widget.Invoke(new Action(() =>
                {
                    // Started with --background, only the floating timer is open; no MainForm
                    // exists yet.
                    hidden = widget.Visible && !Application.OpenForms.OfType<MainForm>().Any();
                    log = File.ReadAllText(Data("diagnostics.log"));
                    // The widget's open item creates the main window, which the next line then
                    // finds.
                    Item(widget.ContextMenuStrip.Items, "open").PerformClick();
                    MainForm form = Application.OpenForms.OfType<MainForm>().Single();
                    try
                    {
                        Field<CheckBox>(form, "startup").Checked = true;
                        Field<Button>(form, "saveButton").PerformClick();
                        // Reads the per-user Run key directly to check what enabling startup
                        // wrote.
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                            runValue = (string)key.GetValue(AppIdentity.StartupName);
                        Field<CheckBox>(form, "startup").Checked = false;
                        Field<Button>(form, "saveButton").PerformClick();
                    }
                    finally { TrayItem(form, "exit").PerformClick(); }
                }));
            }) { IsBackground = true };
            user.Start();
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--background" } });
            Assert.True(hidden);
            Assert.Contains(" startup-background", log);
            // 1500 s is 25 minutes; 1499 is also accepted because a tick may land before the
            // heartbeat is written.
            Assert.Matches(" heartbeat mode=Work remaining=1(500|499) locked=False main=False widget=True", log);
            // The Run value quotes the executable path so it survives spaces and adds the
            // background flag.
            Assert.Equal("\"" + Application.ExecutablePath + "\" --background", runValue);
            // Unchecking startup and saving again removes the entry.
            Assert.False(Startup.Enabled);
        }

        [Fact]
        public void WorkCountsDownToDueAndOpensReminderAtBottomRight()
        {
            MainForm form = Start();
            Advance(form, 60);
            Assert.Equal("24:00", Text(form, "countdown"));
            Advance(form, 24 * 60);
            Application.DoEvents();
            Assert.Equal(Mode.Due, Engine(form).Mode);
            ReminderForm reminder = Reminder(form);
            Assert.True(reminder.Visible);
            // The reminder is placed on the screen under the cursor, 18 pixels in from the working
            // area's right and bottom edges.
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            Assert.Equal(area.Right - 18, reminder.Right);
            Assert.Equal(area.Bottom - 18, reminder.Bottom);
        }

        [Fact]
        public void SecondCopyExitsAndFirstOpensOnShowMessage()
        {
            // Rebuilds the per-user mutex name: the lowercase hex SHA-256 of the Windows account
            // name appended to the app's prefix.
            string user;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                user = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(System.Security.Principal.WindowsIdentity.GetCurrent().Name))).Replace("-", "").ToLowerInvariant();
            bool created;
            // Holding that mutex here makes the app see a first copy already running.
            using (var mutex = new System.Threading.Mutex(true, AppIdentity.MutexPrefix + user, out created))
            {
                var second = new System.Threading.Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
                second.Start();
                // The second copy must exit by itself within 10 s instead of opening a window.
                Assert.True(second.Join(10000));
                mutex.ReleaseMutex();
            }
            MainForm first = Start(true);
            // The show message sent by a later copy must bring the running window to the front.
            Call(first, "WndProc", Message.Create(first.Handle, Native.ShowMessage, IntPtr.Zero, IntPtr.Zero));
            Assert.True(first.Visible);
        }

        [Fact]
        public void ReminderAnswersStartBreakSnoozeOrPauseForMeeting()
        {
            MainForm form = Start();
            // Each attempt restarts work and advances the full 25 minutes so the reminder is open
            // before answering it.
            Action due = () => { Engine(form).Restart(); Advance(form, 25 * 60); Application.DoEvents(); };
            due();
            Assert.Equal(Mode.Due, Engine(form).Mode);
            Field<SoftButton>(Reminder(form), "startButton").PerformClick();
            Assert.Equal(Mode.Break, Engine(form).Mode);
            // Starting the break closes the reminder.
            Assert.Null(Reminder(form));
            Advance(form, 3 * 60);
            Assert.Equal(Mode.Work, Engine(form).Mode);
            Assert.Equal(25 * 60, Engine(form).Remaining);

            // Every way of dismissing the reminder without choosing a break: snooze button, close
            // link, Escape key, closing the window.
            foreach (Action<ReminderForm> answer in new Action<ReminderForm>[] {
                r => r.Controls.OfType<SoftButton>().Single(b => (string)b.Tag == "i18n:snooze").PerformClick(),
                r => Call(Field<LinkLabel>(r, "closeButton"), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(null)),
                r => Call(r, "ProcessCmdKey", new Message(), Keys.Escape),
                r => r.Close() })
            {
                due();
                answer(Reminder(form));
                Assert.Equal(Mode.Work, Engine(form).Mode);
                // Each of these snoozes for 5 minutes rather than starting over.
                Assert.Equal(5 * 60, Engine(form).Remaining);
                Assert.Null(Reminder(form));
            }
            due();
            // The meeting link in the reminder pauses for 30 minutes.
            Call(Reminder(form).Controls.OfType<LinkLabel>().Single(l => (string)l.Tag == "i18n:meetingLink"), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(null));
            Assert.Equal(Mode.Meeting, Engine(form).Mode);
            Assert.Equal(30 * 60, Engine(form).Remaining);
        }

        [Fact]
        public void BreakNowFromWindowTrayAndFloatingTimer()
        {
            MainForm form = Start();
            var widget = Field<FloatingTimerForm>(form, "widget");
            // The same break can be started from the window button, the tray menu and the floating
            // timer's menu.
            foreach (Action begin in new Action[] {
                () => Field<Button>(form, "breakButton").PerformClick(),
                () => TrayItem(form, "breakNow").PerformClick(),
                () => Item(widget.ContextMenuStrip.Items, "breakNow").PerformClick() })
            {
                // Restarting work first makes each entry point start its break from Work.
                Engine(form).Restart();
                begin();
                Assert.Equal("On a break", Text(form, "state"));
                Assert.Equal("03:00", Text(form, "countdown"));
            }
            // The last break runs its 3 minutes and hands back a full 25-minute work period.
            Advance(form, 3 * 60);
            Assert.Equal(Mode.Work, Engine(form).Mode);
            Assert.Equal("25:00", Text(form, "countdown"));
        }

        [Fact]
        public void MeetingModePausesAndEndsByItselfOrByHand()
        {
            MainForm form = Start();
            Button meetingButton = Field<Button>(form, "meetingButton");
            // The meeting button opens a menu of meeting lengths rather than starting a meeting
            // itself.
            meetingButton.PerformClick();
            Item(Field<ContextMenuStrip>(form, "meetingMenu").Items, "pause30").PerformClick();
            Assert.Equal("In a meeting", Text(form, "state"));
            // The floating timer hides during a meeting.
            Assert.False(Field<FloatingTimerForm>(form, "widget").Visible);
            Advance(form, 30 * 60);
            Assert.Equal(Mode.Work, Engine(form).Mode);

            // With reset off, the time left before the next meeting is restored afterwards.
            Field<CheckBox>(form, "reset").Checked = false;
            Field<Button>(form, "saveButton").PerformClick();
            Advance(form, 60);
            TrayItem(form, "pauseManual").PerformClick();
            // Three hours with three hours idle: a manual meeting neither ends nor turns into
            // Away.
            Advance(form, 3 * 3600, 3 * 3600);
            Assert.Equal("Paused", Text(form, "countdown"));
            // During a meeting the same button ends it.
            Assert.Equal("End meeting", meetingButton.Text);
            meetingButton.PerformClick();
            // The 24:00 left before the pause comes back, as reset is off.
            Assert.Equal("24:00", Text(form, "countdown"));

            Item(Field<FloatingTimerForm>(form, "widget").ContextMenuStrip.Items, "pauseManual").PerformClick();
            TrayItem(form, "endMeeting").PerformClick();
            Assert.Equal(Mode.Work, Engine(form).Mode);
        }

        [Fact]
        public void TimeAwayCountsAsBreakUnlessTurnedOff()
        {
            MainForm form = Start();
            Advance(form, 25 * 60);
            Assert.NotNull(Reminder(form));
            // One second with five minutes of idle time moves Due to Away, which closes the
            // reminder.
            Advance(form, 1, 5 * 60);
            Assert.Equal("Waiting for you", Text(form, "state"));
            Assert.Null(Reminder(form));
            // The floating timer shows a pause mark instead of a time while away.
            Assert.Equal("Ⅱ", Field<Label>(Field<FloatingTimerForm>(form, "widget"), "time").Text);
            Advance(form, 1, 0);
            Assert.Equal(Mode.Work, Engine(form).Mode);
            // Coming back after time away counts it as a break and starts a full work period.
            Assert.Equal(25 * 60, Engine(form).Remaining);

            // A session lock makes the next tick Away even with no idle time.
            Call(form, "SessionChanged", null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
            Application.DoEvents();
            Advance(form, 1, 0);
            Assert.Equal(Mode.Away, Engine(form).Mode);
            Call(form, "SessionChanged", null, new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock));
            Application.DoEvents();
            Advance(form, 1, 0);
            // The 1 s tick after unlocking only returns to Work; the 100 s then counts down from
            // 1500 to 1400.
            Advance(form, 100, 0);
            Assert.Equal(1400, Engine(form).Remaining);
            // Resuming from sleep restarts work at 25 minutes.
            Call(form, "PowerChanged", null, new PowerModeChangedEventArgs(PowerModes.Resume));
            Application.DoEvents();
            Assert.Equal(25 * 60, Engine(form).Remaining);

            Field<CheckBox>(form, "autoAway").Checked = false;
            Field<Button>(form, "saveButton").PerformClick();
            // With auto-away off, an hour of idle time leaves the mode at Work.
            Advance(form, 60, 3600);
            Assert.Equal(Mode.Work, Engine(form).Mode);

            // The last tick was an hour ago, before the sleep; the first tick after resume must not
            // count that hour.
            typeof(MainForm).GetField("lastTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(form, -3600.0);
            // The resume handler must make the next tick ignore the gap since lastTick; counting
            // that hour would make the 25-minute period Due.
            Call(form, "PowerChanged", null, new PowerModeChangedEventArgs(PowerModes.Resume));
            Application.DoEvents();
            Call(form, "Tick", null, EventArgs.Empty);
            Assert.Equal(Mode.Work, Engine(form).Mode);
        }

        [Fact]
        public void SettingsSaveToFileSwitchLanguageAndNameInvalidValue()
        {
            MainForm form = Start();
            // The tray's More settings item opens the window with the advanced panel shown.
            TrayItem(form, "moreSettings").PerformClick();
            Assert.True(Field<Panel>(form, "advancedSettings").Visible);
            Field<MinuteInput>(form, "work").Value = 40;
            Field<MinuteInput>(form, "idle").Value = 9;
            Field<CheckBox>(form, "sound").Checked = true;
            Field<Button>(form, "saveButton").PerformClick();
            Assert.Equal("Saved. A fresh focus timer has started.", Text(form, "saveStatus"));
            Assert.Equal("40:00", Text(form, "countdown"));
            Assert.Contains("No keyboard or mouse use for 9 min", Field<Label>(form, "idleExplanation").Text);
            Settings saved = Settings.Load();
            // Checks that the three values were written and read back from the settings file.
            Assert.Equal(new object[] { 40, 9, true }, new object[] { saved.WorkMinutes, saved.IdleMinutes, saved.Sound });

            // Index 0 is Chinese; the switch relabels the window at once and is saved without
            // pressing Save.
            Field<ComboBox>(form, "languagePicker").SelectedIndex = 0;
            Assert.Equal("办公中", Text(form, "state"));
            Assert.Equal("保存设置", Field<Button>(form, "saveButton").Text);
            Assert.Equal("zh", Settings.Load().Language);

            // 61 minutes is out of the accepted break range, so the save below must fail.
            Field<MinuteInput>(form, "rest").Value = 61;
            Call(form, "ProcessCmdKey", new Message(), Keys.Escape);
            Assert.False(Field<Panel>(form, "advancedSettings").Visible);
            Field<Button>(form, "saveButton").PerformClick();
            // The error names the field in the current language and moves focus to its editor.
            Assert.StartsWith("休息时长: ", Text(form, "saveStatus"));
            Assert.True(Field<TextBox>(Field<MinuteInput>(form, "rest"), "editor").Focused);
            // The stored break length keeps its default of 3 minutes.
            Assert.Equal(3, Settings.Load().BreakMinutes);
        }

        [Fact]
        public void SettingsFileReadAtStartAndBadFileGivesWarningAndDefaults()
        {
            Directory.CreateDirectory(AppIdentity.DataFolder);
            File.WriteAllText(Data("settings.json"), "{\"WorkMinutes\":40,\"BreakMinutes\":5,\"IdleMinutes\":5,\"Language\":\"en\"}");
            MainForm started = Start();
            Assert.Equal("40:00", Text(started, "countdown"));
            // The reset option is missing from the file and defaults to on.
            Assert.True(Field<CheckBox>(started, "reset").Checked);
            // A 400-minute work length is out of range, so the whole file is rejected.
            File.WriteAllText(Data("settings.json"), "{\"WorkMinutes\":400,\"BreakMinutes\":5,\"IdleMinutes\":5}");
            // This extra form is made outside the test base's Start helper and is disposed here.
            var form = new MainForm(false, Manager());
            Assert.StartsWith("Could not load settings. Defaults are in use.", Settings.LoadWarning);
            Assert.Equal("25:00", Text(form, "countdown"));
            form.Dispose();
        }

        [Fact]
        public void FloatingTimerDragsKeepsSpotAndOpensWindow()
        {
            MainForm form = Start(true);
            FloatingTimerForm widget = Field<FloatingTimerForm>(form, "widget");
            Advance(form, 90);
            Assert.Equal("23:30", Field<Label>(widget, "time").Text);
            Cursor.Position = new Point(500, 300);
            Point start = widget.Location;
            Call(widget, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Cursor.Position = new Point(440, 340);
            Call(widget, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0));
            Call(widget, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            // The widget moves by the same offset as the cursor, 60 left and 40 down, and the new
            // spot is saved.
            Assert.Equal(new Point(start.X - 60, start.Y + 40), widget.Location);
            Settings saved = Settings.Load();
            Assert.Equal(widget.Location, new Point(saved.WidgetX.Value, saved.WidgetY.Value));

            Call(widget, "OnDoubleClick", EventArgs.Empty);
            Assert.True(form.Visible);
            // Hiding the widget from its own menu is saved as a setting; the tray item shows it
            // again and becomes checked.
            Item(widget.ContextMenuStrip.Items, "hideWidget").PerformClick();
            Assert.False(widget.Visible);
            Assert.False(Settings.Load().WidgetEnabled);
            TrayItem(form, "showWidget").PerformClick();
            Assert.True(widget.Visible);
            Assert.True(TrayItem(form, "showWidget").Checked);
        }

        [Fact]
        public void ClosingOnlyHidesAndQuitEnds()
        {
            MainForm form = Start();
            var tray = Field<NotifyIcon>(form, "tray");
            // Tags of the tray menu in order; the null entry is the one item with no tag.
            Assert.Equal(new object[] { "open", "moreSettings", "breakNow", "preview", "meeting", "endMeeting", "showWidget", null, "exit" },
                tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Tag));
            // Closing the window only hides it; the tray double-click brings it back, and only
            // exit disposes it.
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
            Call(tray, "OnDoubleClick", EventArgs.Empty);
            Assert.True(form.Visible);
            TrayItem(form, "exit").PerformClick();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void PreviewOpensReminderWithoutChangingTimer()
        {
            MainForm form = Start();
            Advance(form, 60);
            TrayItem(form, "preview").PerformClick();
            Assert.True(Reminder(form).Visible);
            // A preview does not tie the reminder to the timer: it stays open through a tick while
            // work keeps counting down.
            Advance(form, 1);
            Assert.True(Reminder(form).Visible);
            Assert.Equal(Mode.Work, Engine(form).Mode);
            Assert.Equal(24 * 60 - 1, Engine(form).Remaining);
            // Starting a break from a preview closes it without leaving Work.
            Field<SoftButton>(Reminder(form), "startButton").PerformClick();
            Assert.Null(Reminder(form));
            Assert.Equal(Mode.Work, Engine(form).Mode);
        }

        [Fact]
        public void ExpiredTrialPausesTimersButSettingsStillSave()
        {
            MainForm form = Start();
            // Starting the app writes the license record, its backup and a started marker.
            Assert.True(File.Exists(Data("license.dat")) && File.Exists(Data("license.bak")) && File.Exists(Data("license.started")));
            // Moving the shared clock 14 days ahead ends the trial at the next tick.
            Clock.UtcNow = Clock.UtcNow.AddDays(14);
            Call(form, "Tick", null, EventArgs.Empty);
            Assert.Equal("Trial ended", Text(form, "state"));
            Assert.Equal("—", Text(form, "countdown"));
            Assert.Equal("See More settings → Trial & activation", Text(form, "description"));
            Assert.False(Field<Button>(form, "breakButton").Enabled);
            Assert.False(Field<FloatingTimerForm>(form, "widget").Visible);
            Field<Button>(form, "saveButton").PerformClick();
            // Saving still writes settings, but the message says timers stay paused.
            Assert.Equal("Settings saved. Timers and reminders remain paused.", Text(form, "saveStatus"));
            Assert.True(File.Exists(Data("settings.json")));
        }

        [Fact]
        public void DiagnosticsLogHasOneLinePerEvent()
        {
            MainForm form = Start();
            Advance(form, 25 * 60);
            string[] lines = File.ReadAllLines(Data("diagnostics.log"));
            // Each log line ends with or contains a single event name followed by its fields.
            Assert.Contains(lines, line => line.EndsWith(" startup-explicit"));
            Assert.Contains(lines, line => line.Contains(" runtime-ready mode=Work remaining=1500 "));
            Assert.Contains(lines, line => line.Contains(" mode-changed mode=Due "));
        }

        [Fact]
        public void TrialDialogPastesAndActivatesThroughTheService()
        {
            MainForm form = Start();
            Field<Button>(form, "moreSettings").PerformClick();
            Field<Button>(form, "activationEntry").PerformClick();
            PurchaseForm dialog = Field<PurchaseForm>(form, "purchase");
            Assert.True(dialog.Visible);
            Assert.Equal("Free trial", Field<Label>(dialog, "heading").Text);
            Assert.StartsWith("About 14 days left.", Field<Label>(dialog, "details").Text);
            Label feedback = Field<Label>(dialog, "feedback");
            // Pastes through Ctrl+V and polls up to 200 × 50 ms = 10 s, because activation answers
            // asynchronously and only then sets the feedback.
            Func<string, string> paste = text =>
            {
                // A null argument empties the clipboard to test the nothing-to-paste case.
                if (text == null) Clipboard.Clear(); else Clipboard.SetText(text);
                feedback.Text = "";
                Call(dialog, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.V));
                for (int i = 0; i < 200 && feedback.Text == ""; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                return feedback.Text;
            };
            Assert.Equal("Copy the activation code you received first.", paste(null));
            var request = Serve(403, "{\"error\":\"invalid\"}");
            Assert.Equal("This code is invalid or for another computer or version. Check and retry.", paste("RISE-A1.TEST"));
            Assert.Contains("\"RISE-A1.TEST\"", request.Result);
            Serve(0, null);
            Assert.Equal("The activation service is unavailable. Check your connection and try again.", paste("RISE-A1.TEST"));
            // Even with the service set to fail, text that is not a code gets the invalid message,
            // so it is rejected before any request.
            Assert.Equal("This code is invalid or for another computer or version. Check and retry.", paste("not a code"));
            // Failed attempts leave the dialog in the trial state.
            Assert.Equal("Free trial", Field<Label>(dialog, "heading").Text);

            string shown = null;
            // Queued before clicking the link so it runs inside the details window's own message
            // loop, reads its text and closes it, letting the click return.
            dialog.BeginInvoke(new Action(() =>
            {
                Form details = Application.OpenForms.Cast<Form>().Last();
                shown = details.Controls.OfType<TextBox>().Single().Text;
                details.Close();
            }));
            Call(Field<LinkLabel>(dialog, "recoveryLink"), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(null));
            // The recovery details show the device value the license manager was built with.
            Assert.Equal("device", shown);
            Field<Button>(dialog, "closeButton").PerformClick();
            Assert.False(dialog.Visible);
        }
    }
}
