/*
 * Gets an approximate location from the machine's public IP, asking a second provider only when
 * the first yields nothing, and then checks the result. Each provider method wraps its whole
 * request and parse in a catch-all, so a timeout, HTTP error or odd JSON just becomes null.
 * FetchAsync then drops results whose coordinates are out of range or whose reported UTC offset
 * differs from the local time zone's current offset. ParseUtcOffset turns a "+hh:mm" string into
 * seconds for the second provider.
 */
using System.Net.Http;
using System.Text.Json;

namespace SolveRen;

/// <summary>IP 地理定位（备用定位数据源）。</summary>
/// <remarks>
/// 两个独立免费 provider 互备：ip-api.com / ipwho.is。
/// 坐标越界或 provider 返回的 UTC 偏移与本机时区不一致时结果作废。
/// </remarks>
public static class GeoLocationService
{
    /// <summary>
    /// Shared by both providers; the 6-second timeout applies to each request, and a timeout
    /// surfaces as an exception that the provider's catch turns into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>取 IP 定位；无数据、坐标越界或时区不符时返回 null。</summary>
    public static async Task<IpLocation?> FetchAsync()
    {
        // The second provider is queried only when the first returns null, not when its result is
        // later rejected by the checks below.
        IpLocation? loc = await TryIpApiAsync() ?? await TryIpWhoAsync();
        if (loc is null)
        {
            return null;
        }

        // 坐标越界
        if (loc.Lat is < -90 or > 90 || loc.Lon is < -180 or > 180)
        {
            return null;
        }

        // provider 返回的 UTC 偏移须与本机 Windows 时区一致
        int localOffsetSeconds =
            (int)TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now).TotalSeconds;
        // The local offset is taken for the current instant, so daylight saving counts; for
        // example a UTC+8 machine gives 28800, and the provider must report exactly 28800 or the
        // location is discarded.
        if (loc.UtcOffsetSeconds != localOffsetSeconds)
        {
            return null;
        }

        return loc;
    }

    // ---------- Provider 1：ip-api.com（一个请求、flat 字段、含 offset）----------

    private static async Task<IpLocation?> TryIpApiAsync()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                "http://ip-api.com/json/?lang=zh-CN&fields=status,city,lat,lon,offset");
            req.Headers.UserAgent.ParseAdd("SolveRen/1.0");
            using var resp = await Http.SendAsync(req);
            // A non-success HTTP status throws here and ends up as null through the catch.
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            // A missing "status" property throws rather than returning false; either way the
            // result is null.
            if (root.GetProperty("status").GetString() != "success")
            {
                return null;
            }
            // The offset is required because FetchAsync compares it against the local time zone.
            if (!root.TryGetProperty("offset", out JsonElement offsetEl))
            {
                return null;
            }
            // A null city becomes an empty string, while missing or non-numeric lat/lon throw and
            // yield null.
            return new IpLocation(
                root.GetProperty("city").GetString() ?? "",
                root.GetProperty("lat").GetDouble(),
                root.GetProperty("lon").GetDouble(),
                offsetEl.GetInt32());
        }
        catch
        {
            return null;
        }
    }

    // ---------- Provider 2：ipwho.is（互备；时区取 timezone.offset 或 timezone.utc）----------

    private static async Task<IpLocation?> TryIpWhoAsync()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://ipwho.is/");
            req.Headers.UserAgent.ParseAdd("SolveRen/1.0");
            using var resp = await Http.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            // A missing "success" or false yields null; a non-boolean value throws and is caught.
            if (!root.TryGetProperty("success", out JsonElement successEl) || !successEl.GetBoolean())
            {
                return null;
            }

            // The numeric "offset" wins; the "utc" string is read only when "offset" is absent or
            // not a number.
            int? offsetSeconds = null;
            if (root.TryGetProperty("timezone", out JsonElement tzEl))
            {
                // 形态 A：{ offset: 28800 }
                if (tzEl.TryGetProperty("offset", out JsonElement offsetNumEl) &&
                    offsetNumEl.ValueKind == JsonValueKind.Number)
                {
                    offsetSeconds = offsetNumEl.GetInt32();
                }
                // 形态 B：{ utc: "+08:00" }
                else if (tzEl.TryGetProperty("utc", out JsonElement utcEl))
                {
                    string? s = utcEl.GetString();
                    if (s is not null)
                    {
                        offsetSeconds = ParseUtcOffset(s);
                    }
                }
            }
            // With no usable offset the location is dropped, matching the first provider's rule.
            if (offsetSeconds is null)
            {
                return null;
            }
            // City is optional here and falls back to an empty string, but latitude and longitude
            // must be present.
            return new IpLocation(
                root.TryGetProperty("city", out JsonElement cityEl) ? cityEl.GetString() ?? "" : "",
                root.GetProperty("latitude").GetDouble(),
                root.GetProperty("longitude").GetDouble(),
                offsetSeconds.Value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 解析 "+08:00" / "-05:30" → 秒数。
    /// 解析失败返回 null。
    /// </summary>
    private static int? ParseUtcOffset(string s)
    {
        // The caller passes the "utc" string after trimming; anything shorter than three
        // characters or without a leading sign yields null.
        s = s.Trim();
        // 必须以 + 或 - 开头，且首字符后非空
        if (s.Length < 3) return null;
        int sign = s[0] switch { '-' => -1, '+' => 1, _ => 0 };
        if (sign == 0) return null;

        var rest = s[1..];
        string[] parts = rest.Split(':');
        if (!int.TryParse(parts[0], out int hours)) return null;
        // A missing minutes part counts as zero, so "+08" gives 28800; an unparsable minutes part
        // also becomes zero instead of failing.
        int minutes = parts.Length > 1 && int.TryParse(parts[1], out int mm) ? mm : 0;
        // The sign applies to the whole sum, so "-05:30" gives -(5×3600 + 30×60) = -19800.
        return sign * (hours * 3600 + minutes * 60);
    }
}
