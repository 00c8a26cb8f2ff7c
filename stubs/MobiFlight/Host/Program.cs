// Stand-in for MobiFlight Connector's MFConnector.exe: the entry that opens the main window held in MFConnector.dll.
// Other programs find it by the process name MFConnector. When the runtime copy "MFConnector" lies beside this exe
// (ctl.sh build puts it there), the window runs in a process started on that copy, and this one exits: a process the
// caller started itself keeps, for the caller, the runtime's name.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var exe = typeof(Program).Assembly.Location;
        var runtime = Path.Combine(Path.GetDirectoryName(exe)!, "MFConnector");
        if (File.Exists(runtime) && Environment.GetEnvironmentVariable("MFCONNECTOR_RUNTIME") == null)
        {
            Environment.SetEnvironmentVariable("MFCONNECTOR_RUNTIME", runtime);
            var quoted = new[] { exe }.Concat(args).Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            Process.Start(new ProcessStartInfo(runtime, string.Join(" ", quoted)) { UseShellExecute = false })?.Dispose();
            return;
        }
        Application.EnableVisualStyles();
        Application.Run(new MFConnector.MainForm(args));
    }
}
