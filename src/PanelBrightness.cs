using System.Runtime.InteropServices;

namespace SolveRen;

/// <summary>面板屏（2048×1536）亮度：经 DDC/CI（dxva2）读写。</summary>
public static class PanelBrightness
{
    public sealed record Panel(int CurrentPercent);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PHYSICAL_MONITOR
    {
        public IntPtr hPhysicalMonitor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szPhysicalMonitorDescription;
    }

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);
    [DllImport("dxva2.dll")] private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, out uint count);
    [DllImport("dxva2.dll")] private static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint count, [Out] PHYSICAL_MONITOR[] monitors);
    [DllImport("dxva2.dll")] private static extern bool GetMonitorBrightness(IntPtr hMonitor, out uint min, out uint cur, out uint max);
    [DllImport("dxva2.dll")] private static extern bool SetMonitorBrightness(IntPtr hMonitor, uint value);
    [DllImport("dxva2.dll")] private static extern bool DestroyPhysicalMonitors(uint count, PHYSICAL_MONITOR[] monitors);

    // 对每块面板屏上能读出亮度的物理显示器调用 act(句柄, min, cur, max)，返回成功个数
    private static int ForEach(Func<IntPtr, uint, uint, uint, bool> act)
    {
        var n = 0;
        foreach (var s in Screen.AllScreens)
        {
            if (s.Bounds.Width != 2048 || s.Bounds.Height != 1536) continue;
            try
            {
                var c = s.Bounds.Location + new Size(s.Bounds.Width / 2, s.Bounds.Height / 2);
                var hMon = MonitorFromPoint(new POINT { X = c.X, Y = c.Y }, MONITOR_DEFAULTTONEAREST);
                if (!GetNumberOfPhysicalMonitorsFromHMONITOR(hMon, out var count) || count == 0) continue;
                var mons = new PHYSICAL_MONITOR[count];
                if (!GetPhysicalMonitorsFromHMONITOR(hMon, count, mons)) continue;
                try
                {
                    foreach (var m in mons)
                        if (GetMonitorBrightness(m.hPhysicalMonitor, out var min, out var cur, out var max) && max > min
                            && act(m.hPhysicalMonitor, min, cur, max)) n++;
                }
                finally { DestroyPhysicalMonitors(count, mons); }
            }
            catch { /* 该屏不支持 DDC/CI：跳过 */ }
        }
        return n;
    }

    public static IReadOnlyList<Panel> GetPanels()
    {
        var list = new List<Panel>();
        ForEach((_, min, cur, max) => { list.Add(new Panel((int)Math.Round(((double)cur - min) * 100 / (max - min)))); return true; });
        return list;
    }

    /// <summary>把所有面板屏设为 percent（0–100），返回成功的块数。</summary>
    public static int SetPanelsBrightness(int percent) =>
        ForEach((h, min, _, max) => SetMonitorBrightness(h, (uint)Math.Round(min + (max - min) * Math.Clamp(percent, 0, 100) / 100.0)));

    public static bool HasPanelDisplay() => GetPanels().Count > 0;
}
