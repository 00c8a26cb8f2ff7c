/*
 * Runs every WinForms test on one background STA thread that runs its own message loop, and gives
 * tests helpers for that thread. StartUiThread starts the thread once, on first use of the class,
 * and keeps its synchronization context. Ui posts test bodies to that context and passes their
 * result back as a Task, and UiShutdown ends the loop after the whole assembly has run. The other
 * members walk control trees, read private fields by reflection, answer modal windows on a timer,
 * reset settings and work out run directories from environment variables.
 */
using System.Diagnostics;
using System.Reflection;

[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]
[assembly: AssemblyFixture(typeof(SolveRen.Tests.TestHost.UiShutdown))]

namespace SolveRen.Tests;

/// <summary>
/// 测试宿主：所有窗体在同一条 STA 界面线程上创建和操作（WinForms 只认一条消息循环）；
/// 另有找控件、等条件、自动关模态框与替身路径等小工具。
/// </summary>
internal static class TestHost
{
    /// <summary>
    /// Assigned inside StartUiThread and read by UiShutdown so it can wait for the thread to end.
    /// </summary>
    private static Thread? _uiThread;
    /// <summary>
    /// A static initializer, so the UI thread starts exactly once, before any member can use
    /// UiContext.
    /// </summary>
    private static readonly SynchronizationContext UiContext = StartUiThread();

    /// <summary>全部测试跑完后结束界面线程的消息循环，否则 mono 退出时会一直等它。</summary>
    public sealed class UiShutdown : IDisposable
    {
        public void Dispose()
        {
            // Send blocks until ExitThread has run on the UI thread, which makes its
            // Application.Run return.
            UiContext.Send(_ => Application.ExitThread(), null);
            // Waits at most five seconds; the result is ignored, so a hung thread does not block
            // shutdown further.
            _uiThread!.Join(5000);
        }
    }

    private static SynchronizationContext StartUiThread()
    {
        SynchronizationContext? ctx = null;
        // Without this handshake the caller could return ctx before the new thread has assigned it
        // and get null.
        using var ready = new ManualResetEventSlim();
        var t = _uiThread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            // Created on the UI thread itself, so Post and Send from other threads queue work onto
            // this loop.
            ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            ready.Set();
            // Runs without a main form until ExitThread is called.
            Application.Run();
        }) { IsBackground = true };
        // Must be set before Start, or the setting is rejected.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return ctx!;
    }

    /// <summary>在界面线程上跑一段异步测试体，结果（含异常）回到调用方。</summary>
    public static Task Ui(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // Inside the posted lambda the current context is UiContext, so every await in body
        // resumes on the UI thread. Exceptions go to done instead of escaping into the message
        // loop.
        UiContext.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task;
    }

    /// <summary>每隔 100 ms 查一次，直到条件成立；超时则失败并带上说明。</summary>
    public static async Task Until(Func<bool> condition, string what, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is always tested at least once, and a wait can overrun timeoutMs by up
            // to one 100 ms delay.
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("等待超时：" + what);
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Recursive, depth-first, with parents before children, and the root itself is left out.
    /// </summary>
    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    /// <summary>
    /// First throws if no control of type T has exactly this text.
    /// </summary>
    public static T Find<T>(Control root, string text) where T : Control
        => All(root).OfType<T>().First(c => c.Text == text);

    /// <summary>
    /// Finds only non-public instance fields declared on the runtime type. A missing name throws
    /// NullReferenceException.
    /// </summary>
    public static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>主窗口托盘菜单里的一项。</summary>
    public static ToolStripMenuItem TrayItem(MainForm form, string text)
        => Field<NotifyIcon>(form, "_tray").ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);

    /// <summary>点托盘「退出」真正关掉主窗口。</summary>
    public static void Exit(MainForm form) => TrayItem(form, "退出").PerformClick();

    /// <summary>
    /// 弹出的模态框（MessageBox 或对话框）按给定按钮自动作答，并记下标题；
    /// 在界面线程上用计时器轮询，模态循环里照样触发。
    /// </summary>
    public sealed class ModalAnswerer : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 150 };
        public List<string> Titles { get; } = [];

        public ModalAnswerer(string button = "OK", params string[] otherButtons)
        {
            var known = new[] { button }.Concat(otherButtons).ToArray();
            _timer.Tick += (_, _) =>
            {
                // Copied with ToList because clicking a button can close a form and change
                // OpenForms while it is being looped over.
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!f.Modal || !f.Visible) continue;
                    // Takes the first button in tree order whose text matches any of the known
                    // texts.
                    var b = All(f).OfType<Button>().FirstOrDefault(x => known.Contains(x.Text));
                    if (b is null) continue;
                    // The title is recorded before the click closes the window.
                    Titles.Add(f.Text);
                    b.PerformClick();
                }
            };
            _timer.Start();
        }

        public void Dispose() { _timer.Stop(); _timer.Dispose(); }
    }

    /// <summary>全新设置：删掉设置目录（含部署的配置），从默认值开始。</summary>
    public static AppSettings FreshSettings()
    {
        if (Directory.Exists(SettingsStore.SettingsDirectory)) Directory.Delete(SettingsStore.SettingsDirectory, true);
        return SettingsStore.Load();
    }

    public static string RepoRoot
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "build.sh"))) d = d.Parent!;
            return d.FullName;
        }
    }

    /// <summary>
    /// The specific variable wins, then SOLVEREN_RUN, then /tmp/solveren-run. With neither set and
    /// sub "panel", the result is /tmp/solveren-run/panel.
    /// </summary>
    public static string RunDir(string envVar, string sub)
        => Environment.GetEnvironmentVariable(envVar)
           ?? Path.Combine(Environment.GetEnvironmentVariable("SOLVEREN_RUN") ?? "/tmp/solveren-run", sub);

    public static string PanelDir => RunDir("XG1000_PANEL_DIR", "panel");
    public static string WebDir => RunDir("SOLVEREN_WEB_DIR", "web");
}
