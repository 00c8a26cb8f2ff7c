/*
 * Draws a METAR weather panel for the showcase. It shows a label, then one of two layouts. When
 * the context has no observation, it shows a centred waiting message. Otherwise it shows the
 * airport code and name, a flight-category badge, temperature and dew point on the left, and wind,
 * visibility, pressure and cloud rows on the right, followed by the raw report text and a metadata
 * line. Every font size and offset is a multiple of one unit taken from the area height, so the
 * layout scales with the panel. Both branches end with AttitudeClockScene.DrawFooter, and VisToKm
 * converts the visibility text for its row.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolveRen
{
    /// <summary>展厅气象台 · 距本机最近机场的 METAR 实况。</summary>
    public sealed class MetarScene : IShowcaseScene
    {
        private static readonly Color Ink = Color.FromArgb(238, 242, 246);
        private static readonly Color InkDim = Color.FromArgb(150, 160, 172);
        private static readonly Color Accent = Color.FromArgb(255, 210, 63);

        public void Draw(Graphics g, RectangleF area, ShowcaseContext ctx)
        {
            // One unit is a hundredth of the area height, so a 600 px tall area gives u = 6 and
            // the 9.5u code font is 57 px.
            float u = area.Height / 100f;
            var m = ctx.Metar;

            using (var labFont = new Font("Microsoft YaHei UI", u * 3.4f))
            using (var labBrush = new SolidBrush(InkDim))
            {
                g.DrawString("航 空 气 象 · METAR", labFont, labBrush,
                    area.X + area.Width * 0.06f, area.Y + area.Height * 0.055f);
            }

            // With no observation the method draws only the label, the centred message and the
            // footer, then returns before any field of m is read.
            if (m == null)
            {
                using (var font = new Font("Microsoft YaHei UI", u * 5.2f))
                using (var brush = new SolidBrush(InkDim))
                {
                    string msg = "正在获取附近机场气象…";
                    SizeF sz = g.MeasureString(msg, font);
                    g.DrawString(msg, font, brush, area.X + (area.Width - sz.Width) / 2f, area.Y + (area.Height - sz.Height) / 2f);
                }
                AttitudeClockScene.DrawFooter(g, area, ctx);
                return;
            }

            // ---- 左列：机场 + 飞行规则 + 气温 ----
            float x0 = area.X + area.Width * 0.06f;
            float y0 = area.Y + area.Height * 0.13f;

            using (var icaoFont = new Font("Segoe UI", u * 9.5f, FontStyle.Bold))
            using (var icaoBrush = new SolidBrush(Ink))
                g.DrawString(m.Icao, icaoFont, icaoBrush, x0, y0);

            using (var nameFont = new Font("Microsoft YaHei UI", u * 4.2f))
            using (var nameBrush = new SolidBrush(InkDim))
                g.DrawString(m.Name, nameFont, nameBrush, x0 + u * 30f, y0 + u * 3.4f);

            // 飞行规则徽标 —— 右上角
            Color catColor = m.FltCat switch
            {
                "VFR" => Color.FromArgb(46, 204, 113),
                "MVFR" => Color.FromArgb(66, 135, 245),
                "IFR" => Color.FromArgb(229, 72, 77),
                "LIFR" => Color.FromArgb(214, 51, 214),
                _ => InkDim
            };
            // An empty category draws no badge at all; a non-empty value outside the four known
            // categories still gets a badge, coloured InkDim.
            if (m.FltCat.Length > 0)
            {
                using var catFont = new Font("Segoe UI", u * 4.6f, FontStyle.Bold);
                var catSz = g.MeasureString(m.FltCat, catFont);
                // The badge is the measured text plus 2u of padding on each side horizontally and
                // 0.8u vertically, which is why the text below is offset by 2u and 0.8u.
                float bw = catSz.Width + u * 4f, bh = catSz.Height + u * 1.6f;
                float bx = area.Right - area.Width * 0.06f - bw, by = y0 + u * 1f;
                using (var fill = new SolidBrush(catColor))
                using (var path = Theme.RoundedRect(Rectangle.Round(new RectangleF(bx, by, bw, bh)), (int)(u * 1.2f)))
                {
                    g.FillPath(fill, path);
                    using var txt = new SolidBrush(Color.FromArgb(10, 12, 16));
                    g.DrawString(m.FltCat, catFont, txt, bx + u * 2f, by + u * 0.8f);
                }
            }

            // 气温
            float tempY = area.Y + area.Height * 0.30f;
            using (var tempFont = new Font("Segoe UI", u * 15f, FontStyle.Bold))
            using (var tempBrush = new SolidBrush(Ink))
            {
                // The "0" format rounds to whole degrees, so 21.6 shows as "22°".
                string tempText = m.TempC.HasValue ? $"{m.TempC.Value:0}°" : "--°";
                g.DrawString(tempText, tempFont, tempBrush, x0, tempY);
            }
            using (var subFont = new Font("Microsoft YaHei UI", u * 4.6f))
            using (var subBrush = new SolidBrush(InkDim))
            {
                if (m.DewpC.HasValue)
                    g.DrawString($"露点 {m.DewpC.Value:0}°C", subFont, subBrush, x0 + u * 2f, tempY + u * 16.5f);
            }

            // ---- 右列：风 / 能见度 / 高度表 / 云 ----
            float rx = area.X + area.Width * 0.44f;
            float ry = tempY + u * 1.5f;
            using var labFont2 = new Font("Microsoft YaHei UI", u * 3.9f);
            using var valFont = new Font("Microsoft YaHei UI", u * 4.6f, FontStyle.Bold);
            using var labBrush2 = new SolidBrush(InkDim);
            using var valBrush = new SolidBrush(Ink);

            // Wind is shown only when both direction and speed are known; knots are multiplied by
            // 0.514 to get m/s, so 10 kt at 270 reads "270° · 5.1 m/s".
            string windStr = m.WindDir.HasValue && m.WindKt.HasValue
                ? $"{m.WindDir.Value:000}° · {m.WindKt.Value * 0.514:0.0} m/s" : "—";
            // The gust is appended only under the same condition as the base wind, so it never
            // follows the "—" placeholder.
            if (m.GustKt.HasValue && m.WindDir.HasValue && m.WindKt.HasValue) windStr += $" · 阵风 {m.GustKt.Value * 0.514:0.0}";

            string visStr = VisToKm(m.VisText);
            string altimStr = m.AltimHpa.HasValue ? $"{m.AltimHpa.Value:0} hPa" : "—";
            // A missing cover or any of the three clear-sky codes is shown as clear sky; every
            // other cover string is shown unchanged.
            string coverStr = string.IsNullOrEmpty(m.Cover) || m.Cover == "CAVOK" || m.Cover == "CLR" || m.Cover == "SKC"
                ? "晴空" : m.Cover;

            var rows = new[]
            {
                ("风", windStr),
                ("能见度", visStr),
                ("气压", altimStr),
                ("云况", coverStr),
            };
            // Rows are 8.4u apart, and each label sits 0.7u lower than its bold value so their
            // baselines roughly line up.
            for (int i = 0; i < rows.Length; i++)
            {
                float y = ry + i * u * 8.4f;
                g.DrawString(rows[i].Item1, labFont2, labBrush2, rx, y + u * 0.7f);
                g.DrawString(rows[i].Item2, valFont, valBrush, rx + u * 13f, y);
            }

            // ---- 原始 METAR 电文 ----
            using var rawFont = new Font("Consolas", u * 3.1f);
            using var rawBrush = new SolidBrush(Color.FromArgb(120, 200, 160));
            float rawY = area.Bottom - area.Height * 0.185f;
            g.DrawString(m.Raw, rawFont, rawBrush, x0, rawY);

            // ---- 元数据行：观测时间 / 距离定位 ----
            using var metaFont = new Font("Microsoft YaHei UI", u * 3.2f);
            using var metaBrush = new SolidBrush(InkDim);
            // DateTimeOffset.MinValue marks an unknown observation time; in that case the line
            // names only the data source and leaves out the time and distance.
            string meta = m.ObsTime == DateTimeOffset.MinValue
                ? "数据 aviationweather.gov"
                : $"观测 {m.ObsTime.LocalDateTime:HH:mm} · 距定位约 {m.DistKm:0} km · 数据 aviationweather.gov";
            g.DrawString(meta, metaFont, metaBrush, x0, rawY + u * 5.4f);

            AttitudeClockScene.DrawFooter(g, area, ctx);
        }

        /// <summary>把能见度文本（SM）转成公里显示。</summary>
        private static string VisToKm(string vis)
        {
            // Blank or whitespace-only visibility shows the dash placeholder.
            if (string.IsNullOrWhiteSpace(vis)) return "—";
            bool plus = vis.Contains('+');
            // Keeps only digits and dots, so "10SM" becomes "10" for the plain-number parse below.
            string digits = new string(vis.Where(c => char.IsDigit(c) || c == '.').ToArray());
            // A fraction such as "1/2" or "1 1/2" is the whole miles plus numerator over
            // denominator, so a half mile is 0.5 rather than the merged digits "12".
            var frac = Regex.Match(vis, @"(?:(\d+)\s+)?(\d+)/(\d+)");
            double v = 0;
            if (frac.Success)
                v = (frac.Groups[1].Success ? double.Parse(frac.Groups[1].Value) : 0)
                    + double.Parse(frac.Groups[2].Value) / double.Parse(frac.Groups[3].Value);
            // When a fraction matched, the short-circuit skips TryParse, so the fraction value in
            // v is kept rather than overwritten; for "1 1/2SM" v is 1.5, which gives 2.4135 km and
            // "2.4 km".
            if (frac.Success || double.TryParse(digits, out v))
            {
                double km = v * 1.609; // SM → km
                // Values below 10 km show one decimal, for example 6 SM gives 9.654, shown as "9.7
                // km"; a '+' in the text or 10 km and above shows "≥10 km".
                if (!plus && km < 10) return $"{km:0.0} km";
                return "≥10 km";
            }
            return vis; // 无法解析时原样返回
        }
    }
}
