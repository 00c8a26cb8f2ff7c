using System.IO.Ports;

namespace SolveRen;

/// <summary>
/// Whenever MobiFlight WASM Module is NOT running (so no heartbeat ownership fight), the launcher
/// holds the B1 board and keeps it alive with gentle idle backlight frames, so the LED panel
/// doesn't go dark between aircraft. Deterministic "bridge": the moment WASM connects, MobiFlight
/// takes the port and we release it. Fails closed: on any failure we release the port and let
/// MobiFlight do its normal thing.
/// </summary>
public sealed class BacklightBridge
{
    private readonly AppSettings _settings;
    private readonly System.Windows.Forms.Timer _timer;
    private SerialPort? _port;
    private bool _paused;
    private bool _started;
    private DateTime _lastFrame = DateTime.MinValue;
    private DateTime _lastScan = DateTime.MinValue;
    // after a release (e.g. the B1 failed its health check), don't re-hold it for a while.
    private DateTime _suppressUntil = DateTime.MinValue;

    public BacklightBridge(AppSettings settings)
    {
        _settings = settings;
        // A Windows Forms timer raises Tick on the UI thread, so ticks never overlap.
        _timer = new System.Windows.Forms.Timer { Interval = 2000 };
        _timer.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        if (_started) return;
        _started = true;
        _timer.Start();
    }

    /// <summary>Called when health trouble is detected and MobiFlight needs to own the board.
    /// Stops the holding bridge cleanly.</summary>
    public void Pause()
    {
        _paused = true;
        ClosePort();
    }

    /// <summary>Lets the bridge hold the board again.</summary>
    public void Resume() => _paused = false;

    /// <summary>Release the board after a health failure, and don't re-hold it for 30 s (gives
    /// MobiFlight a clean window to own the device).</summary>
    public void ReleasePort()
    {
        ClosePort();
        _suppressUntil = DateTime.Now.AddSeconds(30);
    }

    private void Tick()
    {
        // While paused, nothing is scanned or opened until Resume.
        if (_paused) return;
        try
        {
            var exe = MobiflightService.ResolveExecutable(_settings);
            // If no executable resolves, MobiFlight counts as not running and the bridge may hold
            // the board.
            var running = exe != null && MobiflightService.IsRunning(exe);
            if (running)
            {
                // Handover: MobiFlight owns the board while it is running; releasing the port
                // avoids any two-writers window while MobiFlight initializes.
                ClosePort();
                return;
            }
            // This check comes after the MobiFlight check, so a handover still closes the port
            // during the suppression window.
            if (DateTime.Now < _suppressUntil) return;
            if (_port == null)
            {
                // Ticks come every 2 s, so module detection is limited to once per 15 s while no
                // port is held.
                if ((DateTime.Now - _lastScan).TotalSeconds < 15) return;
                _lastScan = DateTime.Now;
                var module = MobiFlightBundle.DetectModules().FirstOrDefault(m => m.Name == "B1");
                if (module == null) return;
                _port = new SerialPort(module.PortName, 115200, Parity.None, 8, StopBits.One)
                {
                    DtrEnable = true, ReadTimeout = 200, WriteTimeout = 500
                };
                _port.Open();
                // Lets other code see which module the bridge is holding.
                MobiFlightBundle.BridgeHeldModule = module;
                _lastFrame = DateTime.MinValue; // send an initial frame promptly
            }
            // An idle-brightness frame every 60 s keeps the display from going dark.
            if ((DateTime.Now - _lastFrame).TotalSeconds >= 60)
            {
                // _port cannot be null here, because the block above either opened it or returned.
                MobiFlightBundle.SendBacklightFrame(_port!, 153);
                _lastFrame = DateTime.Now;
            }
        }
        catch
        {
            // Any failure in detection, opening or writing drops the port. Since _lastScan was
            // already set, the next open attempt waits at least 15 s.
            ClosePort();
        }
    }

    private void ClosePort()
    {
        try { _port?.Close(); } catch { }
        try { _port?.Dispose(); } catch { }
        _port = null;
        MobiFlightBundle.BridgeHeldModule = null;
    }
}
