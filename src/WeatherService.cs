/*
 * Fetches current conditions, sunrise, sunset and the next few hourly readings for a coordinate
 * from the Open-Meteo forecast API, and packs them into an immutable snapshot. FetchAsync builds
 * the query, parses the JSON, selects the hourly window and turns the weather code into Chinese
 * condition text. Any failure yields null instead of an exception. WindDirText is public and is
 * also called by the scene when it formats the wind row.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace SolveRen;

/// <summary>一次天气快照（城市 + 当前天况 + 逐小时气温）。</summary>
public sealed record WeatherSnapshot(
    string City,
    double Temp,
    double Apparent,
    int Humidity,
    double WindSpeed,
    int WindDirDeg,
    double Pressure,
    int Code,
    string Condition,
    string Sunrise,                       // HH:mm
    string Sunset,                        // HH:mm
    IReadOnlyList<(string Time, double Temp, int Code)> Hours);

/// <summary>
/// Open-Meteo 免费无 key 气象服务（https://open-meteo.com）：当前天况 + 逐小时气温。
/// 失败返回 null。
/// </summary>
public static class WeatherService
{
    /// <summary>
    /// One client is shared by all calls; a request taking over 8 seconds throws, and the catch
    /// turns that into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public static async Task<WeatherSnapshot?> FetchAsync(double lat, double lon, string city)
    {
        try
        {
            // Coordinates use the invariant culture so the decimal separator is always '.', even
            // where the current culture uses a comma. timezone=auto makes all times local to the
            // location, and two forecast days keep six hourly points available late in the day.
            string url = "https://api.open-meteo.com/v1/forecast?" +
                         $"latitude={lat.ToString(CultureInfo.InvariantCulture)}&longitude={lon.ToString(CultureInfo.InvariantCulture)}" +
                         "&current=temperature_2m,relative_humidity_2m,apparent_temperature,weather_code,wind_speed_10m,wind_direction_10m,surface_pressure" +
                         "&hourly=temperature_2m,weather_code&daily=sunrise,sunset" +
                         "&timezone=auto&forecast_days=2";
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
            var root = doc.RootElement;

            var current = root.GetProperty("current");
            int code = current.GetProperty("weather_code").GetInt32();

            // 逐小时：取当前整点之后的连续 6 个点
            var hours = new List<(string Time, double Temp, int Code)>();
            var h = root.GetProperty("hourly");
            var times = h.GetProperty("time");
            var temps = h.GetProperty("temperature_2m");
            var codes = h.GetProperty("weather_code");
            // Current and hourly times share the ISO yyyy-MM-ddTHH:mm form, so ordinal string
            // order matches time order.
            string cur = current.GetProperty("time").GetString() ?? "";
            int start = 0;
            for (int i = 0; i < times.GetArrayLength(); i++)
            {
                // Picks the first hour at or after now. With current 14:15 the window starts at
                // 15:00; with current 14:00 it starts at 14:00. If nothing matches, start stays 0.
                if (string.CompareOrdinal(times[i].GetString(), cur) >= 0) { start = i; break; }
            }
            // Takes up to six points, or fewer when the array ends sooner.
            for (int i = start; i < Math.Min(start + 6, times.GetArrayLength()); i++)
            {
                string hh = times[i].GetString() ?? "";
                // Characters 11–12 are the hour digits, shown with the hour suffix; a string
                // shorter than 13 characters is kept whole.
                hours.Add((hh.Length >= 13 ? hh.Substring(11, 2) + "时" : hh,
                           temps[i].GetDouble(), codes[i].GetInt32()));
            }
            var daily = root.GetProperty("daily");
            // Index 0 is the first forecast day. ShortTime keeps characters 11–15, the HH:mm part,
            // and gives "--:--" for null or shorter strings.
            string sunrise = ShortTime(daily.GetProperty("sunrise")[0].GetString());
            string sunset = ShortTime(daily.GetProperty("sunset")[0].GetString());

            return new WeatherSnapshot(
                city,
                current.GetProperty("temperature_2m").GetDouble(),
                current.GetProperty("apparent_temperature").GetDouble(),
                current.GetProperty("relative_humidity_2m").GetInt32(),
                current.GetProperty("wind_speed_10m").GetDouble(),
                (int)current.GetProperty("wind_direction_10m").GetDouble(),
                current.GetProperty("surface_pressure").GetDouble(),
                code,
                ConditionText(code),
                sunrise,
                sunset,
                hours);
        }
        catch { return null; }
    }

    /// <summary>ISO 时间 "2026-07-01T09:22" → "09:22"。</summary>
    private static string ShortTime(string? iso)
        => iso is null || iso.Length < 16 ? "--:--" : iso.Substring(11, 5);

    /// <summary>
    /// Maps the same codes the scene uses for icons to Chinese text; any unlisted code gives a
    /// dash.
    /// </summary>
    public static string ConditionText(int code) => code switch
    {
        0 => "晴",
        1 => "晴间多云",
        2 => "多云",
        3 => "阴",
        45 or 48 => "雾",
        51 or 53 or 55 => "毛毛雨",
        61 or 63 or 65 => "雨",
        66 or 67 => "冻雨",
        71 or 73 or 75 => "雪",
        77 => "雪粒",
        80 or 81 or 82 => "阵雨",
        85 or 86 => "阵雪",
        95 => "雷阵雨",
        96 or 99 => "雷阵雨伴冰雹",
        _ => "—",
    };

    /// <summary>风向角（0/360 北，90 东…）→ "东北风"。</summary>
    public static string WindDirText(int deg)
        => new[] { "北", "东北", "东", "东南", "南", "西南", "西", "西北" }[(int)Math.Round(deg / 45.0) % 8] + "风";
}
