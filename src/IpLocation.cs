namespace SolveRen;

/// <summary>绕过 Windows 定位服务的 IP 备用定位结果。</summary>
public sealed record IpLocation(string City, double Lat, double Lon, int UtcOffsetSeconds);
