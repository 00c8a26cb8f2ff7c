// Stand-in for the VC++ 2005 runtime installer (vcredist_x86.exe, usually run with /q): puts a placeholder
// msvcr80.dll into the side-by-side store %WINDIR%\WinSxS\x86_microsoft.vc80.crt_…\ and exits 0.
using System;
using System.IO;

static class Program
{
    static int Main()
    {
        var win = Environment.GetEnvironmentVariable("WINDIR");
        if (string.IsNullOrEmpty(win)) { Console.Error.WriteLine("WINDIR 未设置"); return 1; }
        var dir = Path.Combine(win, "WinSxS", "x86_microsoft.vc80.crt_1fc8b3b9a1e18e3b_8.0.50727.6195_none_d09154e044272b9a");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "msvcr80.dll"), new byte[0]);
        return 0;
    }
}
