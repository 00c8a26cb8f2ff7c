/*
 * Renders a live radar of flights around the viewer: a north-up disc with range rings, bearing
 * ticks and a rotating sweep, plus a side table with the flight count, a tracked flight and the
 * nearest flight. Draw moves each flight forward from its last report, projects it to local
 * kilometres, keeps only those inside the radius and sorts them by distance. It then calls
 * UpdateTrails so the trail cache matches the plotted set before any trail is drawn. Flights,
 * trails and markers all go through Project, so they line up. The two trail dictionaries are the
 * only state kept between frames.
 */
using System.Drawing;

namespace SolveRen;

/// <summary>
/// "空域·航班雷达"——把玩家头顶那一片空域里正在飞行的航班画在一张雷达圆盘上：
/// 北朝上 · 距离环 · 扫雷光束 · 经纬度投影，再叠一张航班表（架数 / 追踪航班 / 最近航班）。
///
/// 航班坐标按「上次上报时刻 + 航速 × 航向」外推（最多 2 分钟），每次刷新再用真实位置校正，看上去一直在动。
/// </summary>
public sealed class FlightRadarScene : IShowcaseScene
{
    private static readonly Color Ink = Color.FromArgb(238, 242, 246);
    private static readonly Color InkDim = Color.FromArgb(150, 160, 172);
    private static readonly Color Amber = Color.FromArgb(255, 210, 63);
    private static readonly Color Ring = Color.FromArgb(42, 52, 64);
    private static readonly Color Sweep = Color.FromArgb(64, 200, 190);

    // 每架航班的短轨迹（icao → 最近历史坐标），用于画尾迹；与 Flights 列表并行更新
    private readonly Dictionary<string, List<(double Lat, double Lon)>> _trails
        = new Dictionary<string, List<(double Lat, double Lon)>>();
    /// <summary>
    /// Time of the last appended trail point per ICAO id. It always holds the same keys as _trails,
    /// because UpdateTrails adds and removes both together and indexes this one directly.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _trailStamp
        = new Dictionary<string, DateTimeOffset>();

    public void Draw(Graphics g, RectangleF area, ShowcaseContext ctx)
    {
        // Sizes are in units of one percent of the area height, so the scene scales with the
        // panel. The radius floor of 50 km keeps the later divisions by radiusKm away from zero.
        float s = area.Height / 100f;
        double lat0 = ctx.LocLat, lon0 = ctx.LocLon;
        double radiusKm = Math.Max(50, ctx.Settings.ShowcaseRadarRadiusKm);
        var now = DateTimeOffset.UtcNow;

        // —— 左侧雷达圆盘 ——
        float cx = area.X + area.Width * 0.355f;
        float cy = area.Y + area.Height * 0.505f;
        float R = area.Height * 0.395f;

        using (var small = new Font("Microsoft YaHei UI", s * 3.4f))
        using (var inkDim = new SolidBrush(InkDim))
        using (var pRing = new Pen(Ring, Math.Max(1.2f, s * 0.22f)))
        using (var pRef = new Pen(Color.FromArgb(28, 35, 44), Math.Max(1.0f, s * 0.16f)))
        {
            g.DrawString("头顶空域 · 实时航班雷达", small, inkDim, area.X + s * 2f, area.Y + s * 2.5f);

            // 距离环 ×3 + 十字参考线
            for (int i = 1; i <= 3; i++)
            {
                float rr = R * i / 3f;
                g.DrawEllipse(pRing, cx - rr, cy - rr, rr * 2, rr * 2);
            }
            g.DrawLine(pRef, cx - R, cy, cx + R, cy);
            g.DrawLine(pRef, cx, cy - R, cx, cy + R);

            // 方位刻度 ×24（每 15°一根，每 90° 加长）
            for (int i = 0; i < 24; i++)
            {
                double ang = i * Math.PI / 12;
                float r1 = R * 0.985f;
                // Every sixth tick (0°, 90°, 180°, 270°) starts further in, so the cardinal ticks
                // are longer. Angles are compass bearings: x uses sin and y subtracts cos, which
                // keeps north up on a y-down screen.
                float r2 = R * (i % 6 == 0 ? 0.93f : 0.955f);
                g.DrawLine(pRing,
                    cx + (float)(r1 * Math.Sin(ang)), cy - (float)(r1 * Math.Cos(ang)),
                    cx + (float)(r2 * Math.Sin(ang)), cy - (float)(r2 * Math.Cos(ang)));
            }

            // 距离环标注（北侧）+ N 标注
            using (var tiny = new Font("Segoe UI", s * 1.9f))
            {
                for (int i = 1; i <= 3; i++)
                {
                    string lab = $"{(radiusKm * i / 3):0} km";
                    var ls = g.MeasureString(lab, tiny);
                    // Each label is right-aligned just inside the point where its ring crosses the
                    // east axis, above the horizontal line. With a 150 km radius the labels read
                    // 50, 100 and 150 km.
                    g.DrawString(lab, tiny, inkDim, cx + R * i / 3f - ls.Width - s * 0.8f, cy - ls.Height - s * 0.5f);
                }
                var ns = g.MeasureString("N", tiny);
                g.DrawString("N", tiny, inkDim, cx - ns.Width / 2f, cy - R - ns.Height - s * 0.6f);
            }

            // 扫雷渐隐扇区 + 单条扫描线
            double sweepDeg = (ctx.Seconds * 9.0) % 360.0;
            // The beam turns 9° per second, one turn every 40 s. FillPie counts degrees clockwise
            // from +x, so subtracting 90 converts the compass bearing. Wedge i covers the 3.2°
            // slice lying i slices behind the line. The 16 wedges make a 51.2° tail whose alpha
            // drops from 30 at the line to 1 at the end.
            for (int i = 0; i < 16; i++)
            {
                int a = (int)(30 * (1 - i / 16.0));
                if (a <= 0) continue;
                using var fade = new SolidBrush(Color.FromArgb(a, Sweep));
                float start = (float)(sweepDeg - 90 - (i + 1) * 3.2);
                g.FillPie(fade, cx - R, cy - R, R * 2, R * 2, start, 3.2f);
            }
            double sr = sweepDeg * Math.PI / 180.0;
            using (var sweep = new Pen(Color.FromArgb(90, Sweep), Math.Max(1.2f, s * 0.2f)))
                g.DrawLine(sweep, cx, cy, cx + (float)(R * Math.Sin(sr)), cy - (float)(R * Math.Cos(sr)));

            // 自己位置：目标环 + 中心点 + 城市名
            using (var selfPen = new Pen(Amber, Math.Max(1.5f, s * 0.26f)))
            using (var selfBrush = new SolidBrush(Amber))
            {
                g.DrawEllipse(selfPen, cx - s * 0.85f, cy - s * 0.85f, s * 1.7f, s * 1.7f);
                g.FillEllipse(selfBrush, cx - s * 0.32f, cy - s * 0.32f, s * 0.64f, s * 0.64f);
                using (var f = new Font("Microsoft YaHei UI", s * 2.2f))
                {
                    string lbl = ctx.LocCity;
                    var ls2 = g.MeasureString(lbl, f);
                    g.DrawString(lbl, f, selfBrush, cx - ls2.Width / 2f, cy + s * 1.3f);
                }
            }

            // —— 把经纬度投影到雷达盘 ——
            var flights = ctx.Flights;
            // Holds only flights inside the radius, with their extrapolated position, their
            // distance and their compass bearing from the viewer.
            var plotted = new List<(FlightInfo Fl, double Lat, double Lon, double DistKm, double Brg)>();
            foreach (var f in flights)
            {
                // 速度外推：最近一次跟踪到该航班后 ≤ 2 分钟内按 航速 × 航向 平移
                double lat = f.Lat, lon = f.Lon;
                {
                    // The report age is clamped to 0–120 s, so a stale report moves at most two
                    // minutes' worth and a future SeenAt moves nothing. Flights without a speed or
                    // heading stay where they were reported. Example: 900 km/h for 60 s is 15 km;
                    // heading 90° with the viewer at latitude 30° adds 15 / (111.32 × 0.866) ≈
                    // 0.156° of longitude.
                    double ageSec = Math.Min(120, Math.Max(0, (now - f.SeenAt).TotalSeconds));
                    if (f.SpeedKmh is double v && f.Heading is double h && ageSec > 0)
                    {
                        double dKm = v * ageSec / 3600.0;
                        double brgRad = h * Math.PI / 180.0;
                        lat += dKm * Math.Cos(brgRad) / 110.57;
                        lon += dKm * Math.Sin(brgRad) / (111.32 * Math.Cos(lat0 * Math.PI / 180.0));
                    }
                }

                var (dN, dE) = Project(lat, lon, lat0, lon0);
                double dist = Math.Sqrt(dN * dN + dE * dE);
                if (dist > radiusKm) continue; // 超出雷达半径就不画
                // Atan2(east, north) gives a compass bearing in −180..180, and adding 360 then
                // taking the remainder maps it to 0..360. For example, due west becomes 270.
                double brg = (Math.Atan2(dE, dN) * 180.0 / Math.PI + 360) % 360;
                plotted.Add((f, lat, lon, dist, brg));
            }
            // Ascending distance puts the nearest flight at index 0, which the marker colours, the
            // tags and the nearest panel all rely on.
            plotted.Sort((a, b) => a.DistKm.CompareTo(b.DistKm));

            // 更新各航班的尾迹缓存（与 plotted 同步进出）
            UpdateTrails(plotted, now);

            // 计算追踪呼号在 plotted 内的下标（落在半径范围外则为 -1）
            string key = (ctx.Settings.TrackCallsign ?? "").Replace(" ", "").ToUpperInvariant();
            // The key has its spaces stripped and is upper-cased, so "ca 981" becomes "CA981". The
            // search runs in distance order and stops at the first match, so the nearest of
            // several matches wins. An empty setting leaves -1 and hides the tracking panel.
            int trackIdx = -1;
            if (key.Length > 0)
                for (int i = 0; i < plotted.Count; i++)
                    if (CallsignFmt.Matches(plotted[i].Fl.Callsign, key)) { trackIdx = i; break; }

            // 追踪航班的高亮色（青蓝，与其它视觉元素区分）
            var trackColor = Color.FromArgb(64, 224, 255);

            // 空域内没有航班时，在圆盘下方给出提示
            if (plotted.Count == 0)
            {
                using var msg = new Font("Microsoft YaHei UI", s * 3.2f);
                using var hint = new Font("Microsoft YaHei UI", s * 2.2f);
                string txt = "当前空域暂无跟踪航班";
                var ms = g.MeasureString(txt, msg);
                g.DrawString(txt, msg, inkDim, cx - ms.Width / 2f, cy + R * 0.52f);
                string hintTxt = "公开 ADS-B 覆盖随地区而异，数据每 45 秒自动刷新";
                var hs = g.MeasureString(hintTxt, hint);
                g.DrawString(hintTxt, hint, inkDim, cx - hs.Width / 2f, cy + R * 0.52f + s * 4.6f);
            }

            // 由远到近画尾迹、飞机标记与标签
            var tagBoxes = new List<RectangleF>();
            // Going from far to near paints nearer markers over farther ones. The nearest flight's
            // tag is placed last, after all the others are already in the list it avoids.
            for (int planeIndex = plotted.Count - 1; planeIndex >= 0; planeIndex--)
            {
                var (f, fLat, fLon, distKm, brg) = plotted[planeIndex];
                bool nearest = planeIndex == 0;
                bool tracked = planeIndex == trackIdx;

                var (dN, dE) = Project(fLat, fLon, lat0, lon0);
                float px = cx + (float)(dE / radiusKm * R);
                float py = cy - (float)(dN / radiusKm * R);
                var color = tracked ? trackColor : nearest ? Amber : Color.FromArgb(207, 214, 221);

                // 尾迹：把短历史也投影到盘上，越近越浓
                if (_trails.TryGetValue(f.Icao, out var trail) && trail.Count > 1)
                {
                    for (int i = 1; i < trail.Count; i++)
                    {
                        var (aN, aE) = Project(trail[i - 1].Lat, trail[i - 1].Lon, lat0, lon0);
                        var (bN, bE) = Project(trail[i].Lat, trail[i].Lon, lat0, lon0);
                        float x1 = cx + (float)(aE / radiusKm * R), y1 = cy - (float)(aN / radiusKm * R);
                        float x2 = cx + (float)(bE / radiusKm * R), y2 = cy - (float)(bN / radiusKm * R);
                        // Trail points are the positions UpdateTrails stored, projected exactly
                        // like the marker. Opacity rises toward the newest point: with 12 points
                        // the first segment gets alpha 39 and the last 130.
                        int alpha = (int)(30 + 110.0 * i / trail.Count); // 近 → 浓
                        using var trailPen = new Pen(Color.FromArgb(alpha, color), Math.Max(1.2f, s * 0.22f));
                        g.DrawLine(trailPen, x1, y1, x2, y2);
                    }
                }

                // 飞机标记（机首指向航向）
                DrawPlane(g, px, py, f.Heading ?? 0, s * 1.05f, color);

                // 追踪航班额外描边光圈，柔和脉动
                if (tracked)
                {
                    // The ring radius swings between 1.95 and 2.65 units, about one cycle every
                    // 2.6 s.
                    float pulse = s * (2.3f + 0.35f * (float)Math.Sin(ctx.Seconds * 2.4));
                    using var trackPen = new Pen(trackColor, Math.Max(1.5f, s * 0.24f));
                    g.DrawEllipse(trackPen, px - pulse, py - pulse, pulse * 2, pulse * 2);
                }

                // 标签：先画远的再画近的，与已画标签避让
                DrawTag(g, px, py, cx, cy, R, f, s, nearest, tracked, tagBoxes);
            }

            // 航班表（右侧）
            float tx = area.X + area.Width * 0.665f;
            float ty = area.Y + area.Height * 0.140f;
            using (var big = new Font("Segoe UI", s * 10f, FontStyle.Bold))
            using (var ink = new SolidBrush(Ink))
            {
                g.DrawString($"{plotted.Count}", big, ink, tx, ty);
                using var lab = new Font("Microsoft YaHei UI", s * 3.6f);
                var sz = g.MeasureString($"{plotted.Count}", big);
                g.DrawString("架航班", lab, inkDim, tx + sz.Width + s * 1.2f, ty + s * 5.2f);

                using var sub = new Font("Microsoft YaHei UI", s * 2.5f);
                g.DrawString($"半径 {radiusKm:0} km · 公开 ADS-B 实时跟踪", sub, inkDim, tx, ty + s * 12.5f);

                // rowY is the running top of the next panel. The tracking branch advances it so
                // the nearest panel is drawn below it.
                float rowY = ty + s * 20f;

                // —— 追踪航班面板：仅在设置里填了呼号时出现 ——
                if (key.Length > 0)
                {
                    using (var hdr = new Font("Microsoft YaHei UI", s * 2.6f))
                    {
                        g.DrawString("追踪航班 · TRACKING", hdr, inkDim, tx, rowY);
                        if (trackIdx >= 0)
                        {
                            var t = plotted[trackIdx];
                            using var callBig = new Font("Segoe UI", s * 6.2f, FontStyle.Bold);
                            using var callBrush = new SolidBrush(trackColor);
                            string trackCs = string.IsNullOrEmpty(t.Fl.Callsign) ? t.Fl.Icao.ToUpperInvariant() : CallsignFmt.Display(t.Fl.Callsign);
                            g.DrawString(trackCs, callBig, callBrush, tx, rowY + s * 4.2f);

                            var trows = new List<string>();
                            if (t.Fl.AltM is double talt) trows.Add($"高度 {talt:#,##0} m");
                            if (t.Fl.SpeedKmh is double tspd) trows.Add($"速度 {tspd:#,##0} km/h");
                            trows.Add($"距离 {t.DistKm:#,##0} km · 方位 {t.Brg:000}°");
                            using var rf = new Font("Microsoft YaHei UI", s * 2.9f);
                            float trY = rowY + s * 13.5f;
                            foreach (var tr in trows)
                            {
                                g.DrawString(tr, rf, ink, tx, trY);
                                trY += s * 5.6f;
                            }
                            rowY = trY + s * 4f;
                        }
                        else
                        {
                            // 呼号已设置但本帧不在半径内：给出明确提示，不留空行
                            using var noteFont = new Font("Microsoft YaHei UI", s * 3.2f);
                            // Shows the normalized key, not the raw setting, and reserves 16 units
                            // so the nearest panel still starts below this note.
                            g.DrawString($"{key} · 当前不在雷达范围内", noteFont, inkDim, tx, rowY + s * 4.6f);
                            rowY += s * 16f;
                        }
                    }
                }

                if (plotted.Count > 0)
                {
                    // 最近航班面板放在追踪面板（如有）之下，避免重叠
                    var n = plotted[0];
                    var nCs = string.IsNullOrEmpty(n.Fl.Callsign) ? n.Fl.Icao.ToUpperInvariant() : CallsignFmt.Display(n.Fl.Callsign);
                    float y = rowY;
                    using (var hdr = new Font("Microsoft YaHei UI", s * 2.6f))
                    using (var amb = new SolidBrush(Amber))
                    using (var callBig = new Font("Segoe UI", s * 6.2f, FontStyle.Bold))
                    {
                        g.DrawString("最近航班 · NEAREST", hdr, inkDim, tx, y);
                        g.DrawString(nCs, callBig, amb, tx, y + s * 4.2f);
                        var nrows = new List<(string k, string v)>();
                        if (!string.IsNullOrEmpty(n.Fl.Type)) nrows.Add(("机型", n.Fl.Type));
                        // Feet are metres / 0.3048 and knots are km/h / 1.852; for example, 10,000
                        // m ≈ 32,808 ft and 900 km/h ≈ 486 kt.
                        if (n.Fl.AltM is double alt) nrows.Add(("高度", $"{alt:#,##0} m · {alt / 0.3048:#,##0} ft"));
                        if (n.Fl.SpeedKmh is double spd) nrows.Add(("速度", $"{spd:#,##0} km/h · {spd / 1.852:#,##0} kt"));
                        if (n.Fl.Heading is double hdg) nrows.Add(("航向", $"{hdg:000}°"));
                        // Rates under 0.5 m/s either way count as level flight. A descent already
                        // carries its minus sign, so only a climb gets an explicit plus.
                        if (n.Fl.VertMs is double vv) nrows.Add(("升降", Math.Abs(vv) < 0.5 ? "平飞" : vv > 0 ? $"爬升 +{vv:0.0} m/s" : $"下降 {vv:0.0} m/s"));
                        nrows.Add(("距离", $"{n.DistKm:#,##0} km · 方位 {n.Brg:000}°"));

                        float rowY2 = y + s * 13.5f;
                        using var rf = new Font("Microsoft YaHei UI", s * 2.7f);
                        using var rv = new Font("Segoe UI", s * 2.9f);
                        foreach (var (k, v) in nrows)
                        {
                            g.DrawString(k, rf, inkDim, tx, rowY2);
                            g.DrawString(v, rv, ink, tx + s * 9.5f, rowY2 - s * 0.2f);
                            rowY2 += s * 5.6f;
                        }
                    }
                }
            }

            // 注解
            using (var fnt = new Font("Microsoft YaHei UI", s * 2f))
                g.DrawString("数据：adsb.lol / OpenSky 公开 ADS-B 网络 · 仅供模拟飞行氛围展示，非航行资料", fnt, inkDim, area.X + s * 2, area.Bottom - s * 10.5f);
        }
        // Called after the using block, once this scene's fonts and pens have been disposed.
        AttitudeClockScene.DrawFooter(g, area, ctx);
    }

    // 同步更新尾迹缓存：每架航班最近历史坐标每 15 秒采样一次，最长 12 点（约 3 分钟轨迹）；
    // 画面上已消失的航班从缓存里回收
    private void UpdateTrails(List<(FlightInfo Fl, double Lat, double Lon, double DistKm, double Brg)> plotted, DateTimeOffset now)
    {
        var liveIds = new HashSet<string>();
        foreach (var (f, lat, lon, _, _) in plotted)
        {
            // The ICAO id is the cache key, so flights without one get no trail, though they are
            // still drawn on the disc.
            if (string.IsNullOrEmpty(f.Icao)) continue;
            liveIds.Add(f.Icao);

            if (!_trails.TryGetValue(f.Icao, out var trail))
            {
                trail = new List<(double Lat, double Lon)>();
                _trails[f.Icao] = trail;
                // A MinValue stamp passes the 15-second test at once, so a new flight gets its
                // first point in the same frame.
                _trailStamp[f.Icao] = DateTimeOffset.MinValue;
            }

            // 坐标变化超过 ~1km 且距上次采样超过 15 秒才追加，避免尾迹抖动
            bool drifted = trail.Count == 0
                || Math.Abs(trail[trail.Count - 1].Lat - f.Lat) > 0.01
                || Math.Abs(trail[trail.Count - 1].Lon - f.Lon) > 0.01;
            // A point is appended only when both conditions hold: the reported position has moved
            // more than 0.01° in latitude or longitude from the last point (about 1.1 km
            // north–south), and more than 15 s have passed. The stored positions are reported
            // ones, not extrapolated. Past 12 points the oldest is dropped, so a steady flight
            // keeps about three minutes of track.
            if (drifted && (now - _trailStamp[f.Icao]).TotalSeconds > 15)
            {
                trail.Add((f.Lat, f.Lon));
                _trailStamp[f.Icao] = now;
                if (trail.Count > 12) trail.RemoveAt(0);
            }
        }

        // 清理已经从 plotted 里消失（不再播出 / 出雷达范围）的航班缓存
        var stale = new List<string>();
        // Keys are collected first and removed afterwards, because changing a Dictionary while
        // enumerating its Keys throws. A flight that leaves the radius loses its trail and starts
        // a fresh one if it comes back.
        foreach (var id in _trails.Keys)
            if (!liveIds.Contains(id)) stale.Add(id);
        foreach (var id in stale) { _trails.Remove(id); _trailStamp.Remove(id); }
    }

    // 纬度/经度（度）→ 相对本地（公里，北/东为正），等距圆柱投影
    private static (double Dn, double De) Project(double lat, double lon, double lat0, double lon0)
    {
        // Equirectangular approximation around the viewer: one degree of latitude is 110.57 km,
        // and one degree of longitude is 111.32 km times the cosine of the viewer's latitude.
        // Example: a point 0.5° north and 0.5° east of a viewer at 60° lies 55.3 km north and 27.8
        // km east.
        double de = (lon - lon0) * 111.32 * Math.Cos(lat0 * Math.PI / 180.0);
        double dn = (lat - lat0) * 110.57;
        return (dn, de);
    }

    // 画一架抽象小飞机标记：机翼 + 尾翼 + 机鼻，整体按机头朝向旋转
    private static void DrawPlane(Graphics g, float px, float py, double headingDeg, float s, Color color)
    {
        // 单位轮廓（机头朝北）：机鼻 / 主翼翼尖 / 平尾 / 机身
        var pts = new (double E, double N)[]
        {
            ( 0.0, 1.05), ( 0.13, 0.55), ( 0.15,  0.05), ( 0.92,  0.42), ( 0.92, 0.60),
            ( 0.17, 0.32), ( 0.17,  0.70), ( 0.45, 0.95), ( 0.45, 1.08), ( 0.00, 0.86),
            (-0.45, 1.08), (-0.45, 0.95), (-0.17, 0.70), (-0.17, 0.32), (-0.92, 0.60),
            (-0.92, 0.42), (-0.15, 0.05), (-0.13, 0.55),
        };
        // The outline faces north, with E to the right. Turning it clockwise by the heading maps
        // (E, N) to (E·cos + N·sin, N·cos − E·sin), so at 90° the nose (0, 1.05) lands at (1.05,
        // 0), pointing east. N is subtracted from py because screen y grows downward.
        double hr = headingDeg * Math.PI / 180.0;
        double cos = Math.Cos(hr), sin = Math.Sin(hr);
        var gpts = new PointF[pts.Length];
        for (int i = 0; i < pts.Length; i++)
        {
            double relE = pts[i].E * cos + pts[i].N * sin;
            double relN = pts[i].N * cos - pts[i].E * sin;
            gpts[i] = new PointF(px + (float)(relE * s), py - (float)(relN * s));
        }
        using var ab = new SolidBrush(color);
        g.FillPolygon(ab, gpts);
    }

    // 航班标签：呼号一行 + 高度/速度一行，摆在飞机上方；靠近盘右缘的飞机标签放在左侧，其余放在右侧。
    // 与已画标签重叠时逐个推开（盘上半部的往下推，下半部的往上推），最后限制在可见区域内。
    private void DrawTag(Graphics g, float px, float py, float cx, float cy, float R, FlightInfo f, float s, bool nearest, bool tracked, List<RectangleF> placed)
    {
        using var callFont = new Font("Segoe UI", s * 1.95f, FontStyle.Bold);
        using var infoFont = new Font("Microsoft YaHei UI", s * 1.7f);

        string cs = string.IsNullOrEmpty(f.Callsign) ? f.Icao.ToUpperInvariant() : CallsignFmt.Display(f.Callsign);
        // Joins whichever of altitude and speed are present, for example "10,000m · 850km/h". When
        // both are missing, the tag shows only the callsign and its height shrinks to match.
        string info = "";
        if (f.AltM is double alt) info += $"{alt:#,##0}m";
        if (f.SpeedKmh is double kmh) info += (info.Length > 0 ? " · " : "") + $"{kmh:#,##0}km/h";

        var csSz = g.MeasureString(cs, callFont);
        var infoSz = info.Length > 0 ? g.MeasureString(info, infoFont) : SizeF.Empty;
        float tw = Math.Max(csSz.Width, infoSz.Width) + s * 1.2f;
        float th = csSz.Height + infoSz.Height + s * 0.7f;

        // 靠近盘右缘的飞机标签放在左侧，其余放在右侧；标签在飞机上方
        float tx = px > cx + R * 0.45f ? px - tw - s * 1.6f : px + s * 1.6f;
        float ty = py - th - s * 1.2f;
        bool above = py <= cy;                          // 飞机位于盘上半部

        // 避让：与已绘制标签重叠时推开，最多尝试 10 轮
        var box = new RectangleF(tx, ty, tw, th);
        // Each pass moves the box past every placed box it hits, in list order, and repeats while
        // anything was hit. Upper-half planes push down and lower-half planes push up. After 10
        // passes the box stays where it ended, even if it still overlaps. Only Y changes, so the
        // left/right choice holds.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            bool hit = false;
            foreach (var o in placed)
            {
                if (!o.IntersectsWith(box)) continue;
                // 上半部的飞机推到已绘标签下方，下半部的飞机推到已绘标签上方
                box.Y = above ? o.Bottom + s * 0.4f : o.Top - box.Height - s * 0.4f;
                hit = true;
            }
            if (!hit) break;
        }
        // 限制在可见裁切区高度以内
        float maxY = g.VisibleClipBounds.Height - box.Height - 4f;
        // The clamp uses the clip region's height with a 4-pixel margin. It is skipped when the
        // region is shorter than the tag plus its margins.
        if (maxY > 4f) box.Y = Math.Clamp(box.Y, 4f, maxY);
        // Recorded before drawing so that later, nearer tags avoid this box.
        placed.Add(box);
        tx = box.X; ty = box.Y;

        // 面板板底
        using (var panelBg = new SolidBrush(Color.FromArgb(130, 5, 8, 12)))
            g.FillRectangle(panelBg, tx, ty, tw, th);

        using var ink = new SolidBrush(tracked ? Color.FromArgb(64, 224, 255) : nearest ? Amber : Ink);
        using var sub = new SolidBrush(InkDim);
        g.DrawString(cs, callFont, ink, tx + s * 0.6f, ty + s * 0.3f);
        if (info.Length > 0)
            g.DrawString(info, infoFont, sub, tx + s * 0.6f, ty + s * 0.3f + csSz.Height);
    }
}
