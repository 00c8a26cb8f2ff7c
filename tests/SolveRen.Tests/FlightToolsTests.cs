/*
 * Tests for the flight-tools window. Each tab is driven the same way: select the page, type
 * numbers into its spin boxes in control order, press 计算 where there is one, and read the result
 * labels. The numbers in the result text are then checked, in order, against values the test
 * computes from first principles. The weather tab is tested separately by querying four-letter
 * station codes and comparing the exact text that comes back.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SolveRen.Tests;

/// <summary>飞行计划工具：各页结果对照独立算出的航空数值，及 METAR/TAF 查询。</summary>
public class FlightToolsTests
{
    const double Ft = 0.3048, Nm = 1852, G = 9.80665;
    static readonly double Tan3 = Math.Tan(3 * Math.PI / 180);

    /// <summary>
    /// Selects the named page as well as returning it, since reading a page whose tab is not shown
    /// can fail. Single throws if the form has more than one TabControl or two pages share a title.
    /// </summary>
    static TabPage Tab(Form f, string name)
    {
        var tabs = TestHost.All(f).OfType<TabControl>().Single();
        var p = tabs.TabPages.Cast<TabPage>().Single(t => t.Text == name);
        tabs.SelectedTab = p;
        return p;
    }

    /// <summary>
    /// Values go to the spin boxes in the order they sit in the page's Controls collection. Boxes
    /// past the end of v keep their value, and passing more values than there are boxes throws.
    /// </summary>
    static NumericUpDown[] Set(TabPage p, params decimal[] v)
    {
        var n = p.Controls.OfType<NumericUpDown>().ToArray();
        for (int i = 0; i < v.Length; i++) n[i].Value = v[i];
        return n;
    }

    /// <summary>
    /// Labels with AutoSize off are taken to be result labels, and fixed captions are skipped. Calc
    /// relies on the last of them being the main result.
    /// </summary>
    static Label[] Results(TabPage p) => p.Controls.OfType<Label>().Where(l => !l.AutoSize).ToArray();

    static string Calc(TabPage p)
    {
        TestHost.Find<RoundedButton>(p, "计算").PerformClick();
        return Results(p).Last().Text;
    }

    /// <summary>文中数字依次与期望值相符：误差不超过显示位数的半个单位加 rel 的相对误差（经验式的余量）。</summary>
    static void Near(string text, double rel, params double[] exp)
    {
        // Every signed integer or decimal in the text counts, units included, such as the 3 in
        // "3°". The text must therefore hold exactly as many numbers as expected values. Group 1
        // captures the decimals so the tolerance can follow the shown precision.
        var m = Regex.Matches(text, @"[-+]?\d+(?:\.(\d+))?").Cast<Match>().ToArray();
        Assert.True(m.Length == exp.Length, text);
        for (int i = 0; i < exp.Length; i++)
        {
            double v = double.Parse(m[i].Value, CultureInfo.InvariantCulture);
            // Example: "2.9" has one decimal, so tol = 0.05 + 0.001·2.9 ≈ 0.053.
            double tol = 0.5 * Math.Pow(10, -m[i].Groups[1].Length) + rel * Math.Abs(exp[i]);
            Assert.True(Math.Abs(v - exp[i]) <= tol, $"{text}\n第 {i + 1} 个数 {v}，应为 {exp[i]:F2}");
        }
    }

    [Fact]
    public Task Fuel_descent_wind_and_air_data_calculate_correct_values() => TestHost.Ui(async () =>
    {
        using var f = new FlightToolsForm(TestHost.FreshSettings());
        f.Show();
        await Task.Yield();

        var fuel = Tab(f, "燃油");
        // 25 = 10 × 2.5. With the first value at 29 the page reports a shortage, and at 31 it
        // reports enough fuel, so the threshold lies between the two.
        var n = Set(fuel, 29, 10, 2.5m);
        fuel.Controls.OfType<ComboBox>().Single().SelectedIndex = 0;   // 储备 30 分钟
        var text = Calc(fuel);
        Near(text, 0.001, 25, 30, 30, 4, 2.9);
        Assert.Contains("燃油不足", text);
        n[0].Value = 31;
        Assert.Contains("燃油充足", Calc(fuel));

        var descent = Tab(f, "升降计划");
        // 10000 → 3000 ft is a 7000 ft drop, taking 10 min at 700 ft/min and covering 140·10/60 ≈
        // 23.3 nm. At tan3° ≈ 0.0524 the path loses about 318 ft per nm, so it starts about 22.0
        // nm out and needs about 743 ft/min at 140 kt.
        n = Set(descent, 10000, 3000, 700, 140);
        // 3° 下滑：每海里下降 tan3°·1852/0.3048 ft；下降率 = 地速(ft/min)·tan3°
        Near(Calc(descent), 0.01, 7000, 700, 10, 140 * 10 / 60.0, 3, 7000 / (Tan3 * Nm / Ft), 140 * Nm / Ft / 60 * Tan3);
        n[0].Value = 3000;
        // A target at or above the current altitude yields this exact message and no numbers.
        Assert.Equal("目标高度不低于当前高度，无需下降。爬升计划请按飞机手册的爬升率另行计算。", Calc(descent));

        var wind = Tab(f, "风况");
        Set(wind, 300, 25, 250, 150);
        // The wind is 50° off the 250° track. Head = 25·cos50° ≈ 16.1 kt, cross ≈ 19.2 kt, and WCA
        // = asin(19.2/150) ≈ 7.3°. That gives a heading of about 257.3° and a ground speed of
        // 150·cos7.3° − 16.1 ≈ 132.7 kt.
        double a = 50 * Math.PI / 180, head = 25 * Math.Cos(a), cross = 25 * Math.Sin(a), wca = Math.Asin(cross / 150);
        // 风从右前方来：顶风、右侧风，机头向右（迎风）修正，航向 = 航迹 + 修正角
        text = Calc(wind);
        Near(text, 0.001, head, cross, wca * 180 / Math.PI, 250 + wca * 180 / Math.PI, 150 * Math.Cos(wca) - head);
        Assert.Matches("顶风.*风从右侧来.*\\s+偏流修正：右修", text);

        var air = Tab(f, "空气数据");
        Set(air, 100, 6000, 25);
        // 标准大气：气压比 → 密度比 σ → 密度高度；TAS = IAS/√σ（低速）
        double isa = 15 - 0.0019812 * 6000, pr = Math.Pow(1 - 6.8756e-6 * 6000, 5.2559), sigma = pr * 288.15 / (25 + 273.15);
        Near(Calc(air), 0.025, isa, 25 - isa, (1 - Math.Pow(sigma, 1 / 4.2559)) / 6.8756e-6, 100 / Math.Sqrt(sigma));
    });

    [Fact]
    public Task Conversions_flight_level_turn_and_hold_entry_update_live() => TestHost.Ui(async () =>
    {
        using var f = new FlightToolsForm(TestHost.FreshSettings());
        f.Show();
        await Task.Yield();

        var conv = Tab(f, "换算");
        var n = conv.Controls.OfType<NumericUpDown>().ToArray();
        // Each output label is found by position, two controls after its input in the Controls
        // order. Reordering the page's controls breaks this lookup.
        Label Out(int i) => (Label)conv.Controls[conv.Controls.IndexOf(n[i]) + 2];
        var rows = new (decimal v, double exp)[]
        {
            (5000, 5000 * Ft), (250, 250 * 1.852), (300, 300 * 1.852), (10, 10 * 3.785411784),
            (200, 200 * 0.45359237), (30.12m, 30.12 * 33.8639), (100, 212),
        };
        for (int i = 0; i < rows.Length; i++)
        {
            n[i].Value = rows[i].v;
            Near(Out(i).Text, 0.001, rows[i].exp);
        }
        ((Button)conv.Controls[conv.Controls.IndexOf(n[6]) + 3]).PerformClick();   // 温度 ⇄
        n[6].Value = -40;
        // −40 is the one value that reads the same in both scales, so this result only confirms
        // the direction changed.
        Assert.Equal("-40.00 °C", Out(6).Text);
        n[7].Value = 350;
        // The eighth box is a flight level: FL350 is 35000 ft, about 10668 m.
        Near(Results(conv).Last().Text, 0.001, 350, 35000, 35000 * Ft);

        var proc = Tab(f, "程序");
        n = Set(proc, 150, 180);
        // 1 率转弯 3°/s：坡度 = atan(v·ω/g)
        double bank = Math.Atan(150 * Nm / 3600 * (3 * Math.PI / 180) / G) * 180 / Math.PI;
        Near(Results(proc)[0].Text, 0.01, bank, 10, 7, 22, 180, 60);

        // FAA 扇区：以入航向为基准（左等待镜像），−70°～+110° 直接、+110°～180° 泪滴、180°～290° 平行
        var side = proc.Controls.OfType<ComboBox>().Single();
        foreach (var (inbound, hdg, left, mode) in new[]
        {
            (90, 180, 0, "直接进入"), (90, 30, 0, "直接进入"), (90, 230, 0, "泪滴进入"), (90, 300, 0, "平行进入"),
            (90, 0, 1, "直接进入"), (90, 310, 1, "泪滴进入"), (90, 200, 1, "平行进入"),
        })
        {
            // There is no button press here, so the entry label must recompute as soon as a value
            // or the side changes.
            n[2].Value = inbound; n[3].Value = hdg; side.SelectedIndex = left;
            Assert.True(Results(proc)[1].Text.Contains(mode), $"入航 {inbound}° 航向 {hdg}° 左等待={left}: 应为{mode}\n{Results(proc)[1].Text}");
        }
    });

    [Fact]
    public Task Metar_taf_query_shows_station_text_and_refuses_bad_codes() => TestHost.Ui(async () =>
    {
        using var f = new FlightToolsForm(TestHost.FreshSettings());
        f.Show();
        var wx = Tab(f, "气象速查");
        var boxes = wx.Controls.OfType<TextBox>().ToArray();
        var btn = TestHost.Find<RoundedButton>(wx, "查询 METAR / TAF");
        async Task<string> Query(string code)
        {
            boxes[0].Text = code;
            btn.PerformClick();
            // The query runs asynchronously. It is finished only once the button is re-enabled and
            // the placeholder text has been replaced.
            await TestHost.Until(() => btn.Enabled && boxes[1].Text != "正在查询…", "查询 " + code);
            return boxes[1].Text;
        }

        Assert.Equal("ZSSS", boxes[0].Text);
        // Lowercase input is accepted and echoed in uppercase. The METAR and TAF blocks are
        // separated by a blank line and use CRLF line ends.
        Assert.Matches(@"^ZSSS\r\nMETAR ZSSS \d{6}Z 05008KT .* 11/05 Q1022 NOSIG\r\n\r\nZSSS\r\nTAF ZSSS \d{6}Z .* BECMG \d{4}/\d{4} 36010KT=$", await Query("zsss"));
        // An unknown station still gets both headings, each with a no-data note.
        Assert.Equal("ZZZZ\r\n（该站暂无数据）\r\n\r\nZZZZ\r\n（该站暂无数据）", await Query("ZZZZ"));
        // Three-letter and five-letter codes are both rejected before any lookup, with the same
        // message.
        Assert.Equal("请输入 4 位 ICAO 代码。", await Query("ZSS"));
        Assert.Equal("请输入 4 位 ICAO 代码。", await Query("ZSSSS"));
    });
}
