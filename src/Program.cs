namespace SolveRen;

internal static class Program
{
    /// <summary>启动器入口：读设置、定主题、起背光桥，再打开主窗口。</summary>
    [STAThread]
    private static void Main()
    {
        var settings = SettingsStore.Load();
        // 与设置窗口同一规则：只有 "light" 是亮色，其余一律暗色
        Theme.Current = settings.ThemeMode == "light" ? Theme.Light : Theme.Dark;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // MobiFlight 未运行时由背光桥握住 B1 保持背光
        new BacklightBridge(settings).Start();
        Application.Run(new MainForm(settings));
    }
}
