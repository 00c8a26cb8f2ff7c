using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SolveRen;

/// <summary>MobiFlight Connector：查找、启动、隐藏/显示主窗口。</summary>
public static class MobiflightService
{
    private const string ExeName = "MFConnector.exe";
    private static string _processName = "MFConnector";   // 最近一次解析到的进程名（不含扩展名）
    private static readonly List<IntPtr> Hidden = new();  // 被隐藏的窗口，供 ShowMainWindow 还原

    /// <summary>用户指定路径（文件或含 MFConnector.exe 的目录）→ 随包副本 → 已装捆绑版；都没有为 null。</summary>
    public static string? ResolveExecutable(AppSettings settings)
    {
        var p = settings.MobiflightPath;
        if (!string.IsNullOrWhiteSpace(p))
        {
            if (File.Exists(p)) return p;
            if (Directory.Exists(p) && File.Exists(Path.Combine(p, ExeName))) return Path.Combine(p, ExeName);
        }
        if (File.Exists(MobiFlightBundle.CoLocatedExe)) return MobiFlightBundle.CoLocatedExe;
        return MobiFlightBundle.IsBundledInstalled ? MobiFlightBundle.BundledExe : null;
    }

    public static bool IsRunning(string exe)
    {
        try { return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Length > 0; }
        catch { return false; }
    }

    /// <summary>以当前角色的配置和模拟器启动 MobiFlight。</summary>
    public static (bool Success, string Message) Start(AppSettings settings)
    {
        var exe = ResolveExecutable(settings);
        if (exe is null) return (false, "未找到 MobiFlight · 便携包可能不完整，请重新下载并完整解压");
        var config = settings.CurrentConfigPath;
        if (string.IsNullOrWhiteSpace(config) || !File.Exists(config))
            return (false, $"{settings.RoleDisplayName} 配置文件未设置或不存在 · 请在「设置」中重新选择");
        _processName = Path.GetFileNameWithoutExtension(exe);
        if (IsRunning(exe)) return (true, "MobiFlight 已在运行中");
        try
        {
            var full = Path.GetFullPath(exe);
            Process.Start(new ProcessStartInfo(full, $"/cfg \"{config}\" /autoRun --Simulator {settings.Simulator}")
            {
                WorkingDirectory = Path.GetDirectoryName(full), UseShellExecute = false,
            })?.Dispose();
            return (true, $"MobiFlight 已启动 · {settings.RoleDisplayName} · {Simulators.Find(settings.Simulator).display}");
        }
        catch (Exception ex) { return (false, "MobiFlight 启动失败：" + ex.Message); }
    }

    /// <summary>延时后隐藏 MobiFlight 可见的带标题顶层窗口。</summary>
    public static async Task HideMainWindowAsync(int delayMs)
    {
        await Task.Delay(delayMs);
        foreach (var h in Windows())
        {
            ShowWindow(h, SW_HIDE);
            if (!Hidden.Contains(h)) Hidden.Add(h);
        }
    }

    /// <summary>显示并前置之前隐藏的窗口（没有则取其当前窗口）；MobiFlight 未运行为 false。</summary>
    public static bool ShowMainWindow()
    {
        if (!IsRunning(_processName)) return false;
        var list = Hidden.Count > 0 ? Hidden.ToList() : Windows();
        Hidden.Clear();
        foreach (var h in list) ShowWindow(h, SW_SHOW);
        if (list.Count > 0) SetForegroundWindow(list[0]);
        return true;
    }

    /// <summary>随包 → 已装 → 常见安装目录，返回第一个存在的 MFConnector.exe。</summary>
    public static string? TryAutoDetect()
    {
        var usual = new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Where(d => d != "")
            .Select(d => Path.Combine(d, "MobiFlight", "MobiFlight Connector", ExeName));
        return new[] { MobiFlightBundle.CoLocatedExe, MobiFlightBundle.BundledExe }.Concat(usual).FirstOrDefault(File.Exists);
    }

    // MobiFlight 进程的可见、带标题顶层窗口
    private static List<IntPtr> Windows()
    {
        var pids = new HashSet<uint>(Process.GetProcessesByName(_processName).Select(p => (uint)p.Id));
        var found = new List<IntPtr>();
        var title = new StringBuilder(256);
        EnumWindowsProc cb = (h, _) =>
        {
            GetWindowThreadProcessId(h, out var pid);
            if (pids.Contains(pid) && IsWindowVisible(h) && GetWindowText(h, title, title.Capacity) > 0) found.Add(h);
            return true;
        };
        EnumWindows(cb, IntPtr.Zero);
        GC.KeepAlive(cb);
        return found;
    }

    private const int SW_HIDE = 0, SW_SHOW = 5;
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
}
