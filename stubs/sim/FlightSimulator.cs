// Stand-in for the MSFS 2020 simulator (process FlightSimulator): one titled 800×600 instrument pop-out
// window away from the panel position, running until closed.
using System;
using System.Drawing;
using System.Windows.Forms;

static class FlightSimulator
{
    [STAThread]
    static void Main()
    {
        var popout = new Form
        {
            Text = "PFD", StartPosition = FormStartPosition.Manual,
            Location = new Point(300, 200), ClientSize = new Size(800, 600), BackColor = Color.Black,
        };
        popout.Controls.Add(new Label
        {
            Text = "PFD 弹出窗口", ForeColor = Color.Lime, Font = new Font(FontFamily.GenericSansSerif, 28f),
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
        });
        Application.Run(popout);
    }
}
