/*
 * Prepares a bundled MobiFlight setup for the launcher and talks to its boards over serial ports.
 * EnsureDeployedAsync runs the steps in a fixed order on a worker thread. It checks that an
 * executable resolves, then probes every serial port for boards that answer the identity query.
 * Next it rewrites the embedded .mfproj pages so each ModuleSerial matches a detected board,
 * writes the .mfmc files, seeds and quiets MobiFlight's user.config, and copies the event module
 * into each simulator Community folder it finds. The user.config location is recomputed from the
 * MobiFlight DLL's path and version on each call, so seeding and quieting depend on the same
 * executable lookup. Backlight values go out as plain text frames, on a port the caller holds or
 * on one opened for a single send.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace SolveRen;

/// <summary>
/// 启动器与随包 MobiFlight 的集成：
/// - 检测 MobiFlight Board 并按串口号把配置里的模块改绑到实测板子，写好配置；
/// - 首启时预写 MobiFlight 的 user.config，并关闭自动检查/自动连接项；
/// - 按 MobiFlight 协议直接给背光控制器发值；
/// - 把随包的 .wasm 事件模块装进 MSFS 的 Community 目录（首次装入，版本不一致时覆盖）。
/// </summary>
public static class MobiFlightBundle
{
    /// <summary>随包的 MobiFlight 版本（与已装副本的 bundle-version.txt 比对）。</summary>
    public const string BundledVersion = "11.3.1";

    /// <summary>背光调光控制器的 MobiFlight 模块下标。</summary>
    public const int BacklightDeviceIndex = 0;

    /// <summary>首启种子 user.config：Started=1，新手引导/自动检查项关闭，
    /// 只在文件不存在时写一次——绝不覆盖用户已有 MobiFlight 设置。</summary>
    private const string SeedConfigXml = """
        <?xml version="1.0" encoding="utf-8"?>
        <configuration>
            <userSettings>
                <MobiFlight.Properties.Settings>
                    <setting name="Started" serializeAs="String">
                        <value>1</value>
                    </setting>
                    <setting name="UpgradeRequired" serializeAs="String">
                        <value>False</value>
                    </setting>
                    <setting name="StartedTotal" serializeAs="String">
                        <value>0</value>
                    </setting>
                    <setting name="HubHopAutoCheck" serializeAs="String">
                        <value>False</value>
                    </setting>
                    <setting name="ProSimAutoConnectEnabled" serializeAs="String">
                        <value>False</value>
                    </setting>
                    <setting name="FwAutoUpdateCheck" serializeAs="String">
                        <value>False</value>
                    </setting>
                    <setting name="LegacySettingsMigrated" serializeAs="String">
                        <value>True</value>
                    </setting>
                </MobiFlight.Properties.Settings>
            </userSettings>
        </configuration>
        """;

    // 事件模块文件名：WasmFile 用于比对随包与已装版本；WasmOldFile 是旧名，装入后清理。
    private const string WasmFile = "MobiFlightWasmModule.wasm";
    private const string WasmOldFile = "StandaloneModule.wasm";
    // 最近一次写入模式（DeployWasmModules）的逐模拟结果；null = 本次会话尚未装过。
    public static IReadOnlyList<WasmSimResult>? LastWasmResults { get; private set; }

    /// <summary>背光桥当前占用的模块；null = 未占用。</summary>
    public static MfModuleInfo? BridgeHeldModule { get; set; }

    /// <summary>MobiFlight 随包文件夹（启动器程序目录旁）。</summary>
    public static string CoLocatedDir =>
        Path.Combine(AppContext.BaseDirectory, "MobiFlight");

    /// <summary>MobiFlight 启动器。</summary>
    public static string CoLocatedExe => Path.Combine(CoLocatedDir, "MFConnector.exe");

    /// <summary>随包文件夹里是否有 MobiFlight（便携包 = 真；纯 exe 分发 = 假）。</summary>
    public static bool IsCoLocatedInstalled => File.Exists(CoLocatedExe);

    /// <summary>MobiFlight 主机程序副本目录（MobiFlight GUI 执行程序）。</summary>
    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORVEZA", "MobiFlight");

    /// <summary>装好的 MobiFlight GUI 执行程序。</summary>
    public static string BundledExe => Path.Combine(InstallDir, "MFConnector.exe");

    /// <summary>配置目录（部署的 .mfproj/.mfmc）。</summary>
    public static string ConfigDir => Path.Combine(SettingsStore.SettingsDirectory, "Config");

    /// <summary>已装副本存在且版本标记与 BundledVersion 一致。</summary>
    public static bool IsBundledInstalled =>
        File.Exists(BundledExe) &&
        File.Exists(Path.Combine(InstallDir, "bundle-version.txt")) &&
        File.ReadAllText(Path.Combine(InstallDir, "bundle-version.txt")).Trim() == BundledVersion;

    // ───────────────────────────── 串口枚举 + 模块识别 ─────────────────────────────

    /// <summary>枚举所有串口，过滤出 MobiFlight-Board（发 9; 回 10,Name,Type,Serial）。</summary>
    public static List<MfModuleInfo> DetectModules()
    {
        var found = new List<MfModuleInfo>();
        string[] ports;
        // If the port list can't be read, the empty list comes back, so callers see the same
        // result as when no boards are attached.
        try { ports = SerialPort.GetPortNames(); } catch { return found; }
        // Ports are probed in case-insensitive ordinal order, so COM10 comes before COM3; when two
        // boards share a Name, DeployConfigs keeps the one seen first in this order.
        foreach (var portName in ports.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Each probe opens the port at 115200 baud, 8 data bits, no parity and one stop
                // bit, with DTR on; the 200 ms read timeout lets the loop below recheck its
                // one-second deadline between reads.
                using var sp = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
                {
                    DtrEnable = true, ReadTimeout = 200, WriteTimeout = 500
                };
                sp.Open();
                // Bytes already waiting in the input buffer are dropped so they don't get mixed
                // into the reply read below.
                sp.DiscardInBuffer();
                sp.Write("18,0;");   // 先启用再问
                sp.Write("9;");      // 问设备身份
                var buf = new StringBuilder();
                var sw = Stopwatch.StartNew();
                // Characters are collected until the first ';', a negative read, or one second
                // after reading starts; a timed-out read just loops again until that deadline.
                while (sw.ElapsedMilliseconds < 1000)
                {
                    int ch;
                    try { ch = sp.ReadChar(); } catch (TimeoutException) { continue; }
                    if (ch < 0 || ch == ';') break;
                    buf.Append((char)ch);
                }
                // A valid reply splits into at least four comma fields starting with 10, e.g.
                // "10,XG1000 L1,TypeA,ABC123" gives Name XG1000 L1, Type TypeA and Serial ABC123;
                // any other reply leaves this port out.
                var f = buf.ToString().Split(',');
                if (f.Length >= 4 && f[0].Trim() == "10")
                    found.Add(new MfModuleInfo(portName, f[1].Trim(), f[2].Trim(), f[3].Trim()));
            }
            catch { /* 串口被占用或无响应：跳过，不影响其他 */ }
        }
        return found;
    }

    // ───────────────────────────── 解包/部署 ─────────────────────────────

    /// <summary>启动时确认 MobiFlight 可用，并部署配置、首启设置与事件模块。</summary>
    public static async Task<(bool ok, string message)> EnsureDeployedAsync(AppSettings settings)
    {
        // The steps run on a thread-pool thread because port probing can wait up to about a second
        // per port.
        return await Task.Run(() =>
        {
            var notes = new List<string>();

            // 1) MobiFlight 执行程序：随包文件夹里有就用它，没有就退到已装的
            if (MobiflightService.ResolveExecutable(settings) == null)
                return (false, "未找到 MobiFlight 程序：便携包可能不完整（启动器旁应有 MobiFlight 文件夹），请重新下载并完整解压便携包。");
            notes.Add(IsCoLocatedInstalled ? "MobiFlight 已随包就位" : "已找到本机 MobiFlight");

            // 2) 配置：按实测模块改绑串口后写出
            var cfgResult = DeployConfigs(settings);
            // A config failure ends the whole deployment with its own message; the later steps
            // only add notes to the result.
            if (!cfgResult.ok) return (false, cfgResult.message);
            // On a first run the seeded user.config already holds the three quiet settings as
            // False, so the quiet pass that follows finds nothing to change and adds no note.
            notes.Add(cfgResult.message);

            // 3) 首启种子（只在 user.config 不存在时写）
            if (SeedFirstRunSettings(settings)) notes.Add("MobiFlight 首启弹窗已预处理");

            // 3b) 关闭 MobiFlight 的自动检查/自动连接项
            if (EnsureQuietEngineSettings(settings)) notes.Add("MobiFlight 已设为离线引擎");

            // 4) MSFS 事件模块装进各模拟的 Community 目录（缺失则装入，版本不一致则覆盖）。静默、非致命。
            foreach (var r in DeployWasmModules(settings))
            {
                // Only fresh installs and updates add notes; Current, NeedsInstall and Failed
                // results stay out of the message.
                if (r.Status == WasmSimStatus.InstalledNow)
                    notes.Add($"已把事件模块装入 {r.Sim} 的 Community 目录");
                else if (r.Status == WasmSimStatus.UpdatedNow)
                    notes.Add($"已把 {r.Sim} 的事件模块更新到随包版本");
            }
            // Notes are joined with a full-width semicolon in the order the steps ran.
            return (true, string.Join("；", notes));
        });
    }

    // ───────────────────────────── 配置（.mfproj/.mfmc）部署 ─────────────────────────────

    /// <summary>部署 .mfproj（认到模块或文件缺失时，从内嵌资源按实测模块改绑后写出）与 .mfmc，
    /// 并在设置里的配置路径为空或失效时补上默认值。</summary>
    private static (bool ok, string message) DeployConfigs(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            // Boards are keyed by Name, ignoring case, and keep the first board per name in probe
            // order, because PatchSerials matches pages by the zone token at the end of that name.
            var detected = DetectModules()
                .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);   // .mfproj 里注册的 Name 就是模块的 Name
            var pfdMf = Path.Combine(ConfigDir, "XG1000_PFD.mfproj");
            var mfdMf = Path.Combine(ConfigDir, "XG1000_MFD.mfproj");
            // Existing configs count only when both project files are present; if either is
            // missing, both are rewritten.
            var haveExisting = File.Exists(pfdMf) && File.Exists(mfdMf);

            // 认到模块或配置缺失：从内嵌资源重写并改绑串口；否则保留现有（可能已改绑的）配置
            if (detected.Count > 0 || !haveExisting)
            {
                // With no boards detected but a file missing, PatchSerials returns the embedded
                // text unchanged, so the stock bindings are written.
                foreach (var p in new[] { pfdMf, mfdMf })
                {
                    // The previously deployed file, if there is one, is passed along so pages with
                    // custom module names can keep the serial they were last bound to.
                    var text = PatchSerials(ReadResourceText(Path.GetFileName(p)), detected, File.Exists(p) ? File.ReadAllText(p) : null);
                    File.WriteAllText(p, text);
                }
            }

            // 显示层配置，不携带专属物理串口
            foreach (var n in new[] { "XG1000_L1.mfmc", "XG1000_L2.mfmc", "XG1000_B1.mfmc", "XG1000_R1.mfmc" })
            {
                // The display-layer files are overwritten from the embedded resources on every
                // run, so edits to them in ConfigDir don't survive a deployment.
                File.WriteAllText(Path.Combine(ConfigDir, n), ReadResourceText(n));
            }

            // 已存路径为空或文件不存在时，默认指向部署的配置
            var defaultsChanged = false;
            if (string.IsNullOrWhiteSpace(settings.PfdConfigPath) || !File.Exists(settings.PfdConfigPath))
            {
                settings.PfdConfigPath = pfdMf;
                defaultsChanged = true;
            }
            if (string.IsNullOrWhiteSpace(settings.MfdConfigPath) || !File.Exists(settings.MfdConfigPath))
            {
                settings.MfdConfigPath = mfdMf;
                defaultsChanged = true;
            }
            // Settings are saved only when at least one of the two paths was replaced.
            if (defaultsChanged) SettingsStore.Save(settings);
            return (true, detected.Count > 0
                ? $"配置已部署并按实测模块改绑（认到 {detected.Count} 块）"
                : haveExisting
                    ? "配置保持现有版本（未认到面板模块，未覆盖已改绑配置）"
                    : "配置已部署（暂未认到面板模块，接线后自动改绑）");
        }
        catch (Exception ex)
        {
            return (false, "部署配置文件失败：" + ex.Message);
        }
    }

    /// <summary>名字末尾 token 是 L1/L2/B1/R1 → 对应物理区；否则 null（用户自定义名字）</summary>
    private static string? ZoneFromName(string name)
    {
        // Example: "Panel-b1" splits into Panel and b1, and b1 matches B1 ignoring case, so B1 is
        // returned in ZoneOrder's spelling; "L1 Panel" ends in Panel and returns null.
        var t = name.Split(new[] { ' ', '_', '-', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (t.Length == 0) return null;
        var last = t[^1];
        foreach (var z in ZoneOrder)
            if (string.Equals(last, z, StringComparison.OrdinalIgnoreCase)) return z;
        return null;
    }

    /// <summary>
    /// Page i of each .mfproj ConfigFiles array is taken to belong to zone ZoneOrder[i]; pages
    /// after the fourth are never patched.
    /// </summary>
    private static readonly string[] ZoneOrder = ["L1", "L2", "B1", "R1"];

    /// <summary>把 .mfproj 各页的 ModuleSerial 换成实测模块的值。</summary>
    private static string PatchSerials(string mfprojText, IReadOnlyDictionary<string, MfModuleInfo> detected, string? deployedText = null)
    {
        if (detected.Count == 0) return mfprojText;    // 没实测到任何板子 → 保持现有绑定不动
        var root = JsonNode.Parse(mfprojText);
        // Text with no ConfigFiles array is returned unchanged.
        if (root?["ConfigFiles"] is not JsonArray pages) return mfprojText;

        // 第一步：按模块名字末尾的区号匹配
        var byZone = new Dictionary<string, MfModuleInfo>(StringComparer.OrdinalIgnoreCase);
        // If two detected boards end in the same zone token, the first one enumerated keeps that
        // zone.
        foreach (var m in detected.Values)
        {
            var z = ZoneFromName(m.Name);
            if (z != null && !byZone.ContainsKey(z)) byZone[z] = m;
        }

        // 第二步：自定义名字的页 → 按页的旧 ModuleSerial 匹配实测（旧绑定取已部署配置，没有或读不了才取内嵌资源）
        var old = pages;
        // A deployed file that fails to parse or has no ConfigFiles is ignored, which leaves the
        // embedded pages as the source of old serials.
        try { if (deployedText != null && JsonNode.Parse(deployedText)?["ConfigFiles"] is JsonArray d) old = d; } catch { }
        // Only zones that had no name match are tried here, using the ModuleSerial of the page's
        // first config item; e.g. an old value "TypeA/ SN-ABC123" yields ABC123, which must equal
        // a detected Serial ignoring case.
        for (var i = 0; i < pages.Count && i < ZoneOrder.Length; i++)
        {
            if (byZone.ContainsKey(ZoneOrder[i])) continue;
            if (i >= old.Count || old[i]?["ConfigItems"] is not JsonArray items || items.Count == 0) continue;
            var oldSerial = items[0]?["ModuleSerial"]?.GetValue<string>() ?? "";
            var snPos = oldSerial.LastIndexOf("SN-", StringComparison.OrdinalIgnoreCase);
            // A serial with no SN- marker can't be matched, so that page keeps its embedded
            // binding.
            if (snPos < 0) continue;
            var sn = oldSerial[(snPos + 3)..].Trim();
            foreach (var m in detected.Values)
                if (string.Equals(m.Serial, sn, StringComparison.OrdinalIgnoreCase))
                { byZone[ZoneOrder[i]] = m; break; }
        }


        // 第三步：写回
        for (var i = 0; i < pages.Count && i < ZoneOrder.Length; i++)
        {
            if (!byZone.TryGetValue(ZoneOrder[i], out var m)) continue;
            if (pages[i]?["ConfigItems"] is not JsonArray items) continue;
            // The written form is the Type, a slash and a space, then SN- and the serial, e.g.
            // "TypeA/ SN-ABC123", which is the same shape step two parses back.
            var newSerial = $"{m.Type}/ SN-{m.Serial}";
            // Every item on the page gets the new value, but only items that already have a
            // ModuleSerial key; the others are left as they are.
            foreach (var item in items)
                if (item is JsonObject obj && obj.ContainsKey("ModuleSerial"))
                    obj["ModuleSerial"] = newSerial;
        }
        // The tree is re-serialized with indentation, so the embedded text's layout isn't kept
        // even for pages that had no match.
        return root.ToJsonString(new() { WriteIndented = true });
    }

    private static string ReadResourceText(string fileName)
    {
        // 嵌入资源名按 LogicalName（如 SolveRen.Assets.XG1000_PFD.mfproj）
        var resourceName = "SolveRen.Assets." + fileName;
        // A missing resource throws, and DeployConfigs turns that into a failed deployment
        // message.
        using var s = typeof(MobiFlightBundle).Assembly.GetManifestResourceStream(resourceName)
                      ?? throw new InvalidOperationException("内嵌资源缺失：" + fileName);
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    // ───────────────────────────── 背光：直接转发 ─────────────────────────────

    /// <summary>把值发给背光控制器（一次"启用+写入"帧序列）。</summary>
    public static void SendBacklightFrame(SerialPort sp, int value)
    {
        // Each call sends the enable frame ahead of the value frame, the same order DetectModules
        // uses before its query; value 128 produces "2,0,128;", and the value is written as given,
        // with no range check here.
        sp.Write("18,0;");
        sp.Write($"2,{BacklightDeviceIndex},{value};");
    }

    /// <summary>自行打开指定串口，单次把背光值发出；失败返回 false。</summary>
    public static bool TryDriveBacklightOnce(string portName, int value)
    {
        try
        {
            // Opening fails if the port is already open elsewhere; any exception returns false,
            // and the using declaration closes the port after the send.
            using var sp = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
            {
                DtrEnable = true, ReadTimeout = 200, WriteTimeout = 500
            };
            sp.Open();
            SendBacklightFrame(sp, value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ───────────────────────────── 首启种子 ─────────────────────────────

    /// <summary>
    /// 推算 MobiFlight 的 user.config 路径：
    /// %LocalAppData%/{公司名}/{exe文件名无扩展名}_Url_{哈希目录名}/{文件版本}/user.config；
    /// 哈希 = MFConnector.dll 的大写 URI 经 BinaryWriter 写出后的 SHA1，再做 base32。
    /// 公司名/版本取自 MFConnector.dll 的文件版本信息。失败返回 null。
    /// </summary>
    public static string? ComputeSettingsConfigPath(string mfExePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(mfExePath);
            if (string.IsNullOrEmpty(dir)) return null;
            var dllPath = Path.Combine(dir, "MFConnector.dll");
            if (!File.Exists(dllPath)) return null;
            var info = FileVersionInfo.GetVersionInfo(dllPath);
            // Empty company or version info falls back to fixed defaults, so a path is still
            // produced.
            var company = string.IsNullOrWhiteSpace(info.CompanyName) ? "MobiFlight" : info.CompanyName.Trim();
            var version = string.IsNullOrWhiteSpace(info.FileVersion) ? "11.3.1.0" : info.FileVersion.Trim();
            var exeBase = Path.GetFileNameWithoutExtension(mfExePath);   // "MFConnector"
            // The hash input is the DLL's file URI in upper case, so the same MobiFlight folder in
            // another location gives a different hash directory.
            var url = new Uri(dllPath).ToString().ToUpperInvariant();
            using var ms = new MemoryStream();
            // BinaryWriter writes the string with its 7-bit-encoded length prefix before the UTF-8
            // bytes, so the hash covers that prefix too; leaveOpen keeps the stream usable after
            // the writer is disposed.
            using (var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true)) bw.Write(url);
            // The stream is rewound because ComputeHash reads from the current position, which is
            // at the end after writing.
            ms.Position = 0;
            using var sha1 = System.Security.Cryptography.SHA1.Create();
            // SHA1 gives 20 bytes, which is four 5-byte groups, so the directory name is 32
            // characters long.
            var hashDir = ToBase32DirName(sha1.ComputeHash(ms));         // 32 字符 base32 小写目录名
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, company, $"{exeBase}_Url_{hashDir}", version, "user.config");
        }
        catch
        {
            // Any failure, such as unreadable version info or an invalid path, yields null, and
            // both callers then skip their step.
            return null;
        }
    }

    /// <summary>用户配置目录名所用的 base32 编码：每 5 字节 → 8 字符；字母表 "abcdefghijklmnopqrstuvwxyz012345"。</summary>
    private static string ToBase32DirName(byte[] buff)
    {
        const string alphabet = "abcdefghijklmnopqrstuvwxyz012345";
        var sb = new StringBuilder();
        var len = buff.Length;
        int i = 0;
        // The do-while emits at least one group; input whose length isn't a multiple of 5 is
        // zero-padded, e.g. 7 bytes give two groups and 16 characters.
        do
        {
            byte b0 = i < len ? buff[i++] : (byte)0;
            byte b1 = i < len ? buff[i++] : (byte)0;
            byte b2 = i < len ? buff[i++] : (byte)0;
            byte b3 = i < len ? buff[i++] : (byte)0;
            byte b4 = i < len ? buff[i++] : (byte)0;
            // The first five characters use the low 5 bits of each byte; e.g. 0xFF gives index 31,
            // the last alphabet character.
            sb.Append(alphabet[b0 & 0x1F]);
            sb.Append(alphabet[b1 & 0x1F]);
            sb.Append(alphabet[b2 & 0x1F]);
            sb.Append(alphabet[b3 & 0x1F]);
            sb.Append(alphabet[b4 & 0x1F]);
            // The remaining 15 bits fill three more characters: the top 3 bits of b0 with bits 5-6
            // of b3, the top 3 bits of b1 with bits 5-6 of b4, and the top 3 bits of b2 with bit 7
            // of b3 and bit 7 of b4 as bits 3 and 4.
            sb.Append(alphabet[((b0 & 0xe0) >> 5) | ((b3 & 0x60) >> 2)]);
            sb.Append(alphabet[((b1 & 0xe0) >> 5) | ((b4 & 0x60) >> 2)]);
            var combined = (byte)(b2 >> 5);
            if ((b3 & 0x80) != 0) combined |= 0x8;
            if ((b4 & 0x80) != 0) combined |= 0x10;
            sb.Append(alphabet[combined]);
        } while (i < len);
        return sb.ToString();     // 每 5 字节一组，每组 8 字符
    }

    /// <summary>user.config 不存在时写入首启种子（Started=1，引导/自动检查项关闭）。
    /// 只在"文件不存在"时落笔：绝不覆盖用户已有设置。
    /// </summary>
    public static bool SeedFirstRunSettings(AppSettings settings)
    {
        try
        {
            // Executable lookup and path computation match EnsureQuietEngineSettings, so both
            // methods target the same file.
            var exe = MobiflightService.ResolveExecutable(settings);
            if (exe == null) return false;
            var path = ComputeSettingsConfigPath(exe);
            // An existing file, even an empty one, is never overwritten; in that case false means
            // nothing was written.
            if (path == null || File.Exists(path)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, SeedConfigXml, Encoding.UTF8);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static readonly string[] QuietEngineSettings = ["HubHopAutoCheck", "ProSimAutoConnectEnabled", "FwAutoUpdateCheck"];

    /// <summary>把已有 user.config 里的 HubHop 自动检查、ProSim 自动连接、固件自动更新检查设为 False
    /// （缺的项补上）；有改动才保存，返回是否改动。</summary>
    public static bool EnsureQuietEngineSettings(AppSettings settings)
    {
        try
        {
            var exe = MobiflightService.ResolveExecutable(settings);
            if (exe == null) return false;
            var path = ComputeSettingsConfigPath(exe);
            // Only an existing file is edited; creating one is left to SeedFirstRunSettings.
            if (path == null || !File.Exists(path)) return false;

            var doc = System.Xml.Linq.XDocument.Load(path);
            // Without the expected settings block, the file is left alone and false is returned.
            var block = doc.Root?.Element("userSettings")?.Element("MobiFlight.Properties.Settings");
            if (block == null) return false;
            var changed = false;
            foreach (var name in QuietEngineSettings)
            {
                // Names compare exactly, and only the first setting with a matching name attribute
                // is changed.
                var setting = block.Elements("setting")
                    .FirstOrDefault(e => (string?)e.Attribute("name") == name);
                if (setting == null)
                {
                    block.Add(new System.Xml.Linq.XElement("setting",
                        new System.Xml.Linq.XAttribute("name", name),
                        new System.Xml.Linq.XAttribute("serializeAs", "String"),
                        new System.Xml.Linq.XElement("value", "False")));
                    changed = true;
                }
                else
                {
                    var value = setting.Element("value");
                    if (value == null)
                    {
                        setting.Add(new System.Xml.Linq.XElement("value", "False"));
                        changed = true;
                    }
                    else if (value.Value != "False")
                    {
                        // The comparison above is case-sensitive, so a stored "false" is rewritten
                        // to "False" and counts as a change.
                        value.Value = "False";
                        changed = true;
                    }
                }
            }
            // Saving only on change leaves the file untouched on repeat runs.
            if (!changed) return false;
            doc.Save(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ───────────────────────────── MSFS 事件模块装入（WASM）─────────────────────────────

    /// <summary>从 UserCfg.opt 里取 InstalledPackagesPath（空值/缺失返 null）。</summary>
    private static string? ReadInstalledPackagesPath(string userCfgPath)
    {
        foreach (var raw in File.ReadLines(userCfgPath))
        {
            var line = raw.TrimStart();
            // The key must be followed by whitespace, so a line such as InstalledPackagesPathX is
            // skipped; the first matching line wins even if its value is empty.
            if (!line.StartsWith("InstalledPackagesPath", StringComparison.Ordinal) ||
                line.Length == "InstalledPackagesPath".Length ||
                !char.IsWhiteSpace(line["InstalledPackagesPath".Length]))
                continue;
            // Example: InstalledPackagesPath "D:\Sim Packages" yields D:\Sim Packages after spaces
            // and quotes are trimmed.
            var val = line["InstalledPackagesPath".Length..].Trim().Trim('"');
            return val.Length == 0 ? null : val;
        }
        return null;
    }

    /// <summary>单基目录 → 若存在 UserCfg.opt 则解析其 Community 路径，否则 null。</summary>
    private static string? ExtractCommunityFromBase(string baseDir)
    {
        try
        {
            var userCfg = Path.Combine(baseDir, "UserCfg.opt");
            if (!File.Exists(userCfg)) return null;
            var ipp = ReadInstalledPackagesPath(userCfg);
            if (string.IsNullOrEmpty(ipp)) return null;
            // Only an existing Community folder under the packages path counts; read errors also
            // give null.
            var community = Path.Combine(ipp, "Community");
            return Directory.Exists(community) ? community : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>找所有能从 UserCfg.opt 解析出现存 Community 目录的 MSFS 模拟，返回 (显示名, Community 完整路径)。
    /// 每个模拟两个候选基目录：%AppData% 下的目录与 %LocalAppData%\Packages\…\LocalCache，取第一个解析成功的。</summary>
    public static List<(string Label, string CommunityDir)> FindMsfsCommunities()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        var candidates = new[]
        {
            ("MSFS 2020", new[]
            {
                Path.Combine(appData, "Microsoft Flight Simulator"),
                Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache"),
            }),
            ("MSFS 2024", new[]
            {
                Path.Combine(appData, "Microsoft Flight Simulator 2024"),
                Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache"),
            }),
        };

        var result = new List<(string, string)>();
        // Each label yields at most one entry, taken from the first base folder that resolves, so
        // the list holds zero to two items.
        foreach (var (label, baseDirs) in candidates)
        {
            foreach (var baseDir in baseDirs)
            {
                var community = ExtractCommunityFromBase(baseDir);
                if (community != null)
                {
                    result.Add((label, community));
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>文件的 MD5（小写十六进制），用于比对随包与已装模块；读不了返回 null。</summary>
    private static string? Md5Of(string path)
    {
        try
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            using var fs = File.OpenRead(path);
            // The 16-byte hash becomes 32 lowercase hex digits once BitConverter's dashes are
            // removed; any read error gives null, so a missing file and an unreadable one look the
            // same.
            return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
        catch { return null; }
    }

    // ───────────────────────────── 结果记录 ─────────────────────────────

    /// <summary>每个模拟的事件模块评估/安装结果</summary>
    public sealed record WasmSimResult(string Sim, WasmSimStatus Status, string Community, string? Error);

    /// <summary>
    /// Current and Failed can come from either mode, NeedsInstall only from a read-only pass, and
    /// InstalledNow and UpdatedNow only from a write pass.
    /// </summary>
    public enum WasmSimStatus { NotInstalled, Current, NeedsInstall, InstalledNow, UpdatedNow, Failed }

    /// <summary>评估每个已检测到的 MSFS 模拟的事件模块状态：
    /// 随包模块缺失 → Failed；已装且 MD5 与随包一致 → Current；write=false 且需要装 → NeedsInstall；
    /// write=true → 整目录复制、删除旧名模块文件并复核，结果为 InstalledNow / UpdatedNow / Failed。
    /// write=true 时把结果存入 LastWasmResults。
    /// </summary>
    public static List<WasmSimResult> EvaluateWasmModules(AppSettings settings, bool write)
    {
        var sims = FindMsfsCommunities();
        var results = new List<WasmSimResult>();
        // With no simulator found, the method returns before LastWasmResults is touched, so any
        // earlier value stays.
        if (sims.Count == 0) return results;

        // 随包模块目录：与 MFConnector.exe 相邻
        var mfDir = Path.GetDirectoryName(MobiflightService.ResolveExecutable(settings) ?? "");
        var srcModuleDir = string.IsNullOrEmpty(mfDir) ? null : Path.Combine(mfDir, "MSFS2020-module", "mobiflight-event-module");
        // Only the .wasm file's MD5 is compared; the other files in the module folder aren't
        // checked.
        string? srcWasmMd5 = srcModuleDir == null ? null : Md5Of(Path.Combine(srcModuleDir, "modules", WasmFile));

        foreach (var (label, communityDir) in sims)
        {
            try
            {
                if (srcModuleDir == null || srcWasmMd5 == null || !Directory.Exists(srcModuleDir))
                {
                    results.Add(new WasmSimResult(label, WasmSimStatus.Failed, communityDir, "随包事件模块缺失"));
                    continue;
                }

                var targetDir = Path.Combine(communityDir, "mobiflight-event-module");
                var existingMd5 = Md5Of(Path.Combine(targetDir, "modules", WasmFile));

                // Matching hashes mean no copy in either mode.
                if (existingMd5 != null && existingMd5 == srcWasmMd5)
                {
                    results.Add(new WasmSimResult(label, WasmSimStatus.Current, communityDir, null));
                    continue;
                }
                if (!write)
                {
                    results.Add(new WasmSimResult(label, WasmSimStatus.NeedsInstall, communityDir, null));
                    continue;
                }

                // UpdatedNow is reported whenever the target folder already existed, even if it
                // had no .wasm file inside.
                var existed = existingMd5 != null || Directory.Exists(targetDir);

                // 复制整个模块目录
                CopyDirectory(srcModuleDir, targetDir);

                // 删除旧名模块文件（只删这一个，不动其它文件）
                var oldPath = Path.Combine(targetDir, "modules", WasmOldFile);
                // CopyDirectory only adds and overwrites files, so the old-named file has to be
                // deleted here.
                if (File.Exists(oldPath)) File.Delete(oldPath);

                // 验证
                var installedMd5 = Md5Of(Path.Combine(targetDir, "modules", WasmFile));
                // The copied file is hashed again to confirm the write; a mismatch or an
                // unreadable file is reported as Failed.
                results.Add(installedMd5 == srcWasmMd5
                    ? new WasmSimResult(label, existed ? WasmSimStatus.UpdatedNow : WasmSimStatus.InstalledNow, communityDir, null)
                    : new WasmSimResult(label, WasmSimStatus.Failed, communityDir, "复制后校验不一致"));
            }
            catch (Exception ex)
            {
                // An exception affects only this simulator, and the loop goes on with the next
                // one.
                results.Add(new WasmSimResult(label, WasmSimStatus.Failed, communityDir, ex.Message));
            }
        }

        if (write) LastWasmResults = results;
        return results;
    }

    /// <summary>写入模式评估：缺失则装入，版本不一致则覆盖。静默、非致命。</summary>
    public static List<WasmSimResult> DeployWasmModules(AppSettings settings)
        => EvaluateWasmModules(settings, write: true);

    /// <summary>
    /// Copies recursively and overwrites existing files; files in dest that aren't in src are kept.
    /// </summary>
    private static void CopyDirectory(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), overwrite: true);
        foreach (var d in Directory.GetDirectories(src))
            CopyDirectory(d, Path.Combine(dest, Path.GetFileName(d)));
    }

}
