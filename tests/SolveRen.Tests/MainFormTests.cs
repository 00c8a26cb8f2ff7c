/*
 * Tests for the launcher's main window. They cover the health-check grid, switching between the
 * PFD and MFD roles from the window and from the tray, hiding to the tray with the window bounds
 * saved, dialogs opened from the tray, and showing the window from another thread. The helpers
 * open a window with the idle showcase off and can wait for automatic preparation to finish,
 * because that run also refreshes the health rows the tests read.
 */
namespace SolveRen.Tests;

/// <summary>主窗口：启动、体检、角色、托盘与窗口位置。</summary>
public class MainFormTests
{
    [Fact]
    public Task Start_shows_seven_health_rows_and_exits_from_tray() => TestHost.Ui(async () =>
    {
        var form = new MainForm(TestHost.FreshSettings());
        form.Show();
        var rows = TestHost.Field<TableLayoutPanel>(form, "_healthRows");
        // The grid has three cells per row, dot, name and detail, so 21 controls means all seven
        // rows are present.
        await TestHost.Until(() => rows.Controls.Count == 21, "七行体检");
        var names = rows.Controls.OfType<Label>().Where(l => rows.GetColumn(l) == 1).Select(l => l.Text).ToList();
        Assert.Equal(new[] { "主控", "MobiFlight", "运行库", "配置文件", "面板屏", "MSFS 2020", "事件模块" }, names);
        TestHost.Exit(form);
        // Exiting through the tray disposes the form, unlike closing it, which only hides it.
        Assert.True(form.IsDisposed);
    });

    // 打开主窗口并等开机自动准备跑完（它结束时也会重跑体检）
    private static async Task<MainForm> Open(AppSettings s)
    {
        var form = new MainForm(s);
        form.Show();
        // Waits on the window's own preparation task rather than on the status text, because with
        // these settings preparation may not reach ready.
        await TestHost.Until(() => TestHost.Field<Task>(form, "_prepareTask")?.IsCompleted == true, "自动准备", 60000);
        return form;
    }

    // 关掉空闲展示，免得它在测试中途弹出
    private static AppSettings Fresh()
    {
        var s = TestHost.FreshSettings();
        s.ShowcaseIdleMinutes = 0;
        return s;
    }

    // 两个角色各自的配置文件，事先建好
    private static AppSettings WithConfigs()
    {
        var s = Fresh();
        Directory.CreateDirectory(SettingsStore.SettingsDirectory);
        s.PfdConfigPath = Path.Combine(SettingsStore.SettingsDirectory, "p.mfproj");
        s.MfdConfigPath = Path.Combine(SettingsStore.SettingsDirectory, "m.mfproj");
        // Empty files are enough here: the config row only checks that the role's file exists.
        File.WriteAllText(s.PfdConfigPath, "");
        File.WriteAllText(s.MfdConfigPath, "");
        return s;
    }

    private static string Detail(MainForm form, string name)
    {
        var rows = TestHost.Field<TableLayoutPanel>(form, "_healthRows");
        var label = rows.Controls.OfType<Label>().First(l => rows.GetColumn(l) == 1 && l.Text == name);
        // Takes the detail as the control added right after the name label, so it depends on the
        // order the cells were added.
        return rows.Controls[rows.Controls.IndexOf(label) + 1].Text;
    }

    [Fact]
    public Task Refresh_reruns_health_checks() => TestHost.Ui(async () =>
    {
        var s = WithConfigs();
        var form = await Open(s);
        Assert.Equal("PFD 配置已就绪", Detail(form, "配置文件"));
        File.Delete(s.PfdConfigPath);
        // Refresh must run the checks again at once. The assertion follows the click without any
        // wait.
        TestHost.Find<RoundedButton>(form, "刷新").PerformClick();
        Assert.Equal("文件不存在 · 请在设置中重新选择", Detail(form, "配置文件"));
        TestHost.Exit(form);
    });

    [Fact]
    public Task Role_switch_saves_rechecks_and_follows_in_tray() => TestHost.Ui(async () =>
    {
        var form = await Open(WithConfigs());
        var pfd = TestHost.TrayItem(form, "角色：PFD（带 AP 组）");
        var mfd = TestHost.TrayItem(form, "角色：MFD");
        // Switching role must save settings.json, with the enum written as text, and update the
        // config row, the caption and the tray check marks together.
        TestHost.Field<RoundedButton>(form, "_btnMfd").PerformClick();
        Assert.Contains("\"Role\": \"Mfd\"", File.ReadAllText(SettingsStore.SettingsFile));
        Assert.Equal("MFD 配置已就绪", Detail(form, "配置文件"));
        Assert.Equal("当前角色：MFD", TestHost.Field<Label>(form, "_lblRoleCaption").Text);
        Assert.True(mfd.Checked && !pfd.Checked);
        pfd.PerformClick();
        Assert.Contains("\"Role\": \"Pfd\"", File.ReadAllText(SettingsStore.SettingsFile));
        Assert.Equal("PFD 配置已就绪", Detail(form, "配置文件"));
        Assert.True(pfd.Checked && !mfd.Checked);
        TestHost.Exit(form);
    });

    [Fact]
    public Task Close_hides_to_tray_and_bounds_are_saved_and_restored() => TestHost.Ui(async () =>
    {
        var form = new MainForm(Fresh());
        form.Show();
        form.Bounds = new System.Drawing.Rectangle(130, 110, 1100, 720);
        await Task.Delay(300);
        var bounds = form.Bounds;
        form.Close();
        // Close only hides the window to the tray and leaves it undisposed, which is why the tray
        // item below can show it again.
        Assert.False(form.IsDisposed);
        Assert.False(form.Visible);
        var saved = SettingsStore.Load();
        // The saved position and size must equal the bounds the window actually took, read back
        // after a short delay, not the values that were requested.
        Assert.Equal(new int?[] { bounds.X, bounds.Y, bounds.Width, bounds.Height },
            new[] { saved.WindowX, saved.WindowY, saved.WindowWidth, saved.WindowHeight });
        var again = new MainForm(saved);
        again.Show();
        await Task.Delay(300);
        // A new window built from those saved settings must open at the same bounds.
        Assert.Equal(bounds, again.Bounds);
        TestHost.Exit(again);
        TestHost.TrayItem(form, "打开启动器").PerformClick();
        Assert.True(form.Visible);
        TestHost.Exit(form);
    });

    [Fact]
    public Task Tray_settings_and_feedback_and_the_guide_button_open_their_dialogs() => TestHost.Ui(async () =>
    {
        var form = new MainForm(Fresh());
        form.Show();
        form.Hide();
        // Answers the three dialogs as they appear. Titles records them in order, and the
        // assertion below checks that order.
        using var answer = new TestHost.ModalAnswerer("取消", "OK");
        TestHost.TrayItem(form, "设置…").PerformClick();
        // Opening settings from the tray also brings the hidden launcher back on screen.
        Assert.True(form.Visible);
        TestHost.TrayItem(form, "意见反馈").PerformClick();
        TestHost.Find<RoundedButton>(form, "使用向导").PerformClick();
        Assert.Equal(new[] { "设置 · TELRAVEL 启动器", "意见反馈 · TELRAVEL 启动器", "使用向导 · 开发中" }, answer.Titles);
        await Task.Yield();
        TestHost.Exit(form);
    });

    [Fact(Timeout = 30000)] // 跨线程 Show 在 Mono 下会卡死界面线程
    public Task RequestShow_from_another_thread_shows_hidden_launcher() => TestHost.Ui(async () =>
    {
        var form = new MainForm(Fresh());
        form.Show();
        form.Hide();
        // RequestShow is called from a worker thread and must hand the work to the UI thread.
        await Task.Run(form.RequestShow);
        await TestHost.Until(() => form.Visible, "窗口重新显示", 5000);
        TestHost.Exit(form);
    });
}
