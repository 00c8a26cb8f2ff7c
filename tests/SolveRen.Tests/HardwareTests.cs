/*
 * Hardware integration tests for the launcher. Scripted helper processes play the MobiFlight
 * connector, the panel and the simulator, and the launcher is checked against them. The assertions
 * read the files those helpers leave behind: deployed project files, the MobiFlight user config,
 * the panel's serial log and a brightness value file. The process command line comes from /proc,
 * and windows are found through xdotool. Most tests open a MainForm with the idle showcase turned
 * off and wait for automatic preparation to report ready. The panel helper is stopped and started
 * with different board names, and one test restarts it with defaults so later tests see the usual
 * four modules.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace SolveRen.Tests;

/// <summary>面板与外部程序：自动准备、改绑、运行库、开始飞行、亮度、弹屏对位、按键自检、背光桥。</summary>
public class HardwareTests
{
    /// <summary>
    /// The status text MainForm shows once automatic preparation has finished. Prepared and the
    /// start-flight test both wait for it.
    /// </summary>
    private const string Ready = "已就绪 · 点「开始飞行」即可起飞";

    [Fact]
    public Task Auto_prepare_deploys_rebound_configs_seeds_mobiflight_and_installs_event_module() => TestHost.Ui(async () =>
    {
        // Deleting MobiFlight's user config, and the event module below, forces preparation to
        // recreate both rather than find them left over from an earlier run.
        var userCfg = MobiFlightBundle.ComputeSettingsConfigPath(MobiFlightBundle.CoLocatedExe)!;
        if (File.Exists(userCfg)) File.Delete(userCfg);
        var community = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "MSFS", "Packages", "Community");
        if (!Directory.Exists(community)) await Ctl("sim", "setup");
        var module = Path.Combine(community, "mobiflight-event-module");
        if (Directory.Exists(module)) Directory.Delete(module, true);
        var form = await Prepared(TestHost.FreshSettings());
        try
        {
            var dir = MobiFlightBundle.ConfigDir;
            var pfd = Serials(Path.Combine(dir, "XG1000_PFD.mfproj"));
            var mfd = Serials(Path.Combine(dir, "XG1000_MFD.mfproj"));
            // Every config item in each zone of both projects must carry that zone's serial. Only
            // the PFD zones are required to be non-empty, because Assert.All passes on an empty
            // list.
            for (var i = 0; i < 4; i++)
            {
                Assert.NotEmpty(pfd[i]);
                Assert.All(pfd[i].Concat(mfd[i]), x => Assert.Equal(Sn(i), x));
            }
            Assert.NotEmpty(mfd[0]);
            foreach (var z in new[] { "L1", "L2", "B1", "R1" }) Assert.True(File.Exists(Path.Combine(dir, $"XG1000_{z}.mfmc")), z);
            var saved = SettingsStore.Load();
            Assert.Equal(Path.Combine(dir, "XG1000_PFD.mfproj"), saved.PfdConfigPath);
            Assert.Equal(Path.Combine(dir, "XG1000_MFD.mfproj"), saved.MfdConfigPath);
            // Builds a lookup from the MobiFlight settings file: each setting's name attribute
            // maps to the text of its value element.
            var values = XDocument.Load(userCfg).Descendants("setting").ToDictionary(e => (string)e.Attribute("name")!, e => (string)e.Element("value")!);
            Assert.Equal("1", values["Started"]);
            foreach (var q in new[] { "HubHopAutoCheck", "ProSimAutoConnectEnabled", "FwAutoUpdateCheck" }) Assert.Equal("False", values[q]);
            Assert.True(File.Exists(Path.Combine(module, "modules", "MobiFlightWasmModule.wasm")));
            // The health row must show four modules connected and the green status dot.
            Assert.Equal((Theme.StatusOk, "已连接 4 块模块 · 已就绪"), Row(form, "主控"));
        }
        finally { TestHost.Exit(form); }
    });

    [Fact]
    public Task Configs_rebind_by_zone_name_and_custom_named_boards_by_deployed_serial() => TestHost.Ui(async () =>
    {
        var s = TestHost.FreshSettings();
        var pfd = Path.Combine(MobiFlightBundle.ConfigDir, "XG1000_PFD.mfproj");
        var mfd = Path.Combine(MobiFlightBundle.ConfigDir, "XG1000_MFD.mfproj");
        try
        {
            // The first deploy creates both project files, so the Replace calls below have text to
            // change.
            Assert.True((await MobiFlightBundle.EnsureDeployedAsync(s)).ok);
            // PFD 的 L2 页换成别的串口号：只能靠名字 Panel_L2 认回；MFD 的 L1 页换掉：自定义名 MyPanel 认不回
            Replace(pfd, Sn(1), "XG1000/ SN-0");
            Replace(mfd, Sn(0), "XG1000/ SN-0");
            await Ctl("panel", "stop");
            // The panel helper restarts with custom board names. The second deploy must then map
            // zones by those names instead of by the serials written earlier.
            await Ctl("panel", "start --name L1=MyPanel --name L2=Panel_L2");
            var (ok, message) = await MobiFlightBundle.EnsureDeployedAsync(s);
            Assert.True(ok, message);
            var p = Serials(pfd);
            for (var i = 0; i < 4; i++) Assert.All(p[i], x => Assert.Equal(Sn(i), x));
            // MFD zone 0 must end up with this exact serial string, which differs from Sn(0).
            Assert.All(Serials(mfd)[0], x => Assert.Equal("XG1000/ SN-E6614103E7000001", x));
        }
        finally
        {
            await Ctl("panel", "stop");
            // Restarting without names restores the default boards for the tests that follow.
            await Ctl("panel", "start");
        }
    });

    [Fact]
    public Task Missing_vc_runtime_is_installed_after_one_consent() => TestHost.Ui(async () =>
    {
        var installer = Path.Combine(MobiFlightBundle.CoLocatedDir, "vcredist_x86.exe");
        var sxs = Path.Combine(TestHost.RunDir("WINDIR", "windows"), "WinSxS");
        MainForm? form = null;
        try
        {
            // Removing the side-by-side store under the run's WINDIR makes the runtime check fail,
            // and copying the installer in lets preparation install it.
            if (Directory.Exists(sxs)) Directory.Delete(sxs, true);
            File.Copy(Path.Combine(TestHost.RepoRoot, "stubs/MobiFlight/out/vcredist/vcredist_x86.exe"), installer, true);
            using var answer = new TestHost.ModalAnswerer("OK");
            var s = TestHost.FreshSettings();
            s.ShowcaseIdleMinutes = 0;
            form = new MainForm(s);
            form.Show();
            Assert.Equal((Theme.StatusFail, "缺少 VC++ 2005 运行库 · 自动准备时补装"), Row(form, "运行库"));
            var status = TestHost.Field<Label>(form, "_lblStatus");
            await TestHost.Until(() => status.Text == "运行库补装完成 · 已就绪 · 点「开始飞行」即可起飞", "运行库补装", 30000);
            // Exactly one consent dialog may appear, and ModalAnswerer confirms it with OK.
            Assert.Equal(new[] { "补装运行库" }, answer.Titles);
            Assert.Equal((Theme.StatusOk, "VC++ 2005 运行库已就绪"), Row(form, "运行库"));
        }
        finally
        {
            if (form != null) TestHost.Exit(form);
            File.Delete(installer);
            // Cleanup removes the installer and the store again, so this test's install does not
            // leak into later runs.
            if (Directory.Exists(sxs)) Directory.Delete(sxs, true);
        }
    });

    [Fact]
    public Task Start_flight_runs_mobiflight_with_role_config_hides_launcher_and_tray_reopens_its_window() => TestHost.Ui(async () =>
    {
        var s = TestHost.FreshSettings();
        var form = await Prepared(s);
        var status = TestHost.Field<Label>(form, "_lblStatus");
        try
        {
            // 带空格的配置路径：参数须整体加引号
            var cfg = Path.Combine(MobiFlightBundle.ConfigDir, "我的 PFD.mfproj");
            // A copy at a path containing a space checks that the path reaches the connector as a
            // single argument.
            File.Copy(s.PfdConfigPath, cfg);
            s.PfdConfigPath = cfg;
            TestHost.Find<RoundedButton>(form, "开始飞行").PerformClick();
            Assert.False(form.Visible);
            Assert.Equal(("MobiFlight 已启动 · PFD · MSFS 2020", Theme.StatusOk), (status.Text, status.ForeColor));
            await TestHost.Until(() => MfWindowShown(), "MobiFlight 窗口出现");
            // /proc cmdline holds the process arguments separated by NUL characters. Everything up
            // to the connector's own path is skipped, and the rest must be exactly the role config
            // and simulator switches.
            var args = File.ReadAllText($"/proc/{Mf()[0].Id}/cmdline").TrimEnd('\0').Split('\0');
            Assert.Equal(new[] { "/cfg", cfg, "/autoRun", "--Simulator", "msfs2020" },
                args.SkipWhile(a => !a.EndsWith("MFConnector.exe")).Skip(1));
            // The connector window is expected to hide itself about 20 s after launch. The 30 s
            // wait leaves room for that.
            await TestHost.Until(() => !MfWindowShown(), "20 秒后隐藏 MobiFlight 窗口", 30000);
            TestHost.TrayItem(form, "打开 MobiFlight 界面").PerformClick();
            await TestHost.Until(MfWindowShown, "托盘重新打开 MobiFlight 窗口", 3000);
            foreach (var p in Mf()) p.Kill();
            await TestHost.Until(() => Mf().Length == 0, "MobiFlight 退出", 10000);
            // Once the connector process is gone, the status must return to ready within about 3
            // s.
            await TestHost.Until(() => status.Text == Ready, "MobiFlight 关闭后 3 秒内状态回到已就绪", 3500);
        }
        finally
        {
            // Cleanup kills any connector still running and ignores processes that have already
            // exited.
            foreach (var p in Mf()) try { p.Kill(); } catch { }
            TestHost.Exit(form);
        }
    });

    [Fact]
    public Task Brightness_slider_sets_panel_screen_and_saves_value() => TestHost.Ui(async () =>
    {
        var mon = Path.Combine(TestHost.RunDir("SOLVEREN_DXVA2_DIR", "dxva2"), "monitor1");
        // The helper's monitor file holds the screen brightness as plain text, so 42 is what the
        // launcher should read back.
        File.WriteAllText(mon, "42\n");
        var form = await Prepared(TestHost.FreshSettings());
        try
        {
            var bar = TestHost.Field<TrackBar>(form, "_brightnessBar");
            await TestHost.Until(() => TestHost.Field<Label>(form, "_lblBrightnessNote").Text == "已检测到面板屏", "检测面板屏");
            Assert.Equal((42, "42%"), (bar.Value, TestHost.Field<Label>(form, "_lblBrightnessVal").Text));
            bar.Value = 65;
            // Moving the slider does not write straight away: the file still holds 42. The new
            // value reaches the screen file and settings.json a little later.
            Assert.Equal("42", File.ReadAllText(mon).Trim());
            await TestHost.Until(() => File.ReadAllText(mon).Trim() == "65" && SettingsStore.Load().PanelBrightness == 65, "亮度写入屏与设置", 3000);
        }
        finally { TestHost.Exit(form); }
    });

    [Fact]
    public Task Align_puts_sim_popout_on_panel_screen_and_watchdog_brings_it_back() => TestHost.Ui(async () =>
    {
        MainForm? form = null;
        try
        {
            await Ctl("sim", "start");
            var h = IntPtr.Zero;
            // Waits for the simulator helper's window titled exactly "PFD" and keeps its handle
            // for the moves below.
            await TestHost.Until(() => (h = XWindow("^PFD$")) != IntPtr.Zero, "模拟器弹出窗口");
            var s = TestHost.FreshSettings();
            s.ShowcaseIdleMinutes = 0;
            form = new MainForm(s);
            form.Show();
            using (var answer = new TestHost.ModalAnswerer("OK"))
            {
                TestHost.Find<RoundedButton>(form, "弹屏对位").PerformClick();
                // The align button reports through a single modal dialog titled 弹屏对位, which is
                // answered with OK.
                Assert.Equal(new[] { "弹屏对位" }, answer.Titles);
            }
            Assert.Equal("已对位 1 个弹出窗口到面板屏。", TestHost.Field<Label>(form, "_lblStatus").Text);
            // The expected panel screen occupies this rectangle at the origin.
            var panel = new Rectangle(0, 0, 2048, 1536);
            Assert.Equal(panel, Rect(h));
            // Moving the window away must be undone by the launcher's watch loop within 7 s.
            SetWindowPos(h, IntPtr.Zero, 200, 100, 640, 480, 0x14);
            Assert.Equal(new Rectangle(200, 100, 640, 480), Rect(h));
            await TestHost.Until(() => Rect(h) == panel, "看门狗放回面板屏", 7000);
        }
        finally
        {
            if (form != null) TestHost.Exit(form);
            await Ctl("sim", "stop");
            // Waits for the simulator process to exit so the next test does not find a stale
            // window.
            await TestHost.Until(() => Process.GetProcessesByName("FlightSimulator").Length == 0, "模拟器退出", 5000);
        }
    });

    [Fact]
    public Task Key_test_marks_key_and_encoder_frames_resets_and_turns_b1_backlight_on() => TestHost.Ui(async () =>
    {
        var form = new KeyTestForm();
        form.Show();
        try
        {
            var status = TestHost.Field<Label>(form, "_lblStatus");
            var progress = TestHost.Field<Label>(form, "_lblProgress");
            // The form must list all four modules before any input is sent.
            await TestHost.Until(() => status.Text == "已识别模块：L1、L2、B1、R1。逐个按下面板上的键和旋钮即可。", "识别四块模块");
            var chips = TestHost.Field<Dictionary<string, Label>>(form, "_chips");
            await Task.Delay(1000);   // 按键之间常隔好几秒：读线程超时后须接着读
            // Writing to the panel helper's control pipe injects input frames, which then reach
            // the key-test reader like real panel traffic.
            using (var fifo = new FileStream(Path.Combine(TestHost.PanelDir, "control"), FileMode.Open, FileAccess.Write))
            using (var w = new StreamWriter(fifo)) w.Write("B1 7,DTO,0\nL1 6,E04_HDG,2\n");
            await TestHost.Until(() => chips["DTO"].BackColor == Theme.StatusOk && chips["E04_HDG"].BackColor == Theme.StatusOk, "两个芯片变绿");
            // An encoder gets an arrow mark after its name, and the counter counts each distinct
            // input once: 2 of 59.
            Assert.Equal(("HDG 航向旋钮 ▶", "已测 2 / 59"), (chips["E04_HDG"].Text, progress.Text));
            using (var fifo = new FileStream(Path.Combine(TestHost.PanelDir, "control"), FileMode.Open, FileAccess.Write))
            using (var w = new StreamWriter(fifo)) w.Write(string.Concat(chips.Keys.Select(d => $"B1 7,{d},0\n")));
            await TestHost.Until(() => progress.Text == "已测 59 / 59", "全部通过");
            Assert.Equal("全部输入通过 ✓ 面板按键与旋钮工作正常。", status.Text);
            TestHost.Find<RoundedButton>(form, "重置进度").PerformClick();
            // Reset must clear colours, marks and the counter.
            Assert.Equal((Theme.Bg, "HDG 航向旋钮", "已测 0 / 59"), (chips["E04_HDG"].BackColor, chips["E04_HDG"].Text, progress.Text));
            Assert.DoesNotContain("通过", status.Text);   // 重测时不能还挂着上一轮的「全部通过」
            Assert.Equal(Theme.Bg, chips["DTO"].BackColor);
            // Only log lines written after this point are searched, so the backlight frame cannot
            // match older traffic.
            var from = Log().Length;
            var on = TestHost.Find<RoundedButton>(form, "背光开");
            Assert.True(on.Enabled);
            on.PerformClick();
            // Pressing 背光开 must send this frame to module B1, and the panel log must record it.
            await TestHost.Until(() => Log().Skip(from).Any(l => l.EndsWith(" B1 2,0,255")), "B1 收到背光开", 3000);
        }
        finally
        {
            form.Close();
            await Task.Delay(500);   // 等读线程退出，免得它读到下一个测试重开同一串口的应答
        }
    });

    [Fact]
    public Task Backlight_bridge_sends_idle_frame_to_b1_while_mobiflight_is_off() => TestHost.Ui(async () =>
    {
        var from = Log().Length;
        var bridge = new BacklightBridge(SettingsStore.Load());
        bridge.Start();
        try
        {
            // While MobiFlight is not running, the bridge must hold B1 and send the 2,0,153 frame.
            await TestHost.Until(() => MobiFlightBundle.BridgeHeldModule?.Name == "B1" && Log().Skip(from).Any(l => l.EndsWith(" B1 2,0,153")), "握住 B1 并发出 2,0,153", 10000);
        }
        finally { bridge.Pause(); }
        // Pause must release B1, leaving no module held.
        Assert.Null(MobiFlightBundle.BridgeHeldModule);
    });

    // 全新设置的主窗口，等自动准备完成
    private static async Task<MainForm> Prepared(AppSettings s)
    {
        // A showcase idle time of 0 keeps the showcase from opening while the test waits.
        s.ShowcaseIdleMinutes = 0;
        var form = new MainForm(s);
        form.Show();
        var status = TestHost.Field<Label>(form, "_lblStatus");
        await TestHost.Until(() => status.Text == Ready, "自动准备完成", 30000);
        return form;
    }

    /// <summary>
    /// Zone indexes are 0-based here, so zone 0 yields a serial ending in 1.
    /// </summary>
    private static string Sn(int zone) => $"XG1000/ SN-E66380B8C31F000{zone + 1}";

    /// <summary>
    /// Returns one list per ConfigFiles entry, in file order, holding each item's ModuleSerial. A
    /// missing key throws a null error instead of producing an empty list.
    /// </summary>
    private static List<string>[] Serials(string mfproj) => ((JsonArray)JsonNode.Parse(File.ReadAllText(mfproj))!["ConfigFiles"]!)
        .Select(p => ((JsonArray)p!["ConfigItems"]!).Select(i => (string)i!["ModuleSerial"]!).ToList()).ToArray();

    private static void Replace(string file, string from, string to)
    {
        var text = File.ReadAllText(file);
        Assert.Contains(from, text);
        File.WriteAllText(file, text.Replace(from, to));
    }

    // 体检行：(圆点颜色, 说明)
    private static (Color, string) Row(MainForm form, string name)
    {
        var rows = TestHost.Field<TableLayoutPanel>(form, "_healthRows");
        var cells = rows.Controls.Cast<Control>().ToList();
        // Finds the name cell in column 1, then collects every cell in that grid row ordered by
        // column: column 0 holds the status dot and column 2 the detail text.
        var r = rows.GetRow(cells.First(c => rows.GetColumn(c) == 1 && c.Text == name));
        var row = cells.Where(c => rows.GetRow(c) == r).OrderBy(rows.GetColumn).ToList();
        return (row[0].ForeColor, row[2].Text);
    }

    private static Process[] Mf() => Process.GetProcessesByName("MFConnector");

    private static string[] Log() => File.ReadAllLines(Path.Combine(TestHost.PanelDir, "log.txt"));

    /// <summary>
    /// Runs the helper's control script on a worker thread so the UI thread keeps pumping, and
    /// fails the test if the script exits non-zero.
    /// </summary>
    private static Task Ctl(string stub, string args) => Task.Run(() =>
    {
        using var p = Process.Start(new ProcessStartInfo("bash", $"{TestHost.RepoRoot}/stubs/{stub}/ctl.sh {args}") { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{stub}/ctl.sh {args} 失败");
    });

    // 名字匹配的已映射顶层窗口（没有则为 0）
    private static IntPtr XWindow(string name)
    {
        // xdotool prints the matching window ids one per line. The first decimal id is used, and 0
        // is returned when nothing matches.
        using var p = Process.Start(new ProcessStartInfo("xdotool", $"search --onlyvisible --name \"{name}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var id = p.StandardOutput.ReadToEnd().Split('\n')[0].Trim();
        p.WaitForExit();
        return id.Length > 0 ? new IntPtr(long.Parse(id)) : IntPtr.Zero;
    }

    private static bool MfWindowShown() => XWindow("^MobiFlight Connector$") != IntPtr.Zero;

    private static Rectangle Rect(IntPtr h)
    {
        Assert.True(GetWindowRect(h, out var r));
        // Converts the native left/top/right/bottom rectangle into a Rectangle, so it can be
        // compared directly with expected bounds.
        return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
    }

    private struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
}
