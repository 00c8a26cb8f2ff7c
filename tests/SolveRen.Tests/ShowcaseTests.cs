/*
 * Tests for features that use web data: the showcase screen, downloading and staging updates, and
 * the one-click self-test. Showcase scenes are drawn by calling the form's protected paint and
 * timer handlers through reflection into a bitmap, and each picture is hashed so scenes can be
 * compared. The update test writes a package and a manifest with its SHA-256 into the web folder,
 * then checks how the launcher's own executable is swapped. The self-test probe watches for the
 * modal dialog while the button click blocks.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Security.Cryptography;

namespace SolveRen.Tests;

/// <summary>对着 web 替身的三项工作：展示模式、更新暂存、一键自检。</summary>
public class ShowcaseTests
{
    const BindingFlags Priv = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Invokes a non-public instance method through reflection, so protected handlers such as
    /// OnPaint and OnTick can be called directly.
    /// </summary>
    static void Call(object o, Type t, string method, object arg) => t.GetMethod(method, Priv)!.Invoke(o, [arg]);

    [Fact]
    public Task Showcase_from_tray_shows_stand_in_data_paints_five_scenes_caches_location_and_closes_on_key() => TestHost.Ui(async () =>
    {
        var form = new MainForm(TestHost.FreshSettings());
        TestHost.TrayItem(form, "展示模式").PerformClick();
        var sc = TestHost.Field<ShowcaseForm>(form, "_showcase");
        var ctx = TestHost.Field<ShowcaseContext>(sc, "_ctx");
        // Weather, METAR and flight data arrive asynchronously. The test waits until all three
        // have been fetched.
        await TestHost.Until(() => ctx.Weather != null && ctx.Metar != null && ctx.Flights.Count > 0, "天气、METAR 与航班", 30000);
        Assert.Equal(("江阴", 9.4), (ctx.Weather!.City, ctx.Weather.Temp));
        Assert.Equal("ZSSS", ctx.Metar!.Icao);   // 候选站里离江阴最近
        Assert.Equal(new[] { "7804e2", "7806d9", "780a1b", "7810f7", "781c3d", "78a2c4" }, ctx.Flights.Select(f => f.Icao).OrderBy(x => x));

        await TestHost.Until(() => SettingsStore.Load().CachedLat != null, "IP 定位写入 settings.json");
        var saved = SettingsStore.Load();
        Assert.Equal((31.91, 120.26, "江阴"), (saved.CachedLat, saved.CachedLon, saved.CachedCity));

        // Stopping the animation timer means the scene and the data alone decide each picture, so
        // the hashes below can be compared.
        TestHost.Field<System.Windows.Forms.Timer>(sc, "_anim").Stop();   // 定格动画，画面只随场景与数据变
        string Paint(int i)
        {
            using var bmp = new Bitmap(sc.ClientSize.Width, sc.ClientSize.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) Call(sc, typeof(ShowcaseForm), "OnPaint", new PaintEventArgs(g, sc.ClientRectangle));
            var data = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, bmp.PixelFormat);
            var px = new int[bmp.Width * bmp.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, px, 0, px.Length);
            bmp.UnlockBits(data);
            // A picture whose pixels are all equal means the scene drew nothing.
            Assert.True(px.Any(p => p != px[0]), $"第 {i + 1} 幕是纯色");
            var bytes = new byte[px.Length * 4];
            Buffer.BlockCopy(px, 0, bytes, 0, bytes.Length);
            // The pixel data is hashed, so two scenes compare equal only if they are identical
            // pixel for pixel.
            return Convert.ToBase64String(SHA256.Create().ComputeHash(bytes));
        }
        var seen = new HashSet<string>();
        for (int i = 0; i < 5; i++)
        {
            Assert.Equal(i, TestHost.Field<int>(sc, "_sceneIndex"));
            var shot = Paint(i);
            Assert.True(seen.Add(shot), $"第 {i + 1} 幕与前面某幕相同");
            if (i is >= 1 and <= 3)   // 天气、METAR、雷达三幕要画出数据：去掉数据后画面应不同
            {
                var (w, m, fl) = (ctx.Weather, ctx.Metar, ctx.Flights);
                (ctx.Weather, ctx.Metar, ctx.Flights) = (null, null, []);
                Assert.NotEqual(shot, Paint(i));
                (ctx.Weather, ctx.Metar, ctx.Flights) = (w, m, fl);
            }
            // Firing the rotation timer's tick moves to the next scene. After five ticks the index
            // wraps back to 0.
            Call(TestHost.Field<System.Windows.Forms.Timer>(sc, "_rotate"), typeof(System.Windows.Forms.Timer), "OnTick", EventArgs.Empty);
        }
        Assert.Equal(0, TestHost.Field<int>(sc, "_sceneIndex"));

        // 能见度按英里分数报：1/2 SM ≈ 0.8 km，1 1/2 SM ≈ 2.4 km
        var visToKm = typeof(MetarScene).GetMethod("VisToKm", BindingFlags.Static | BindingFlags.NonPublic)!;
        // 0.5 × 1.609 ≈ 0.80 km and 1.5 × 1.609 ≈ 2.41 km, each shown with one decimal.
        Assert.Equal(new[] { "0.8 km", "2.4 km" }, new[] { "1/2", "1 1/2" }.Select(v => (string)visToKm.Invoke(null, [v])!));

        // Any key closes the showcase, and closing must clear MainForm's reference to it.
        Call(sc, typeof(ShowcaseForm), "OnKeyDown", new KeyEventArgs(Keys.Space));
        Assert.True(sc.IsDisposed);
        Assert.Null(typeof(MainForm).GetField("_showcase", Priv)!.GetValue(form));
        TestHost.Exit(form);
        form.Dispose();
    });

    [Fact]
    public Task Update_is_downloaded_verified_and_staged_beside_the_launcher_exe() => TestHost.Ui(async () =>
    {
        string exe = typeof(MainForm).Assembly.Location, old = exe + ".old", web = TestHost.WebDir;
        string manifest = Path.Combine(web, "version.json"), pkg = Path.Combine(web, "SolveRen-1.1.0.exe");
        // The launcher assembly itself gets replaced, so its bytes are kept to compare with the
        // .old copy.
        var original = File.ReadAllBytes(exe);
        var payload = System.Text.Encoding.UTF8.GetBytes("新版本 1.1.0 " + Guid.NewGuid());
        try
        {
            File.WriteAllBytes(pkg, payload);
            // BitConverter gives dashed uppercase hex. Removing the dashes gives the digest format
            // written into the manifest.
            var sha = BitConverter.ToString(SHA256.Create().ComputeHash(payload)).Replace("-", "");
            File.WriteAllText(manifest, $"{{\"version\":\"1.1.0\",\"downloadUrl\":\"https://launcher-updates.example/SolveRen-1.1.0.exe\",\"sha256\":\"{sha}\"}}");
            // Answers any prompt with Cancel, so the launcher does not restart itself.
            using var answer = new TestHost.ModalAnswerer("Cancel");
            var form = new MainForm(TestHost.FreshSettings());
            form.Show();
            var label = TestHost.Field<Label>(form, "_lblVersion");
            await TestHost.Until(() => label.Text.StartsWith("新版本"), "更新就绪", 30000);
            Assert.Equal("新版本 v1.1.0 已就绪 · 点击重启完成更新", label.Text);
            // Once staged, the new payload sits at the executable's path and the previous build is
            // kept as .old. No .new file may remain.
            Assert.Equal(payload, File.ReadAllBytes(exe));
            Assert.Equal(original, File.ReadAllBytes(old));
            Assert.False(File.Exists(exe + ".new"));
            TestHost.Exit(form);
        }
        finally
        {
            // Puts the original executable back so later tests run the real launcher.
            if (File.Exists(old)) { File.Delete(exe); File.Move(old, exe); }
            File.Delete(exe + ".new");
            File.Delete(manifest);
            File.Delete(pkg);
        }
    });

    [Fact]
    public Task Self_test_dialog_lists_health_serial_web_update_and_key_rows() => TestHost.Ui(async () =>
    {
        // Without version.json the update channel row reports a warning, which is checked below.
        File.Delete(Path.Combine(TestHost.WebDir, "version.json"));
        using var answer = new TestHost.ModalAnswerer("Cancel");
        var form = new MainForm(TestHost.FreshSettings());
        form.Show();
        var rows = new Dictionary<string, (string detail, Color dot)>();
        async Task Probe()
        {
            SelfTestForm? dlg = null;
            await TestHost.Until(() => (dlg = Application.OpenForms.OfType<SelfTestForm>().FirstOrDefault()) != null, "自检窗");
            var panel = TestHost.Field<Panel>(dlg!, "_rows");
            await TestHost.Until(() => panel.Controls.OfType<Label>().Any(l => l.Text == "按键测试"), "自检跑完", 20000);
            var l = panel.Controls.OfType<Label>().ToArray();
            // Rows are read three labels at a time: the dot (used for its colour), then the name,
            // then the detail.
            for (int i = 0; i < l.Length; i += 3) rows[l[i + 1].Text] = (l[i + 2].Text, l[i].ForeColor);
            dlg!.Close();
        }
        // Probe starts before the click, because the self-test dialog is modal and the click does
        // not return until Probe closes it.
        var probe = Probe();
        TestHost.Find<RoundedButton>(form, "按键自检").PerformClick();   // 模态，Probe 关掉后返回
        await probe;
        TestHost.Exit(form);

        Assert.Equal(new[] { "主控", "MobiFlight", "运行库", "配置文件", "面板屏", "MSFS 2020", "事件模块",
            "主控串口", "天气接口", "航班接口", "气象接口", "更新通道", "按键测试" }, rows.Keys);
        // The serial row reports how many RP2040 devices were found. The count is not fixed.
        Assert.Matches(@"^识别到 \d+ 个 RP2040 设备", rows["主控串口"].detail);
        foreach (var n in new[] { "天气接口", "航班接口", "气象接口" }) Assert.Equal(("连通正常", Theme.StatusOk), rows[n]);
        Assert.Equal(("官网版本文件待上线，随下次官网更新生效", Theme.StatusWarn), rows["更新通道"]);
        Assert.StartsWith("已开放", rows["按键测试"].detail);
    });
}
