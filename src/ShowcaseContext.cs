/*
 * Carries settings, clock values, flights, weather, METAR and a display location as one mutable
 * object; Flights defaults to empty, while Weather and Metar may be null.
 */
using System.Drawing.Drawing2D;

namespace SolveRen;

/// <summary>无操作展示窗口上下文：24h 机场时间 + 实时天气 + 追踪航班。</summary>
public sealed class ShowcaseContext
{
    public required AppSettings Settings { get; init; }
    public DateTime Now { get; set; }
    public double Seconds { get; set; }                 // 驱动轮换的连续秒数
    public IReadOnlyList<FlightInfo> Flights { get; set; } = Array.Empty<FlightInfo>();
    public WeatherSnapshot? Weather { get; set; }
    public MetarSnapshot? Metar { get; set; }
    public string LocCity { get; set; } = "";
    public double LocLat { get; set; }
    public double LocLon { get; set; }
}
