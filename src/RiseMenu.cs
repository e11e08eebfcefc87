using System.Drawing;
using System.Windows.Forms;

namespace Rise
{
    /// <summary>
    /// The context menu of the tray, the meeting button and the floating timer.
    /// </summary>
    internal sealed class RiseMenu : ContextMenuStrip
    {
        public RiseMenu()
        {
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.White;
            ForeColor = ReminderStyle.Ink;
        }
    }
}
