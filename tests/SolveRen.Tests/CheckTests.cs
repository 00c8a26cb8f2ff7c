/*
 * Runs the health checks, the MobiFlight locator and deployer, and the start and pop-out refusals
 * against real files laid out in temporary folders and in the app's fixed install and co-located
 * folders. Stash moves a fixed location aside for one test and restores it on Dispose, so a test
 * can write where the code looks without losing what was there. Every result is compared on both
 * status and detail text through Is, so a reworded message fails a test just as a wrong status
 * does.
 */
using System.Diagnostics;
using static SolveRen.MobiFlightBundle.WasmSimStatus;

namespace SolveRen.Tests;

/// <summary>体检各项、MobiFlight 查找与部署规则、启动与弹屏对位的拒绝。</summary>
public class CheckTests
{
    /// <summary>把文件或目录暂时挪开（不存在也行，可当临时目录用）；Dispose 时删掉测试留下的，放回原物。</summary>
    private sealed class Stash : IDisposable
    {
        public readonly string Path;
        public Stash(string path) { Path = path; Move(path, path + ".stash"); }
        public void Dispose()
        {
            // Whatever the test left is removed first, because moving the stashed original back
            // would fail on an occupied target; File.Delete does nothing when the path is empty.
            if (Directory.Exists(Path)) Directory.Delete(Path, true); else File.Delete(Path);
            Move(Path + ".stash", Path);
        }
        private static void Move(string a, string b) { if (Directory.Exists(a)) Directory.Move(a, b); else if (File.Exists(a)) File.Move(a, b); }
    }

    /// <summary>
    /// The GUID in N form gives a name that no earlier run used, so the Stash constructor moves
    /// nothing and Dispose just deletes the folder.
    /// </summary>
    private static Stash Temp() => new(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "solveren-" + Guid.NewGuid().ToString("N")));

    /// <summary>目录里放一个（空的）MFConnector.exe，返回其路径。</summary>
    private static string FakeMf(string dir)
    {
        // Creating the folder lets FakeMf take a Temp path that does not exist yet; the tests
        // below count this empty file as a found executable or config.
        Directory.CreateDirectory(dir);
        var exe = System.IO.Path.Combine(dir, "MFConnector.exe");
        File.WriteAllText(exe, "");
        return exe;
    }

    private static void Is(HealthResult r, HealthStatus status, string detail) { Assert.Equal(status, r.Status); Assert.Equal(detail, r.Detail); }

    [Fact]
    public void Config_check_warns_when_unset_fails_when_missing_and_names_the_role_when_present()
    {
        using var tmp = Temp();
        var file = FakeMf(tmp.Path);
        var check = new ConfigFileCheck();
        // Only the chosen role's path counts: an MFD role with just a PFD path is a warning. The
        // default role, which the last line shows is PFD, fails on a missing file.
        Is(check.Run(new AppSettings { Role = PanelRole.Mfd, PfdConfigPath = file }), HealthStatus.Warn, "尚未下发 · 打开后自动准备");
        Is(check.Run(new AppSettings { PfdConfigPath = file + ".gone" }), HealthStatus.Fail, "文件不存在 · 请在设置中重新选择");
        Is(check.Run(new AppSettings { Role = PanelRole.Mfd, MfdConfigPath = file }), HealthStatus.Ok, "MFD 配置已就绪");
        Is(check.Run(new AppSettings { PfdConfigPath = file }), HealthStatus.Ok, "PFD 配置已就绪");
    }

    [Fact]
    public void MobiFlight_is_resolved_user_path_then_co_located_then_bundled_copy_of_this_version()
    {
        using var install = new Stash(MobiFlightBundle.InstallDir);
        var bundled = FakeMf(install.Path);
        // Even with the trailing newline, the expected detail is still v11.3.1.
        File.WriteAllText(System.IO.Path.Combine(install.Path, "bundle-version.txt"), "11.3.1\n");
        using var tmp = Temp();
        var user = FakeMf(tmp.Path);
        var check = new MobiFlightCheck();

        var none = new AppSettings();
        // With no user path set, the co-located MobiFlight wins over the install folder, which now
        // holds the bundled copy.
        Assert.Equal(MobiFlightBundle.CoLocatedExe, MobiflightService.ResolveExecutable(none));
        Is(check.Run(none), HealthStatus.Ok, "已随包就位 · v11.3.1");
        foreach (var p in new[] { tmp.Path, user })
        {
            var s = new AppSettings { MobiflightPath = p };
            Assert.Equal(user, MobiflightService.ResolveExecutable(s));
            Is(check.Run(s), HealthStatus.Ok, "已发现本机安装 · 开始飞行直接使用");
        }
        Assert.Equal(MobiFlightBundle.CoLocatedExe, MobiflightService.ResolveExecutable(new AppSettings { MobiflightPath = user + ".gone" }));

        using (new Stash(MobiFlightBundle.CoLocatedDir))
        {
            Assert.Equal(bundled, MobiflightService.ResolveExecutable(none));
            Is(check.Run(none), HealthStatus.Ok, "捆绑版已部署 · v11.3.1");
            // Once the version file names another version, the installed copy is ignored and
            // nothing resolves, which the check reports as an incomplete package.
            File.WriteAllText(System.IO.Path.Combine(install.Path, "bundle-version.txt"), "11.2.0");
            Assert.Null(MobiflightService.ResolveExecutable(none));
            Is(check.Run(none), HealthStatus.Fail, "未找到 · 便携包可能不完整，请重新下载并完整解压");
        }
    }

    [Fact]
    public void Vc_runtime_check_finds_winsxs_or_local_dll_and_says_whether_an_installer_is_there()
    {
        var sxs = System.IO.Path.Combine(Environment.GetEnvironmentVariable("WINDIR")!, "WinSxS");
        using var store = new Stash(sxs);
        using var inst1 = new Stash(System.IO.Path.Combine(MobiFlightBundle.CoLocatedDir, "vcredist_x86.exe"));
        using var inst2 = new Stash(System.IO.Path.Combine(AppContext.BaseDirectory, "vcredist_x86.exe"));
        using var tmp = Temp();
        var s = new AppSettings { MobiflightPath = FakeMf(tmp.Path) };
        var check = new VcRuntimeCheck();

        // A vc90 assembly alone is not enough; the check wants the vc80 one added two steps later.
        // Its detail changes as soon as an installer sits in the co-located folder.
        Directory.CreateDirectory(System.IO.Path.Combine(sxs, "x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.30729.6161_none_50934f2ebcb7eb57"));
        Is(check.Run(s), HealthStatus.Fail, "缺少 VC++ 2005 运行库 · 请重新下载完整便携包");
        File.Copy(System.IO.Path.Combine(TestHost.RepoRoot, "stubs/MobiFlight/out/vcredist/vcredist_x86.exe"), inst1.Path);
        Is(check.Run(s), HealthStatus.Fail, "缺少 VC++ 2005 运行库 · 自动准备时补装");
        var crt = Directory.CreateDirectory(System.IO.Path.Combine(sxs, "x86_microsoft.vc80.crt_1fc8b3b9a1e18e3b_8.0.50727.6195_none_d09154e044272b9a"));
        Is(check.Run(s), HealthStatus.Ok, "VC++ 2005 运行库已就绪");
        crt.Delete();
        // With the vc80 assembly removed again, an msvcr80.dll beside the configured MobiFlight
        // also satisfies the check.
        File.WriteAllText(System.IO.Path.Combine(tmp.Path, "msvcr80.dll"), "");
        Is(check.Run(s), HealthStatus.Ok, "VC++ 2005 运行库已就绪");
    }

    [Fact]
    public void Event_module_is_skipped_without_msfs_then_needs_install_installed_current_updated_or_failed()
    {
        var last = typeof(MobiFlightBundle).GetProperty(nameof(MobiFlightBundle.LastWasmResults))!;
        // LastWasmResults is process-wide static state; it is cleared for this test and the saved
        // value goes back in finally, so other tests see it unchanged.
        var saved = last.GetValue(null);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Moving the MSFS settings folder aside makes MSFS 2020 look absent, which the first two
        // assertions rely on.
        using var cfg = new Stash(System.IO.Path.Combine(appData, "Microsoft Flight Simulator"));
        using var tmp = Temp();
        try
        {
            last.SetValue(null, null);
            var s = new AppSettings();
            var check = new WasmModuleCheck();
            Assert.Empty(MobiFlightBundle.EvaluateWasmModules(s, false));
            Is(check.Run(s), HealthStatus.Warn, "未发现 MSFS · 跳过");

            var community = Directory.CreateDirectory(System.IO.Path.Combine(tmp.Path, "Packages", "Community")).FullName;
            Directory.CreateDirectory(cfg.Path);
            File.WriteAllText(System.IO.Path.Combine(cfg.Path, "UserCfg.opt"), $"Version 1\nInstalledPackagesPath \"{System.IO.Path.Combine(tmp.Path, "Packages")}\"\n");
            Statuses(NeedsInstall, MobiFlightBundle.EvaluateWasmModules(s, false), community);
            Is(check.Run(s), HealthStatus.Warn, "尚未安装 · 准备时自动安装");

            var modules = System.IO.Path.Combine(community, "mobiflight-event-module", "modules");
            var wasm = System.IO.Path.Combine(modules, "MobiFlightWasmModule.wasm");
            var bundled = System.IO.Path.Combine(MobiFlightBundle.CoLocatedDir, "MSFS2020-module", "mobiflight-event-module", "modules", "MobiFlightWasmModule.wasm");
            Statuses(InstalledNow, MobiFlightBundle.DeployWasmModules(s), community);
            Assert.Equal(File.ReadAllBytes(bundled), File.ReadAllBytes(wasm));
            Statuses(Current, MobiFlightBundle.EvaluateWasmModules(s, false), community);
            Is(check.Run(s), HealthStatus.Ok, "已就绪");

            // A stale module body and a file under the old StandaloneModule name turn the next
            // deploy into an update that rewrites the first and deletes the second.
            File.WriteAllText(wasm, "old build");
            File.WriteAllText(System.IO.Path.Combine(modules, "StandaloneModule.wasm"), "old name");
            Statuses(UpdatedNow, MobiFlightBundle.DeployWasmModules(s), community);
            Assert.Equal(File.ReadAllBytes(bundled), File.ReadAllBytes(wasm));
            Assert.False(File.Exists(System.IO.Path.Combine(modules, "StandaloneModule.wasm")));

            // This MobiFlight is a fresh folder with no MSFS2020-module beside it, so the deploy
            // has nothing to copy and reports Failed, which the check then shows.
            var noModule = new AppSettings { MobiflightPath = FakeMf(System.IO.Path.Combine(tmp.Path, "mf")) };
            Statuses(Failed, MobiFlightBundle.DeployWasmModules(noModule), community);
            Is(check.Run(noModule), HealthStatus.Fail, "自动安装失败 · 请联系售后");
        }
        finally { last.SetValue(null, saved); }
    }

    private static void Statuses(MobiFlightBundle.WasmSimStatus status, List<MobiFlightBundle.WasmSimResult> results, string community)
    {
        // Exactly one sim is expected; its name, status and Community path are compared as one
        // tuple, so a failure shows all three.
        var r = Assert.Single(results);
        Assert.Equal(("MSFS 2020", status, community), (r.Sim, r.Status, r.Community));
    }

    [Fact]
    public void MobiFlight_user_config_is_seeded_once_and_quiet_settings_saved_only_on_change()
    {
        var path = MobiFlightBundle.ComputeSettingsConfigPath(MobiFlightBundle.CoLocatedExe)!;
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), path);
        using var _ = new Stash(path);
        var s = new AppSettings();
        string Value(string name) => System.Xml.Linq.XDocument.Load(path).Descendants("setting").Single(e => (string)e.Attribute("name") == name).Element("value")!.Value;

        // Seeding writes a new file with Started set to 1. The ensure step right after changes
        // nothing, so the seeded file already holds the quiet values, and a second seed is
        // refused.
        Assert.True(MobiFlightBundle.SeedFirstRunSettings(s));
        Assert.Equal("1", Value("Started"));
        Assert.False(MobiFlightBundle.EnsureQuietEngineSettings(s));
        Assert.False(MobiFlightBundle.SeedFirstRunSettings(s));

        var mine = """
            <?xml version="1.0" encoding="utf-8"?>
            <configuration><userSettings><MobiFlight.Properties.Settings>
            <setting name="Started" serializeAs="String"><value>42</value></setting>
            <setting name="HubHopAutoCheck" serializeAs="String"><value>True</value></setting>
            <setting name="ProSimAutoConnectEnabled" serializeAs="String"><value>False</value></setting>
            </MobiFlight.Properties.Settings></userSettings></configuration>
            """;
        // A file the user already has, even one without the quiet keys, is left byte for byte.
        File.WriteAllText(path, mine);
        Assert.False(MobiFlightBundle.SeedFirstRunSettings(s));
        Assert.Equal(mine, File.ReadAllText(path));

        // Ensure keeps Started at 42, turns HubHopAutoCheck off, adds the missing
        // FwAutoUpdateCheck and returns true because it wrote.
        Assert.True(MobiFlightBundle.EnsureQuietEngineSettings(s));
        Assert.Equal(new[] { "42", "False", "False", "False" },
            new[] { "Started", "HubHopAutoCheck", "ProSimAutoConnectEnabled", "FwAutoUpdateCheck" }.Select(Value));
        var saved = File.ReadAllText(path);
        var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Back-dating the write time shows that an unchanged run does not rewrite the file at all,
        // not merely that it writes the same text.
        File.SetLastWriteTimeUtc(path, stamp);
        Assert.False(MobiFlightBundle.EnsureQuietEngineSettings(s));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(path));
        Assert.Equal(saved, File.ReadAllText(path));
        File.WriteAllText(path, mine.Replace("True", "False"));   // 只缺一项也要补上并保存
        Assert.True(MobiFlightBundle.EnsureQuietEngineSettings(s));
        Assert.Equal("False", Value("FwAutoUpdateCheck"));
    }

    [Fact]
    public void MobiFlight_start_refuses_without_executable_or_the_roles_config()
    {
        using var tmp = Temp();
        var cfg = FakeMf(tmp.Path);
        // These two calls can still find the co-located MobiFlight, so they isolate the refusal
        // for the role's config: first MFD with only a PFD path, then a missing PFD path despite a
        // valid MFD one.
        Assert.Equal((false, "MFD 配置文件未设置或不存在 · 请在「设置」中重新选择"),
            MobiflightService.Start(new AppSettings { Role = PanelRole.Mfd, PfdConfigPath = cfg }));
        Assert.Equal((false, "PFD 配置文件未设置或不存在 · 请在「设置」中重新选择"),
            MobiflightService.Start(new AppSettings { PfdConfigPath = cfg + ".gone", MfdConfigPath = cfg }));
        // With both MobiFlight locations moved aside, a valid PFD config leaves only the
        // missing-executable refusal.
        using var install = new Stash(MobiFlightBundle.InstallDir);
        using var mf = new Stash(MobiFlightBundle.CoLocatedDir);
        Assert.Equal((false, "未找到 MobiFlight · 便携包可能不完整，请重新下载并完整解压"),
            MobiflightService.Start(new AppSettings { PfdConfigPath = cfg }));
    }

    // 测试屏本身就是 2048×1536，「没有面板屏」那条拒绝够不着（除非伪造 Screen），不测。
    [Fact]
    public Task Popout_align_refuses_when_simulator_is_not_running_or_has_no_popout() => TestHost.Ui(async () =>
    {
        Assert.Equal((false, "MSFS 2020 未运行，请先启动模拟器。"), PopoutAligner.Align(new AppSettings()));
        using var tmp = Temp();
        Directory.CreateDirectory(tmp.Path);
        var fake = System.IO.Path.Combine(tmp.Path, "Prepar3D");   // 无窗口的进程，名字同 Prepar3D
        // A copy of sleep named Prepar3D gives a windowless process of that name. chmod makes the
        // copy runnable, and 60 seconds keeps it alive past the assertion, with the kill in
        // finally.
        File.Copy("/bin/sleep", fake);
        Process.Start("chmod", $"+x \"{fake}\"")!.WaitForExit();
        using var p = Process.Start(fake, "60")!;
        try
        {
            // Align is called only once the process list shows the copy, so the refusal tested is
            // the missing pop-out, not a missing simulator.
            await TestHost.Until(() => Process.GetProcessesByName("Prepar3D").Length > 0, "Prepar3D 进程");
            Assert.Equal((false, "未找到 Prepar3D 的弹出窗口，请先在模拟器里把 PFD/MFD 弹出为独立窗口。"),
                PopoutAligner.Align(new AppSettings { Simulator = "p3d" }));
        }
        finally { p.Kill(); p.WaitForExit(); }
    });
}
