/*
 * Holds the shared colour palette and builds rounded-rectangle paths for custom drawing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Rise
{
    internal static class ReminderStyle
    {
        public static readonly Color Ink = Color.FromArgb(30, 55, 47);
        public static readonly Color Muted = Color.FromArgb(83, 107, 96);
        public static readonly Color Green = Color.FromArgb(34, 115, 87);
        public static readonly Color Mint = Color.FromArgb(232, 244, 237);
        public static GraphicsPath Round(RectangleF r, float radius)
        {
            // The corner diameter is capped by the shorter side, so a radius of 10 on a 15 by 40
            // rectangle gives a diameter of 15. The arcs run clockwise from the top-left corner.
            float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height)); GraphicsPath p = new GraphicsPath();
            p.AddArc(r.Left, r.Top, d, d, 180f, 90f); p.AddArc(r.Right - d, r.Top, d, d, 270f, 90f);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f); p.AddArc(r.Left, r.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure(); return p;
        }
    }

}
