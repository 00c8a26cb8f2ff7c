namespace SolveRen;

/// <summary>探测到的串口模块摘要。</summary>
public sealed record MfModuleInfo(string PortName, string Type, string Name, string Serial);
