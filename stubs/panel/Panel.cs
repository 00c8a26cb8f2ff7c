// 替身：代替 XG1000 实机面板——四块 RP2040 板（L1、L2、B1、R1），走 MobiFlight 串口协议（';' 结尾的帧）。
// 每块板一个伪终端，链接为 /dev/ttyACM<n>；在 Mono 注册表 HKLM 登记串口（SERIALCOMM）和 USB 设备（VID_2E8A）。
// $XG1000_PANEL_DIR：log.txt（收到的帧，一行一帧：<时间> <板> <帧>）、control（FIFO，写入 "<板> <帧>" 让该板发出）、
// ports.txt（<板> <串口> <COM> <序列号>，就绪标志）。用法：mono panel.exe [--name L1=新名字 …]；SIGTERM/SIGINT 退出并清理。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Mono.Unix;
using Mono.Unix.Native;

/// <summary>
/// Main opens one raw-mode pseudo-terminal per zone and keeps its slave end open. It links that end
/// under the first free /dev/ttyACM number, counting on from the previous board, and registers it
/// as the COM port three above that number. It then starts one reader thread per board and one
/// control thread, and only after that writes ports.txt. Identity replies and control-FIFO frames
/// both go through Send, which locks on the board, so their bytes never interleave.
/// </summary>
static class Panel
{
    [DllImport("libc")] static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] t);
    [DllImport("libc")] static extern void cfmakeraw(byte[] t);
    [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] t);

    const string Type = "XG1000", SerialComm = @"HARDWARE\DEVICEMAP\SERIALCOMM", Usb = @"SYSTEM\CurrentControlSet\Enum\USB", UsbDev = "VID_2E8A&PID_000A";
    static readonly string Dir = Environment.GetEnvironmentVariable("XG1000_PANEL_DIR")
        ?? Path.Combine(Environment.GetEnvironmentVariable("SOLVEREN_RUN") ?? "/tmp/solveren-run", "panel");
    static readonly object LogLock = new();

    sealed class Board { public string Zone = "", Name = "", Serial = "", Port = "", Com = ""; public UnixStream Io = null!; }

    static void Main(string[] args)
    {
        Directory.CreateDirectory(Dir);
        Cleanup();
        File.WriteAllText(Path.Combine(Dir, "log.txt"), "");
        var names = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--name" && args[++i].Split('=') is { Length: 2 } kv) names[kv[0]] = kv[1];

        var boards = new List<Board>();
        var n = 0;
        string[] zones = ["L1", "L2", "B1", "R1"];
        using (var comm = Registry.LocalMachine.CreateSubKey(SerialComm))
        using (var usb = Registry.LocalMachine.CreateSubKey(Usb + "\\" + UsbDev))
            for (var i = 0; i < zones.Length; i++)
            {
                var b = new Board { Zone = zones[i], Name = names.TryGetValue(zones[i], out var nm) ? nm : zones[i], Serial = $"E66380B8C31F000{i + 1}" };
                if (openpty(out var master, out var slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0) throw new IOException("openpty 失败");
                var t = new byte[128];   // struct termios（留足空间）
                tcgetattr(slave, t); cfmakeraw(t); tcsetattr(slave, 0, t);
                // slave 一直由本进程开着：启动器反复开关串口，master 也不会读到 EIO
                var pts = Syscall.ttyname(slave);
                for (; Syscall.symlink(pts, b.Port = "/dev/ttyACM" + n) != 0; n++)
                    if (n > 99) throw new IOException("无法创建 " + b.Port);
                b.Io = new UnixStream(master);
                comm.SetValue(@"\Device\ttyACM" + n, b.Com = "COM" + (n++ + 3));
                using (var inst = usb.CreateSubKey(b.Serial)) inst.SetValue("PortName", b.Com);
                boards.Add(b);
                new Thread(() => Read(b)) { IsBackground = true }.Start();
            }
        new Thread(() => Control(boards)) { IsBackground = true }.Start();
        File.WriteAllLines(Path.Combine(Dir, "ports.txt"), boards.Select(b => $"{b.Zone} {b.Port} {b.Com} {b.Serial}"));

        UnixSignal.WaitAny([new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT)]);
        Cleanup();
        Syscall._exit(0);   // 读线程阻塞在 read 上，不等运行时收尾
    }

    // 读板子收到的字节，按 ';' 切帧
    static void Read(Board b)
    {
        var buf = new byte[256];
        var frame = new StringBuilder();
        for (int n; (n = b.Io.Read(buf, 0, buf.Length)) > 0;)
            foreach (var c in Encoding.ASCII.GetString(buf, 0, n))
                if (c != ';') frame.Append(c);
                else { var f = frame.ToString().Trim(); frame.Clear(); if (f.Length > 0) Handle(b, f); }
    }

    static void Handle(Board b, string frame)
    {
        lock (LogLock) File.AppendAllText(Path.Combine(Dir, "log.txt"), $"{DateTime.Now:yyyy-MM-ddTHH:mm:ss.fff} {b.Zone} {frame}\n");
        // "9" 问身份 → 自报；"18,0"（启用）与 "2,<输出>,<值>"（背光）收下，记在日志里即可
        if (frame.Split(',')[0].Trim() == "9") Send(b, $"10,{Type},{b.Name},{b.Serial}");
    }

    static void Send(Board b, string frame)
    {
        var bytes = Encoding.ASCII.GetBytes(frame + ";");
        lock (b) b.Io.Write(bytes, 0, bytes.Length);
    }

    // 控制 FIFO：每行 "<板> <帧>"，如 "B1 7,DTO,0"、"L1 6,E04_HDG,0"
    static void Control(List<Board> boards)
    {
        var path = Path.Combine(Dir, "control");
        if (!File.Exists(path)) Syscall.mkfifo(path, FilePermissions.DEFFILEMODE);
        // 读写方式打开：写入方关闭后也不会读到 EOF
        using var r = new StreamReader(new UnixStream(Syscall.open(path, OpenFlags.O_RDWR)));
        for (string? line; (line = r.ReadLine()) != null;)
        {
            var p = line.Trim().Split([' '], 2);
            var b = boards.FirstOrDefault(x => x.Zone.Equals(p[0], StringComparison.OrdinalIgnoreCase));
            if (b != null && p.Length == 2) Send(b, p[1].Trim().TrimEnd(';'));
            else if (line.Trim().Length > 0) Console.Error.WriteLine("未知控制行：" + line);
        }
    }

    // 清理链接、注册表项与就绪标志（启动时也做一次，收拾上次异常退出的残留）
    static void Cleanup()
    {
        foreach (var f in Directory.GetFiles("/dev", "ttyACM*"))
            if (new UnixSymbolicLinkInfo(f) is { IsSymbolicLink: true } l && l.ContentsPath.StartsWith("/dev/pts/")) l.Delete();
        using (var comm = Registry.LocalMachine.OpenSubKey(SerialComm, true))
            foreach (var v in comm?.GetValueNames().Where(v => v.StartsWith(@"\Device\ttyACM")) ?? [])
                comm!.DeleteValue(v);
        using (var usb = Registry.LocalMachine.OpenSubKey(Usb, true))
            if (usb?.OpenSubKey(UsbDev) != null) usb.DeleteSubKeyTree(UsbDev);
        File.Delete(Path.Combine(Dir, "ports.txt"));
    }
}
