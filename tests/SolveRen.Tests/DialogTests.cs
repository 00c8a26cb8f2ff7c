/*
 * Drives SettingsForm and FeedbackForm on the UI thread through TestHost, clicking buttons by
 * caption and filling private text boxes by field name. It then checks what reached disk: the
 * settings file through SettingsStore, or feedback.jsonl, which the web stub's feedback route
 * appends to. ModalAnswerer answers message boxes with OK, and its Titles list tells which prompt
 * appeared.
 */
namespace SolveRen.Tests;

/// <summary>设置与反馈对话框。</summary>
public class DialogTests
{
    private static void Click(Control root, string text) => TestHost.Find<RoundedButton>(root, text).PerformClick();

    [Fact]
    public Task Settings_save_writes_choices_to_settings_json() => TestHost.Ui(async () =>
    {
        var dlg = new SettingsForm(TestHost.FreshSettings());
        dlg.Show();
        Click(dlg, "亮色");
        Click(dlg, "10 分钟");
        Click(dlg, "X-Plane");
        TestHost.Field<TextBox>(dlg, "_txtTrack").Text = "ca 1234";
        using (var answer = new TestHost.ModalAnswerer("OK"))
        {
            Click(dlg, "保存");
            await TestHost.Until(() => dlg.IsDisposed, "设置窗关闭");
            Assert.Contains("设置", answer.Titles);
        }
        var saved = SettingsStore.Load();
        // The callsign typed as "ca 1234" is expected back upper-cased and without the space.
        Assert.Equal(("light", 10, "xplane12", "CA1234"),
            (saved.ThemeMode, saved.ShowcaseIdleMinutes, saved.Simulator, saved.TrackCallsign));
    });

    [Fact]
    public Task Settings_bad_latitude_stays_open_unsaved_and_auto_location_clears_cache() => TestHost.Ui(async () =>
    {
        var s = TestHost.FreshSettings();
        s.CachedCity = "无锡"; s.CachedLat = 31.49; s.CachedLon = 120.31;
        SettingsStore.Save(s);
        var before = File.ReadAllText(SettingsStore.SettingsFile);
        var dlg = new SettingsForm(s);
        dlg.Show();
        // Latitude 95 lies outside -90 to 90, so saving should raise the 常驻位置 prompt and leave
        // both the dialog and the file as they were.
        TestHost.Field<TextBox>(dlg, "_txtLocLat").Text = "95";
        Click(dlg, "X-Plane");
        using (var answer = new TestHost.ModalAnswerer("OK"))
        {
            Click(dlg, "保存");
            await TestHost.Until(() => answer.Titles.Count > 0, "经纬度提示");
            Assert.Equal(new[] { "常驻位置" }, answer.Titles);
        }
        Assert.True(dlg.Visible && !dlg.IsDisposed);
        Assert.Equal(before, File.ReadAllText(SettingsStore.SettingsFile));
        Assert.Equal("msfs2020", s.Simulator);   // 没保存成：调用方手里的设置也不变（之后取消即原样）
        // Restoring automatic location and then saving is expected to empty the cached city and
        // both coordinates.
        Click(dlg, "恢复自动");
        Click(dlg, "保存");
        Assert.True(dlg.IsDisposed);
        var saved = SettingsStore.Load();
        Assert.Equal(("", null, null), (saved.CachedCity, saved.CachedLat, saved.CachedLon));
    });

    [Fact]
    public Task Feedback_refuses_empty_message_and_sends_to_web() => TestHost.Ui(async () =>
    {
        var log = Path.Combine(TestHost.WebDir, "feedback.jsonl");
        string Sent() => File.Exists(log) ? File.ReadAllText(log) : "";
        var before = Sent();
        var dlg = new FeedbackForm();
        dlg.Show();
        Click(dlg, "提交");
        // An empty message closes nothing, so a fixed wait stands in for a condition before the
        // status label is read.
        await Task.Delay(500);
        Assert.Equal("先写点什么再提交吧。", TestHost.Field<Label>(dlg, "_lblStatus").Text);
        Assert.Equal(before, Sent());
        // The GUID keeps this message apart from entries that earlier runs left in the same log.
        var msg = "按键背光不亮 " + Guid.NewGuid();
        TestHost.Field<TextBox>(dlg, "_txtMessage").Text = msg;
        Click(dlg, "提交");
        await TestHost.Until(() => dlg.IsDisposed, "反馈窗关闭");
        Assert.Contains(msg, Sent());
    });
}
