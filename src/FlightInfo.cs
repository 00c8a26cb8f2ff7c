/*
 * Defines the flight snapshot record filled by the network fetchers, plus a formatter that
 * rewrites broadcast ICAO callsigns into IATA form for display. The record holds metric units
 * only. Altitude, speed, heading and vertical rate are null when the source did not report them.
 * Display and Matches use the same normalisation, so a search works with either prefix form.
 */
using System;

namespace SolveRen;

/// <summary>一次从网络源拿到的航班/目标快照（ADS-B 系数据）。</summary>
public sealed record FlightInfo(
    string Icao,
    string Callsign,
    double Lat,
    double Lon,
    double? AltM,        // 米
    double? SpeedKmh,    // km/h（已换算）
    double? Heading,     // 度
    double? VertMs,      // 米/秒
    string Type,         // 机型，未知为空
    DateTimeOffset SeenAt);

/// <summary>
/// 呼号显示格式化：ADS-B 广播呼号是 ICAO（CCA502、CSN3624），界面上统一
/// 转回 IATA（CA502、CZ3624）跟航班时刻表对照；搜索两种格式一律匹配。
/// </summary>
public static class CallsignFmt
{
    // 常见 ICAO 前缀 → IATA 前缀
    private static readonly System.Collections.Generic.Dictionary<string, string> Iata = new(System.StringComparer.Ordinal)
    {
        ["CCA"] = "CA", ["CES"] = "MU", ["CSN"] = "CZ", ["CHH"] = "HU", ["CXA"] = "MF", ["CSH"] = "FM",
        ["CSC"] = "3U", ["CSZ"] = "ZH", ["CDG"] = "SC", ["OKA"] = "BK", ["CQH"] = "9C", ["CUA"] = "KN",
        ["LKE"] = "8L", ["DKH"] = "HO", ["HXA"] = "G5", ["CHB"] = "PN", ["CQN"] = "OQ", ["GDC"] = "CN",
        ["KNA"] = "KY", ["GCR"] = "GS", ["UEA"] = "EU", ["CBJ"] = "JD", ["HBH"] = "NS", ["TBA"] = "TV",
        ["CDC"] = "GJ", ["EPA"] = "DZ", ["QDA"] = "QW", ["RLH"] = "DR", ["CUH"] = "UQ", ["FZA"] = "FU",
        ["JYH"] = "AQ", ["CBG"] = "GX", ["YZR"] = "Y8", ["CGZ"] = "GY", ["CJX"] = "RY", ["CGN"] = "9H",
        ["CGH"] = "GT", ["SNG"] = "LT", ["NMG"] = "9D", ["OTC"] = "A6", ["CAO"] = "CA", ["LHA"] = "GI",
        ["HLF"] = "I9", ["CKK"] = "CK", ["CYZ"] = "CF", ["CSG"] = "CZ", ["CSS"] = "O3", ["JDL"] = "JG",
        ["CTJ"] = "HT", ["CNW"] = "CO", ["HYT"] = "YG", ["CPA"] = "CX", ["CRK"] = "HX", ["HKE"] = "UO",
        ["AMU"] = "NX", ["CAL"] = "CI", ["EVA"] = "BR", ["MDA"] = "AE", ["TTW"] = "IT", ["SJX"] = "JX",
        ["UAE"] = "EK", ["QTR"] = "QR", ["AAL"] = "AA", ["UAL"] = "UA", ["DAL"] = "DL", ["BAW"] = "BA",
        ["DLH"] = "LH", ["AFR"] = "AF", ["KLM"] = "KL", ["ANH"] = "NH", ["JAL"] = "JL", ["KAL"] = "KE",
        ["AAR"] = "OZ", ["SIA"] = "SQ", ["THA"] = "TG", ["MAS"] = "MH", ["QFA"] = "QF",
    };

    // "CCA502" → "CA502"；已经是 IATA 形式或未知前缀则原样返回（大写去空格）
    public static string Display(string? callsign)
    {
        // Spaces are removed and letters uppercased first, so "cca 502" becomes "CCA502", whose
        // first three letters map to CA, giving "CA502". A value of three characters or fewer
        // comes back normalised but unmapped, and several ICAO prefixes share one IATA code.
        var raw = (callsign ?? "").Replace(" ", "").ToUpperInvariant();
        if (raw.Length > 3 && Iata.TryGetValue(raw[..3], out var iata))
            return iata + raw[3..];
        return raw;
    }

    // 用户输入的关键字与一条呼号是否匹配：原样或显示形式相同即算
    public static bool Matches(string? callsign, string userKey)
    {
        // The user key is compared exactly, so it must already be uppercase with no spaces. A key
        // "CA502" matches "CCA502" through Display, and "CCA502" matches it directly.
        if (string.IsNullOrEmpty(userKey)) return false;
        var raw = (callsign ?? "").Replace(" ", "").ToUpperInvariant();
        return raw == userKey || Display(raw) == userKey;
    }
}
