using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SolveRen;

/// <summary>弹屏对位：把模拟器弹出的仪表窗口铺满面板屏，并由看门狗保持在位。</summary>
public static class PopoutAligner
{
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    private const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    // 已对位的窗口及其目标位置，供看门狗复位
    private static readonly List<(IntPtr hwnd, Rectangle target)> Aligned = new();

    private static void Place(IntPtr h, Rectangle r) => SetWindowPos(h, IntPtr.Zero, r.X, r.Y, r.Width, r.Height, SWP_NOZORDER | SWP_NOACTIVATE);

    public static (bool ok, string message) Align(AppSettings settings)
    {
        var panels = Screen.AllScreens.Where(s => s.Bounds.Width == 2048 && s.Bounds.Height == 1536)
            .Select(s => s.Bounds).OrderBy(b => b.X).ToList();
        if (panels.Count == 0) return (false, "未找到 2048×1536 面板屏，请确认面板屏已连接并设为扩展显示。");

        var sim = Simulators.Find(settings.Simulator);
        var procs = Process.GetProcessesByName(sim.process);
        if (procs.Length == 0) return (false, $"{sim.display} 未运行，请先启动模拟器。");
        var pids = new HashSet<uint>(procs.Select(p => (uint)p.Id));
        var mains = new HashSet<IntPtr>(procs.Select(p => p.MainWindowHandle));
        foreach (var p in procs) p.Dispose();

        // 弹出窗口 = 模拟器进程的可见顶层窗口（≥100×100，且不是主窗口）
        var popouts = new List<IntPtr>();
        EnumWindows((h, _) =>
        {
            if (GetWindowThreadProcessId(h, out var pid) != 0 && pids.Contains(pid) && !mains.Contains(h) && IsWindowVisible(h)
                && GetWindowRect(h, out var r) && r.Right - r.Left >= 100 && r.Bottom - r.Top >= 100)
                popouts.Add(h);
            return true;
        }, IntPtr.Zero);
        if (popouts.Count == 0) return (false, $"未找到 {sim.display} 的弹出窗口，请先在模拟器里把 PFD/MFD 弹出为独立窗口。");

        Aligned.Clear();
        for (var i = 0; i < popouts.Count && i < panels.Count; i++)
        {
            Place(popouts[i], panels[i]);
            Aligned.Add((popouts[i], panels[i]));
        }
        return (true, $"已对位 {Aligned.Count} 个弹出窗口到面板屏。");
    }

    /// <summary>看门狗：被挪走的窗口放回原位，已关闭的窗口不再跟踪。从不抛异常。</summary>
    public static void Watchdog()
    {
        try
        {
            Aligned.RemoveAll(a => !GetWindowRect(a.hwnd, out _));
            foreach (var (h, t) in Aligned)
                if (GetWindowRect(h, out var r) && Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) != t) Place(h, t);
        }
        catch { }
    }
}
