/*
 * Fetches current METAR observations from the AviationWeather JSON API and returns the usable
 * station nearest a reference point as a MetarSnapshot. FetchAsync builds a comma-separated id
 * list, which is either the whole candidate table or one caller-given code, and downloads the
 * result in one request. It then hands each array element to Parse, which reads the optional
 * fields and computes a flat-earth distance to the reference point. All calls share one static
 * HttpClient. A request, timeout or top-level JSON failure makes FetchAsync return null, while an
 * element that fails to parse is only skipped.
 */
using System.Net.Http;
using System.Text.Json;

namespace SolveRen;

/// <summary>取自 AviationWeather 的实况 METAR 快照。</summary>
public sealed record MetarSnapshot(
    string   Icao, string Name,
    double?  TempC, double? DewpC,
    int?     WindDir, double? WindKt, double? GustKt,
    string   VisText,                       // "9999" / "10 km" / "3/4SM"
    double?  AltimHpa,                      // hPa
    string   Cover,                         // SKC/FEW/OVC...
    string   FltCat,                        // VFR/MVFR/IFR/LIFR
    string   Raw,                           // 原始 METAR 报
    DateTimeOffset ObsTime,
    double   Lat, double Lon, double DistKm);

/// <summary>
/// 通过 AviationWeather 公共 API 拉一个参考机场的实况天气。
/// <para>
/// 端点 <c>https://aviationweather.gov/api/data/metar?ids=ICAO,...&amp;format=json</c>
/// 匿名可用、无需密钥、支持批量 ICAO。
/// 网络失败返回 null。
/// </para>
/// </summary>
public static class MetarService
{
    /// <summary>
    /// Reused by every call; a request running past 8 seconds throws, and FetchAsync's catch turns
    /// that into null.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    // 对所有候选 ICAO 一次性批量拉取，挑距参考点最近的一个站。
    static readonly string[] Candidates =
    {
        // 华北
        "ZBAA","ZBAD","ZBNY","ZBTJ","ZBHH","ZBSJ","ZBYN","ZBDT",
        // 华东
        "ZSSS","ZSPD","ZSNJ","ZSHC","ZSOF","ZSFZ","ZSAM","ZSQD","ZSYT",
        "ZSJN","ZSWZ","ZSNB",
        // 华南
        "ZGGG","ZGSZ","ZGHA","ZGBH","ZGNN","ZGHY","ZGFS","ZGMX",
        // 西南
        "ZUUU","ZUCK","ZUGY","ZUKJ",
        // 西北
        "ZPPP","ZPLJ","ZPMS","ZWWW","ZLXY","ZLLL","ZLXN","ZLXH",
        // 东北
        "ZYHB","ZYCC","ZYTL","ZYYY","ZYJM",
        // 华中
        "ZHCC","ZHLY","ZHWT","ZHHH","ZHES",
        // 海南
        "ZJHK","ZJSY",
        "ZBOW","ZYMN","ZBSN","ZBCF","ZBDH","ZBLA","ZBCD","ZBNJ",
    };

    /// <summary>
    /// 异步取实况。<paramref name="preferred"/> 非空时只取该 ICAO；
    /// 为空时按距离挑最近的候选站。
    /// 返回时 DistKm 以调用方传入的参考点为基准算距离。
    /// </summary>
    public static async Task<MetarSnapshot?> FetchAsync(
        double lat, double lon, string? preferred = null)
    {
        try
        {
            // A preferred code is trimmed and upper-cased, so " zbaa " becomes "ZBAA".
            string ids = string.IsNullOrWhiteSpace(preferred)
                ? string.Join(",", Candidates)
                : preferred.Trim().ToUpperInvariant();
            string url = "https://aviationweather.gov/api/data/metar" +
                         $"?ids={ids}&format=json";
            string text = await Http.GetStringAsync(url).ConfigureAwait(false);

            using var doc = JsonDocument.Parse(text);
            // A non-array root, such as an error object, yields null instead of throwing.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;

            MetarSnapshot? best = null;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var snap = Parse(el, lat, lon);
                if (snap is null) continue;
                // With a preferred code, the first parsed element wins and distances are never
                // compared.
                if (!string.IsNullOrWhiteSpace(preferred)) return snap; // 优先站命中即返回
                // Strict less-than keeps the earlier station when two distances tie.
                if (best is null || snap.DistKm < best.DistKm) best = snap;
            }
            // Null here means the array was empty or no element parsed.
            return best;
        }
        catch
        {
            // Covers HTTP errors, timeouts and bodies that are not JSON.
            return null;
        }
    }

    static MetarSnapshot? Parse(JsonElement el, double lat0, double lon0)
    {
        try
        {
            string icao = el.TryGetProperty("icaoId", out var ic) ? ic.GetString() ?? "" : "";
            // Elements without an id are dropped.
            if (icao.Length == 0) return null;

            // Missing coordinates default to 0, so distance is then measured from 0,0.
            double lat = el.TryGetProperty("lat", out var lt) ? lt.GetDouble() : 0;
            double lon = el.TryGetProperty("lon", out var ln) ? ln.GetDouble() : 0;

            // Each field is kept only when it is a JSON number, and a string or null value becomes
            // null; a non-integer wdir makes GetInt32 throw, which drops the whole element.
            double? temp  = el.TryGetProperty("temp",  out var t) && t.ValueKind == JsonValueKind.Number ? t.GetDouble() : null;
            double? dewp  = el.TryGetProperty("dewp",  out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : null;
            int?    wdir  = el.TryGetProperty("wdir",  out var w) && w.ValueKind == JsonValueKind.Number ? w.GetInt32()  : null;
            double? wspd  = el.TryGetProperty("wspd",  out var s) && s.ValueKind == JsonValueKind.Number ? s.GetDouble() : null;
            double? wgst  = el.TryGetProperty("wgst",  out var g) && g.ValueKind == JsonValueKind.Number ? g.GetDouble() : null;
            // A numeric visibility is kept as its raw JSON text, so 10 becomes "10".
            string? visib = el.TryGetProperty("visib", out var v)
                ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText())
                : null;
            // Example: 29.92 inHg times 33.8639 gives about 1013.2 hPa, while a value already in
            // hPa stays unchanged.
            double? altim = el.TryGetProperty("altim", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDouble() : null;
            // 小于 100 的 altim 视为 inHg，换算为 hPa。
            if (altim is < 100) altim *= 33.8639;
            string? cover = el.TryGetProperty("cover",  out var cv) ? cv.GetString() : null;
            string? fltCat= el.TryGetProperty("fltCat", out var fc) ? fc.GetString() : null;
            string? raw   = el.TryGetProperty("rawOb",  out var rw) ? rw.GetString() : null;
            string? name  = el.TryGetProperty("name",   out var nm) ? nm.GetString() : null;
            // Read as Unix seconds; a missing or zero value becomes DateTimeOffset.MinValue below.
            long    obsT  = el.TryGetProperty("obsTime", out var ot) ? ot.GetInt64() : 0;

            // Equirectangular approximation: one degree of latitude is 111.32 km, and longitude is
            // scaled by the cosine of the reference latitude, so a station 1° east at 40°N lies
            // about 85.3 km away.
            const double kmPerDeg = 111.32;
            double dlat = (lat - lat0) * kmPerDeg;
            double dlon = (lon - lon0) * kmPerDeg * Math.Cos(lat0 * Math.PI / 180.0);
            double dist = Math.Sqrt(dlat * dlat + dlon * dlon);

            return new MetarSnapshot(
                icao, name ?? "",
                temp, dewp, wdir, wspd, wgst, visib ?? "",
                altim, cover ?? "", fltCat ?? "", raw ?? "",
                obsT > 0 ? DateTimeOffset.FromUnixTimeSeconds(obsT) : DateTimeOffset.MinValue,
                lat, lon, dist);
        }
        catch
        {
            // A field of the wrong JSON type makes GetString or GetInt64 throw, and only this
            // element is skipped.
            return null;
        }
    }
}
