/*
 * Builds the trial and activation dialog for a LicenseManager and keeps it in step with the
 * license state. The constructor lays out every control, then hides the purchase, code-entry and
 * device rows and places the remaining code label, hint, activate button, feedback, recovery link
 * and close button relative to one top offset. RefreshLanguage reads a fresh snapshot from the
 * manager and rewrites all visible text, and a one-second timer repeats that read but re-renders
 * only when the status changes. Activation reads the clipboard, may first redeem a prefixed code
 * through ManualActivationClient, passes the result to TryActivate, and ReportActivation shows the
 * outcome and invokes the change callback.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Rise
{
    internal sealed class PurchaseForm : Form
    {
        private readonly LicenseManager manager;
        private readonly Action changed;
        private readonly Label heading;
        private readonly Label details;
        private readonly Label terms;
        private readonly Label unavailable;
        private readonly Label codeLabel;
        private readonly Label feedback;
        private readonly Label deviceLabel;
        private readonly Label support;
        private readonly TextBox codeInput;
        private readonly TextBox deviceInput;
        private readonly Button buyButton;
        private readonly Button activateButton;
        private readonly Button closeButton;
        /// <summary>
        /// Polls the license once per second. It is started in Shown and is stopped and disposed in
        /// Dispose.
        /// </summary>
        private readonly Timer refreshTimer = new Timer { Interval = 1000 };
        /// <summary>
        /// Status last rendered by RefreshLanguage. The timer compares each fresh status against it
        /// to detect a change.
        /// </summary>
        private LicenseStatus shownStatus;
        private readonly Label pasteHint;
        private readonly LinkLabel recoveryLink;
        /// <summary>
        /// Supplies the clipboard text for ActivateCode. It is set once by the constructor.
        /// </summary>
        private readonly Func<string> readClipboard;
        /// <summary>
        /// True while an online redemption is awaited. It blocks a second ActivateCode and switches
        /// the activate button to its busy text and disabled state.
        /// </summary>
        private bool activating;

        /// <summary>
        /// Uses the system clipboard's Unicode text as the source of the code.
        /// </summary>
        public PurchaseForm(LicenseManager licensing, Action onChanged) : this(licensing, onChanged, () => Clipboard.GetText(TextDataFormat.UnicodeText))
        {
        }

        /// <summary>
        /// Lets the caller supply the clipboard reader instead of the system clipboard.
        /// </summary>
        internal PurchaseForm(LicenseManager licensing, Action onChanged, Func<string> readClipboard)
        {
            this.readClipboard = readClipboard;
            manager = licensing;
            changed = onChanged;
            // Automatic scaling is off, so all sizes are fixed pixels and scaling is left to
            // Native.ScaleWindow in OnLoad.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(480, 620);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Icon = Native.LoadAppIcon(new Size(32, 32));

            heading = TextAt(new Rectangle(24, 20, 432, 34), 16f, FontStyle.Bold);
            details = TextAt(new Rectangle(24, 60, 432, 46), 9f, FontStyle.Regular);
            details.ForeColor = ReminderStyle.Muted;
            terms = TextAt(new Rectangle(24, 114, 432, 48), 9f, FontStyle.Regular);
            buyButton = new SoftButton { Bounds = new Rectangle(24, 172, 432, 36), BackColor = ReminderStyle.Mint, ForeColor = ReminderStyle.Green, Enabled = false };
            Controls.Add(buyButton);
            // Opens the checkout page in the default browser with the device ID URL-escaped as a
            // query value. UseShellExecute is needed for a URL to open through the shell. Any
            // failure is shown in the feedback label rather than thrown.
            buyButton.Click += delegate
            {
                try
                {
                    var url = "https://shop.reminder.example/pricing?device="
                        + Uri.EscapeDataString(manager.DeviceId);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch { feedback.Text = PurchaseCopy.T("无法打开浏览器，请稍后重试或联系支持。", "Could not open your browser. Please retry or contact support."); }
            };
            unavailable = TextAt(new Rectangle(24, 214, 432, 42), 8f, FontStyle.Regular);
            unavailable.ForeColor = ReminderStyle.Muted;
            Controls.Add(new Panel { Bounds = new Rectangle(24, 266, 432, 1), BackColor = Color.FromArgb(224, 233, 227) });
            codeLabel = TextAt(new Rectangle(24, 278, 432, 24), 10f, FontStyle.Bold);
            codeInput = new TextBox { Bounds = new Rectangle(24, 308, 432, 64), Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 8192, AcceptsReturn = false, WordWrap = true, TabIndex = 0 };
            Controls.Add(codeInput);
            activateButton = new SoftButton { Bounds = new Rectangle(24, 382, 176, 34), BackColor = ReminderStyle.Green, ForeColor = Color.White, TabIndex = 1 };
            Controls.Add(activateButton);
            activateButton.Click += delegate { ActivateCode(); };
            feedback = TextAt(new Rectangle(24, 424, 432, 40), 8f, FontStyle.Regular);
            feedback.AccessibleRole = AccessibleRole.StaticText;
            deviceLabel = TextAt(new Rectangle(24, 470, 432, 20), 8f, FontStyle.Regular);
            deviceLabel.ForeColor = ReminderStyle.Muted;
            deviceInput = new TextBox { Bounds = new Rectangle(24, 494, 432, 24), ReadOnly = true, Text = manager.DeviceId, Font = new Font("Consolas", 8f), TabIndex = 2 };
            Controls.Add(deviceInput);
            support = TextAt(new Rectangle(24, 528, 432, 42), 8f, FontStyle.Regular);
            support.ForeColor = ReminderStyle.Muted;
            closeButton = new SoftButton { Bounds = new Rectangle(328, 578, 128, 30), BackColor = ReminderStyle.Mint, ForeColor = ReminderStyle.Green, DialogResult = DialogResult.Cancel, TabIndex = 3 };
            Controls.Add(closeButton);
            closeButton.Click += delegate { Close(); };
            CancelButton = closeButton;
            // Only a status change triggers a re-render, because RefreshLanguage clears the
            // feedback label. Re-rendering every second would erase an activation message shown
            // moments earlier.
            refreshTimer.Tick += delegate
            {
                var latest = manager.Refresh();
                if (latest.Status != shownStatus)
                {
                    RefreshLanguage();
                    changed();
                }
            };
            // With this constant false, the code top is 125, and the terms, buy button, notice and
            // separator are all hidden.
            const bool verifiedLaunchDetailsAvailable = false;
            int codeTop = verifiedLaunchDetailsAvailable ? 278 : 125;
            terms.Visible = buyButton.Visible = unavailable.Visible = verifiedLaunchDetailsAvailable;
            // The code box and the device rows stay hidden in both layouts. The code comes from
            // the clipboard instead, and the device ID is shown in the recovery dialog.
            codeInput.Visible = deviceLabel.Visible = deviceInput.Visible = support.Visible = false;
            if (!verifiedLaunchDetailsAvailable)
            {
                // Hides Panel controls, which includes the separator line added above.
                foreach (Control item in Controls)
                    if (item is Panel) item.Visible = false;
            }
            // Everything below is placed relative to codeTop. With 125, the label sits at 125, the
            // hint at 154, the activate button at 200, feedback at 247, the close button at 292
            // and the link at 297, in a client height of 334.
            ClientSize = new Size(480, codeTop + 209);
            codeLabel.Top = codeTop;
            pasteHint = TextAt(new Rectangle(24, codeTop + 29, 432, 39), 9f, FontStyle.Regular);
            pasteHint.ForeColor = ReminderStyle.Muted;
            activateButton.Bounds = new Rectangle(24, codeTop + 75, 215, 36);
            feedback.Bounds = new Rectangle(24, codeTop + 122, 432, 38);
            recoveryLink = new LinkLabel { Bounds = new Rectangle(24, codeTop + 172, 270, 30), LinkColor = ReminderStyle.Green, TabIndex = 2 };
            recoveryLink.LinkClicked += delegate { ShowRecoveryDetails(); };
            Controls.Add(recoveryLink);
            closeButton.Bounds = new Rectangle(336, codeTop + 167, 120, 30);
            AcceptButton = activateButton;
            // KeyPreview lets the form see Ctrl+V before the focused control does. The paste is
            // suppressed and handled as paste-and-activate, so ActivateCode reads the clipboard
            // whichever control has focus.
            KeyPreview = true;
            KeyDown += delegate(object sender, KeyEventArgs args)
            {
                if (args.Control && args.KeyCode == Keys.V)
                {
                    args.SuppressKeyPress = true;
                    ActivateCode();
                }
            };
            // Polling starts once the form is on screen. Focus goes to the activate button because
            // the code box is hidden.
            Shown += delegate { refreshTimer.Start(); activateButton.Focus(); };
            // Fills every label once before the form is first shown. Later calls come from the
            // timer, ActivateCode and ReportActivation.
            RefreshLanguage();
        }

        protected override void OnLoad(EventArgs e)
        {
            // Scales the fixed-pixel layout before the base load runs. AutoScroll keeps controls
            // reachable if the scaled content outgrows the window.
            Native.ScaleWindow(this);
            AutoScroll = true;
            base.OnLoad(e);
        }

        private Label TextAt(Rectangle bounds, float size, FontStyle style)
        {
            // UseMnemonic is off, so an ampersand in translated text is shown as-is rather than as
            // an access key. Each label is added to Controls before it is returned.
            Label label = new Label { Bounds = bounds, Font = new Font("Microsoft YaHei UI", size, style), ForeColor = ReminderStyle.Ink, UseMnemonic = false };
            Controls.Add(label); return label;
        }

        public void RefreshLanguage()
        {
            // Each call re-reads the license instead of relying on cached state. It records the
            // status so the timer can tell when the status next differs.
            var snapshot = manager.Refresh();
            shownStatus = snapshot.Status;
            Text = L10n.T("trialActivation") + L10n.T("commercialPreview");
            heading.Text = PurchaseCopy.StatusTitle(snapshot.Status);
            // Chinese uses a year-first pattern with zh-CN. Any other language uses a day and
            // month-name pattern with en-US. Both include the UTC offset.
            string endsAt = snapshot.EndsAt.ToLocalTime().ToString(L10n.Language == "zh" ? "yyyy-MM-dd HH:mm zzz" : "dd MMM yyyy, HH:mm zzz", L10n.Language == "zh" ? System.Globalization.CultureInfo.GetCultureInfo("zh-CN") : System.Globalization.CultureInfo.GetCultureInfo("en-US"));
            // Days are rounded up, so 2.1 remaining days shows as 3. Any status not matched by the
            // four named cases gets the disk-and-access text.
            if (snapshot.Status == LicenseStatus.Trial)
                details.Text = PurchaseCopy.T("剩余约 " + Math.Ceiling(snapshot.Remaining.TotalDays) + " 天，所有提醒功能可用。\n结束时间：", "About " + Math.Ceiling(snapshot.Remaining.TotalDays) + " days left. All reminder features are available.\nEnds: ") + endsAt;
            else if (snapshot.Status == LicenseStatus.Activated)
                details.Text = PurchaseCopy.T("此电脑可永久使用版本 1。无需订阅。", "Version 1 is yours to use on this computer. No subscription.");
            else if (snapshot.Status == LicenseStatus.Expired)
                details.Text = PurchaseCopy.T("结束时间：", "Ended: ") + endsAt + PurchaseCopy.T("\n计时与提醒已暂停；设置和激活仍可访问。", "\nTimers and reminders are paused. Settings remain available.");
            else if (snapshot.Status == LicenseStatus.ClockChanged)
                details.Text = PurchaseCopy.T("请在 Windows 设置中校准日期和时间，然后重试。\n校准后会自动恢复，不会延长试用期限。", "Correct the date and time in Windows, then retry.\nAccess recovers automatically without extending the trial.");
            else
                details.Text = PurchaseCopy.T("计时与提醒已暂停。请检查文件权限及磁盘空间；\n如记录损坏，可恢复备份或联系支持。", "Timers and reminders are paused. Check disk space and access;\nrestore a protected backup or contact support if needed.");
            terms.Text = PurchaseCopy.T("计划：完整试用 14 天后，一次性购买版本 1。\n授权用于一台电脑；价格与购买渠道尚未开放。", "Planned: 14 days of full access, then a one-time purchase\nfor version 1 on one computer. Pricing is not final.");
            buyButton.Text = PurchaseCopy.T("购买尚未开放", "Purchase not available yet");
            buyButton.AccessibleDescription = PurchaseCopy.T("预览版尚未接入支付，不会收费。", "This preview has no checkout and cannot take payment.");
            unavailable.Text = manager.ActivationAvailable
                ? PurchaseCopy.T("购买尚未开放。已有授权码可在下方激活。", "Purchases are not open yet. You can activate an existing license below.")
                : PurchaseCopy.T("本商业预览尚未开放购买与激活，试用期为 14 天。\n正式开放后将提供购买与激活。", "Purchases and activation are not available in this preview.\nThe trial lasts 14 days. Buying and activation will open with the release.");
            codeLabel.Text = PurchaseCopy.T("已有授权码", "Have a license code?");
            codeInput.AccessibleName = codeLabel.Text;
            codeInput.AccessibleDescription = PurchaseCopy.T("粘贴完整授权码，最多 8192 个字符。", "Paste the full license code, up to 8192 characters.");
            activateButton.Text = PurchaseCopy.T("激活此电脑", "Activate this computer");
            activateButton.Enabled = manager.ActivationAvailable;
            // Clears any previous activation message. ReportActivation sets its own text after
            // calling this method.
            feedback.Text = "";
            deviceLabel.Text = PurchaseCopy.T("此电脑的设备码（可选择并复制）", "This computer's device ID (select to copy)");
            deviceInput.AccessibleName = deviceLabel.Text;
            support.Text = PurchaseCopy.T("需要换机或恢复记录？联系 support@reminder.example，\n附上设备码和错误信息。预览版暂不支持自动换机。", "Recovery or a new computer? Email support@reminder.example\nwith your device ID and error. Transfers are not automated.");
            closeButton.Text = PurchaseCopy.T("关闭", "Close");
            Text = L10n.T("trialActivation");
            terms.Text = PurchaseCopy.T("14 天完整试用 · US$9.99 一次性购买\n1 人 1 台电脑，包含 Rise 1.x 更新。", "14-day full trial · US$9.99 one-time purchase\nOne person, one PC. Includes Rise 1.x updates.");
            // With hasPurchaseEvidence false, the buy button stays disabled and reads "Purchases
            // open soon". If the computer is already activated, it says so instead.
            bool activated = snapshot.Status == LicenseStatus.Activated;
            const bool hasPurchaseEvidence = false;
            buyButton.Enabled = hasPurchaseEvidence && manager.ActivationAvailable && !activated;
            buyButton.Text = activated
                ? PurchaseCopy.T("此电脑已激活", "This computer is activated")
                : hasPurchaseEvidence
                    ? PurchaseCopy.T("购买个人版 · US$9.99", "Buy personal license · US$9.99")
                    : PurchaseCopy.T("购买即将开放", "Purchases open soon");
            buyButton.AccessibleDescription = hasPurchaseEvidence
                ? PurchaseCopy.T("在浏览器打开购买页并带入此电脑设备码。", "Open checkout in your browser with this computer's device ID.")
                : PurchaseCopy.T("购买尚未开放，已有授权码可在下方激活。", "Purchases are not open yet. An existing code can be activated below.");
            unavailable.Text = hasPurchaseEvidence
                ? PurchaseCopy.T("付款确认后复制授权码，在下方激活。", "Copy the code after payment confirmation, then activate below.")
                : PurchaseCopy.T("购买即将开放。已有授权码可在下方激活。", "Purchases open soon. Activate an existing license below.");
            support.Text = PurchaseCopy.T("授权找回或换机，请联系 support@reminder.example。\n请附上订单编号和设备码。", "For license recovery or a new computer, contact\nsupport@reminder.example with your order reference and device ID.");
            codeLabel.Text = PurchaseCopy.T("已有激活码？", "Have an activation code?");
            pasteHint.Text = PurchaseCopy.T("先复制收到的激活码，再点下方按钮。首次激活需要联网。", "Copy your activation code, then click below. First activation needs an internet connection.");
            recoveryLink.Text = PurchaseCopy.T("授权找回与设备信息", "License recovery and device info");
            activateButton.Text = activating ? PurchaseCopy.T("正在激活…", "Activating…") : PurchaseCopy.T("粘贴并激活", "Paste and activate");
            // Disabled while a redemption is in flight, or whenever the manager reports that
            // activation is unavailable.
            activateButton.Enabled = manager.ActivationAvailable && !activating;
        }

        /// <summary>
        /// Runs from the button and Ctrl+V handlers as async void. The activating flag keeps a
        /// second press from starting a parallel redemption.
        /// </summary>
        private async void ActivateCode()
        {
            if (activating || !manager.ActivationAvailable) return;
            string text = "";
            // A null clipboard result becomes empty. ExternalException, which the clipboard raises
            // when it cannot be read, is treated the same way, and empty text reports the
            // clipboard error.
            try { text = (readClipboard() ?? "").Trim(); }
            catch (ExternalException) { text = ""; }
            if (text.Length == 0) { ReportActivation(false, "clipboard"); return; }

            // A code with this prefix is first exchanged online, together with the device ID, for
            // a license code. Any other text goes straight to TryActivate.
            if (text.StartsWith("RISE-A1.", StringComparison.Ordinal))
            {
                // Re-rendering here shows the busy button text and disables the button for the
                // duration of the await.
                activating = true; RefreshLanguage();
                var result = await ManualActivationClient.Redeem(text, manager.DeviceId);
                // The form may have been closed during the network call. Returning here means no
                // control is touched after disposal.
                if (IsDisposed) return;
                activating = false;
                // Redemption errors such as network or code_used go to ReportActivation without
                // calling TryActivate.
                if (result.Error != null) { ReportActivation(false, result.Error); return; }
                text = result.LicenseCode;
            }
            string message;
            // The message is passed on as the error key, and ReportActivation picks its text from
            // that key.
            bool success = manager.TryActivate(text, out message);
            ReportActivation(success, message);
        }

        private void ShowRecoveryDetails()
        {
            // The modal recovery dialog shows the device ID in a read-only box for copying. It is
            // disposed when it closes.
            using (Form details = new Form { Text = recoveryLink.Text, ClientSize = new Size(470, 160), Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
            {
                Label help = new Label { Bounds = new Rectangle(18, 16, 434, 46), Text = PurchaseCopy.T("需要找回授权或换机时，可以把设备码发给客服。", "Share this device ID with support if you need to recover a license or change computers.") };
                TextBox value = new TextBox { Bounds = new Rectangle(18, 69, 434, 26), ReadOnly = true, Text = manager.DeviceId, Font = deviceInput.Font, AccessibleName = deviceLabel.Text };
                Label contact = new Label { Bounds = new Rectangle(18, 113, 434, 23), Text = "support@reminder.example" };
                details.Controls.AddRange(new Control[] { help, value, contact });
                Native.ScaleWindow(details);
                details.ShowDialog(this);
            }
        }

        private void ReportActivation(bool success, string error)
        {
            // Re-renders first, because RefreshLanguage clears the feedback text that is set next.
            RefreshLanguage();
            feedback.ForeColor = success ? ReminderStyle.Green : Color.FromArgb(145, 52, 41);
            // Known keys pick specific text, and any other key gets the invalid-code message. The
            // checks that follow replace this for clipboard, network and code_used. For example,
            // "network" first gets the invalid-code text and then the connectivity text.
            feedback.Text = success
                ? PurchaseCopy.T("激活成功。授权已保存在此电脑。", "Activated. Your license is saved on this computer.")
                : error == "unconfigured" ? PurchaseCopy.T("此预览暂不支持激活，请等待正式开放。", "Activation is not available in this preview. Please wait for the release.")
                : error == "storage" ? PurchaseCopy.T("无法保存授权。请检查磁盘空间或文件权限后重试。", "Could not save the license. Check disk space and permissions.")
                : PurchaseCopy.T("授权码无效或不适用于此电脑 / 版本。请核对后重试。", "This code is invalid or for another computer or version. Check and retry.");
            if (error == "clipboard") feedback.Text = PurchaseCopy.T("请先复制收到的激活码。", "Copy the activation code you received first.");
            if (error == "network") feedback.Text = PurchaseCopy.T("暂时连不上激活服务，请检查网络后重试。", "The activation service is unavailable. Check your connection and try again.");
            if (error == "code_used") feedback.Text = PurchaseCopy.T("这个激活码已在另一台电脑使用。", "This activation code was used on another computer.");
            // Notifies the owner after every attempt, whether it succeeded or not.
            changed();
        }

        protected override void Dispose(bool disposing)
        {
            // Stops the timer so that no tick calls the manager or the controls after the form is
            // gone.
            if (disposing) { refreshTimer.Stop(); refreshTimer.Dispose(); }
            base.Dispose(disposing);
        }
    }

}
