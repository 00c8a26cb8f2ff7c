/*
 * Runs a self-test window for a panel made of serial-connected modules. It opens every serial port
 * it can and gives each one a background reader thread that splits incoming text into frames
 * ending in ';'. Each frame is passed to the UI thread, where it either records which zone a
 * module belongs to or lights the chip of the key or encoder it names. Chips are built once from
 * the static Items table, placed in a 2×2 grid by Zones, and indexed by device name. A set of
 * passed devices drives the progress counter, and the backlight buttons stay disabled until some
 * link reports zone B1.
 */
using System.IO.Ports;

namespace SolveRen;

/// <summary>
/// 按键自检窗口：每块模块开一个串口。"7" 按键帧 = 7,&lt;设备名&gt;,&lt;0按下 / 1抬起&gt;；
/// "6" 编码器帧 = 6,&lt;设备名&gt;,&lt;方向&gt;（0/1 为左转，其余为右转）。
///
/// 模块自报形如 "10,&lt;N&gt;,L1,&lt;MAC&gt;"（L1/L2/B1/R1）。
/// 打开端口后主动发 18,0;9; 让固件把身份再回一遍，识别不只靠开机时的自报。
/// </summary>
public sealed class KeyTestForm : Form
{
    // ---------- 点位定义：设备名与固件一一对应 ----------

    // Device：设备名。重名会把两键合并计数，设备名必须两两不同。
    private sealed record Item(string Zone, string Device, string Display, bool IsEncoder);

    /// <summary>
    /// Entry order sets chip order inside each zone panel. Items.Length is the progress target, so
    /// adding an entry raises the count needed for the all-passed message. An entry whose Zone
    /// matches no Zones key gets no chip, and MarkPassed ignores it, so the target can then never
    /// be reached.
    /// </summary>
    private static readonly Item[] Items =
    [
        new("L1", "E01_NAV_VOL", "NAV 音量旋钮", true),
        new("L1", "PUSH_NAVVOL", "NAV 音量按压", false),
        new("L1", "E02_NAV_MHZ", "NAV 外圈 MHz", true),
        new("L1", "E03_NAV_KHZ", "NAV 内圈 kHz", true),
        new("L1", "PUSH_NAV", "NAV 按压", false),
        new("L1", "E04_HDG", "HDG 航向旋钮", true),
        new("L1", "PUSH_HDG", "HDG 按压", false),
        new("L1", "E10_ALT_1000", "ALT 外圈·千英尺", true),
        new("L1", "E11_ALT_100", "ALT 内圈·百英尺", true),
        new("L1", "PUSH_ALT", "ALT 按压", false),
        new("L1", "NAV_XFER", "NAV 转换键", false),

        new("L2", "AP_AP", "AP", false),
        new("L2", "AP_YD", "FD", false),
        new("L2", "AP_FD", "HDG", false),
        new("L2", "AP_HDG", "ALT", false),
        new("L2", "AP_NAV", "NAV", false),
        new("L2", "AP_APR", "VNV", false),
        new("L2", "AP_ALT", "APR", false),
        new("L2", "AP_VNAV", "BC", false),
        new("L2", "AP_VS", "VS", false),
        new("L2", "AP_UP", "NOSE UP", false),
        new("L2", "AP_FLC", "FLC", false),
        new("L2", "AP_DN", "NOSE DN", false),

        new("B1", "SK1", "软键 1", false),
        new("B1", "SK2", "软键 2", false),
        new("B1", "SK3", "软键 3", false),
        new("B1", "SK4", "软键 4", false),
        new("B1", "SK5", "软键 5", false),
        new("B1", "SK6", "软键 6", false),
        new("B1", "SK7", "软键 7", false),
        new("B1", "SK8", "软键 8", false),
        new("B1", "SK9", "软键 9", false),
        new("B1", "SK10", "软键 10", false),
        new("B1", "SK11", "软键 11", false),
        new("B1", "SK12", "软键 12", false),
        new("B1", "E12_FMS_OUT", "FMS 外圈", true),
        new("B1", "E13_FMS_IN", "FMS 内圈", true),
        new("B1", "PUSH_FMS", "FMS 按压", false),
        new("B1", "DTO", "DTO 直飞", false),
        new("B1", "MENU", "MENU 菜单", false),
        new("B1", "FPL", "FPL 计划", false),
        new("B1", "PROC", "PROC 程序", false),
        new("B1", "CLR", "CLR 清除", false),
        new("B1", "ENT", "ENT 确认", false),

        new("R1", "E09_COM_VOL", "COM 音量旋钮", true),
        new("R1", "PUSH_COMVOL", "COM 音量按压", false),
        new("R1", "E07_COM_MHZ", "COM 外圈 MHz", true),
        new("R1", "E08_COM_KHZ", "COM 内圈 kHz", true),
        new("R1", "PUSH_COM", "COM 按压", false),
        new("R1", "E05_CRS", "CRS 航道旋钮", true),
        new("R1", "E06_BARO", "BARO 气压旋钮", true),
        new("R1", "PUSH_CRS", "CRS 按压", false),
        new("R1", "E14_RANGE", "RANGE 距离圈", true),
        new("R1", "PUSH_RNG", "RANGE 按压", false),
        new("R1", "RNG_UP", "RANGE 上", false),
        new("R1", "RNG_DN", "RANGE 下", false),
        new("R1", "RNG_L", "RANGE 左", false),
        new("R1", "RNG_R", "RANGE 右", false),
        new("R1", "COM_XFER", "COM 转换键", false),
    ];

    /// <summary>
    /// Array position decides grid placement: entry i goes to column i % 2, row i / 2. That puts L1
    /// top-left, L2 top-right, B1 bottom-left and R1 bottom-right.
    /// </summary>
    private static readonly (string Zone, string Title)[] Zones =
    [
        ("L1", "L1 · 左侧旋钮区"),
        ("L2", "L2 · 自动驾驶"),
        ("B1", "B1 · 软键与 FMS"),
        ("R1", "R1 · 右侧旋钮区"),
    ];

    /// <summary>
    /// Written on the UI thread and read in every reader thread's loop condition; volatile makes
    /// the write visible across those threads.
    /// </summary>
    private volatile bool _closing;
    /// <summary>
    /// Case-insensitive keys let a frame's device name match whatever its letter case. The
    /// dictionary is filled once while the zone panels are built.
    /// </summary>
    private readonly Dictionary<string, Label> _chips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Devices seen at least once in the current round. Because it is a set, pressing the same key
    /// repeatedly still counts once.
    /// </summary>
    private readonly HashSet<string> _passed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Links held since the last ClosePorts. ScanAsync extends this list after resuming from its
    /// await, and HandleFrame reads it through BeginInvoke, so both run on the UI thread.
    /// </summary>
    private readonly List<PortLink> _links = [];
    private readonly Label _lblStatus = new();
    private readonly Label _lblProgress = new();
    /// <summary>
    /// Both backlight buttons start disabled and are only enabled from HandleFrame, once some link
    /// has reported zone B1.
    /// </summary>
    private readonly RoundedButton _btnBacklightOn = new();
    private readonly RoundedButton _btnBacklightOff = new();

    /// <summary>
    /// Lays out the window at fixed pixel positions: title and progress at the top, status text at
    /// y 50, the toolbar at 76, and the zone grid from 128, anchored so it grows with the window.
    /// </summary>
    public KeyTestForm()
    {
        Text = "按键自检 · TELRAVEL 启动器";
        ClientSize = new Size(1024, 760);
        MinimumSize = new Size(900, 640);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Ui();

        var lblTitle = new Label
        {
            Text = "按键自检",
            Font = Theme.Ui(15, FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Location = new Point(20, 14),
        };
        Controls.Add(lblTitle);

        _lblProgress.Font = Theme.Ui(12, FontStyle.Bold);
        _lblProgress.ForeColor = Theme.TextPrimary;
        _lblProgress.AutoSize = true;
        _lblProgress.Location = new Point(140, 18);
        Controls.Add(_lblProgress);

        _lblStatus.Font = Theme.Ui(9.5f);
        _lblStatus.ForeColor = Theme.TextSecondary;
        _lblStatus.AutoSize = true;
        _lblStatus.Location = new Point(20, 50);
        Controls.Add(_lblStatus);

        var toolbar = new FlowLayoutPanel
        {
            Location = new Point(20, 76),
            Size = new Size(984, 44),
            BackColor = Theme.Bg,
            WrapContents = false,
        };

        var btnRescan = MakeToolButton("重新扫描");
        // The async handler returns at its first await, so the window stays responsive while ports
        // are opened on a pool thread.
        btnRescan.Click += async (_, _) => await ScanAsync();

        var btnReset = MakeToolButton("重置进度");
        btnReset.Click += (_, _) => ResetProgress();

        _btnBacklightOn.Text = "背光开";
        _btnBacklightOff.Text = "背光关";
        foreach (var bl in new[] { _btnBacklightOn, _btnBacklightOff })
        {
            bl.Font = Theme.Ui();
            bl.ForeColor = Theme.TextPrimary;
            bl.Size = new Size(96, 36);
            bl.Margin = new Padding(0, 0, 8, 0);
            bl.Enabled = false;
            toolbar.Controls.Add(bl);
        }
        // Only two brightness values are ever sent: 255 for on and 0 for off.
        _btnBacklightOn.Click += (_, _) => SetBacklight(255);
        _btnBacklightOff.Click += (_, _) => SetBacklight(0);

        var btnClose = MakeToolButton("关闭");
        btnClose.Click += (_, _) => Close();

        // Added after the loop, so these three buttons follow the two backlight buttons in flow
        // order.
        toolbar.Controls.AddRange([btnRescan, btnReset, btnClose]);
        Controls.Add(toolbar);

        var grid = new TableLayoutPanel
        {
            Location = new Point(20, 128),
            Size = new Size(984, 612),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Theme.Bg,
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        for (var i = 0; i < Zones.Length; i++)
        {
            var (zone, title) = Zones[i];
            grid.Controls.Add(BuildZonePanel(zone, title), i % 2, i / 2);
        }
        Controls.Add(grid);

        // Shows the zero count against the full total before any input arrives.
        UpdateProgress();

        // Scanning waits for Shown, so the first scan starts only after the window has appeared.
        Shown += async (_, _) => await ScanAsync();
        // If the window closes during a scan, this runs first; ScanAsync then sees IsDisposed and
        // releases the late links itself.
        FormClosed += (_, _) => ClosePorts();
    }

    private static RoundedButton MakeToolButton(string text) =>
        new()
        {
            Text = text,
            Font = Theme.Ui(),
            ForeColor = Theme.TextPrimary,
            Size = new Size(110, 36),
            Margin = new Padding(0, 0, 8, 0),
        };

    /// <summary>
    /// Builds one card per zone and registers that zone's chips in _chips by device name. All
    /// panels are built in the constructor, so the map is complete before any frame can arrive. A
    /// repeated device name overwrites the earlier entry, which leaves the first chip unreachable.
    /// </summary>
    private Control BuildZonePanel(string zone, string titleText)
    {
        var panel = new RoundedPanel { Dock = DockStyle.Fill, CornerRadius = 12, Margin = new Padding(4) };

        var title = new Label
        {
            Text = titleText,
            Font = Theme.Ui(11.5f, FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = Theme.Card,
            AutoSize = true,
            Location = new Point(12, 8),
        };
        panel.Controls.Add(title);

        var chips = new FlowLayoutPanel
        {
            Location = new Point(8, 38),
            Size = new Size(468, 252),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom,
            BackColor = Theme.Card,
            WrapContents = true,
            AutoScroll = true,
        };
        foreach (var item in Items.Where(i => i.Zone == zone))
        {
            var chip = new Label
            {
                Text = item.Display,
                Font = Theme.Ui(9.5f),
                ForeColor = Theme.TextSecondary,
                BackColor = Theme.Bg,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(106, 34),
                Margin = new Padding(3),
            };
            _chips[item.Device] = chip;
            chips.Controls.Add(chip);
        }
        panel.Controls.Add(chips);

        return panel;
    }

    // ---------- 扫描与通信 ----------

    private async Task ScanAsync()
    {
        // Closing the old links makes their blocked reads throw, which ends those reader threads.
        // It also frees the port names so this scan can reopen them.
        ClosePorts();
        _lblStatus.Text = "正在扫描面板模块…";

        // SerialPort.Open may block, so opening runs on a pool thread. The await then resumes on
        // the UI thread before _links is touched.
        var opened = await Task.Run(OpenPorts);
        _links.AddRange(opened);
        // A window closed while the ports were opening has already run ClosePorts, so these are
        // released here.
        if (IsDisposed) { ClosePorts(); return; }

        // Only this scan's own links get threads, so a rescan started meanwhile never gives a port
        // a second reader.
        foreach (var link in opened)
        {
            // 每条链路独立读线程：自报帧识别模块身份，其余帧按文本解析。
            new Thread(() => ReadLoop(link)) { IsBackground = true }.Start();

            // 自报帧只在开机时发送，这里主动查询一次身份。
            try { link.Port.Write("18,0;9;"); } catch { }
        }

        // Counts every link currently held in _links, not just the ones this scan opened.
        if (_links.Count == 0)
            _lblStatus.Text = "一个模块都没认到：请确认面板已通电、USB 已接；若 MobiFlight 正在运行，请先关掉它再自检（串口独占）。";
        else
            _lblStatus.Text = $"已打开 {_links.Count} 个串口，正在识别模块…逐个按下面板上的键和旋钮即可。";
    }

    /// <summary>
    /// Tries each port name in case-insensitive order and skips any that throws on open. If the
    /// ports cannot be enumerated at all, it returns an empty list. It touches no form state, which
    /// is why it can run off the UI thread.
    /// </summary>
    private List<PortLink> OpenPorts()
    {
        var list = new List<PortLink>();
        string[] names;
        try { names = SerialPort.GetPortNames(); }
        catch { return list; }

        // 按端口名排序
        foreach (var name in names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Opens at 115200 baud, 8 data bits, no parity, one stop bit, with DTR raised. The
                // 300 ms read timeout makes ReadLoop wake regularly to recheck _closing.
                var port = new SerialPort(name, 115200, Parity.None, 8, StopBits.One)
                {
                    DtrEnable = true,
                    ReadTimeout = 300,
                    WriteTimeout = 500,
                };
                port.Open();
                list.Add(new PortLink { Port = port });
            }
            catch
            {
                // 端口被占用（MobiFlight 在跑）或不存在，跳过
            }
        }
        return list;
    }

    /// <summary>
    /// Appends each ASCII read to the link's Buffer and cuts the buffer at every ';', so a frame
    /// split across reads is put back together. For example, reading "7,DTO" and then ",0;6,"
    /// yields the frame "7,DTO,0" and leaves "6," waiting for more input. Blank frames are dropped,
    /// and every other frame is posted with BeginInvoke, so HandleFrame never runs on this thread.
    /// </summary>
    private void ReadLoop(PortLink link)
    {
        var chunk = new byte[256];
        while (!_closing)
        {
            int n;
            try { n = link.Port.BaseStream.Read(chunk, 0, chunk.Length); }
            catch (TimeoutException) { continue; } // 300 ms 内没有按键：接着等
            catch { break; } // 端口被关闭，线程自然结束
            // A zero-byte read leaves nothing to parse, so the loop simply reads again.
            if (n <= 0) continue;

            link.Buffer += System.Text.Encoding.ASCII.GetString(chunk, 0, n);
            int cut;
            while ((cut = link.Buffer.IndexOf(';')) >= 0)
            {
                var frame = link.Buffer[..cut].Trim();
                link.Buffer = link.Buffer[(cut + 1)..];
                if (frame.Length == 0) continue;
                try { BeginInvoke(() => HandleFrame(link, frame)); }
                catch { return; } // 窗口已关闭
            }
        }
    }

    /// <summary>
    /// Dispatches on the first field and ignores frames with fewer than two fields or an unknown
    /// code. A "10" frame needs at least four fields before it is used; "7" frames count only a
    /// press (third field "0"). A "6" frame counts any turn and tags the chip with an arrow. For
    /// example, "6,E05_CRS,2" lights the CRS chip with ▶, because "2" is neither "0" nor "1".
    /// </summary>
    private void HandleFrame(PortLink link, string frame)
    {
        var f = frame.Split(',');
        if (f.Length < 2) return;

        switch (f[0].Trim())
        {
            case "10": // 自报：10,<序号>,<L1|L2|B1|R1>,<MAC尾>
                if (f.Length >= 4)
                {
                    // A later report on the same link replaces its zone. The recognised list is
                    // then rebuilt from all links, leaving out those with no zone yet.
                    link.Zone = f[2].Trim();
                    _lblStatus.Text = "已识别模块：" +
                        string.Join("、", _links.Where(l => l.Zone.Length > 0).Select(l => l.Zone)) +
                        "。逐个按下面板上的键和旋钮即可。";
                    // 背光只挂在自报 "B1" 的那块板上。
                    var hasBacklight = _links.Any(l => l.Zone.Equals("B1", StringComparison.OrdinalIgnoreCase));
                    _btnBacklightOn.Enabled = hasBacklight;
                    _btnBacklightOff.Enabled = hasBacklight;
                }
                break;
            case "7": // 按键：7,<设备名>,<0按下/1抬起>
                // A release ("1") or any other state value leaves the chip unchanged.
                if (f.Length >= 3 && f[2].Trim() == "0")
                    MarkPassed(f[1].Trim());
                break;
            case "6": // 编码器：6,<设备名>,<方向>
                if (f.Length >= 3)
                {
                    var direction = f[2].Trim();
                    var badge = direction == "0" || direction == "1" ? "◀" : "▶";
                    MarkPassed(f[1].Trim(), badge);
                }
                break;
        }
    }

    /// <param name="device">设备名，如 "E01_NAV_VOL"、"DTO"。</param>
    private void MarkPassed(string device, string? badge = null)
    {
        // Device names with no chip are ignored, so stray frames never change the progress count.
        if (!_chips.TryGetValue(device, out var chip)) return;

        chip.BackColor = Theme.StatusOk;
        chip.ForeColor = Color.White;
        // The text is rebuilt from Display on every call, so the badge shows only the latest turn
        // direction instead of piling up.
        var item = Items.First(i => i.Device.Equals(device, StringComparison.OrdinalIgnoreCase));
        chip.Text = badge is null ? item.Display : $"{item.Display} {badge}";

        // Add returns false for a device that has already passed, so the chip refreshes but the
        // counter stays the same.
        if (_passed.Add(device))
            UpdateProgress();
    }

    private void ResetProgress()
    {
        // Clears the round and restores every chip's colours and plain text. The ports stay open,
        // so testing can resume at once.
        _passed.Clear();
        foreach (var (device, chip) in _chips)
        {
            chip.BackColor = Theme.Bg;
            chip.ForeColor = Theme.TextSecondary;
            var item = Items.First(i => i.Device.Equals(device, StringComparison.OrdinalIgnoreCase));
            chip.Text = item.Display;
        }
        // The pass notice from the last round goes, so a retest never shows it early.
        _lblStatus.Text = "进度已重置，逐个按下面板上的键和旋钮即可。";
        UpdateProgress();
    }

    private void UpdateProgress()
    {
        // The success text is written only when the count equals Items.Length; below that, the
        // status line keeps whatever was last set.
        _lblProgress.Text = $"已测 {_passed.Count} / {Items.Length}";
        if (_passed.Count == Items.Length)
            _lblStatus.Text = "全部输入通过 ✓ 面板按键与旋钮工作正常。";
    }

    /// <summary>把亮度值发给 B1 板的输出 0。</summary>
    private void SetBacklight(int value)
    {
        // 挂背光的是 B1 板。
        var link = _links.FirstOrDefault(l => l.Zone.Equals("B1", StringComparison.OrdinalIgnoreCase));
        // Uses the first link whose zone is B1 and does nothing if there is none. The frame sent
        // is "2,<backlight index>,<value>;", so switching on sends the value 255.
        if (link is null) return;
        try
        {
            link.Port.Write($"2,{MobiFlightBundle.BacklightDeviceIndex},{value};");
            _lblStatus.Text = value > 0
                ? "已给 B1 发背光全开指令（输出 0 = BRT_PWM）。灯没亮请检查面板 12V 供电。"
                : "已关闭背光。";
        }
        catch (Exception ex)
        {
            // Write errors, including a write that exceeds the 500 ms timeout, are reported in the
            // status line instead of being thrown.
            _lblStatus.Text = $"背光指令发送失败：{ex.Message}";
        }
    }

    private void ClosePorts()
    {
        // _closing is raised while the ports close so reader loops stop, and it is lowered again
        // before returning. Closing a port also makes a pending read throw, and that ends its
        // thread through the catch-all break.
        _closing = true;
        foreach (var link in _links)
        {
            try { link.Port.Close(); } catch { }
            try { link.Port.Dispose(); } catch { }
        }
        // Cleared so that later zone lookups and backlight commands see no closed links.
        _links.Clear();
        _closing = false;
    }

    /// <summary>
    /// Per-port state. Buffer holds text read after the last ';' and is used only by that port's
    /// reader thread. Zone stays empty until a "10" frame names the module.
    /// </summary>
    private sealed class PortLink
    {
        public required SerialPort Port;
        public string Buffer = "";
        public string Zone = "";
    }
}
