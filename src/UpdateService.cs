using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolveRen;

/// <summary>更新清单：version.json 的内容。</summary>
public sealed record UpdateInfo(string Version, string? DownloadUrl, string PageUrl, string? Sha256);

/// <summary>官网通道：检查更新、后台下载替换、提交反馈。</summary>
public static class UpdateService
{
    private const string Site = "https://launcher-updates.example/";
    // 共用一个客户端；下载也走它，所以超时放宽到 60 秒
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly Version Current = Norm(typeof(UpdateService).Assembly.GetName().Version!);

    // 缺的段补 0，"1.0.0" 与 1.0.0.0 相等
    private static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent? body = null)
    {
        using var req = new HttpRequestMessage(method, url) { Content = body };
        req.Headers.UserAgent.ParseAdd("SolveRen/1.0");
        return await Http.SendAsync(req);
    }

    /// <summary>有比当前更新的版本时返回清单，否则（含任何失败）返回 null。</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, Site + "version.json");
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            string? Str(string name) => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            var version = Str("version")!;
            if (Norm(Version.Parse(version)) <= Current) return null;
            return new UpdateInfo(version, Str("downloadUrl"), Str("pageUrl") ?? Site, Str("sha256"));
        }
        catch { return null; }
    }

    /// <summary>下载到 exe 旁的 .new，校验后把运行中的 exe 挪成 .old、新文件就位；失败则原样保留。</summary>
    public static async Task<bool> TryStageUpdateAsync(UpdateInfo info)
    {
        // 启动器自身的 exe（宿主进程可能是别的程序，如 mono）
        var exe = typeof(UpdateService).Assembly.Location;
        if (string.IsNullOrEmpty(exe) || string.IsNullOrWhiteSpace(info.DownloadUrl)) return false;
        string fresh = exe + ".new", old = exe + ".old";
        try
        {
            using (var resp = await SendAsync(HttpMethod.Get, info.DownloadUrl!))
            {
                resp.EnsureSuccessStatusCode();
                using var fs = File.Create(fresh);
                await resp.Content.CopyToAsync(fs);
            }
            if (!string.IsNullOrWhiteSpace(info.Sha256))
            {
                using var fs = File.OpenRead(fresh);
                if (!Convert.ToHexString(SHA256.HashData(fs)).Equals(info.Sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("sha256");
            }
            File.Move(exe, old, true);
            try { File.Move(fresh, exe); }
            catch { File.Move(old, exe); throw; }   // 新文件放不进去：旧 exe 挪回原处
            return true;
        }
        catch
        {
            try { File.Delete(fresh); } catch { }
            return false;
        }
    }

    /// <summary>提交反馈；无论成败都返回给用户看的文字。</summary>
    public static async Task<(bool ok, string text)> SendFeedbackAsync(string name, string contact, string message)
    {
        try
        {
            var json = JsonSerializer.Serialize(new Dictionary<string, string>
            { ["name"] = name, ["contact"] = contact, ["message"] = message, ["version"] = Current.ToString(3) });
            using var resp = await SendAsync(HttpMethod.Post, Site + "feedback", new StringContent(json, Encoding.UTF8, "application/json"));
            return resp.IsSuccessStatusCode
                ? (true, "已提交，感谢反馈！")
                : (false, $"提交失败（服务器返回 {(int)resp.StatusCode}），请稍后再试。");
        }
        catch
        {
            return (false, "提交失败：无法连接服务器，请检查网络后重试。");
        }
    }
}
