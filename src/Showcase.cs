/*
 * Runs a borderless, topmost full-screen display on one chosen monitor and rotates through five
 * drawn scenes. ShowcaseForm owns a shared ShowcaseContext: a 33 ms animation timer updates its
 * clock fields and repaints, while the weather, METAR and flight refreshes fill its data fields
 * asynchronously, so each scene only reads the context inside Draw. A separate timer advances the
 * scene index, and once a minute the scene drawing is moved by a few pixels. Any key, any click,
 * or a mouse move of more than 12 pixels closes the form, which then restores the display power
 * state and the cursor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolveRen
{
    /// <summary>全屏展示模式：轮播姿态仪时钟、天气、METAR、航班雷达与世界时钟。</summary>
    public sealed class ShowcaseForm : Form
    {
        // ----- 屏保防烧显 -----
        static readonly (int dx, int dy)[] Shifts = { (0, 0), (4, 2), (-3, 4), (-4, -2), (3, -4) };

        private readonly AppSettings _settings;
        private readonly ShowcaseContext _ctx;
        private readonly List<IShowcaseScene> _scenes;
        /// <summary>
        /// Index into _scenes: the rotate timer advances it modulo the scene count and OnPaint
        /// reads it.
        /// </summary>
        private int _sceneIndex;
        private Point _lastMouse;
        /// <summary>
        /// The first MouseMove only records a baseline, so later moves are measured from where the
        /// pointer actually was rather than from (0,0).
        /// </summary>
        private bool _mouseSeen;
        /// <summary>
        /// Index into Shifts, advanced once every 60 seconds, so the five offsets repeat every five
        /// minutes.
        /// </summary>
        private int _shiftIndex;
        /// <summary>
        /// Flags for SetThreadExecutionState: CONTINUOUS together with DISPLAY_REQUIRED keeps the
        /// display awake until CONTINUOUS is set alone in OnFormClosed.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);
        /// <summary>
        /// 33 ms gives roughly 30 repaints per second, and each tick also updates the clock fields
        /// in the context.
        /// </summary>
        private readonly System.Windows.Forms.Timer _anim = new() { Interval = 33 };
        private readonly System.Windows.Forms.Timer _rotate = new();
        /// <summary>
        /// Each tick refreshes both weather and METAR, every 30 minutes.
        /// </summary>
        private readonly System.Windows.Forms.Timer _weatherTimer = new() { Interval = 30 * 60 * 1000 };
        private readonly System.Windows.Forms.Timer _flightTimer = new() { Interval = 45_000 };
        /// <summary>
        /// Keyed by ICAO address, this map merges both flight sources and persists across
        /// refreshes, so each aircraft keeps a single entry until its SeenAt is more than 5 minutes
        /// old.
        /// </summary>
        private readonly Dictionary<string, FlightInfo> _flightMap = new();
        /// <summary>
        /// MinValue makes the first refresh count as stale, so OpenSky is queried at once.
        /// </summary>
        private DateTime _lastOpenSkyFetch = DateTime.MinValue;
        /// <summary>
        /// The base for ctx.Seconds, the elapsed time that drives the scene animations.
        /// </summary>
        private readonly DateTime _openedAt = DateTime.Now;
        private DateTime _lastShift = DateTime.Now;

        /// <summary>
        /// Resolves the location, builds the context and scene list, and sets up the form's
        /// appearance. Timers are wired here but only started in OnShown.
        /// </summary>
        public ShowcaseForm(AppSettings settings, Screen target)
        {
            _settings = settings;

            // 天气/METAR 的位置：优先 IP 定位缓存（更"本地"），否则回落设置里的坐标
            string city = settings.ShowcaseWeatherCity;
            double lat = settings.ShowcaseWeatherLat;
            double lon = settings.ShowcaseWeatherLon;
            // The cached IP location is used only when the location is not pinned and both cached
            // coordinates are present. If the cached city is empty, the configured city name is
            // kept alongside the cached coordinates.
            if (!settings.ShowcaseLocationPinned
                && settings.CachedLat is double cLat && settings.CachedLon is double cLon)
            {
                city = string.IsNullOrEmpty(settings.CachedCity) ? city : settings.CachedCity;
                lat = cLat;
                lon = cLon;
            }

            _ctx = new ShowcaseContext
            {
                Settings = settings,
                Now = DateTime.Now,
                LocCity = city,
                LocLat = lat,
                LocLon = lon
            };
            // List order is the rotation order, and scene 0 is shown first.
            _scenes = new List<IShowcaseScene>
            {
                new AttitudeClockScene(),
                new WeatherScene(),
                new MetarScene(),
                new FlightRadarScene(),
                new WorldClockScene()
            };

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // With no border, taking the screen's full bounds covers the whole monitor.
            Bounds = target.Bounds;
            TopMost = true;
            BackColor = Color.FromArgb(5, 7, 10);
            ForeColor = Color.White;
            // Double buffering keeps the 30 full repaints per second from flickering.
            DoubleBuffered = true;
            // KeyPreview sends key presses to OnKeyDown so any key closes the form.
            KeyPreview = true;
            Text = "TELRAVEL 展示模式";

            // Clamped to at least 5 seconds: a setting of 0 or 3 gives 5000 ms, and 20 gives 20000
            // ms.
            _rotate.Interval = Math.Max(5, settings.ShowcaseRotateSeconds) * 1000;
            _anim.Tick += (_, _) =>
            {
                _ctx.Now = DateTime.Now;
                _ctx.Seconds = (DateTime.Now - _openedAt).TotalSeconds;
                // Once a minute the shift index advances, moving all scene drawing by a small
                // offset.
                if ((DateTime.Now - _lastShift).TotalSeconds >= 60)
                {
                    _lastShift = DateTime.Now;
                    _shiftIndex = (_shiftIndex + 1) % Shifts.Length;
                }
                Invalidate();
            };
            // Only the index changes here; the next animation tick repaints with the new scene.
            _rotate.Tick += (_, _) => _sceneIndex = (_sceneIndex + 1) % _scenes.Count;
            // Both refreshes are started without awaiting, and each writes to the context only
            // when it gets a non-null result.
            _weatherTimer.Tick += (_, _) => { _ = RefreshWeatherAsync(); _ = RefreshMetarAsync(); };
            _flightTimer.Tick += (_, _) => _ = RefreshFlightsAsync();
        }

        /// <summary>始终优先匹配 2048×1536 的显示器，否则取面积最大的副屏，再回落主屏。</summary>
        public static Screen FindTargetScreen()
        {
            foreach (var s in Screen.AllScreens)
                if (s.Bounds.Width == 2048 && s.Bounds.Height == 1536) return s;

            Screen? best = null;
            // Non-primary screens are compared by pixel area, so 1920×1080 (2,073,600) beats
            // 1280×1024 (1,310,720). A tie keeps the screen found first.
            foreach (var s in Screen.AllScreens)
            {
                if (s.Primary) continue;
                if (best == null
                    || s.Bounds.Width * s.Bounds.Height > best.Bounds.Width * best.Bounds.Height)
                    best = s;
            }
            return best ?? Screen.PrimaryScreen ?? Screen.AllScreens[0];
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Paired with Cursor.Show in OnFormClosed so that the hide and show calls balance.
            Cursor.Hide();
            // 展示期间阻止显示器休眠；关闭时恢复默认
            SetThreadExecutionState(ES_CONTINUOUS | ES_DISPLAY_REQUIRED);
            // Timers start only once the form is visible, so no tick runs before the first paint.
            _anim.Start();
            _rotate.Start();
            _weatherTimer.Start();
            _flightTimer.Start();
            // Fetch immediately, because the timers' first ticks come only after 30 minutes and 45
            // seconds.
            _ = RefreshWeatherAsync();
            _ = RefreshMetarAsync();
            _ = RefreshFlightsAsync();
            // Auto-locate runs only when it is enabled, the location is not pinned and no
            // coordinates are cached. Once coordinates are cached, later sessions skip it and the
            // constructor uses the cache.
            if (_settings.ShowcaseAutoLocate && !_settings.ShowcaseLocationPinned
                && (_settings.CachedLat == null || _settings.CachedLon == null))
            {
                _ = AutoLocateAsync();
            }
        }

        /// <summary>本机外网 IP 反查位置；结果缓存进设置，下次展示直接用，失败就沿用旧的。</summary>
        private async Task AutoLocateAsync()
        {
            var loc = await GeoLocationService.FetchAsync();
            // The form may have closed during the await, so nothing is written back after
            // disposal.
            if (loc == null || IsDisposed) return;
            // An empty city keeps the previous name, but the coordinates are always replaced.
            if (!string.IsNullOrEmpty(loc.City)) _ctx.LocCity = loc.City;
            _ctx.LocLat = loc.Lat; _ctx.LocLon = loc.Lon;
            _settings.CachedCity = _ctx.LocCity;
            _settings.CachedLat = loc.Lat;
            _settings.CachedLon = loc.Lon;
            try { SettingsStore.Save(_settings); } catch { /* 非关键：位置缓存写失败下次还会重定位 */ }
            // Re-fetch everything so all data matches the new coordinates.
            _ = RefreshWeatherAsync();
            _ = RefreshMetarAsync();
            _ = RefreshFlightsAsync();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _anim.Stop();
            _rotate.Stop();
            _weatherTimer.Stop();
            _flightTimer.Stop();
            // CONTINUOUS alone clears DISPLAY_REQUIRED, so the display can sleep again.
            SetThreadExecutionState(ES_CONTINUOUS);
            Cursor.Show();
            base.OnFormClosed(e);
        }

        private async Task RefreshWeatherAsync()
        {
            var w = await WeatherService.FetchAsync(_ctx.LocLat, _ctx.LocLon, _ctx.LocCity);
            // A null result keeps the previous data, so a failed fetch leaves the last good value
            // on screen.
            if (w != null && !IsDisposed) _ctx.Weather = w;
        }

        private async Task RefreshMetarAsync()
        {
            var m = await MetarService.FetchAsync(_ctx.LocLat, _ctx.LocLon, _settings.MetarAirport);
            if (m != null && !IsDisposed) _ctx.Metar = m;
        }

        /// <summary>双源航班聚合：每次都拉 LOL 源；OpenSky 至少间隔 10 分钟拉一次，只在其条目不比已有的旧时覆盖；
        /// 最后清掉 5 分钟内未见的航班。</summary>
        private async Task RefreshFlightsAsync()
        {
            // The centre is captured once so both sources use the same point, even if
            // AutoLocateAsync changes the location during the awaits.
            double cLat = _ctx.LocLat, cLon = _ctx.LocLon;
            // Radius is at least 50 km.
            int radius = Math.Max(50, _settings.ShowcaseRadarRadiusKm);

            var lol = await FlightService.FetchLolAsync(cLat, cLon, radius);
            // Entries from this source always overwrite. Entries without an ICAO address are
            // skipped because that address is the map key.
            if (lol != null)
                foreach (var f in lol)
                    if (!string.IsNullOrEmpty(f.Icao)) _flightMap[f.Icao] = f;

            // The timestamp is set before the await, so an overlapping refresh will not also query
            // OpenSky, and a failed query still waits 10 minutes before the next try.
            bool stale = (DateTime.Now - _lastOpenSkyFetch).TotalMinutes >= 10;
            if (stale)
            {
                _lastOpenSkyFetch = DateTime.Now;
                var os = await FlightService.FetchOpenSkyAsync(cLat, cLon, radius);
                // An OpenSky entry replaces an existing one only if it is at least as recent. For
                // example, an entry seen at 12:00:30 is kept over an OpenSky entry seen at
                // 12:00:10.
                if (os != null)
                    foreach (var f in os)
                        if (!string.IsNullOrEmpty(f.Icao)
                            && (!_flightMap.TryGetValue(f.Icao, out var prev) || prev.SeenAt <= f.SeenAt))
                            _flightMap[f.Icao] = f;
            }

            var cutoff = DateTimeOffset.UtcNow.AddMinutes(-5);
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            var expired = new List<string>();
            foreach (var kvp in _flightMap)
                if (kvp.Value.SeenAt < cutoff) expired.Add(kvp.Key);
            foreach (var k in expired) _flightMap.Remove(k);

            // The context gets a copied list, so scenes never iterate the live map.
            if (!IsDisposed) _ctx.Flights = [.. _flightMap.Values];
        }

        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); Close(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Close(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_mouseSeen) { _mouseSeen = true; _lastMouse = e.Location; return; }
            int dx = e.X - _lastMouse.X;
            int dy = e.Y - _lastMouse.Y;
            // Squared distance is compared with 12² = 144, measured from the first position seen:
            // a move of (7,9) gives 130 and stays open, while (8,9) gives 145 and closes the form.
            if (dx * dx + dy * dy > 12 * 12) Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // The whole client area is cleared first, because the shifted scene would otherwise
            // leave stale pixels at its edges.
            using (var bg = new SolidBrush(BackColor))
                g.FillRectangle(bg, ClientRectangle);

            // Scenes draw inside a 10-pixel margin, which leaves room for the shift offsets of up
            // to 4 pixels.
            var area = new RectangleF(10, 10, Width - 20, Height - 20);
            var (sdx, sdy) = Shifts[_shiftIndex];
            // The offset applies only to the scene, and the transform is reset so the night
            // overlay covers the full client area.
            g.TranslateTransform(sdx, sdy);
            _scenes[_sceneIndex].Draw(g, area, _ctx);
            g.ResetTransform();

            int h = _ctx.Now.Hour;
            // From 22:00 through 06:59, a black overlay with alpha 105 of 255 darkens everything.
            if (h >= 22 || h < 7)
                using (var dim = new SolidBrush(Color.FromArgb(105, 0, 0, 0)))
                    g.FillRectangle(dim, ClientRectangle);
        }
    }

    /// <summary>轨迹球姿态仪（缓慢摆动的示意动画）+ 本地时间与 UTC。</summary>
    public sealed class AttitudeClockScene : IShowcaseScene
    {
        private static readonly Color Sky = Color.FromArgb(47, 109, 179);
        private static readonly Color Ground = Color.FromArgb(125, 79, 30);
        private static readonly Color AmberInk = Color.FromArgb(255, 210, 63);
        private static readonly Color Ink = Color.FromArgb(238, 242, 246);
        private static readonly Color InkDim = Color.FromArgb(150, 160, 172);

        public void Draw(Graphics g, RectangleF area, ShowcaseContext ctx)
        {
            // u is one percent of the area height, and every size in the scene scales with it.
            float u = area.Height / 100f;
            float cx = area.X + area.Width * 0.315f;
            float cy = area.Y + area.Height * 0.47f;
            float rr = area.Height * 0.335f;   // 半径

            double t = ctx.Seconds;
            // Roll swings ±3.4° with a period of about 57 s (2π/0.11). Pitch moves 4.5% of the
            // radius with a period of about 90 s.
            double roll = 3.4 * Math.Sin(t * 0.11);          // ±3.4° 缓荡
            float pitch = (float)(rr * 0.045 * Math.Sin(t * 0.07 + 1.3));

            // —— 外圈表盘 ——
            using (var face = new SolidBrush(Color.FromArgb(16, 20, 26)))
            using (var rim = new Pen(Color.FromArgb(46, 54, 64), Math.Max(2f, u * 0.35f)))
            {
                g.FillEllipse(face, cx - rr, cy - rr, rr * 2, rr * 2);
                g.DrawEllipse(rim, cx - rr, cy - rr, rr * 2, rr * 2);
            }

            float br = rr * 0.93f;                            // 姿态球半径
            var ball = new RectangleF(cx - br, cy - br, br * 2, br * 2);
            // Saves the state before clipping and transforming. Restore at the end of the ball
            // drawing clears the clip, the rotation and the pitch offset together.
            var save = g.Save();
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(ball);
                g.SetClip(path);
            }
            // Order matters: move to the centre, rotate by roll, then offset by pitch in the
            // rotated frame, so the horizon moves at right angles to its own tilt.
            g.TranslateTransform(cx, cy);
            g.RotateTransform((float)roll);
            g.TranslateTransform(0, pitch);
            // 天/地半球：足够大的长方形盖住旋转后圆里的任何缝隙
            using (var sky = new SolidBrush(Sky))
            using (var gnd = new SolidBrush(Ground))
            {
                // Each half is 3.2 br wide and 1.6 br tall, which reaches well past the ball's
                // radius, so the tilt leaves no uncovered corner inside the clip.
                g.FillRectangle(sky, -br * 1.6f, -br * 1.6f, br * 3.2f, br * 1.6f);
                g.FillRectangle(gnd, -br * 1.6f, 0, br * 3.2f, br * 1.6f);
            }
            using (var hz = new Pen(Color.White, Math.Max(2f, u * 0.4f)))
                g.DrawLine(hz, -br * 1.6f, 0, br * 1.6f, 0);
            using (var pitchLine = new Pen(Color.White, Math.Max(1.5f, u * 0.28f)))
                // 俯仰刻度线：±10°/±20°
                foreach ((int deg, float factor) in new[] { (-20, 0.20f), (-10, 0.34f), (10, 0.34f), (20, 0.20f) })
                {
                    // 0.0175 converts degrees to radians, so -10 gives -0.175 br, a line above the
                    // horizon because y grows downward.
                    float off = deg * br * 0.0175f;           // °→坐标（旋转系内，越上越负）
                    g.DrawLine(pitchLine, -br * factor, off, br * factor, off);
                }
            g.Restore(save);

            // —— 顶部滚转刻度：0°、±10/20/30/45°，0° 更长 ——
            using (var tick = new Pen(InkDim, Math.Max(1.5f, u * 0.25f)))
                foreach (int mark in new[] { -45, -30, -20, -10, 0, 10, 20, 30, 45 })
                {
                    // Subtracting 90° puts mark 0 straight up: a = -90° gives cos 0 and sin -1,
                    // which is the point (cx, cy - r).
                    double a = (mark - 90) * Math.PI / 180;   // 0°（机头）朝顶
                    // Ticks run inward from the rim, and the 0° tick reaches 0.82 br instead of
                    // 0.88 br.
                    float r0 = br * 0.99f, r1 = br * (mark == 0 ? 0.82f : 0.88f);
                    g.DrawLine(tick, cx + (float)(r0 * Math.Cos(a)), cy + (float)(r0 * Math.Sin(a)),
                        cx + (float)(r1 * Math.Cos(a)), cy + (float)(r1 * Math.Sin(a)));
                }
            // The pointer uses the same angle formula with the current roll, so it lands on the
            // tick scale.
            double ha = (roll - 90) * Math.PI / 180;           // 滚转指针
            float tipX = cx + (float)(br * 0.9 * Math.Cos(ha));
            float tipY = cy + (float)(br * 0.9 * Math.Sin(ha));
            using (var bug = new SolidBrush(AmberInk))
            {
                // The triangle's apex is at the tip and its base lies 1.5u above it. The triangle
                // stays upright rather than rotating with roll.
                var tri = new PointF[] { new(tipX, tipY), new(tipX - u * 0.9f, tipY - u * 1.5f), new(tipX + u * 0.9f, tipY - u * 1.5f) };
                g.FillPolygon(bug, tri);
            }

            // —— 固定飞机符号（中心）——
            using var wings = new Pen(AmberInk, Math.Max(3f, u * 0.55f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // Drawn after the restore with no transform, so the aircraft symbol stays fixed while
            // the horizon moves behind it.
            g.DrawLine(wings, cx - br * 0.46f, cy, cx - br * 0.13f, cy + br * 0.07f);
            g.DrawLine(wings, cx + br * 0.13f, cy + br * 0.07f, cx + br * 0.46f, cy);
            using (var dot = new SolidBrush(AmberInk))
                g.FillEllipse(dot, cx - u * 0.55f, cy - u * 0.55f, u * 1.1f, u * 1.1f);

            // —— 右侧：本地时间 ——
            float rx = area.X + area.Width * 0.6f;
            var cn = CultureInfo.GetCultureInfo("zh-CN");
            using var labelFont = new Font("Microsoft YaHei UI", u * 3.4f);
            using var timeFont = new Font("Segoe UI", u * 15.5f, FontStyle.Bold);
            using var secFont = new Font("Segoe UI", u * 6.5f, FontStyle.Bold);
            using var dateFont = new Font("Microsoft YaHei UI", u * 4.6f);
            using var dim = new SolidBrush(InkDim);
            using var ink = new SolidBrush(Ink);
            g.DrawString("本地时间", labelFont, dim, rx, cy - rr * 0.92f);
            string hm = ctx.Now.ToString("HH:mm");
            string ss = ctx.Now.ToString("ss");
            // The width of HH:mm places the smaller seconds text right after it.
            var hmSize = g.MeasureString(hm, timeFont);
            g.DrawString(hm, timeFont, ink, rx, cy - rr * 0.78f);
            g.DrawString(":" + ss, secFont, dim, rx + hmSize.Width + u * 0.6f, cy - rr * 0.30f);
            // The zh-CN culture supplies the Chinese weekday name for dddd.
            string date = ctx.Now.ToString("yyyy年M月d日 dddd", cn);
            g.DrawString(date, dateFont, ink, rx, cy + rr * 0.28f);
            string utc = "UTC " + ctx.Now.ToUniversalTime().ToString("HH:mm") + " · ZULU";
            g.DrawString(utc, dateFont, dim, rx, cy + rr * 0.52f);

            DrawFooter(g, area, ctx);
        }

        /// <summary>
        /// Shared by WorldClockScene. It centres the brand text and places a pulsing exit hint at
        /// the bottom right.
        /// </summary>
        internal static void DrawFooter(Graphics g, RectangleF area, ShowcaseContext ctx)
        {
            float u = area.Height / 100f;
            using var brandFont = new Font("Segoe UI", u * 3.6f, FontStyle.Bold);
            using var tipFont = new Font("Microsoft YaHei UI", u * 2.6f);
            using var brand = new SolidBrush(Color.FromArgb(120, 130, 142));
            string footer = "TELRAVEL · XG1000";
            var fs = g.MeasureString(footer, brandFont);
            g.DrawString(footer, brandFont, brand, area.X + (area.Width - fs.Width) / 2, area.Bottom - u * 6.4f);

            // 95 ± 55 gives alpha 40–150 with a period of about 7.9 s (2π/0.8), and the result is
            // then held within 35–150.
            int alpha = (int)(95 + 55 * Math.Sin(ctx.Seconds * 0.8));   // 呼吸
            alpha = Math.Max(35, Math.Min(150, alpha));
            using var tip = new SolidBrush(Color.FromArgb(alpha, InkDim.R, InkDim.G, InkDim.B));
            string msg = "展示模式 · 移动鼠标或按任意键退出";
            var msgSize = g.MeasureString(msg, tipFont);
            g.DrawString(msg, tipFont, tip, area.Right - msgSize.Width - u * 1.5f, area.Bottom - u * 5.6f);
        }
    }

    /// <summary>世界时钟：3 个枢纽机场的模拟钟 + 数字时间，零网络。</summary>
    public sealed class WorldClockScene : IShowcaseScene
    {
        /// <summary>
        /// These are Windows time zone IDs, as expected by FindSystemTimeZoneById.
        /// </summary>
        private static readonly (string iata, string city, string tz)[] Hubs =
        {
            ("PEK", "北京", "China Standard Time"),
            ("LHR", "伦敦", "GMT Standard Time"),
            ("JFK", "纽约", "Eastern Standard Time")
        };

        public void Draw(Graphics g, RectangleF area, ShowcaseContext ctx)
        {
            float u = area.Height / 100f;
            using var title = new Font("Microsoft YaHei UI", u * 3.4f);
            using var iata = new Font("Segoe UI", u * 6.5f, FontStyle.Bold);
            using var digit = new Font("Microsoft YaHei UI", u * 4.2f);
            using var utcFont = new Font("Segoe UI", u * 5.2f);
            using var dim = new SolidBrush(Color.FromArgb(150, 160, 172));
            using var ink = new SolidBrush(Color.FromArgb(238, 242, 246));

            g.DrawString("世界时钟 · WORLD CLOCK", title, dim, area.X + u * 2, area.Y + u * 2.5f);

            float cy = area.Y + area.Height * 0.42f;
            float r = area.Height * 0.155f;
            for (int i = 0; i < Hubs.Length; i++)
            {
                // Clock centres sit at 20%, 50% and 80% of the width.
                float cx = area.X + area.Width * (0.2f + 0.3f * i);
                DateTime local = Convert(ctx.Now, Hubs[i].tz);
                DrawAnalogClock(g, cx, cy, r, local, u);

                var iataSize = g.MeasureString(Hubs[i].iata, iata);
                g.DrawString(Hubs[i].iata, iata, ink, cx - iataSize.Width / 2, cy + r + u * 2.2f);
                string hm = $"{Hubs[i].city}  {local:HH:mm}";
                var digSize = g.MeasureString(hm, digit);
                g.DrawString(hm, digit, dim, cx - digSize.Width / 2, cy + r + u * 9.6f);
            }

            string utc = "ZULU " + ctx.Now.ToUniversalTime().ToString("HH:mm:ss") + " UTC";
            var utcSize = g.MeasureString(utc, utcFont);
            g.DrawString(utc, utcFont, ink, area.X + (area.Width - utcSize.Width) / 2, area.Bottom - u * 13.5f);

            AttitudeClockScene.DrawFooter(g, area, ctx);
        }

        /// <summary>
        /// Converts to the hub's zone through UTC. If the zone cannot be found or conversion fails,
        /// it shows UTC instead.
        /// </summary>
        private static DateTime Convert(DateTime now, string tzId)
        {
            try
            {
                var tz = TimeZoneInfo.FindSystemTimeZoneById(tzId);
                return TimeZoneInfo.ConvertTimeFromUtc(now.ToUniversalTime(), tz);
            }
            catch
            {
                return now.ToUniversalTime();
            }
        }

        private static void DrawAnalogClock(Graphics g, float cx, float cy, float r, DateTime t, float u)
        {
            using (var face = new SolidBrush(Color.FromArgb(16, 20, 26)))
            using (var border = new Pen(Color.FromArgb(57, 66, 76), Math.Max(1.5f, u * 0.3f)))
            {
                g.FillEllipse(face, cx - r, cy - r, r * 2, r * 2);
                g.DrawEllipse(border, cx - r, cy - r, r * 2, r * 2);
            }

            using (var tick = new Pen(Color.FromArgb(170, 178, 188), Math.Max(1.2f, u * 0.22f)))
            {
                for (int i = 0; i < 12; i++)
                {
                    // Angles run clockwise from 12 o'clock: sin gives x and -cos gives y, and
                    // i%3==0 (12, 3, 6, 9) draws a longer tick.
                    double a = i * Math.PI / 6;
                    float r0 = r * 0.86f, r1 = r * (i % 3 == 0 ? 0.7f : 0.78f);
                    g.DrawLine(tick, cx + (float)(r0 * Math.Sin(a)), cy - (float)(r0 * Math.Cos(a)),
                        cx + (float)(r1 * Math.Sin(a)), cy - (float)(r1 * Math.Cos(a)));
                }
            }

            // The hour hand includes the minutes: 14:30 gives (2 + 0.5) × 30° = 75°.
            double hAngle = ((t.Hour % 12) + t.Minute / 60.0) * Math.PI / 6;
            double mAngle = (t.Minute + t.Second / 60.0) * Math.PI / 30;
            // The second hand uses whole seconds only, so it jumps instead of sweeping.
            double sAngle = t.Second * Math.PI / 30;
            using (var hand = new Pen(Color.White, Math.Max(2.5f, u * 0.5f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var minute = new Pen(Color.White, Math.Max(1.8f, u * 0.36f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var sec = new Pen(Color.FromArgb(255, 210, 63), Math.Max(1f, u * 0.18f)))
            {
                g.DrawLine(hand, cx, cy, cx + (float)(r * 0.52 * Math.Sin(hAngle)), cy - (float)(r * 0.52 * Math.Cos(hAngle)));
                g.DrawLine(minute, cx, cy, cx + (float)(r * 0.78 * Math.Sin(mAngle)), cy - (float)(r * 0.78 * Math.Cos(mAngle)));
                g.DrawLine(sec, cx, cy, cx + (float)(r * 0.84 * Math.Sin(sAngle)), cy - (float)(r * 0.84 * Math.Cos(sAngle)));
            }
            using var pin = new SolidBrush(Color.White);
            g.FillEllipse(pin, cx - u * 0.5f, cy - u * 0.5f, u, u);
        }
    }
}
