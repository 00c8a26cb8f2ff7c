/*
 * Fetches aircraft around a point from two public ADS-B services and turns each one into a
 * FlightInfo in metric units. Both fetchers use one shared HttpClient through GetAsync, which adds
 * a User-Agent and throws on a non-success status. Any exception, including a timeout or an
 * unexpected JSON shape, is caught and returned as null, while a reply with no aircraft gives an
 * empty list. SeenAt is stamped with the local UTC receive time, not a time from the feed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace SolveRen;

/// <summary>
/// 网络航班数据：adsb.lol（免费，无 key）和 OpenSky 匿名通道。
/// 失败直接返回 null，由调用方保留上一份快照。
/// </summary>
public static class FlightService
{
    /// <summary>
    /// One static client serves every request; a request taking more than 10 seconds throws and
    /// ends as null in the fetcher.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static async Task<string?> GetAsync(string url)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.ParseAdd("SolveRen/1.0");
        using var resp = await Http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync();
    }

    // 雷达模式：半径里的全部 ADS-B 目标（只靠位置）。返回 null = 暂时访问不了（网断/限流），
    // 调用方保留上一份快照不动。
    public static async Task<List<FlightInfo>?> FetchLolAsync(double lat, double lon, int radiusKm)
    {
        try
        {
            // With the default 300 km radius, 300 / 1.852 ≈ 161.98, which is written into the URL
            // with no decimals as 162.
            var distNm = radiusKm / 1.852;   // adsb.lol 的 dist 参数单位是海里
            var json = await GetAsync(
                $"https://api.adsb.lol/v2/lat/{lat.ToString(Inv)}/lon/{lon.ToString(Inv)}/dist/{distNm.ToString("0", Inv)}");
            if (json is null) return null;
            using var doc = JsonDocument.Parse(json);
            var list = new List<FlightInfo>();
            if (!doc.RootElement.TryGetProperty("ac", out var ac)) return list;   // 无 "ac" 字段 = 半径里没飞机
            foreach (var el in ac.EnumerateArray())
            {
                // Entries without a position are skipped. Missing or non-numeric numeric fields
                // become null, and missing text fields become empty.
                if (!el.TryGetProperty("lat", out var la) || !el.TryGetProperty("lon", out var lo)) continue;
                double? alt = el.TryGetProperty("alt_baro", out var ab) && ab.ValueKind == JsonValueKind.Number
                    ? ab.GetDouble() * 0.3048 : null;                              // 英尺 → 米（可能是 "ground"）
                var gs = el.TryGetProperty("gs", out var g) && g.ValueKind == JsonValueKind.Number ? g.GetDouble() * 1.852 : (double?)null;   // 节 → km/h
                var track = el.TryGetProperty("track", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetDouble() : (double?)null;
                // 0.00508 is 0.3048 / 60, which turns feet per minute into metres per second, so a
                // 1000 ft/min climb becomes 5.08 m/s.
                var vr = el.TryGetProperty("baro_rate", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetDouble() * 0.00508 : (double?)null; // 英尺/分 → m/s
                var hex = el.TryGetProperty("hex", out var h) ? h.GetString() ?? "" : "";
                var flight = el.TryGetProperty("flight", out var f) ? (f.GetString() ?? "").Trim() : "";
                var type = el.TryGetProperty("t", out var ty) ? ty.GetString() ?? "" : "";
                list.Add(new FlightInfo(hex, flight, la.GetDouble(), lo.GetDouble(), alt, gs, track, vr, type, DateTimeOffset.UtcNow));
            }
            return list;
        }
        catch { return null; }
    }

    // OpenSky states/all：bbox 查询，只收不在地面的目标。
    public static async Task<List<FlightInfo>?> FetchOpenSkyAsync(double lat, double lon, int radiusKm)
    {
        try
        {
            var dlat = radiusKm / 111.0;   // 纬度 1° ≈ 111 km（近似）
            // With lat 31.91 and 300 km, dlat ≈ 2.70° and dlon ≈ 300 / (111 × 0.849) ≈ 3.18°. The
            // 0.2 floor stops the cosine shrinking near the poles and caps dlon at radius / 22.2.
            // The box is square, so its corners reach beyond the radius.
            var dlon = radiusKm / (111.0 * Math.Max(0.2, Math.Cos(lat * Math.PI / 180)));   // 经度随纬度收缩，防极区范围过大
            var json = await GetAsync(
                $"https://opensky-network.org/api/states/all?lamin={(lat - dlat).ToString(Inv)}&lamax={(lat + dlat).ToString(Inv)}&lomin={(lon - dlon).ToString(Inv)}&lomax={(lon + dlon).ToString(Inv)}");
            if (json is null) return null;
            using var doc = JsonDocument.Parse(json);
            var list = new List<FlightInfo>();
            if (!doc.RootElement.TryGetProperty("states", out var states) || states.ValueKind != JsonValueKind.Array) return list;
            foreach (var s in states.EnumerateArray())
            {
                // State vectors are positional arrays, and a row with fewer than 12 entries cannot
                // supply the indices read below, so it is dropped. Index 0 is the ICAO address and
                // index 1 the callsign.
                if (s.GetArrayLength() < 12) continue;
                var lon2 = s[5]; var lat2 = s[6];
                if (lon2.ValueKind != JsonValueKind.Number || lat2.ValueKind != JsonValueKind.Number) continue;
                if (s[8].ValueKind == JsonValueKind.True) continue;   // on_ground：跳过地面上的目标
                double? alt = s[7].ValueKind == JsonValueKind.Number ? s[7].GetDouble() : null;       // baro_altitude
                double? vel = s[9].ValueKind == JsonValueKind.Number ? s[9].GetDouble() * 3.6 : null; // m/s → km/h
                double? trk = s[10].ValueKind == JsonValueKind.Number ? s[10].GetDouble() : null;
                double? vr = s[11].ValueKind == JsonValueKind.Number ? s[11].GetDouble() : null;     // m/s
                var icao = s[0].GetString() ?? "";
                var callsign = (s[1].GetString() ?? "").Trim();
                // This feed supplies no aircraft type, so Type is left empty.
                list.Add(new FlightInfo(icao, callsign, lat2.GetDouble(), lon2.GetDouble(), alt, vel, trk, vr, "", DateTimeOffset.UtcNow));
            }
            return list;
        }
        catch { return null; }
    }
}
