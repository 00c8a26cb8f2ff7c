/*
 * Builds a window of seven tabs of flight-planning calculators and lookups, all wired up in the
 * constructor. The small factory helpers (Num, Result and CalcButton) place labels, inputs and
 * output labels on each tab at fixed coordinates. Each tab's handlers read their inputs through D,
 * compute with trigonometry and rule-of-thumb formulas, and write text into a result label. The
 * fuel, descent, wind and air-data tabs recompute only when their calculate button is clicked. The
 * conversion and procedure tabs recompute on every value change, and once while the tab is being
 * built. The weather tab fetches raw METAR and TAF text through one shared HttpClient.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace SolveRen;

/// <summary>
/// 飞行计算工具：燃油、升降计划、风况、空气数据、换算、程序与气象速查。
/// 均为参考换算、计划粗算与信息速查，不含实时定位数据。
/// </summary>
public sealed class FlightToolsForm : Form
{
    /// <summary>
    /// Read only by the weather tab, to prefill the airport code.
    /// </summary>
    private readonly AppSettings _settings;

    public FlightToolsForm(AppSettings settings)
    {
        // Assigned before the tabs are built, because BuildWeatherTab reads it while it builds its
        // text box.
        _settings = settings;
        Text = "飞行计划 · TELRAVEL 启动器";
        ClientSize = new System.Drawing.Size(880, 660);
        MinimumSize = new System.Drawing.Size(760, 560);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Ui(10f, System.Drawing.FontStyle.Regular);

        var title = new Label
        {
            Text = "飞行计划", Font = Theme.Ui(15f, System.Drawing.FontStyle.Bold), ForeColor = Theme.TextPrimary,
            AutoSize = true, Location = new System.Drawing.Point(20, 14)
        };
        Controls.Add(title);

        var sub = new Label
        {
            Text = "计划参考值，不替代机载设备与官方资料。", Font = Theme.Ui(9.5f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextSecondary,
            AutoSize = true, Location = new System.Drawing.Point(130, 20)
        };
        Controls.Add(sub);

        // The x positions are absolute, and the right anchor keeps these buttons pinned to the
        // right edge when the form is resized.
        var simBrief = TopButton("SimBrief 飞行计划", 470);
        simBrief.Click += delegate { OpenUrl("https://www.simbrief.com/"); };
        Controls.Add(simBrief);

        var skyVector = TopButton("航图（SkyVector）", 640);
        skyVector.Click += delegate { OpenUrl("https://skyvector.com/"); };
        Controls.Add(skyVector);

        var closeBtn = TopButton("关闭", 786);
        closeBtn.Click += delegate { Close(); };
        Controls.Add(closeBtn);

        // Anchored on all four sides so the tab area grows with the form. Tabs appear in the order
        // they are added below.
        var tabs = new TabControl
        {
            Location = new System.Drawing.Point(20, 58), Size = new System.Drawing.Size(840, 582),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Font = Theme.Ui(10.5f, System.Drawing.FontStyle.Regular)
        };
        tabs.TabPages.Add(BuildFuelTab());
        tabs.TabPages.Add(BuildDescentTab());
        tabs.TabPages.Add(BuildWindTab());
        tabs.TabPages.Add(BuildAirDataTab());
        tabs.TabPages.Add(BuildConvertTab());
        tabs.TabPages.Add(BuildProcedureTab());
        tabs.TabPages.Add(BuildWeatherTab());
        Controls.Add(tabs);
    }

    /// <summary>
    /// The width is picked from the text length: more than 6 characters gives 160 px, otherwise 74
    /// px. For example, "关闭" has 2 characters and gets 74 px.
    /// </summary>
    private static RoundedButton TopButton(string text, int x) => new RoundedButton
    {
        Text = text, Font = Theme.Ui(9.5f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextPrimary,
        Size = new System.Drawing.Size(text.Length > 6 ? 160 : 74, 34), Location = new System.Drawing.Point(x, 12),
        Anchor = AnchorStyles.Top | AnchorStyles.Right
    };

    private static void OpenUrl(string url)
    {
        // UseShellExecute = true makes the shell open the URL in the default browser. Any failure
        // is swallowed, so a click can silently do nothing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* 无浏览器则忽略 */ }
    }

    private static TabPage Page(string title) => new TabPage(title)
    {
        BackColor = Theme.Bg, Padding = new Padding(14)
    };

    // ─────── 控件小工厂 ───────
    private static System.Windows.Forms.NumericUpDown Num(Control parent, int y, string label,
        decimal value, decimal min, decimal max, int decimals = 0, decimal step = 1, string unit = "")
    {
        var l = new Label { Text = label, Font = Theme.Ui(10.5f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new System.Drawing.Point(18, y + 3) };
        parent.Controls.Add(l);
        // Minimum and Maximum come before Value in the initializer. NumericUpDown defaults to a
        // range of 0–100 and throws if Value is set outside the current range, so a value of 8000
        // would fail if it were set first.
        var n = new System.Windows.Forms.NumericUpDown
        {
            Font = Theme.Ui(11f, System.Drawing.FontStyle.Regular), Minimum = min, Maximum = max, Value = value,
            DecimalPlaces = decimals, Increment = step, Size = new System.Drawing.Size(130, 28), Location = new System.Drawing.Point(190, y)
        };
        parent.Controls.Add(n);
        // An empty unit string adds no third label.
        if (unit.Length > 0)
        {
            parent.Controls.Add(new Label { Text = unit, Font = Theme.Ui(10f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextSecondary, AutoSize = true, Location = new System.Drawing.Point(328, y + 3) });
        }
        return n;
    }

    private static Label Result(Control parent, int y)
    {
        // AutoSize is off so multi-line results wrap inside a fixed 780×190 box. Some callers
        // shrink Size afterwards.
        var r = new Label { Font = Theme.Ui(11f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextPrimary, AutoSize = false, Size = new System.Drawing.Size(780, 190), Location = new System.Drawing.Point(18, y) };
        parent.Controls.Add(r);
        return r;
    }

    private static RoundedButton CalcButton(Control parent, int y, Action onClick)
    {
        var b = new RoundedButton { Text = "计算", Font = Theme.Ui(11f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextPrimary, Size = new System.Drawing.Size(120, 38), Location = new System.Drawing.Point(190, y) };
        b.Click += delegate { onClick(); };
        parent.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Converts the decimal control value to double for Math calls.
    /// </summary>
    private static double D(System.Windows.Forms.NumericUpDown n) => (double)n.Value;
    private static double Rad(double deg) => deg * Math.PI / 180.0;
    private static double Deg(double rad) => rad * 180.0 / Math.PI;
    /// <summary>
    /// C#'s % keeps the sign of the dividend, so the extra +360 is needed. For example, −30 % 360 =
    /// −30, then +360 = 330, then % 360 = 330. An input of 360 becomes 0.
    /// </summary>
    private static double Norm360(double a) => (a % 360.0 + 360.0) % 360.0;

    // ─────── 燃油 ───────
    private TabPage BuildFuelTab()
    {
        var b = Page("燃油");
        var fuel = Num(b, 16, "现有燃油", 40, 0, 500, 1, 1, "US gal");
        var burn = Num(b, 56, "耗油率", 11, 1, 60, 1, 0.5m, "gal/h（DA42 巡航参考 11）");
        var time = Num(b, 96, "计划飞行时间", 2.0m, 0, 24, 2, 0.25m, "小时");

        var reserve = new ComboBox
        {
            Font = Theme.Ui(10.5f, System.Drawing.FontStyle.Regular), DropDownStyle = ComboBoxStyle.DropDownList,
            Size = new System.Drawing.Size(130, 28), Location = new System.Drawing.Point(190, 136)
        };
        reserve.Items.AddRange(new object[] { "储备 30 分钟", "储备 45 分钟" });
        // Index 1 (45 minutes) is the default. The handler maps index 0 to 30 and any other index
        // to 45.
        reserve.SelectedIndex = 1;
        var rl = new Label { Text = "储备油标准", Font = Theme.Ui(10.5f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new System.Drawing.Point(18, 139) };
        b.Controls.Add(rl);
        b.Controls.Add(reserve);

        var result = Result(b, 240);
        CalcButton(b, 186, delegate
        {
            // Defaults: 40 gal, 11 gal/h and 2 h with a 45-minute reserve. That gives trip 22,
            // needed 22 + 8.25 = 30.25, remaining 18 and endurance 40 / 11 ≈ 3.6 h, so the result
            // is sufficient.
            double f = D(fuel), r = D(burn), t = D(time);
            double reserveMin = reserve.SelectedIndex == 0 ? 30 : 45;
            double trip = r * t;
            double needed = trip + r * reserveMin / 60.0;
            double remain = f - trip;
            // The burn-rate control has a minimum of 1, so this division never divides by zero.
            double dur = f / r;
            // Comparing total fuel with trip plus reserve is equivalent to checking that the
            // landing remainder covers the reserve.
            bool ok = f >= needed;
            result.ForeColor = ok ? Theme.StatusOk : Theme.StatusFail;
            result.Text = $"航程耗油：{trip:F1} gal\r\n"
                + $"含储备（{reserveMin:F0} 分钟）共需：{needed:F1} gal\r\n"
                + $"按计划落地剩余：{remain:F1} gal\r\n"
                + $"现有燃油最大续航：{dur:F1} 小时\r\n"
                + (ok ? "结论：燃油充足（含所选储备）。" : "结论：燃油不足——落地剩余低于所选储备标准，请加油或缩短航程。");
        });
        return b;
    }

    // ─────── 升降计划 ───────
    private TabPage BuildDescentTab()
    {
        var b = Page("升降计划");
        var cur = Num(b, 16, "当前高度", 8000, 0, 45000, 0, 100, "ft");
        var tgt = Num(b, 56, "目标高度", 2000, 0, 45000, 0, 100, "ft");
        var rod = Num(b, 96, "下降率", 800, 100, 4000, 0, 50, "ft/min");
        var gs = Num(b, 136, "地速", 120, 30, 600, 0, 5, "kt");
        var result = Result(b, 240);
        CalcButton(b, 186, delegate
        {
            // Defaults: 8000 − 2000 = 6000 ft to lose.
            double alt = D(cur) - D(tgt);
            // A zero or negative difference (level or climb) shows a warning and stops; no climb
            // figures are computed.
            if (alt <= 0) { result.ForeColor = Theme.StatusWarn; result.Text = "目标高度不低于当前高度，无需下降。爬升计划请按飞机手册的爬升率另行计算。"; return; }
            // The descent-rate minimum is 100, so the divisor is never zero. At the defaults, 6000
            // / 800 = 7.5 min.
            double minutes = alt / D(rod);
            // Distance covered during the descent: 120 kt × 7.5 / 60 = 15 NM before the target.
            double lead = D(gs) * minutes / 60.0;
            double dtg = alt / 318.0;                 // 3° 下滑系数 ≈ 318 ft/NM
            double needRod = D(gs) * 5.3;             // ft/min ≈ 地速 × 5.3
            result.ForeColor = Theme.TextPrimary;
            // At the defaults, the 3° line gives 6000 / 318 ≈ 18.9 NM and 120 × 5.3 = 636 ft/min.
            result.Text = $"需下降：{alt:F0} ft\r\n"
                + $"按 {D(rod):F0} ft/min：{minutes:F1} 分钟，提前 {lead:F1} NM 开始下降\r\n"
                + $"3° 下滑参考：提前 {dtg:F1} NM 开始，所需下降率约 {needRod:F0} ft/min";
        });
        return b;
    }

    // ─────── 风况 ───────
    private TabPage BuildWindTab()
    {
        var b = Page("风况");
        var wd = Num(b, 16, "风向（从哪吹来）", 270, 0, 360, 0, 5, "°");
        var ws = Num(b, 56, "风速", 20, 0, 150, 0, 1, "kt");
        var rwy = Num(b, 96, "跑道航向 / 航迹向", 240, 0, 360, 0, 5, "°");
        var tas = Num(b, 136, "真空速", 120, 40, 600, 0, 5, "kt");
        var result = Result(b, 240);
        CalcButton(b, 186, delegate
        {
            // The wind angle relative to the runway or track. Defaults 270 − 240 give 30°.
            // Normalizing keeps negative differences in 0–360 so the cos and sin signs stay
            // consistent.
            double diff = Norm360(D(wd) - D(rwy));
            // Example: 20 × cos 30° ≈ 17.3 kt headwind. A negative value means tailwind.
            double head = D(ws) * Math.Cos(Rad(diff));             // 顶风为正
            // Example: 20 × sin 30° = 10 kt from the right.
            double cross = D(ws) * Math.Sin(Rad(diff));            // 侧风，右侧为正
            // 偏流角 = asin(风速 × sin(风角) / 真空速)
            double drift = Deg(Math.Asin(Math.Clamp((D(ws) * Math.Sin(Rad(diff))) / D(tas), -1, 1)));
            // The heading is the track plus the drift angle (the nose turns into the wind), wrapped
            // to 0–360. In the example, 240 + 4.8 ≈ 245°.
            double hdg = Norm360(D(rwy) + drift);
            // The true airspeed component along the track minus the headwind. Example: 120 × cos
            // 4.8° − 17.3 ≈ 102 kt.
            double gs = D(tas) * Math.Cos(Rad(drift)) - D(ws) * Math.Cos(Rad(diff));
            result.ForeColor = Theme.TextPrimary;
            // Signs choose the words only; magnitudes are printed with Math.Abs.
            result.Text = $"跑道风分量：{(head >= 0 ? "顶风" : "顺风")} {Math.Abs(head):F0} kt · 侧风 {Math.Abs(cross):F0} kt（风从{(cross >= 0 ? "右" : "左")}侧来）\r\n"
                + $"偏流修正：{(drift >= 0 ? "右" : "左")}修 {Math.Abs(drift):F1}° · 应飞航向 {hdg:F0}°\r\n"
                + $"预计地速：{gs:F0} kt";
        });
        return b;
    }

    // ─────── 空气数据 / TAS 近似 ───────
    private TabPage BuildAirDataTab()
    {
        var b = Page("空气数据");
        var ias = Num(b, 16, "指示空速 IAS", 100, 20, 600, 0, 5, "kt");
        var pa = Num(b, 56, "气压高度", 8000, -1500, 45000, 0, 100, "ft");
        var oat = Num(b, 96, "外界温度 OAT", -5, -60, 50, 0, 1, "°C");
        var result = Result(b, 200);
        CalcButton(b, 146, delegate
        {
            // ISA 标准大气（海平面 15 °C、递减率 1.98 °C/1000 ft）
            double isaT = 15 - 1.98 * D(pa) / 1000.0;              // °C
            // Each °C above ISA adds 120 ft. Defaults: ISA at 8000 ft is 15 − 15.84 = −0.84 °C, so
            // 8000 + 120 × (−5 + 0.84) ≈ 7501 ft.
            double dens = D(pa) + 120 * (D(oat) - isaT);           // ft
            // TAS ≈ IAS / sqrt(sigma)，低速近似
            double sigma = Math.Pow(1 - 6.875e-6 * dens, 4.2561);
            // Sigma is floored at 0.2, which caps TAS at about 2.24 × IAS. Defaults: sigma ≈
            // 0.798, so 100 / √0.798 ≈ 112 kt.
            double tas = D(ias) / Math.Sqrt(Math.Max(0.2, sigma));
            result.ForeColor = Theme.TextPrimary;
            // The "+0;-0" format prints the deviation with an explicit sign, for example −4 or +3.
            result.Text = $"该高度 ISA 温度：{isaT:F0} °C（偏差 {D(oat) - isaT:+0;-0} °C）\r\n"
                + $"密度高度：{dens:F0} ft\r\n"
                + $"真空速 TAS ≈ {tas:F0} kt（低速近似，未计压缩性与仪表误差）";
        });
        return b;
    }

    // ─────── 换算 ───────
    /// <summary>"换算"页一行：UnitA 与 UnitB 之间双向换算。</summary>
    private sealed class ConvRow
    {
        /// <summary>
        /// The numeric box whose value is converted; its number is never rewritten when the
        /// direction flips.
        /// </summary>
        public required System.Windows.Forms.NumericUpDown Input;
        public required Label Output;
        public required Func<double, double> Forward;   // A → B
        public required Func<double, double> Backward;  // B → A
        public required string UnitA;
        public required string UnitB;
        public required Label DirLabel;
        /// <summary>
        /// True applies Forward and shows UnitB; false applies Backward and shows UnitA.
        /// </summary>
        public bool AToB = true;
    }

    private TabPage BuildConvertTab()
    {
        var b = Page("换算");
        // Each tuple holds the row label, default input, A→B function, B→A function, unit A and
        // unit B. The default must lie inside the input's ±100000 range.
        var pairs = new[]
        {
            ("高度", 10000.0, new Func<double,double>(v => v * 0.3048), new Func<double,double>(v => v / 0.3048), "ft", "m"),
            ("距离", 100.0,   new Func<double,double>(v => v * 1.852),  new Func<double,double>(v => v / 1.852), "NM", "km"),
            ("速度", 120.0,   new Func<double,double>(v => v * 1.852),  new Func<double,double>(v => v / 1.852), "kt", "km/h"),
            ("油量", 40.0,    new Func<double,double>(v => v * 3.785),  new Func<double,double>(v => v / 3.785), "US gal", "L"),
            ("重量", 150.0,   new Func<double,double>(v => v * 0.4536), new Func<double,double>(v => v / 0.4536), "lb", "kg"),
            ("气压", 29.92,   new Func<double,double>(v => v * 33.8639),           new Func<double,double>(v => v / 33.8639), "inHg", "hPa"),
            ("温度", 15.0,    new Func<double,double>(v => v * 9 / 5 + 32),       new Func<double,double>(v => (v - 32) * 5 / 9), "°C", "°F"),
        };

        int y = 14;
        foreach (var (name, defVal, fwd, back, ua, ub) in pairs)
        {
            // All required members must appear in the initializer. Input, Output and DirLabel
            // receive the controls created below, before RefreshRow first reads them.
            var row = new ConvRow
            {
                Forward = fwd,
                Backward = back,
                UnitA = ua,
                UnitB = ub,
                DirLabel = null!,
                Input = null!,
                Output = null!
            };

            // name label
            var l = new Label { Text = name, Font = Theme.Ui(10.5f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new System.Drawing.Point(18, y + 3) };
            b.Controls.Add(l);

            // input
            var n = new System.Windows.Forms.NumericUpDown
            {
                Font = Theme.Ui(11f, System.Drawing.FontStyle.Regular), Minimum = -100000, Maximum = 100000, Value = (decimal)defVal,
                DecimalPlaces = 2, Size = new System.Drawing.Size(120, 28), Location = new System.Drawing.Point(90, y)
            };
            // DecimalPlaces = 2 keeps defaults such as 29.92 exact.
            row.Input = n;

            // direction indicator
            var dir = new Label { Text = ua + " → " + ub, Font = Theme.Ui(10f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextSecondary, AutoSize = true, Location = new System.Drawing.Point(222, y + 3) };
            row.DirLabel = dir;

            // output
            var o = new Label { Font = Theme.Ui(11f, System.Drawing.FontStyle.Bold), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new System.Drawing.Point(360, y + 2) };
            row.Output = o;

            // toggle direction button
            var btn = new RoundedButton { Text = "⇄", Font = Theme.Ui(10f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextPrimary, Size = new System.Drawing.Size(44, 28), Location = new System.Drawing.Point(560, y) };
            btn.Click += delegate
            {
                // Flipping keeps the same number and reinterprets it in the other unit. For
                // example, 10000 reads as 3048.00 m from ft, then as 32808.40 ft from m.
                row.AToB = !row.AToB;
                // The direction label is rebuilt from the row's units each time so it matches
                // AToB.
                dir.Text = row.AToB ? row.UnitA + " → " + row.UnitB : row.UnitB + " → " + row.UnitA;
                RefreshRow(row);
            };

            // The row converts live on every change; there is no calculate button on this tab.
            n.ValueChanged += delegate { RefreshRow(row); };

            b.Controls.Add(n);
            b.Controls.Add(dir);
            b.Controls.Add(o);
            b.Controls.Add(btn);

            // Fills the output once at build time. Rows are spaced 42 px apart, so after seven
            // rows y = 14 + 7 × 42 = 308.
            RefreshRow(row);
            y += 42;
        }

        // flight level convenience
        var fl = Num(b, y + 6, "飞行高度层 FL", 100, 10, 600, 0, 5, "");
        var flOut = Result(b, y + 48);
        flOut.Size = new System.Drawing.Size(780, 60);
        // A flight level is hundreds of feet. For example, FL100 → 10000 ft → 3048 m.
        Action updFl = delegate { double f = D(fl); double ft = f * 100; flOut.Text = "FL" + f.ToString("F0") + " = " + ft.ToString("F0") + " ft = " + (ft * 0.3048).ToString("F0") + " m"; };
        fl.ValueChanged += delegate { updFl(); };
        updFl();
        return b;
    }

    private static void RefreshRow(ConvRow row)
    {
        double v = D(row.Input);
        // Example: 15 °C forward gives 15 × 9 / 5 + 32 = 59.00 °F.
        double res = row.AToB ? row.Forward(v) : row.Backward(v);
        row.Output.Text = res.ToString("F2") + " " + (row.AToB ? row.UnitB : row.UnitA);
    }

    // ─────── 程序捷径（标准转弯 + 等待进入） ───────
    private TabPage BuildProcedureTab()
    {
        var b = Page("程序");
        // 标准转弯（3° / 秒）
        var hdr1 = new Label { Text = "标准转弯（1 率）", Font = Theme.Ui(12f, System.Drawing.FontStyle.Bold), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new System.Drawing.Point(18, 14) };
        b.Controls.Add(hdr1);
        var tas = Num(b, 48, "真空速", 120, 40, 600, 0, 5, "kt");
        var dh = Num(b, 88, "航向改变量", 90, 1, 360, 0, 5, "°");
        var res1 = Result(b, 128);
        res1.Size = new System.Drawing.Size(780, 56);
        Action updStd = delegate
        {
            // Converts knots to metres per second: 120 kt ≈ 61.7 m/s.
            double v = D(tas) * 0.514444;      // m/s
            // For a coordinated turn, tan(bank) = v × ω / g, with ω = π/60 rad/s for a 3°/s turn.
            // At 120 kt, atan(61.7 × 0.0524 / 9.81) ≈ 18°, against the shown rule of thumb 120/10
            // + 7 = 19°.
            double bank = Deg(Math.Atan(v * (Math.PI / 60.0) / 9.81));
            // At 3°/s, a 90° change takes 30 s.
            double t = D(dh) / 3.0;
            res1.Text = $"所需坡度 ≈ {bank:F0}°（经验式 TAS/10+7 = {D(tas) / 10.0 + 7.0:F0}°）· 转完 {D(dh):F0}° 需 {t:F0} 秒";
        };
        tas.ValueChanged += delegate { updStd(); };
        dh.ValueChanged += delegate { updStd(); };
        // The first call fills the result before any value is changed.
        updStd();

        // 等待进入方式（FAA 扇区）
        var hdr2 = new Label { Text = "等待程序进入方式", Font = Theme.Ui(12f, System.Drawing.FontStyle.Bold), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new System.Drawing.Point(18, 204) };
        b.Controls.Add(hdr2);
        var inbound = Num(b, 238, "等待航线向（入航）", 360, 0, 360, 0, 5, "°");
        var heading = Num(b, 278, "当前航向", 90, 0, 360, 0, 5, "°");
        var side = new ComboBox
        {
            Font = Theme.Ui(10.5f, System.Drawing.FontStyle.Regular), DropDownStyle = ComboBoxStyle.DropDownList,
            Size = new System.Drawing.Size(150, 28), Location = new System.Drawing.Point(190, 318)
        };
        side.Items.AddRange(new object[] { "标准（右）等待", "左等待" });
        side.SelectedIndex = 0;
        var sl = new Label { Text = "等待模式", Font = Theme.Ui(10.5f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new System.Drawing.Point(18, 321) };
        b.Controls.Add(sl);
        b.Controls.Add(side);
        var res2 = Result(b, 392);
        res2.Size = new System.Drawing.Size(780, 110);
        Action updEntry = delegate
        {
            double ih = D(inbound), hdgv = D(heading);
            // Left holds mirror the angle by swapping the operands. Defaults (inbound 360, heading
            // 90): right gives Norm360(90 − 360) = 90, which is direct; left gives 270, which is
            // parallel.
            double rel = side.SelectedIndex == 0 ? Norm360(hdgv - ih) : Norm360(ih - hdgv);
            string mode, how;
            // Within 110° right and 70° left of the inbound course is direct entry (180°), 110–180° is
            // teardrop and 180–290° is parallel. Norm360 turns a negative difference such as −30 into
            // 330, which falls in the direct sector.
            if (rel <= 110 || rel >= 290) { mode = "直接进入（Direct）"; how = "过等待定位点后，直接转向出航航向进入等待航线。"; }
            else if (rel <= 180) { mode = "泪滴进入（Teardrop）"; how = "过定位点后朝等待一侧偏置约 30° 飞出航段时间，再转回切入入航航线。"; }
            else { mode = "平行进入（Parallel）"; how = "过定位点后转到非等待一侧与入航向平行反向飞行，再转回切入入航航线。"; }
            // Shows the computed angle so the user can see which sector boundary applied.
            res2.Text = $"夹角 {rel:F0}° → {mode}\r\n{how}\r\n（按 FAA 扇区规则判定，实际以管制指令与航图为准）";
        };
        inbound.ValueChanged += delegate { updEntry(); };
        heading.ValueChanged += delegate { updEntry(); };
        side.SelectedIndexChanged += delegate { updEntry(); };
        updEntry();
        return b;
    }

    // ─────── 气象速查 / METAR · TAF ───────
    private TabPage BuildWeatherTab()
    {
        var b = Page("气象速查");
        // Uses the saved airport when one is set; otherwise it falls back to a fixed code.
        var code = new TextBox
        {
            Font = Theme.Ui(12f, System.Drawing.FontStyle.Regular),
            Size = new System.Drawing.Size(130, 28), Location = new System.Drawing.Point(190, 16),
            Text = _settings.MetarAirport.Length > 0 ? _settings.MetarAirport : "ZSSS",
            CharacterCasing = CharacterCasing.Upper
        };
        var cl = new Label { Text = "机场 ICAO 四码", Font = Theme.Ui(10.5f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new System.Drawing.Point(18, 20) };
        b.Controls.Add(cl);
        b.Controls.Add(code);

        // TAF/METAR 原文输出卡（纯文本）
        var output = new TextBox
        {
            Font = new System.Drawing.Font("Consolas", 10.5f),
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Theme.Card, ForeColor = Theme.TextPrimary,
            Location = new System.Drawing.Point(18, 96), Size = new System.Drawing.Size(790, 420)
        };
        b.Controls.Add(output);

        var btn = new RoundedButton { Text = "查询 METAR / TAF", Font = Theme.Ui(10.5f, System.Drawing.FontStyle.Regular), ForeColor = Theme.TextPrimary, Size = new System.Drawing.Size(170, 34), Location = new System.Drawing.Point(340, 14) };
        btn.Click += async delegate
        {
            // Trimmed and uppercased again, since pasted text may carry spaces. Only the length is
            // checked, not the characters.
            string id = code.Text.Trim().ToUpperInvariant();
            if (id.Length != 4) { output.Text = "请输入 4 位 ICAO 代码。"; return; }
            // Disabled during the request so repeated clicks cannot start overlapping queries. It
            // is re-enabled in finally whatever the outcome.
            btn.Enabled = false;
            output.Text = "正在查询…";
            try
            {
                // The two requests run one after the other; the TAF request starts only after the
                // METAR result arrives.
                string metar = await FetchRawAsync("metar", id, "rawOb");
                string taf = await FetchRawAsync("taf", id, "rawTAF");
                output.Text = id + "\r\n" + metar + "\r\n\r\n" + id + "\r\n" + taf;
            }
            catch (Exception ex)
            {
                // Network errors, timeouts from the 8-second client limit and JSON parse errors
                // all land here.
                output.Text = "查询失败：" + ex.Message + "（检查网络）";
            }
            finally { btn.Enabled = true; }
        };
        b.Controls.Add(btn);
        return b;
    }

    /// <summary>
    /// One static client is shared by every request in the form. Its Timeout causes a stalled
    /// request to fail with an exception instead of hanging.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>从 aviationweather.gov 的 JSON 接口取 METAR/TAF 原文。</summary>
    private static async Task<string> FetchRawAsync(string kind, string id, string field)
    {
        // kind selects the product endpoint, and field names the JSON property holding the raw
        // text.
        string url = "https://aviationweather.gov/api/data/" + kind + "?ids=" + id + "&format=json";
        using var resp = await Http.GetAsync(url);
        // An HTTP error status is returned as display text with the numeric code instead of being
        // thrown.
        if (!resp.IsSuccessStatusCode) return "（接口返回 " + ((int)resp.StatusCode) + "）";
        string body = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(body);
        // The response is expected to be a JSON array of reports. Only the first element is read,
        // and an empty array means no data.
        if (doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0)
        {
            var first = doc.RootElement[0];
            // A missing property reports no data for the station. A JSON null value reports that
            // there is no raw text.
            return first.TryGetProperty(field, out var v) ? v.GetString() ?? "（无原文）" : "（该站暂无数据）";
        }
        return "（该站暂无数据）";
    }
}
