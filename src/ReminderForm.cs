/*
 * Builds a borderless, always-on-top reminder popup that appears in the bottom-right corner of the
 * screen under the mouse pointer without taking focus. The popup offers three choices: start a
 * break, snooze, or switch to meeting mode. SoftButton and MovementMark are self-drawn controls
 * used by the form: the button paints a rounded fill that darkens on hover and press, and the mark
 * draws a small figure into a bitmap once. The form receives three callbacks from its creator. The
 * close link, the snooze button, the Escape key and any user close attempt all call the snooze
 * callback, so the window only really closes through Dismiss. Texts come from L10n bindings, and
 * RefreshLanguage must be called again after a language change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Rise
{
    /// <summary>
    /// Flat button that paints itself, tracking hover and pressed states from mouse and keyboard
    /// input and repainting on each change.
    /// </summary>
    internal sealed class SoftButton : Button
    {
        private bool hovered;
        /// <summary>
        /// Cleared on any mouse-up, key-up, capture loss, focus loss or enable change, so the
        /// darker pressed fill cannot stick.
        /// </summary>
        private bool pressed;

        public SoftButton()
        {
            // UserPaint with double buffering hands all drawing to OnPaint, and ResizeRedraw
            // repaints the whole rounded shape when the size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            UseVisualStyleBackColor = false;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hovered = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button shows the pressed fill, although every press triggers a
            // repaint.
            if (e.Button == MouseButtons.Left) pressed = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            // Losing capture, for example when another window grabs input, ends the press even
            // without a mouse-up.
            if (!Capture) { pressed = false; Invalidate(); }
            base.OnMouseCaptureChanged(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space is the standard keyboard activation for a Button, so it shows the pressed look
            // until key-up.
            if (e.KeyCode == Keys.Space) { pressed = true; Invalidate(); }
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnKeyUp(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The corners outside the rounded path keep this fill, so the parent's colour is used
            // to make them look transparent.
            using (var parentBackground = new SolidBrush(Parent == null ? SystemColors.Control : Parent.BackColor))
                e.Graphics.FillRectangle(parentBackground, ClientRectangle);

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Corner radii scale with DPI: at 144 DPI the scale is 1.5, so the 10-pixel corner
            // becomes 15.
            float scale = e.Graphics.DpiX / 96f;
            var bounds = new RectangleF(1, 1, Width - 2, Height - 2);
            // Pressed wins over hovered: the back colour is darkened with factor 0.14 when pressed
            // and 0.06 when only hovered.
            Color color = pressed
                ? ControlPaint.Dark(BackColor, 0.14f)
                : hovered ? ControlPaint.Dark(BackColor, 0.06f) : BackColor;
            // A disabled button overrides both states with a fixed pale fill.
            if (!Enabled) color = Color.FromArgb(235, 240, 237);
            using (var path = ReminderStyle.Round(bounds, 10 * scale))
            using (var fill = new SolidBrush(color))
                e.Graphics.FillPath(fill, path);

            Color foreground = ForeColor;
            if (!Enabled) foreground = ReminderStyle.Muted;
            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            // Without mnemonics an ampersand is drawn literally instead of underlining the next
            // letter.
            if (!UseMnemonic) flags |= TextFormatFlags.NoPrefix;
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, foreground, flags);

            // The dotted focus ring is inset 4 pixels and drawn only when keyboard cues are to be
            // shown.
            if (Focused && ShowFocusCues)
            {
                using (var focus = ReminderStyle.Round(new RectangleF(4, 4, Width - 8, Height - 8), 7 * scale))
                using (var pen = new Pen(ForeColor, 1))
                {
                    pen.DashStyle = DashStyle.Dot;
                    e.Graphics.DrawPath(pen, focus);
                }
            }
        }
    }

    /// <summary>
    /// Icon drawn once into a 160 by 160 bitmap and zoomed to whatever size the control is given.
    /// </summary>
    internal sealed class MovementMark : PictureBox
    {
        public MovementMark()
        {
            SizeMode = PictureBoxSizeMode.Zoom;
            var bitmap = new Bitmap(160, 160);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Shapes are laid out on a 40-unit grid and scaled by 4 to fill the bitmap, so the
                // icon stays sharp when zoomed down to 32 pixels.
                g.ScaleTransform(4, 4);
                using (var mint = new SolidBrush(ReminderStyle.Mint)) g.FillEllipse(mint, 0, 0, 39, 39);
                using (var pen = new Pen(ReminderStyle.Green, 2))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawEllipse(pen, 18, 7, 5, 5);
                    g.DrawLine(pen, 20, 16, 20, 23);
                    g.DrawLine(pen, 20, 17, 13, 20);
                    g.DrawLine(pen, 20, 17, 27, 13);
                    g.DrawLine(pen, 20, 23, 15, 31);
                    g.DrawLine(pen, 20, 23, 26, 29);
                }
            }
            Image = bitmap;
        }

        protected override void Dispose(bool disposing)
        {
            // The control created the bitmap, so it disposes it here, clearing Image first so the
            // PictureBox no longer refers to a disposed image.
            if (disposing && Image != null)
            {
                Image oldImage = Image;
                Image = null;
                oldImage.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    internal sealed class ReminderForm : Form
    {
        /// <summary>
        /// Set only by Dismiss; while false, a user close is cancelled and turned into a snooze.
        /// </summary>
        private bool dismiss;
        private readonly Action later;
        private readonly int breakMinutes;
        private readonly SoftButton startButton;
        private readonly LinkLabel closeButton;

        /// <summary>
        /// The popup appears without stealing focus from the window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // 0x00020000 is the Win32 CS_DROPSHADOW class style, which gives the borderless
                // window a shadow.
                parameters.ClassStyle |= 0x00020000;
                return parameters;
            }
        }

        /// <summary>
        /// rest, laterAction and meeting run from the button and link clicks; breakMinutes is only
        /// used in the start button text.
        /// </summary>
        public ReminderForm(Action rest, Action laterAction, Action meeting, int breakMinutes)
        {
            later = laterAction;
            this.breakMinutes = breakMinutes;
            Text = L10n.T("reminderWindow");
            Font = new Font("Microsoft YaHei UI", 9);
            // Automatic scaling is off, so the fixed pixel coordinates below are the layout, and
            // OnLoad hands the window to Native.ScaleWindow.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(380, 282);
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(252, 254, 252);
            // Manual placement lets the Shown handler put the window in a screen corner.
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            Padding = new Padding(24);

            Controls.Add(new MovementMark { Location = new Point(24, 22), Size = new Size(32, 32), TabStop = false });
            AddLabel("app", new Point(66, 25), new Size(230, 24), 11, FontStyle.Bold, ReminderStyle.Green);
            closeButton = new LinkLabel
            {
                Text = "×",
                Location = new Point(326, 21),
                Size = new Size(30, 30),
                LinkColor = ReminderStyle.Muted,
                ActiveLinkColor = ReminderStyle.Green,
                LinkBehavior = LinkBehavior.NeverUnderline,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 16),
                TabIndex = 3
            };
            // The × link snoozes instead of closing the window.
            closeButton.LinkClicked += delegate { later(); };
            Controls.Add(closeButton);
            AddLabel("reminderTitle", new Point(24, 74), new Size(332, 38), 18, FontStyle.Bold, ReminderStyle.Ink);
            AddLabel("reminderBody", new Point(24, 117), new Size(332, 44), 9, FontStyle.Regular, ReminderStyle.Muted);

            // The key is null here because RefreshLanguage fills the text in with the break length.
            startButton = AddButton(null, new Rectangle(24, 176, 182, 40), true, 0, rest);
            // The snooze button calls the same callback as the close link, Escape and a user
            // close.
            AddButton("snooze", new Rectangle(216, 176, 140, 40), false, 1, later);
            var link = new LinkLabel
            {
                Location = new Point(24, 231),
                Size = new Size(332, 22),
                LinkColor = ReminderStyle.Green,
                ActiveLinkColor = ReminderStyle.Ink,
                VisitedLinkColor = ReminderStyle.Green,
                LinkBehavior = LinkBehavior.HoverUnderline,
                TabIndex = 2
            };
            // Meeting link, reached by keyboard after the two buttons.
            L10n.Bind(link, "meetingLink");
            link.LinkClicked += delegate { meeting(); };
            Controls.Add(link);
            AddLabel("closeHint", new Point(24, 257), new Size(332, 17), 8, FontStyle.Regular, ReminderStyle.Muted);
            // Enter triggers the start-break button.
            AcceptButton = startButton;
            // Must run after startButton is assigned, because it writes that button's text.
            RefreshLanguage();

            Shown += delegate
            {
                // Uses the screen that holds the mouse pointer, and its working area so the
                // taskbar is avoided.
                Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
                int margin = (int)Math.Round(18 * DeviceScale);
                // Example at 96 DPI with a 380 by 282 window and a 1920 by 1040 working area at
                // the origin: x = 1920-380-18 = 1522, y = 1040-282-18 = 740. Math.Max keeps the
                // top-left corner inside the working area if the window is larger than it.
                Location = new Point(Math.Max(area.Left, area.Right - Width - margin), Math.Max(area.Top, area.Bottom - Height - margin));
            };
            FormClosing += delegate(object sender, FormClosingEventArgs args)
            {
                // A close by the user, including Alt+F4, is cancelled and becomes a snooze; closes
                // from Dismiss, or for other reasons such as shutdown, go through.
                if (!dismiss && args.CloseReason == CloseReason.UserClosing)
                {
                    args.Cancel = true;
                    later();
                }
            };
        }

        /// <summary>
        /// Re-applies every bound text for the current language, then sets the start button by hand
        /// because it has no binding key and its text includes the break length.
        /// </summary>
        public void RefreshLanguage()
        {
            Text = L10n.T("reminderWindow");
            L10n.Apply(this);
            startButton.Text = L10n.F("startBreak", breakMinutes);
            startButton.AccessibleName = startButton.Text;
            closeButton.AccessibleName = L10n.T("closeReminder");
        }

        private float DeviceScale
        {
            // Creates a temporary Graphics on each read, so it needs the window handle; the result
            // is 1.0 at 96 DPI.
            get { using (Graphics graphics = CreateGraphics()) return graphics.DpiX / 96f; }
        }

        protected override void OnLoad(EventArgs e)
        {
            Native.ScaleWindow(this);
            base.OnLoad(e);
        }

        private void AddLabel(string key, Point position, Size size, float fontSize, FontStyle weight, Color color)
        {
            // Mnemonics are off so that an ampersand in translated text shows as typed.
            var label = new Label { Location = position, Size = size, Font = new Font(Font.FontFamily, fontSize, weight), ForeColor = color, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            L10n.Bind(label, key);
            Controls.Add(label);
        }

        private SoftButton AddButton(string key, Rectangle bounds, bool primary, int tab, Action callback)
        {
            var button = new SoftButton { Bounds = bounds, BackColor = primary ? ReminderStyle.Green : ReminderStyle.Mint, ForeColor = primary ? Color.White : ReminderStyle.Green, Font = new Font(Font.FontFamily, 9, FontStyle.Bold), TabIndex = tab };
            // A null key leaves the text to the caller, as is done for the start button.
            if (key != null) L10n.Bind(button, key);
            button.Click += delegate { callback(); };
            Controls.Add(button);
            return button;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Skips zero sizes, such as while minimized, which would give an empty window region.
            if (Width <= 0 || Height <= 0) return;
            using (GraphicsPath path = ReminderStyle.Round(new RectangleF(0, 0, Width, Height), 16 * DeviceScale))
            {
                // The old region is disposed only after the new one is assigned, so the form never
                // holds a disposed region.
                Region oldRegion = Region;
                Region = new Region(path);
                if (oldRegion != null) oldRegion.Dispose();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The border is inset half a pixel so the 1-pixel pen falls on whole pixels inside the
            // rounded region.
            using (GraphicsPath path = ReminderStyle.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 16 * DeviceScale))
            using (var pen = new Pen(Color.FromArgb(213, 227, 218), 1))
            e.Graphics.DrawPath(pen, path);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape snoozes even when a child control has focus, because ProcessCmdKey sees the
            // key before that control does.
            if (keyData == Keys.Escape)
            {
                later();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Sets the flag so FormClosing lets the close through, then disposes the form; the
        /// instance cannot be shown again afterwards.
        /// </summary>
        public void Dismiss()
        {
            dismiss = true;
            Close();
            Dispose();
        }
    }
}
