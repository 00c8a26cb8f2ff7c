/*
 * Builds a fixed-size dialog that runs diagnostics and shows each result as a row with a coloured
 * dot, a name and a detail line in a scrolling panel. Each pass runs when the form is first shown
 * and again on every retry click. A pass fills the panel in order: the HealthCheckRunner results,
 * a USB device count read from the registry, three web endpoint probes run at the same time, an
 * update-channel probe, and a fixed key-test row. All probes share one static HttpClient.
 */
using System.Text.Json;
using System.Linq;

namespace SolveRen;

public sealed class SelfTestForm : Form
{
    private readonly AppSettings _settings;
    private readonly Panel _rows = new();
    private readonly RoundedButton _btnRetry = new();

    public SelfTestForm(AppSettings settings)
    {
        _settings = settings;
        Text = "一键自检 · TELRAVEL 启动器";
        ClientSize = new Size(620, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Ui();

        var title = new Label { Text = "一键自检", Font = Theme.Ui(15, FontStyle.Bold), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new Point(20, 14) };
        Controls.Add(title);
        var hint = new Label { Text = "把下面结果截图发给售后，可快速定位问题。", Font = Theme.Ui(9.5f), ForeColor = Theme.TextSecondary, AutoSize = true, Location = new Point(20, 48) };
        Controls.Add(hint);

        _rows.Location = new Point(20, 78);
        _rows.Size = new Size(580, 372);
        _rows.BackColor = Theme.Bg;
        _rows.AutoScroll = true;
        Controls.Add(_rows);

        _btnRetry.Text = "重新检测";
        _btnRetry.Font = Theme.Ui();
        _btnRetry.ForeColor = Theme.TextPrimary;
        _btnRetry.Size = new Size(110, 38);
        _btnRetry.Location = new Point(20, 464);
        _btnRetry.Click += async (_, _) => await RunAllAsync();
        Controls.Add(_btnRetry);

        var btnKey = new RoundedButton { Text = "开始按键测试", Font = Theme.Ui(), ForeColor = Theme.TextPrimary, Size = new Size(150, 38), Location = new Point(230, 464) };
        // The key test runs as a modal dialog owned by this form and is disposed once it closes.
        btnKey.Click += (_, _) => { using var kt = new KeyTestForm(); kt.ShowDialog(this); };
        Controls.Add(btnKey);

        var close = new RoundedButton { Text = "关闭", Font = Theme.Ui(), ForeColor = Theme.TextPrimary, Size = new Size(110, 38), Location = new Point(490, 464) };
        close.Click += (_, _) => Close();
        Controls.Add(close);
        // Setting CancelButton makes Esc close the dialog the same way the close button does.
        CancelButton = close;

        // Running on Shown lets the empty window appear before the slow checks start.
        Shown += async (_, _) => await RunAllAsync();
    }

    private async Task RunAllAsync()
    {
        // The retry button stays disabled until the pass ends, so a second click cannot start
        // another pass that writes into the same panel.
        _btnRetry.Enabled = false;
        // Each pass rebuilds the list from scratch, so the y offset restarts at 0 along with it.
        // The old rows are disposed along with their fonts, so their handles are not left behind.
        foreach (var c in _rows.Controls.Cast<Control>().ToArray()) using (c.Font) c.Dispose();
        _rows.Controls.Clear();
        var y = 0;
        // Each row adds three labels at the captured y and then moves y down 52. The detail label
        // sits 24 below the name, so the third row has its name at y=104 and its detail at y=128.
        void Row(string name, HealthStatus status, string detail)
        {
            // Any status other than Ok, Fail or Warn, including Unknown, gets the unknown colour.
            var dot = new Label { Text = "●", Font = Theme.Ui(11f), ForeColor = status switch { HealthStatus.Ok => Theme.StatusOk, HealthStatus.Fail => Theme.StatusFail, HealthStatus.Warn => Theme.StatusWarn, _ => Theme.StatusUnknown }, AutoSize = true, Location = new Point(2, y) };
            var nl = new Label { Text = name, Font = Theme.Ui(10.5f), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new Point(28, y) };
            var dl = new Label { Text = detail, Font = Theme.Ui(9.5f), ForeColor = Theme.TextSecondary, AutoSize = true, Location = new Point(28, y + 24) };
            _rows.Controls.Add(dot); _rows.Controls.Add(nl); _rows.Controls.Add(dl);
            y += 52;
        }

        foreach (var r in HealthCheckRunner.RunAll(_settings))
            Row(r.Name, r.Status, r.Detail);

        var rp = CountRp2040Devices();
        // A result of -1 means enumeration failed, while 0 is a real count of zero devices. The
        // status is always Unknown whatever the count.
        Row("主控串口", HealthStatus.Unknown, rp >= 0 ? $"识别到 {rp} 个 RP2040 设备 · 4 块齐的判定随样机联调启用" : "枚举失败");

        var endpoints = new (string Name, string Url)[]
        {
            ("天气接口", "https://api.open-meteo.com/v1/forecast?latitude=31.91&longitude=120.26&current=temperature_2m"),
            ("航班接口", "https://api.adsb.lol/v2/lat/31.91/lon/120.26/dist/10"),
            ("气象接口", "https://aviationweather.gov/api/data/metar?ids=ZSSS&format=json"),
        };
        // Task.WhenAll returns results in the order of the endpoints array, so rows keep that
        // order however the requests finish. Any exception, including the client timeout, turns
        // into ok = false.
        var rs = await Task.WhenAll(endpoints.Select(async p =>
        {
            try
            {
                using var resp = await Http.GetAsync(p.Url);
                return (p.Name, ok: resp.IsSuccessStatusCode);
            }
            catch { return (p.Name, ok: false); }
        }));
        foreach (var (n, ok) in rs)
            Row(n, ok ? HealthStatus.Ok : HealthStatus.Fail, ok ? "连通正常" : "无法连接 · 检查网络");

        // A success status gives Ok, 404 and other error codes give Warn, and a thrown exception
        // gives Fail.
        try
        {
            using var resp = await Http.GetAsync("https://launcher-updates.example/version.json");
            if (resp.IsSuccessStatusCode) Row("更新通道", HealthStatus.Ok, "正常");
            else if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) Row("更新通道", HealthStatus.Warn, "官网版本文件待上线，随下次官网更新生效");
            else Row("更新通道", HealthStatus.Warn, $"官网返回 {(int)resp.StatusCode}");
        }
        catch { Row("更新通道", HealthStatus.Fail, "无法连接官网"); }

        // This row is always Ok and runs no check.
        Row("按键测试", HealthStatus.Ok, "已开放：点下方「开始按键测试」逐键验 59 个输入（需先关 MobiFlight）");
        _btnRetry.Enabled = true;
    }

    /// <summary>
    /// Adds up the instance subkeys under every USB enum key whose name starts with the prefix. Two
    /// matching keys with 1 and 3 instances return 4. A missing root key or any exception returns
    /// -1.
    /// </summary>
    private static int CountRp2040Devices()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (k is null) return -1;
            var n = 0;
            foreach (var name in k.GetSubKeyNames())
            {
                if (!name.StartsWith("VID_2E8A", StringComparison.OrdinalIgnoreCase)) continue;
                using var ik = k.OpenSubKey(name);
                if (ik is not null) n += ik.GetSubKeyNames().Length; // 该 VID 下设备实例数
            }
            return n;
        }
        catch { return -1; }
    }

    /// <summary>
    /// A single static client serves every probe in every instance, and each request is limited to
    /// 4 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };
}
