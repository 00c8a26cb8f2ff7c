// Stand-in for the public web services the launcher calls: api.open-meteo.com (forecast), api.adsb.lol and
// opensky-network.org (aircraft), aviationweather.gov (METAR/TAF), ip-api.com and ipwho.is (IP location) and
// launcher-updates.example (update channel, feedback). One Kestrel server on 127.0.0.1:80 and :443, routed by
// host name; answers are computed from the request and data.json; update files live in $SOLVEREN_WEB_DIR.
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;

// Loads data.json once into d, which every handler reads and none changes, and builds each answer
// from that data, the query and the clock. All hosts share one listener, so RequireHost is what
// keeps the catch-all routes /{ip?} and /{**file} apart.
var inv = CultureInfo.InvariantCulture;
var jo = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, PropertyNameCaseInsensitive = true };
string run = Environment.GetEnvironmentVariable("SOLVEREN_RUN") ?? "/tmp/solveren-run";
string webDir = Path.GetFullPath(Environment.GetEnvironmentVariable("SOLVEREN_WEB_DIR") ?? Path.Combine(run, "web"));
var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), jo)!;

var b = WebApplication.CreateBuilder(args);
b.Logging.SetMinimumLevel(LogLevel.Warning);
b.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 80);
    string tls = Path.Combine(run, "web-tls");
    var cert = X509Certificate2.CreateFromPemFile(Path.Combine(tls, "server.crt"), Path.Combine(tls, "server.key"));
    k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert));
});
var app = b.Build();

double Q(HttpRequest r, string k, double def) => double.TryParse(r.Query[k], NumberStyles.Float, inv, out var v) ? v : def;
string[] List(HttpRequest r, string k) => ((string?)r.Query[k] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
int MachineOffset() => (int)TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now).TotalSeconds;
IResult Json(object? o) => Results.Json(o, jo);

// ---- open-meteo：最近站点的读数，逐小时从当地零点起，日出日落按坐标计算 ----
app.MapGet("/v1/forecast", (HttpRequest r) =>
{
    double lat = Q(r, "latitude", double.NaN), lon = Q(r, "longitude", double.NaN);
    if (double.IsNaN(lat) || double.IsNaN(lon)) return Results.Json(new { error = true, reason = "Parameter 'latitude' and 'longitude' must be set" }, jo, statusCode: 400);
    var st = d.Stations.MinBy(s => Km(lat, lon, s.Lat, s.Lon))!;
    bool auto = r.Query["timezone"] == "auto";
    int off = auto ? st.Offset : 0, days = (int)Math.Clamp(Q(r, "forecast_days", 7), 1, 16);
    var now = DateTime.UtcNow.AddSeconds(off);
    string F(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm", inv);
    // 日变化：15 时最高，当前小时等于站点读数
    double T(DateTime t) => Math.Round(st.Temp + 4 * (Math.Cos((t.Hour - 15) * Math.PI / 12) - Math.Cos((now.Hour - 15) * Math.PI / 12)), 1);
    var res = new Dictionary<string, object> { ["latitude"] = lat, ["longitude"] = lon, ["utc_offset_seconds"] = off, ["timezone"] = auto ? st.Tz : "GMT" };
    if (r.Query.ContainsKey("current"))
    {
        var all = new Dictionary<string, object> { ["temperature_2m"] = st.Temp, ["relative_humidity_2m"] = st.Humidity, ["apparent_temperature"] = st.Apparent,
            ["weather_code"] = st.Code, ["wind_speed_10m"] = st.Wind, ["wind_direction_10m"] = st.WindDir, ["surface_pressure"] = st.Pressure };
        var cur = new Dictionary<string, object> { ["time"] = F(now.Date.AddHours(now.Hour)) };
        foreach (var k in List(r, "current")) if (all.TryGetValue(k, out var v)) cur[k] = v;
        res["current"] = cur;
    }
    if (r.Query.ContainsKey("hourly"))
    {
        var hrs = Enumerable.Range(0, days * 24).Select(i => now.Date.AddHours(i)).ToList();
        var h = new Dictionary<string, object> { ["time"] = hrs.Select(F) };
        foreach (var k in List(r, "hourly"))
            if (k == "temperature_2m") h[k] = hrs.Select(T); else if (k == "weather_code") h[k] = hrs.Select(_ => st.Code);
        res["hourly"] = h;
    }
    if (r.Query.ContainsKey("daily"))
    {
        var ds = Enumerable.Range(0, days).Select(i => now.Date.AddDays(i)).ToList();
        var dl = new Dictionary<string, object> { ["time"] = ds.Select(t => t.ToString("yyyy-MM-dd", inv)) };
        foreach (var k in List(r, "daily"))
            if (k is "sunrise" or "sunset") dl[k] = ds.Select(t => F(Sun(t, lat, lon, k == "sunrise").AddSeconds(off)));
        res["daily"] = dl;
    }
    return Json(res);
}).RequireHost("api.open-meteo.com");

// ---- adsb.lol：半径（海里，大圆距离）内的目标，英尺/节/英尺每分 ----
app.MapGet("/v2/lat/{lat}/lon/{lon}/dist/{dist}", (string lat, string lon, string dist) =>
{
    double la = double.Parse(lat, inv), lo = double.Parse(lon, inv), nm = double.Parse(dist, inv);
    var ac = d.Aircraft.Select(a => (a, nm: Km(la, lo, a.Lat, a.Lon) / 1.852)).Where(x => x.nm <= nm).Select(x => new
    {
        hex = x.a.Hex, flight = x.a.Flight.PadRight(8), t = x.a.T, alt_baro = x.a.Alt > 0 ? (object)x.a.Alt : "ground",
        gs = x.a.Gs, track = x.a.Track, baro_rate = x.a.Rate, lat = x.a.Lat, lon = x.a.Lon,
    });
    // Only the ac array is returned; the real adsb.lol reply also carries fields such as now,
    // total and msg.
    return Json(new { ac });
}).RequireHost("api.adsb.lol");

// ---- OpenSky：框内目标，states 行按 OpenSky 字段顺序，米/米每秒 ----
app.MapGet("/api/states/all", (HttpRequest r) =>
{
    long t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var states = d.Aircraft.Where(a => a.Lat >= Q(r, "lamin", -90) && a.Lat <= Q(r, "lamax", 90) && a.Lon >= Q(r, "lomin", -180) && a.Lon <= Q(r, "lomax", 180))
        .Select(a => new object?[] { a.Hex, a.Flight.PadRight(8), "China", t, t, a.Lon, a.Lat, a.Alt > 0 ? Math.Round(a.Alt * 0.3048, 2) : null, a.Alt <= 0,
            Math.Round(a.Gs * 0.514444, 2), a.Track, Math.Round(a.Rate * 0.00508, 2), null, a.Alt > 0 ? Math.Round(a.Alt * 0.3048 + 60, 2) : null, null, false, 0 }).ToList();
    // The top-level time field that OpenSky sends next to states is left out.
    return Json(new { states = states.Count > 0 ? states : null });
}).RequireHost("opensky-network.org");

// ---- aviationweather：按 ids 给 METAR/TAF，原文由数据拼出；未知代码不出现（全无则 []） ----
IEnumerable<Airport> Ids(HttpRequest r) => List(r, "ids").Select(i => d.Airports.FirstOrDefault(a => a.Id.Equals(i, StringComparison.OrdinalIgnoreCase))).OfType<Airport>();
app.MapGet("/api/data/metar", (HttpRequest r) =>
{
    var now = DateTime.UtcNow;
    var obs = new DateTime(now.Ticks - now.Ticks % (TimeSpan.TicksPerMinute * 30), DateTimeKind.Utc);   // 最近的整半点
    return Json(Ids(r).Select(a =>
    {
        string TT(int v) => v < 0 ? $"M{-v:00}" : $"{v:00}";
        int? ceil = a.Clouds.Where(c => c.Cover is "BKN" or "OVC").Select(c => (int?)c.Base).Min();
        double sm = a.Vis / 1609.34;
        string cat = ceil < 500 || sm < 1 ? "LIFR" : ceil < 1000 || sm < 3 ? "IFR" : ceil <= 3000 || sm <= 5 ? "MVFR" : "VFR";
        string[] rank = { "FEW", "SCT", "BKN", "OVC" };
        return new
        {
            icaoId = a.Id, obsTime = new DateTimeOffset(obs).ToUnixTimeSeconds(),
            temp = a.Temp, dewp = a.Dewp, wdir = a.Wdir, wspd = a.Wspd, wgst = a.Wgst, visib = a.Vis >= 9999 ? "6+" : (object)Math.Round(sm, 1),
            altim = a.Altim, rawOb = $"METAR {a.Id} {obs:ddHHmm}Z {Wind(a)} {Sky(a)} {TT(a.Temp)}/{TT(a.Dewp)} Q{a.Altim} NOSIG",
            lat = a.Lat, lon = a.Lon, name = a.Name,
            cover = Cavok(a) ? "CAVOK" : a.Clouds.Length == 0 ? "CLR" : a.Clouds.MaxBy(c => Array.IndexOf(rank, c.Cover))!.Cover, fltCat = cat,
        };
    }));
}).RequireHost("aviationweather.gov");
app.MapGet("/api/data/taf", (HttpRequest r) =>
{
    var now = DateTime.UtcNow;
    var from = new DateTime(now.Year, now.Month, now.Day, now.Hour / 6 * 6, 0, 0, DateTimeKind.Utc);
    DateTime iss = from.AddHours(-1), to = from.AddHours(30);
    return Json(Ids(r).Select(a => new
    {
        icaoId = a.Id,
        rawTAF = $"TAF {a.Id} {iss:ddHHmm}Z {from:ddHH}/{to:ddHH} {Wind(a)} {Sky(a)}" + (a.Becmg is null ? "" : $" BECMG {from.AddHours(6):ddHH}/{from.AddHours(8):ddHH} {a.Becmg}") + "=",
    }));
}).RequireHost("aviationweather.gov");

// ---- IP 定位：数据文件里的本机位置 + 本机当前 UTC 偏移 ----
app.MapGet("/json/{ip?}", (HttpRequest r) =>
{
    // The ip segment is ignored and only these fields exist, so any lookup gives the location from
    // data.json. The real ip-api.com locates the address given and returns more fields, such as
    // country.
    var all = new Dictionary<string, object?>
    {
        ["status"] = "success", ["city"] = r.Query["lang"] == "zh-CN" ? d.Here.City : d.Here.CityEn, ["lat"] = d.Here.Lat, ["lon"] = d.Here.Lon, ["offset"] = MachineOffset(),
    };
    var f = List(r, "fields");
    return Json(all.Where(k => f.Length > 0 ? f.Contains(k.Key) : k.Key != "offset").ToDictionary(k => k.Key, k => k.Value));
}).RequireHost("ip-api.com");
// The ip segment is ignored here too, unlike ipwho.is, which locates the address given.
app.MapGet("/{ip?}", () => Json(new
{
    success = true, city = d.Here.CityEn, latitude = d.Here.Lat, longitude = d.Here.Lon, timezone = new { offset = MachineOffset() },
})).RequireHost("ipwho.is");

// ---- 更新通道：$SOLVEREN_WEB_DIR 里的文件（version.json、下载包），反馈逐行追加到 feedback.jsonl ----
app.MapGet("/{**file}", (string? file) =>
{
    string p = Path.GetFullPath(Path.Combine(webDir, file ?? ""));
    return p.StartsWith(webDir + "/") && File.Exists(p) ? Results.File(p, p.EndsWith(".json") ? "application/json" : "application/octet-stream") : Results.NotFound();
}).RequireHost("launcher-updates.example");
app.MapPost("/feedback", async (HttpRequest r) =>
{
    JsonElement body;
    try { body = (await JsonDocument.ParseAsync(r.Body)).RootElement; } catch (JsonException) { return Results.BadRequest(); }
    Directory.CreateDirectory(webDir);
    await File.AppendAllTextAsync(Path.Combine(webDir, "feedback.jsonl"), JsonSerializer.Serialize(body, jo) + "\n");
    return Json(new { ok = true });
}).RequireHost("launcher-updates.example");

app.Run();

static double Km(double la1, double lo1, double la2, double lo2)
{
    double R = Math.PI / 180, a = Math.Pow(Math.Sin((la2 - la1) * R / 2), 2) + Math.Cos(la1 * R) * Math.Cos(la2 * R) * Math.Pow(Math.Sin((lo2 - lo1) * R / 2), 2);
    return 2 * 6371 * Math.Asin(Math.Sqrt(a));
}

// 日出方程：给定当地日期与坐标，返回日出/日落的 UTC 时刻
static DateTime Sun(DateTime date, double lat, double lon, bool rise)
{
    const double R = Math.PI / 180;
    var j2000 = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    double j = Math.Round((date.Date.AddHours(12) - j2000).TotalDays) - lon / 360;
    double m = (357.5291 + 0.98560028 * j) % 360, c = 1.9148 * Math.Sin(m * R) + 0.02 * Math.Sin(2 * m * R) + 0.0003 * Math.Sin(3 * m * R);
    double l = (m + c + 282.9372) % 360, transit = j + 0.0053 * Math.Sin(m * R) - 0.0069 * Math.Sin(2 * l * R);
    double dec = Math.Asin(Math.Sin(l * R) * Math.Sin(23.44 * R));
    double w = Math.Acos(Math.Clamp((Math.Sin(-0.833 * R) - Math.Sin(lat * R) * Math.Sin(dec)) / (Math.Cos(lat * R) * Math.Cos(dec)), -1, 1)) / R;
    return j2000.AddDays(transit + (rise ? -w : w) / 360);
}

static string Wind(Airport a) => $"{a.Wdir:000}{a.Wspd:00}" + (a.Wgst is int g ? $"G{g:00}" : "") + "KT";
static bool Cavok(Airport a) => a.Vis >= 10000 && a.Wx is null && a.Clouds.Length == 0;
static string Sky(Airport a) => Cavok(a) ? "CAVOK"
    : $"{Math.Min(a.Vis, 9999):0000}" + (a.Wx is null ? "" : " " + a.Wx) + " " + (a.Clouds.Length == 0 ? "NSC" : string.Join(" ", a.Clouds.Select(c => $"{c.Cover}{c.Base / 100:000}")));

record Data(Here Here, Station[] Stations, Plane[] Aircraft, Airport[] Airports);
record Here(string City, string CityEn, double Lat, double Lon);
record Station(double Lat, double Lon, string Tz, int Offset, double Temp, double Apparent, int Humidity, int Code, double Wind, int WindDir, double Pressure);
record Plane(string Hex, string Flight, string T, double Lat, double Lon, int Alt, int Gs, int Track, int Rate);
record Cloud(string Cover, int Base);
record Airport(string Id, string Name, double Lat, double Lon, int Temp, int Dewp, int Wdir, int Wspd, int? Wgst, int Vis, string? Wx, Cloud[] Clouds, int Altim, string? Becmg);
