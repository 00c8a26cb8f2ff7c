/*
 * Builds the startup health report: each check inspects one dependency and returns a HealthResult
 * of display name, status and message. HealthCheckRunner runs a fixed list of checks in order and
 * turns any exception into an Unknown result, so one failing probe does not hide the rest.
 * Simulators holds the table of supported simulators with their process names and the running and
 * installed probes that SimulatorsCheck uses. Several checks share
 * MobiflightService.ResolveExecutable and MobiFlightBundle to locate the MobiFlight executable,
 * serial modules and WASM module state.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace SolveRen;

/// <summary>健康检查结果：纯数据。</summary>
public sealed record HealthResult(string Name, HealthStatus Status, string Detail);

/// <summary>配置文件是否就绪。</summary>
public sealed class ConfigFileCheck : IHealthCheck
{
    /// <summary>
    /// A blank path means no config has been provided yet (Warn), while a set path whose file is
    /// gone is a Fail.
    /// </summary>
    public HealthResult Run(AppSettings settings)
    {
        var path = settings.CurrentConfigPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return new HealthResult("配置文件", HealthStatus.Warn, "尚未下发 · 打开后自动准备");
        }
        if (!File.Exists(path))
        {
            return new HealthResult("配置文件", HealthStatus.Fail, "文件不存在 · 请在设置中重新选择");
        }
        return new HealthResult("配置文件", HealthStatus.Ok, $"{settings.RoleDisplayName} 配置已就绪");
    }
}

/// <summary>面板屏：2048×1536 是否识别。</summary>
public sealed class PanelScreenCheck : IHealthCheck
{
    /// <summary>
    /// Asks PanelBrightness first; if that returns false or throws, falls back to scanning every
    /// screen for exact 2048×1536 bounds.
    /// </summary>
    public HealthResult Run(AppSettings settings)
    {
        try
        {
            if (PanelBrightness.HasPanelDisplay())
            {
                return new HealthResult("面板屏", HealthStatus.Ok, "已识别 · 2048×1536");
            }
        }
        catch { /* 兜底用 Screen.AllScreens */ }

        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            if (screen.Bounds.Width == 2048 && screen.Bounds.Height == 1536)
            {
                return new HealthResult("面板屏", HealthStatus.Ok, "已识别 · 2048×1536");
            }
        }
        return new HealthResult("面板屏", HealthStatus.Warn, "未检测到 2048×1536 屏");
    }
}

/// <summary>
/// 模拟器探测：运行中 / 已安装 / 未发现。
/// </summary>
public static class Simulators
{
    /// <summary>key = settings.Simulator，Display = 页面文案，Process = 进程名。</summary>
    public static readonly (string key, string display, string process)[] Known =
    [
        ("msfs2020", "MSFS 2020", "FlightSimulator"),
        ("msfs2024", "MSFS 2024", "FlightSimulator2024"),
        ("xplane12", "X-Plane 12", "X-Plane"),
        ("p3d", "Prepar3D", "Prepar3D"),
    ];

    /// <summary>
    /// Unknown or null keys fall back to the first entry, so a bad setting is reported as MSFS
    /// 2020.
    /// </summary>
    public static (string key, string display, string process) Find(string key)
    {
        foreach (var entry in Known)
        {
            if (entry.key == key) return entry;
        }
        return Known[0];  // 默认 MSFS 2020
    }

    /// <summary>
    /// Looks up by process name; any exception while enumerating processes counts as not running.
    /// </summary>
    public static bool IsRunning((string key, string display, string process) entry)
    {
        try
        {
            return Process.GetProcessesByName(entry.process).Length > 0;
        }
        catch { return false; }
    }

    /// <summary>运行中，或未运行但安装存在。</summary>
    public static bool IsDiscovered((string key, string display, string process) entry)
    {
        // A running simulator short-circuits the install probes below.
        if (IsRunning(entry)) return true;
        try
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            switch (entry.key)
            {
                case "msfs2020":
                    // Checks the classic install location under roaming AppData and the Store
                    // package cache under local AppData; either file is enough.
                    return File.Exists(Path.Combine(appData, "Microsoft Flight Simulator", "UserCfg.opt")) ||
                           File.Exists(Path.Combine(local, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache", "UserCfg.opt"));
                case "msfs2024":
                    return File.Exists(Path.Combine(appData, "Microsoft Flight Simulator 2024", "UserCfg.opt")) ||
                           File.Exists(Path.Combine(local, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache", "UserCfg.opt"));
                case "xplane12":
                    // X-Plane 12 is recognised only by its installer marker file in local AppData.
                    return File.Exists(Path.Combine(local, "x-plane_install_12.txt"));
                case "p3d":
                    // Prepar3D counts as installed when any subkey under this HKLM key starts with
                    // "Prepar3D", case-insensitively; a missing key means false.
                    using (var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lockheed Martin"))
                    {
                        if (root is null) return false;
                        foreach (var name in root.GetSubKeyNames())
                        {
                            if (name.StartsWith("Prepar3D", StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                default:
                    return false;
            }
        }
        catch { return false; }
    }

    /// <summary>任一已知模拟器在运行。</summary>
    public static bool AnyRunning()
    {
        // Scans every entry in Known, not just the configured simulator.
        foreach (var entry in Known)
        {
            if (IsRunning(entry)) return true;
        }
        return false;
    }
}

/// <summary>模拟器探测：运行态 + 安装探测。</summary>
public sealed class SimulatorsCheck : IHealthCheck
{
    public HealthResult Run(AppSettings settings)
    {
        // Running wins over installed; a simulator that is neither gives Warn,
        // installed-but-stopped gives Ok.
        var entry = Simulators.Find(settings.Simulator);
        if (Simulators.IsRunning(entry))
        {
            return new HealthResult(entry.display, HealthStatus.Ok, "已发现 · 运行中");
        }
        if (!Simulators.IsDiscovered(entry))
        {
            return new HealthResult(entry.display, HealthStatus.Warn, "未发现 · 请在设置中确认飞行程序");
        }
        return new HealthResult(entry.display, HealthStatus.Ok, "已发现");
    }
}

/// <summary>
/// 主控设备：MobiFlight 运行中即视为就绪（它正握着串口），
/// 否则枚举串口并探测模块。
/// </summary>
public sealed class MasterControlCheck : IHealthCheck
{
    /// <summary>
    /// Order matters: a running MobiFlight is taken as ready without probing ports, then no ports
    /// is a Fail, then no answering modules or no MobiFlight executable are Warns.
    /// </summary>
    public HealthResult Run(AppSettings settings)
    {
        var mobiExe = MobiflightService.ResolveExecutable(settings);
        if (mobiExe is not null && MobiflightService.IsRunning(mobiExe))
        {
            return new HealthResult("主控", HealthStatus.Ok, "已连接 · 已就绪（软件运行中）");
        }

        var ports = EnumerateSerialPorts();
        if (ports.Count == 0)
        {
            return new HealthResult("主控", HealthStatus.Fail, "未连接 · 请检查 USB 线与集线器");
        }

        // Probing is reached only when at least one COM port exists.
        var modules = MobiFlightBundle.DetectModules();
        if (modules.Count == 0)
        {
            return new HealthResult("主控", HealthStatus.Warn, $"未认到模块 · {ports.Count} 个串口无应答（查面板通电/固件）");
        }
        if (mobiExe is null)
        {
            return new HealthResult("主控", HealthStatus.Warn, $"已连接 {modules.Count} 块 · 未找到 MobiFlight");
        }
        return new HealthResult("主控", HealthStatus.Ok, $"已连接 {modules.Count} 块模块 · 已就绪");
    }

    /// <summary>注册表 HKLM\HARDWARE\DEVICEMAP\SERIALCOMM 的值列表。</summary>
    private static List<string> EnumerateSerialPorts()
    {
        var ports = new List<string>();
        try
        {
            // Lists the port names registered under SERIALCOMM, keeping string values that start
            // with "COM"; a missing key or any error leaves the list empty.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key is not null)
            {
                foreach (var name in key.GetValueNames())
                {
                    if (key.GetValue(name) is string port && port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                    {
                        ports.Add(port);
                    }
                }
            }
        }
        catch { /* 无串口设备 */ }
        // This is a plain string sort, so "COM10" comes before "COM3".
        ports.Sort();
        return ports;
    }
}

/// <summary>MobiFlight 程序是否就位。</summary>
public sealed class MobiFlightCheck : IHealthCheck
{
    public HealthResult Run(AppSettings settings)
    {
        // Paths are compared as full paths, case-insensitively, first against the co-located copy
        // and then the bundled copy; anything else is treated as a local install.
        var exe = MobiflightService.ResolveExecutable(settings);
        if (exe is null)
        {
            return new HealthResult("MobiFlight", HealthStatus.Fail,
                "未找到 · 便携包可能不完整，请重新下载并完整解压");
        }

        var full = Path.GetFullPath(exe);
        if (string.Equals(full, Path.GetFullPath(MobiFlightBundle.CoLocatedExe), StringComparison.OrdinalIgnoreCase))
        {
            return new HealthResult("MobiFlight", HealthStatus.Ok, $"已随包就位 · v{MobiFlightBundle.BundledVersion}");
        }
        if (string.Equals(full, Path.GetFullPath(MobiFlightBundle.BundledExe), StringComparison.OrdinalIgnoreCase))
        {
            return new HealthResult("MobiFlight", HealthStatus.Ok, $"捆绑版已部署 · v{MobiFlightBundle.BundledVersion}");
        }
        return new HealthResult("MobiFlight", HealthStatus.Ok, "已发现本机安装 · 开始飞行直接使用");
    }
}

/// <summary>
/// Passes the directory of the resolved MobiFlight executable to VcRuntime.IsPresent, or null when
/// none resolves or resolution throws; on failure the message depends on whether an installer can
/// be found.
/// </summary>
public sealed class VcRuntimeCheck : IHealthCheck
{
    public HealthResult Run(AppSettings settings)
    {
        string? dir = null;
        try
        {
            var exe = MobiflightService.ResolveExecutable(settings);
            if (exe is not null) dir = Path.GetDirectoryName(Path.GetFullPath(exe));
        }
        catch { /* ignore */ }

        if (VcRuntime.IsPresent(dir))
        {
            return new HealthResult("运行库", HealthStatus.Ok, "VC++ 2005 运行库已就绪");
        }
        return new HealthResult("运行库", HealthStatus.Fail,
            VcRuntime.FindInstaller() is not null
                ? "缺少 VC++ 2005 运行库 · 自动准备时补装"
                : "缺少 VC++ 2005 运行库 · 请重新下载完整便携包");
    }
}

/// <summary>
/// WASM 事件模块探测：优先读上次评估结果，没有则评估一次。
/// </summary>
public sealed class WasmModuleCheck : IHealthCheck
{
    public HealthResult Run(AppSettings settings)
    {
        // Reuses the last evaluation when one exists and otherwise evaluates once; an empty list
        // means no MSFS was found, and Failed outranks NeedsInstall.
        var results = MobiFlightBundle.LastWasmResults
            ?? MobiFlightBundle.EvaluateWasmModules(settings, false);
        if (results.Count == 0)
        {
            return new HealthResult("事件模块", HealthStatus.Warn, "未发现 MSFS · 跳过");
        }
        if (results.Any(r => r.Status == MobiFlightBundle.WasmSimStatus.Failed))
        {
            return new HealthResult("事件模块", HealthStatus.Fail, "自动安装失败 · 请联系售后");
        }
        if (results.Any(r => r.Status == MobiFlightBundle.WasmSimStatus.NeedsInstall))
        {
            return new HealthResult("事件模块", HealthStatus.Warn, "尚未安装 · 准备时自动安装");
        }
        return new HealthResult("事件模块", HealthStatus.Ok, "已就绪");
    }
}

/// <summary>
/// 健康检查调度：依次运行各项检查；
/// 单项异常不拖垮其余项（每项 try/catch，异常转 Unknown 态）。
/// </summary>
public static class HealthCheckRunner
{
    /// <summary>
    /// Array order is the order of the report; the instances are static and reused on every run.
    /// </summary>
    private static readonly IHealthCheck[] Checks =
    [
        new MasterControlCheck(),
        new MobiFlightCheck(),
        new VcRuntimeCheck(),
        new ConfigFileCheck(),
        new PanelScreenCheck(),
        new SimulatorsCheck(),
        new WasmModuleCheck(),
    ];

    public static IReadOnlyList<HealthResult> RunAll(AppSettings settings)
    {
        var results = new List<HealthResult>();
        foreach (var check in Checks)
        {
            try
            {
                results.Add(check.Run(settings));
            }
            catch (Exception ex)
            {
                // On an exception the entry is named by the check's class name, not its display
                // name.
                results.Add(new HealthResult(check.GetType().Name, HealthStatus.Unknown, "检查异常：" + ex.Message));
            }
        }
        return results;
    }
}
