/*
 * Renders a weather panel from the snapshot held in the context. It draws a title, then either a
 * waiting message or the full layout: city, temperature, condition and icon on the left, six
 * detail rows on the right, and up to six hourly columns along the bottom. All positions and font
 * sizes are multiples of one hundredth of the area height, so the layout scales with the panel.
 * Icons are vector shapes chosen from the weather code, so no icon font is needed. Both paths end
 * by drawing the shared footer.
 */
namespace SolveRen;

/// <summary>本地天况场景：城市 + 当前天况/湿度/风/气压/日出日落 + 逐小时气温。数据由 Open-Meteo 免费获取。</summary>
public sealed class WeatherScene : IShowcaseScene
{
    private static readonly Color Ink    = Color.FromArgb(238, 242, 246);
    private static readonly Color InkDim = Color.FromArgb(150, 160, 172);
    /// <summary>
    /// Shared by the sun outline and the lightning bolt.
    /// </summary>
    private static readonly Color Accent = Color.FromArgb(255, 210, 63);

    public void Draw(Graphics g, RectangleF area, ShowcaseContext ctx)
    {
        // Layout unit of one hundredth of the area height; for a 600-pixel-tall area k is 6, so
        // the title font is 20.4 and the large temperature font 102.
        float k = area.Height / 100f;
        using var titleFont = new Font("Microsoft YaHei UI", k * 3.4f, FontStyle.Regular);
        using var dim = new SolidBrush(InkDim);
        using var white = new SolidBrush(Ink);
        g.DrawString("本地天气 · LOCAL WEATHER", titleFont, dim, area.X + k * 2f, area.Y + k * 2.5f);

        var w = ctx.Weather;
        // A null snapshot means no data yet. The message is centred horizontally at 44% of the
        // height, and the method returns after drawing the footer, before any detail is drawn.
        if (w is null)
        {
            using var fNull = new Font("Microsoft YaHei UI", k * 5.2f, FontStyle.Regular);
            string t = "天气数据获取中…";
            var ts = g.MeasureString(t, fNull);
            g.DrawString(t, fNull, dim, area.X + (area.Width - ts.Width) / 2f, area.Y + area.Height * 0.44f);
            AttitudeClockScene.DrawFooter(g, area, ctx);
            return;
        }

        float cx = area.X + area.Width * 0.07f;
        float y = area.Y + area.Height * 0.20f;
        using var cityFont = new Font("Microsoft YaHei UI", k * 5.4f, FontStyle.Bold);
        using var tempFont = new Font("Segoe UI", k * 17f, FontStyle.Bold);
        using var condFont = new Font("Microsoft YaHei UI", k * 6.2f, FontStyle.Regular);
        g.DrawString(w.City, cityFont, white, cx, y);
        // The temperature is shown with no decimals and shifted 0.8 units left of the city name's
        // x.
        g.DrawString($"{w.Temp:0}°", tempFont, white, cx - k * 0.8f, y + k * 8.5f);
        g.DrawString(w.Condition, condFont, white, cx, y + k * 30f);
        // The main icon sits under the condition text with a radius of 3.6 units.
        DrawWeatherIcon(g, cx + k * 4.2f, y + k * 45f, k * 3.6f, w.Code);

        // 右侧详情（湿度/风/气压/日出日落）
        float rx = area.X + area.Width * 0.46f;
        float ry = y + k * 2f;
        using var labl = new Font("Microsoft YaHei UI", k * 3.8f, FontStyle.Regular);
        using var val = new Font("Microsoft YaHei UI", k * 4.4f, FontStyle.Bold);
        // Each row pairs a label with a formatted value; the wind row joins the eight-point
        // direction text with the speed rounded to whole km/h.
        var rows = new (string L, string V)[]
        {
            ("体感温度", $"{w.Apparent:0}°C"),
            ("相对湿度", $"{w.Humidity}%"),
            ("风",       $"{WeatherService.WindDirText(w.WindDirDeg)} {w.WindSpeed:0} km/h"),
            ("地面气压", $"{w.Pressure:0} hPa"),
            ("日出",     w.Sunrise),
            ("日落",     w.Sunset),
        };
        for (int i = 0; i < rows.Length; i++)
        {
            // Rows are 8.6 units apart, so the six rows span about 43 units; values start 17 units
            // right of the labels and are raised 0.5 units.
            float ly = ry + i * k * 8.6f;
            g.DrawString(rows[i].L, labl, dim, rx, ly);
            g.DrawString(rows[i].V, val, white, rx + k * 17f, ly - k * 0.5f);
        }

        // 底部：逐小时气温
        float chartY = area.Bottom - k * 23f;
        using var hFont = new Font("Microsoft YaHei UI", k * 3.4f, FontStyle.Regular);
        using var fFont = new Font("Segoe UI", k * 4.2f, FontStyle.Bold);
        using (var gridPen = new Pen(Color.FromArgb(46, 54, 64), Math.Max(1f, k * 0.18f)))
        {
            // A separator sits 4.5 units above the hourly labels, and its pen width never goes
            // below one pixel.
            g.DrawLine(gridPen, area.X + k * 3f, chartY - k * 4.5f, area.Right - k * 3f, chartY - k * 4.5f);
        }
        // At most six columns are drawn; an empty hour list draws none and leaves only the
        // separator.
        int n = Math.Min(6, w.Hours.Count);
        for (int i = 0; i < n; i++)
        {
            // Columns start at 10% of the width and step by 13.5%, so the sixth sits at 77.5%;
            // each text is measured and centred on that x.
            float hx = area.X + area.Width * (0.10f + 0.135f * i);
            var (t, tp, hc) = w.Hours[i];
            var ts = g.MeasureString(t, hFont);
            g.DrawString(t, hFont, dim, hx - ts.Width / 2f, chartY);
            // The hourly icon radius is 1.7 units, under half the main icon's.
            DrawWeatherIcon(g, hx, chartY + k * 6.4f, k * 1.7f, hc);
            string tl = $"{tp:0}°";
            var ts2 = g.MeasureString(tl, fFont);
            g.DrawString(tl, fFont, white, hx - ts2.Width / 2f, chartY + k * 10.6f);
        }

        AttitudeClockScene.DrawFooter(g, area, ctx);
    }

    /// <summary>矢量天气图标（不依赖 emoji 字体，支持任意分辨率）。code 为 Open-Meteo 天气代码。</summary>
    private static void DrawWeatherIcon(Graphics g, float cx, float cy, float r, int code)
    {
        // Code 0 draws the sun alone, and code 1 draws the sun and a cloud. Fog (45, 48) gets the
        // fog lines; every other code of 1 or more gets a cloud, with rain, snow or lightning
        // added below it.
        bool clear = code is 0 or 1;
        // Any code of 1 or more that is not fog sets this flag, so an unlisted large code draws a
        // cloud alone.
        bool cloud = code >= 1 && code is not (45 or 48);
        // The rain, snow and thunder flags are independent of the cloud flag. For example, code 63
        // draws a cloud with three rain strokes, and code 95 draws a cloud with a bolt.
        bool rain = code is 51 or 53 or 55 or 61 or 63 or 65 or 66 or 67 or (>= 80 and <= 82);
        bool snow = code is 71 or 73 or 75 or 77 or 85 or 86;
        bool thunder = code is 95 or 96 or 99;
        if (code == 0) cloud = false;

        if (clear)
        {
            // Line width never drops below 1.5 pixels; for an hourly icon at k = 6, r is 10.2 and
            // the width is 1.63.
            using var pen = new Pen(Accent, Math.Max(1.5f, r * 0.16f));
            g.DrawEllipse(pen, cx - r * 0.52f, cy - r * 0.52f, r * 1.04f, r * 1.04f);
            // Eight rays at 45° steps run from 0.72r to 0.95r, outside the 0.52r ring.
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4.0;
                g.DrawLine(pen,
                    cx + (float)(r * 0.72 * Math.Cos(a)),
                    cy + (float)(r * 0.72 * Math.Sin(a)),
                    cx + (float)(r * 0.95 * Math.Cos(a)),
                    cy + (float)(r * 0.95 * Math.Sin(a)));
            }
        }
        if (cloud)
        {
            using var cb = new SolidBrush(Color.FromArgb(196, 204, 214));
            float dx = clear ? r * 0.28f : 0f;    // 与太阳重叠时云块后移
            float dy = clear ? r * 0.30f : 0f;
            // The cloud is two overlapping ellipses over a flat rectangle that squares off its
            // base.
            g.FillEllipse(cb, cx - r * 0.85f + dx, cy - r * 0.18f + dy, r * 1.05f, r * 0.72f);
            g.FillEllipse(cb, cx - r * 0.28f + dx, cy - r * 0.52f + dy, r * 1.10f, r * 0.95f);
            g.FillRectangle(cb, cx - r * 0.85f + dx, cy + r * 0.10f + dy, r * 1.70f, r * 0.30f);
        }
        if (rain || snow || thunder)
        {
            // Precipitation starts 0.62r below the centre, under the cloud's base.
            float y0 = cy + r * 0.62f;
            if (rain)
            {
                using var rp = new Pen(Color.FromArgb(96, 165, 250), Math.Max(1.5f, r * 0.14f));
                // Three strokes at -0.45r, 0 and +0.45r, each slanting 0.16r to the left over a
                // 0.42r drop.
                for (int i = -1; i <= 1; i++)
                    g.DrawLine(rp, cx + i * r * 0.45f, y0, cx + i * r * 0.45f - r * 0.16f, y0 + r * 0.42f);
            }
            if (snow)
            {
                using var sb = new SolidBrush(Color.White);
                // Snow uses the same three x positions as rain, drawn as dots 0.18r across.
                for (int i = -1; i <= 1; i++)
                    g.FillEllipse(sb, cx + i * r * 0.45f - r * 0.09f, y0 + r * 0.10f, r * 0.18f, r * 0.18f);
            }
            if (thunder)
            {
                using var tb = new SolidBrush(Accent);
                // Six points trace a zigzag bolt from just above y0 down to 0.85r below it.
                var bolt = new[]
                {
                    new PointF(cx + r * 0.10f, y0 - r * 0.05f),
                    new PointF(cx - r * 0.28f, y0 + r * 0.45f),
                    new PointF(cx + r * 0.02f, y0 + r * 0.45f),
                    new PointF(cx - r * 0.12f, y0 + r * 0.85f),
                    new PointF(cx + r * 0.34f, y0 + r * 0.32f),
                    new PointF(cx + r * 0.06f, y0 + r * 0.32f),
                };
                g.FillPolygon(tb, bolt);
            }
        }
        // These horizontal lines are drawn only when no other element applies, which is fog.
        if (!clear && !cloud && !rain && !snow && !thunder)
        {
            // Negative codes also reach this branch, since they set no other flag.
            using var fp = new Pen(Color.FromArgb(170, 178, 188), Math.Max(1.5f, r * 0.14f));
            for (int i = -1; i <= 1; i++)
                g.DrawLine(fp, cx - r * 0.8f, cy + i * r * 0.4f, cx + r * 0.8f, cy + i * r * 0.4f);
        }
    }
}
