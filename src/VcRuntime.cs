using System.Diagnostics;

namespace SolveRen;

/// <summary>VC++ 2005 运行库（msvcr80）：检测与静默补装。</summary>
public static class VcRuntime
{
    /// <summary>MobiFlight 目录（或其 Microsoft.VC80.CRT 子目录）有 msvcr80.dll，或 WinSxS 里已装；目录为 null 只查 WinSxS。</summary>
    public static bool IsPresent(string? mobiflightDir)
    {
        if (mobiflightDir != null && (File.Exists(Path.Combine(mobiflightDir, "msvcr80.dll"))
            || File.Exists(Path.Combine(mobiflightDir, "Microsoft.VC80.CRT", "msvcr80.dll")))) return true;
        var win = Environment.GetEnvironmentVariable("WINDIR");
        if (string.IsNullOrEmpty(win)) win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        try
        {
            var sxs = Path.Combine(win, "WinSxS");
            return Directory.Exists(sxs) && Directory.EnumerateDirectories(sxs)
                .Any(d => Path.GetFileName(d).IndexOf("microsoft.vc80.crt", StringComparison.OrdinalIgnoreCase) >= 0);
        }
        catch { return false; }
    }

    /// <summary>随包 MobiFlight 目录或启动器旁的 vcredist_x86.exe。</summary>
    public static string? FindInstaller() =>
        new[] { MobiFlightBundle.CoLocatedDir, AppContext.BaseDirectory }
            .Select(d => Path.Combine(d, "vcredist_x86.exe")).FirstOrDefault(File.Exists);

    /// <summary>提权静默安装（/q）；退出码 0/3010 且装后检测到运行库为 true，拒绝提权或失败为 false。</summary>
    public static async Task<bool> InstallAsync(string installer)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(installer, "/q") { UseShellExecute = true, Verb = "runas" });
            if (p is null) return false;
            await Task.Run(p.WaitForExit);
            return p.ExitCode is 0 or 3010 && IsPresent(MobiFlightBundle.CoLocatedDir);
        }
        catch { return false; }
    }
}
