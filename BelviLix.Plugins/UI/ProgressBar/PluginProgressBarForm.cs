using System.Drawing;
using System.Windows.Forms;

namespace BelviLix.Plugins.UI.ProgressBar
{
    /// <summary>
    /// A small window with a marquee progress bar, shown while a family is being created.
    /// </summary>
    public class PluginProgressBarForm : Form
    {
        public PluginProgressBarForm()
        {
            Text = "Please wait...";
            ClientSize = new Size(320, 40);
            Padding = new Padding(10);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            Controls.Add(new System.Windows.Forms.ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Dock = DockStyle.Fill
            });
        }
    }
}
