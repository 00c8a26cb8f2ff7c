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
        await TestHost.Until(() => rows.Controls.Count == 21, "七行体检");
        var names = rows.Controls.OfType<Label>().Where(l => rows.GetColumn(l) == 1).Select(l => l.Text).ToList();
        Assert.Equal(new[] { "主控", "MobiFlight", "运行库", "配置文件", "面板屏", "MSFS 2020", "事件模块" }, names);
        TestHost.Exit(form);
        Assert.True(form.IsDisposed);
    });
}
