/*
 * Builds and runs the launcher's main window: a two-column card layout, a tray icon with its menu,
 * and WinForms timers that poll for the external program, for popout alignment and for user
 * idleness. On load it restyles the role buttons, fills the health table and starts PrepareAsync
 * in the background. OnStartFlight awaits that task, and OnMfStatusTick stays off the status line
 * until it completes. Role buttons, tray items and the settings dialog all write to one shared
 * AppSettings instance, save it through SettingsStore, then refresh styles and health rows. A user
 * close only hides to the tray; a real exit needs the tray exit item or Application.Exit.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace SolveRen;

/// <summary>启动器主窗口:卡片式布局、角色选择、开机体检全灯、托盘常驻、设置与反馈。</summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Shared, mutable settings object: methods here change it in place and persist it with
    /// SettingsStore.Save, and the dialogs opened below receive this same instance.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly NotifyIcon _tray = new();
    /// <summary>
    /// Tray copies of the role buttons; ApplyRoleStyles keeps their Checked marks in step with the
    /// buttons on the window.
    /// </summary>
    private readonly ToolStripMenuItem _trayRolePfd = new("角色：PFD（带 AP 组）");
    private readonly ToolStripMenuItem _trayRoleMfd = new("角色：MFD");
    private readonly RoundedButton _btnPfd = new();
    private readonly RoundedButton _btnMfd = new();
    private readonly Label _lblRoleCaption = new();
    private readonly Label _lblStatus = new();
    /// <summary>
    /// Three-column table (dot, name, detail) that RunHealthChecks empties and refills on every
    /// run.
    /// </summary>
    private readonly TableLayoutPanel _healthRows = new();
    /// <summary>
    /// Checks idle time every 5 s to open the showcase automatically; it is started in the
    /// constructor.
    /// </summary>
    private readonly WinFormsTimer _showcaseIdleTimer = new() { Interval = 5000 };
    /// <summary>
    /// Runs PopoutAligner.Watchdog every 5 s; only OnAlignPopouts starts it, and only after a
    /// successful alignment.
    /// </summary>
    private readonly WinFormsTimer _alignWatchTimer = new() { Interval = 5000 };
    /// <summary>
    /// Checks every 3 s whether the external program is running, so the status line also follows
    /// launches made outside this window.
    /// </summary>
    private readonly WinFormsTimer _mfStatusTimer = new() { Interval = 3000 };
    /// <summary>
    /// Remembers which running state the status line last showed, so OnMfStatusTick writes only on
    /// a change and does not overwrite other messages on every tick.
    /// </summary>
    private bool _mfRunningShown;
    private readonly Label _lblVersion = new();
    private readonly TrackBar _brightnessBar = new();
    private readonly Label _lblBrightnessVal = new();
    private readonly Label _lblBrightnessNote = new();
    /// <summary>
    /// Debounces the brightness slider: each value change restarts this 300 ms timer, so a drag
    /// sends one update once the slider settles.
    /// </summary>
    private readonly WinFormsTimer _brightnessDebounce = new() { Interval = 300 };
    /// <summary>
    /// Stays false until InitBrightnessAsync has found panels and set the starting value, so that
    /// programmatic change is not sent back to the panels.
    /// </summary>
    private bool _brightnessReady;
    /// <summary>
    /// Page opened by a click on the version label when an update was found but not staged.
    /// </summary>
    private string? _updateUrl;
    /// <summary>
    /// True once an update has been downloaded; a click on the version label then restarts the
    /// program instead of opening _updateUrl.
    /// </summary>
    private bool _updateStaged;
    /// <summary>
    /// The single open showcase window, or null; its FormClosed handler clears it.
    /// </summary>
    private ShowcaseForm? _showcase;
    /// <summary>
    /// Set only by the tray exit item; it lets OnFormClosing really close the form on a user close
    /// instead of hiding it.
    /// </summary>
    private bool _reallyExit;
    /// <summary>
    /// Limits the tray balloon to the first hide in this process.
    /// </summary>
    private bool _balloonShown;
    /// <summary>
    /// Background preparation started in OnLoad. OnStartFlight awaits it while it is still running,
    /// and OnMfStatusTick stays quiet until it completes.
    /// </summary>
    private Task<(bool ok, string message)>? _prepareTask;
    /// <summary>
    /// Set before the runtime prompt is shown, so a declined prompt is not repeated in this
    /// process.
    /// </summary>
    private bool _vcPrompted;
    /// <summary>
    /// Re-entry guard for OnStartFlight, which both the window button and the tray item can
    /// trigger.
    /// </summary>
    private bool _starting;

    public MainForm(AppSettings settings)
    {
        _settings = settings;
        Text = "TELRAVEL 启动器";
        Icon = AppIcon;
        BackColor = Theme.Bg;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Ui(10f);
        ClientSize = new Size(1180, 740);
        MinimumSize = new Size(1024, 680);
        StartPosition = FormStartPosition.CenterScreen;

        // Layout, tray and bounds are set up in this order. RestoreWindowBounds runs last so that
        // its Manual start position and bounds replace the CenterScreen default set above.
        BuildLayout();
        BuildTray();
        RestoreWindowBounds();

        _showcaseIdleTimer.Tick += (_, _) => CheckShowcaseIdle();
        _showcaseIdleTimer.Start();
        _alignWatchTimer.Tick += (_, _) => PopoutAligner.Watchdog();
        _mfStatusTimer.Tick += (_, _) => OnMfStatusTick();
        _mfStatusTimer.Start();
        // Not awaited: the update check runs on its own and only changes the version label when it
        // finishes.
        CheckUpdateAsync();
    }

    // ================= layout =================

    private void BuildLayout()
    {
        // Four rows: a 56 px header, a 9 px divider strip, the card area taking the remaining
        // height, and a 32 px footer.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Bg,
            Padding = new Padding(28, 18, 28, 14), ColumnCount = 1, RowCount = 4,
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 9f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        Controls.Add(root);

        // header
        var header = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        var brand = new FlowLayoutPanel
        {
            Dock = DockStyle.Left, AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, BackColor = Theme.Bg, Margin = Padding.Empty,
            Padding = new Padding(0, 2, 0, 0),
        };
        var wordmark = new PictureBox
        {
            Size = new Size(140, 34), SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Theme.Bg, Margin = new Padding(0, 8, 12, 0),
        };
        try
        {
            // Any theme object other than Theme.Light gets the asset drawn for dark backgrounds.
            var res = ReferenceEquals(Theme.Current, Theme.Light)
                ? "SolveRen.Assets.wordmark_light.png"
                : "SolveRen.Assets.wordmark_dark.png";
            using var stream = typeof(MainForm).Assembly.GetManifestResourceStream(res);
            // Image.FromStream needs its stream for the life of the image, so the image is copied
            // into a new Bitmap before the stream and the temporary image are disposed. A missing
            // resource just leaves the box empty.
            if (stream != null) { using var img = Image.FromStream(stream); wordmark.Image = new Bitmap(img); }
        }
        catch { /* 字标缺失时不显示图片,不影响启动 */ }
        brand.Controls.Add(wordmark);
        var brandLabel = new Label
        {
            Text = "启动器", Font = Theme.Ui(15f), ForeColor = Theme.TextSecondary,
            AutoSize = true, Margin = new Padding(0, 16, 0, 0),
        };
        brand.Controls.Add(brandLabel);
        header.Controls.Add(brand);
        var btnSettings = new RoundedButton
        {
            Text = "设置", Font = Theme.Ui(10.5f), ForeColor = Theme.TextPrimary,
            Size = new Size(76, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        // Initial positions use the header width at construction time, and the Resize handler
        // below recomputes them. Buttons are 76 px wide with an 8 px gap, so the feedback button
        // sits 84 px further left; a header width of 1124 gives x 1048 and x 964.
        btnSettings.Location = new Point(header.Width - 76, 8);
        btnSettings.Click += (_, _) => OpenSettings();
        header.Controls.Add(btnSettings);
        var btnFeedback = new RoundedButton
        {
            Text = "反馈", Font = Theme.Ui(10.5f), ForeColor = Theme.TextPrimary,
            Size = new Size(76, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        btnFeedback.Location = new Point(header.Width - 76 - 84, 8);
        btnFeedback.Click += (_, _) => { using var dlg = new FeedbackForm(); dlg.ShowDialog(this); };
        header.Controls.Add(btnFeedback);
        _lblVersion.Text = "v1.0.0";
        _lblVersion.Font = Theme.Ui(10f);
        _lblVersion.ForeColor = Theme.TextSecondary;
        _lblVersion.AutoSize = true;
        _lblVersion.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Fixed 52 px offset used before the label has been measured. Once the header resizes, the
        // label is placed 8 px left of the feedback button using its real width.
        _lblVersion.Location = new Point(header.Width - 76 - 84 - 52, 16);
        _lblVersion.Click += (_, _) =>
        {
            // A staged update takes precedence over a download page; with neither, the click does
            // nothing. Errors while opening the page are ignored.
            if (_updateStaged) { RestartForUpdate(); }
            else if (_updateUrl != null) { try { Process.Start(new ProcessStartInfo(_updateUrl) { UseShellExecute = true }); } catch { } }
        };
        header.Controls.Add(_lblVersion);
        // 右上角按钮固定贴右边(窗口改宽后不会被甩到中间)
        header.Resize += (_, _) =>
        {
            btnSettings.Location = new Point(header.Width - 76, 8);
            btnFeedback.Location = new Point(header.Width - 76 - 84, 8);
            // The version text changes length when an update is found, so the label's width is
            // read on each resize rather than using a fixed offset.
            _lblVersion.Location = new Point(header.Width - 76 - 84 - _lblVersion.Width - 8, 16);
        };
        root.Controls.Add(header, 0, 0);

        // 标题下的分隔线
        var dividerWrap = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        var line = new Panel
        {
            BackColor = Theme.CardBorder, Height = 1,
            Location = new Point(0, 4), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        line.Width = dividerWrap.Width;
        dividerWrap.Resize += (_, _) => line.Width = dividerWrap.Width;
        dividerWrap.Controls.Add(line);
        root.Controls.Add(dividerWrap, 0, 1);

        // 双卡片区
        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Bg, ColumnCount = 2, RowCount = 1,
        };
        // The left card area gets 56 % of the width and the right column 44 %.
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56f));
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44f));
        root.Controls.Add(cards, 0, 2);
        cards.Controls.Add(BuildLeftColumn(), 0, 0);
        cards.Controls.Add(BuildRightColumn(), 1, 0);

        // footer
        var footer = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        var foot = new Label
        {
            Text = "TELRAVEL", Font = Theme.Brand(10f),
            ForeColor = Theme.FooterBrand, AutoSize = true, Location = new Point(0, 6),
        };
        footer.Controls.Add(foot);
        var footNote = new Label
        {
            Text = "按键背光随模拟飞行同步亮起", Font = Theme.Ui(9.5f),
            ForeColor = Theme.TextSecondary, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        // Rough starting position; the Resize handler right-aligns the note using its measured
        // width.
        footNote.Location = new Point(footer.Width - 190, 7);
        footer.Controls.Add(footNote);
        footer.Resize += (_, _) => footNote.Location = new Point(footer.Width - footNote.Width, 7);
        root.Controls.Add(footer, 0, 3);
    }

    private Control BuildLeftColumn()
    {
        // The picture card fills the height, and a fixed 62 px row below it holds the four tool
        // buttons.
        var col = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Bg,
            RowCount = 2, ColumnCount = 1, Margin = new Padding(0, 6, 10, 0),
        };
        col.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));

        // 导航面板图片卡
        var navCard = new RoundedPanel { Dock = DockStyle.Fill, CornerRadius = 16 };
        var picWrap = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = new Padding(18, 16, 18, 6) };
        var pic = new PictureBox
        {
            Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Theme.Card, Margin = new Padding(0),
        };
        try
        {
            // 明暗两套渲染图
            var res = ReferenceEquals(Theme.Current, Theme.Light)
                ? "SolveRen.Assets.panel_light.png"
                : "SolveRen.Assets.panel_dark.png";
            using var stream = typeof(MainForm).Assembly.GetManifestResourceStream(res);
            if (stream != null) { using var img = Image.FromStream(stream); pic.Image = new Bitmap(img); }
        }
        catch { /* 图片缺失时只显示空卡片,不影响启动 */ }
        picWrap.Controls.Add(pic);
        navCard.Controls.Add(picWrap);
        // The caption label added below gets its text from ApplyRoleStyles, not here.
        var titlePanel = new Panel { Dock = DockStyle.Bottom, Height = 78, BackColor = Theme.Card };
        var cardTitle = new Label
        {
            Text = "TELRAVEL XG1000 导航面板", Font = Theme.Ui(14f, FontStyle.Bold),
            ForeColor = Theme.TextPrimary, AutoSize = true, Location = new Point(20, 10),
        };
        titlePanel.Controls.Add(cardTitle);
        _lblRoleCaption.Font = Theme.Ui(10.5f);
        _lblRoleCaption.ForeColor = Theme.TextSecondary;
        _lblRoleCaption.AutoSize = true;
        _lblRoleCaption.Location = new Point(20, 44);
        titlePanel.Controls.Add(_lblRoleCaption);
        navCard.Controls.Add(titlePanel);
        col.Controls.Add(navCard, 0, 0);

        // 底部四个工具
        var tools = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Bg, ColumnCount = 4, RowCount = 1,
            Margin = new Padding(0, 10, 0, 0),
        };
        // Four equal 25 % columns; the outer buttons have margin only on their inner side, so the
        // row lines up with the card edges.
        for (int i = 0; i < 4; i++) tools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        var btnAlign = MakeBottomButton("弹屏对位", new Padding(0, 0, 4, 0));
        btnAlign.Click += (_, _) => OnAlignPopouts();
        var btnSelfTest = MakeBottomButton("按键自检", new Padding(4, 0, 4, 0));
        // The tool dialogs receive the shared settings instance and are disposed when they close.
        btnSelfTest.Click += (_, _) => { using var dlg = new SelfTestForm(_settings); dlg.ShowDialog(this); };
        var btnFlight = MakeBottomButton("飞行计划", new Padding(4, 0, 4, 0));
        btnFlight.Click += (_, _) => { using var dlg = new FlightToolsForm(_settings); dlg.ShowDialog(this); };
        var btnGuide = MakeBottomButton("使用向导", new Padding(4, 0, 0, 0));
        btnGuide.Click += (_, _) => ShowPlaceholder("使用向导", "首次使用向导（接线图＋弹屏教学）随样机联调一并交付，本版为占位入口。");
        tools.Controls.Add(btnAlign, 0, 0);
        tools.Controls.Add(btnSelfTest, 1, 0);
        tools.Controls.Add(btnFlight, 2, 0);
        tools.Controls.Add(btnGuide, 3, 0);
        col.Controls.Add(tools, 0, 1);
        return col;
    }

    /// <summary>
    /// Common style for the four tool buttons; only the text and the margins differ.
    /// </summary>
    private static RoundedButton MakeBottomButton(string text, Padding margin) => new RoundedButton
    {
        Text = text, Dock = DockStyle.Fill, Font = Theme.Ui(12f), ForeColor = Theme.TextPrimary,
        Margin = margin, CornerRadius = 10, EnableShadow = true, EnableShine = true,
    };

    private Control BuildRightColumn()
    {
        // Rows are filled by explicit cell index, so the order in which cards are added does not
        // matter: the status text goes into row 4 before the brightness card goes into row 2.
        var col = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Bg,
            RowCount = 5, ColumnCount = 1, Margin = new Padding(10, 6, 0, 0),
        };
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, 262f));  // 开机体检
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, 124f));  // 面板角色
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, 92f));   // 屏幕亮度
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, 98f));   // 开始飞行按钮
        col.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));   // 启动状态文字

        // 体检卡
        var healthCard = new RoundedPanel { Dock = DockStyle.Fill, CornerRadius = 16, Margin = new Padding(0, 0, 0, 12) };
        var healthStack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(20, 12, 20, 10),
            RowCount = 2, ColumnCount = 1, BackColor = Theme.Card,
        };
        healthStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        healthStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var healthHead = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };
        var healthTitle = new Label
        {
            Text = "开机体检", Font = Theme.Ui(13f, FontStyle.Bold),
            ForeColor = Theme.TextPrimary, AutoSize = true, Location = new Point(0, 4),
        };
        healthHead.Controls.Add(healthTitle);
        var btnRefresh = new RoundedButton
        {
            Text = "刷新", Font = Theme.Ui(9f), ForeColor = Theme.TextSecondary,
            Size = new Size(60, 28), Dock = DockStyle.Right, Margin = new Padding(0, 2, 0, 0),
        };
        // A manual refresh reruns the same checks that load, role changes, settings and
        // preparation trigger.
        btnRefresh.Click += (_, _) => RunHealthChecks();
        healthHead.Controls.Add(btnRefresh);
        healthStack.Controls.Add(healthHead, 0, 0);
        _healthRows.Dock = DockStyle.Fill;
        _healthRows.BackColor = Theme.Card;
        _healthRows.ColumnCount = 3;
        // A fixed 26 px column for the status dot and 148 px for the name; the detail takes the
        // rest.
        _healthRows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 26f));
        _healthRows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 148f));
        _healthRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        healthStack.Controls.Add(_healthRows, 0, 1);
        healthCard.Controls.Add(healthStack);
        col.Controls.Add(healthCard, 0, 0);

        // 角色卡
        var roleCard = new RoundedPanel { Dock = DockStyle.Fill, CornerRadius = 16, Margin = new Padding(0, 0, 0, 12) };
        var roleStack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(20, 10, 20, 14),
            RowCount = 2, ColumnCount = 1, BackColor = Theme.Card,
        };
        roleStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        roleStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var roleTitle = new Label
        {
            Text = "面板角色", Font = Theme.Ui(13f, FontStyle.Bold),
            ForeColor = Theme.TextPrimary, AutoSize = true, Location = new Point(0, 2), Dock = DockStyle.Fill,
        };
        roleStack.Controls.Add(roleTitle, 0, 0);
        var roleRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Card,
        };
        roleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        roleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        _btnPfd.Text = "PFD · 带 AP 组";
        _btnPfd.Font = Theme.Ui(12.5f);
        _btnPfd.Dock = DockStyle.Fill;
        _btnPfd.Margin = new Padding(0, 0, 6, 0);
        _btnPfd.CornerRadius = 10;
        _btnPfd.EnableShadow = true;
        _btnPfd.EnableShine = true;
        // Both role buttons and the matching tray items go through SetRole.
        _btnPfd.Click += (_, _) => SetRole(PanelRole.Pfd);
        _btnMfd.Text = "MFD";
        _btnMfd.Font = Theme.Ui(12.5f);
        _btnMfd.Dock = DockStyle.Fill;
        _btnMfd.Margin = new Padding(6, 0, 0, 0);
        _btnMfd.CornerRadius = 10;
        _btnMfd.EnableShadow = true;
        _btnMfd.EnableShine = true;
        _btnMfd.Click += (_, _) => SetRole(PanelRole.Mfd);
        roleRow.Controls.Add(_btnPfd, 0, 0);
        roleRow.Controls.Add(_btnMfd, 1, 0);
        roleStack.Controls.Add(roleRow, 0, 1);
        roleCard.Controls.Add(roleStack);
        col.Controls.Add(roleCard, 0, 1);

        // 核心橙「开始飞行」
        var btnStart = new RoundedButton
        {
            Text = "开始飞行", Dock = DockStyle.Fill, Font = Theme.Ui(20f, FontStyle.Bold),
            FillColor = Theme.Amber, FillHoverColor = Theme.AmberHover, FillDownColor = Theme.AmberDown,
            ForeColor = Theme.PrimaryText, CornerRadius = 14,
            Margin = new Padding(0, 4, 0, 8),
            UseMetalGradient = true, EnableShadow = true, EnableShine = true,
            MetalStops = ReferenceEquals(Theme.Current, Theme.Light)
                // 明亮背景用深色钢色渐变,暗色背景用浅色渐变
                ? new[] { Color.FromArgb(85, 85, 90), Color.FromArgb(51, 51, 56), Color.FromArgb(23, 23, 26) }
                : new[] { Color.FromArgb(244, 246, 248), Color.FromArgb(201, 206, 214), Color.FromArgb(232, 235, 239) },
        };
        // Same handler as the tray's start item; the _starting flag inside it stops overlapping
        // runs.
        btnStart.Click += (_, _) => OnStartFlight();
        col.Controls.Add(btnStart, 0, 3);

        // 启动状态文字
        var statusStack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Bg, RowCount = 3, ColumnCount = 1,
            Margin = new Padding(0), Padding = new Padding(0),
        };
        statusStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        statusStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        statusStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        statusStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _lblStatus.AutoSize = true;
        _lblStatus.Dock = DockStyle.Fill;
        _lblStatus.Font = Theme.Ui(10.5f);
        _lblStatus.ForeColor = Theme.TextSecondary;
        _lblStatus.Margin = new Padding(0, 2, 0, 2);
        statusStack.Controls.Add(_lblStatus, 0, 0);
        var hintFirmware = new Label
        {
            Text = "出厂固件已预刷 · 插线后点「开始飞行」即可", Font = Theme.Ui(10f),
            ForeColor = Theme.TextSecondary, AutoSize = true, Dock = DockStyle.Fill,
            Margin = new Padding(0, 2, 0, 2),
        };
        statusStack.Controls.Add(hintFirmware, 0, 1);
        var hintSupport = new Label
        {
            Text = "遇到问题：按键自检可定位故障，售后微信见包装卡", Font = Theme.Ui(10f),
            ForeColor = Theme.TextSecondary, AutoSize = true, Dock = DockStyle.Fill,
            Margin = new Padding(0, 2, 0, 2),
        };
        statusStack.Controls.Add(hintSupport, 0, 2);
        col.Controls.Add(statusStack, 0, 4);

        // 亮度控制
        var barPanel = new RoundedPanel { Dock = DockStyle.Fill, CornerRadius = 16, Margin = new Padding(0, 0, 0, 12) };
        var barStack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(20, 8, 20, 8),
            RowCount = 2, ColumnCount = 1, BackColor = Theme.Card,
        };
        barStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        barStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var barTop = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Card, ColumnCount = 3, RowCount = 1,
            Margin = new Padding(0), Padding = new Padding(0),
        };
        barTop.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        barTop.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        barTop.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        barTop.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var barLabel = new Label
        {
            Text = "屏幕亮度", Font = Theme.Ui(13f, FontStyle.Bold), ForeColor = Theme.TextPrimary,
            AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 3, 10, 0),
        };
        barTop.Controls.Add(barLabel, 0, 0);
        _lblBrightnessNote.Font = Theme.Ui(9.5f);
        _lblBrightnessNote.ForeColor = Theme.TextSecondary;
        _lblBrightnessNote.Text = "正在检测面板屏…";
        _lblBrightnessNote.AutoSize = false;
        _lblBrightnessNote.Dock = DockStyle.Fill;
        _lblBrightnessNote.TextAlign = ContentAlignment.MiddleLeft;
        _lblBrightnessNote.AutoEllipsis = true;
        _lblBrightnessNote.Margin = new Padding(0, 3, 8, 0);
        barTop.Controls.Add(_lblBrightnessNote, 1, 0);
        _lblBrightnessVal.Font = Theme.Ui(11f, FontStyle.Bold);
        _lblBrightnessVal.ForeColor = Theme.TextPrimary;
        _lblBrightnessVal.Text = "—";
        _lblBrightnessVal.AutoSize = true;
        _lblBrightnessVal.Anchor = AnchorStyles.Right;
        _lblBrightnessVal.Margin = new Padding(0, 3, 0, 0);
        barTop.Controls.Add(_lblBrightnessVal, 2, 0);
        barStack.Controls.Add(barTop, 0, 0);

        // Range of 10 to 100 percent; the slider stays disabled until InitBrightnessAsync finds at
        // least one panel.
        _brightnessBar.Minimum = 10;
        _brightnessBar.Maximum = 100;
        _brightnessBar.Value = 100;
        _brightnessBar.TickFrequency = 10;
        _brightnessBar.TickStyle = TickStyle.None;
        _brightnessBar.Dock = DockStyle.Fill;
        _brightnessBar.Enabled = false;
        _brightnessBar.BackColor = Theme.Card;
        // The value label always follows the slider, but sending the value to the panels waits for
        // _brightnessReady and the debounce timer.
        _brightnessBar.ValueChanged += (_, _) =>
        {
            _lblBrightnessVal.Text = $"{_brightnessBar.Value}%";
            if (!_brightnessReady) return;
            // Stop followed by Start restarts the 300 ms countdown; three changes 100 ms apart
            // produce a single apply 300 ms after the last one.
            _brightnessDebounce.Stop();
            _brightnessDebounce.Start();
        };
        barStack.Controls.Add(_brightnessBar, 0, 1);
        barPanel.Controls.Add(barStack);
        col.Controls.Add(barPanel, 0, 2);

        _brightnessDebounce.Tick += (_, _) =>
        {
            // Stopped first so the timer fires once per settle rather than every 300 ms.
            _brightnessDebounce.Stop();
            ApplyBrightnessAsync(_brightnessBar.Value);
        };
        // Started during layout construction and not awaited; the panel probe runs on a pool
        // thread while the form keeps building.
        InitBrightnessAsync();

        return col;
    }

    /// <summary>
    /// Detects panels off the UI thread, then picks the start value. A saved value in 10..100 wins;
    /// otherwise the first panel's current reading is used, clamped to the slider range, so a
    /// reading of 5 becomes 10.
    /// </summary>
    private async Task InitBrightnessAsync()
    {
        var panels = await Task.Run(() => PanelBrightness.GetPanels());
        // The window may have been closed while detection ran, so in that case none of its
        // controls are touched.
        if (IsDisposed) return;
        // With no panels the slider stays disabled and _brightnessReady stays false, so no
        // brightness is ever sent.
        if (panels.Count == 0)
        {
            _lblBrightnessNote.Text = "未检测到面板屏";
            return;
        }
        int initial;
        if (_settings.PanelBrightness is >= 10 and <= 100)
            initial = _settings.PanelBrightness; // 记忆值优先,不读屏
        else
            initial = panels[0].CurrentPercent; // 首次运行才读屏
        initial = Math.Clamp(initial, 10, 100);
        // This assignment happens while _brightnessReady is still false, so the ValueChanged
        // handler only updates the label and does not write the value back to the panels.
        _brightnessBar.Value = initial;
        _lblBrightnessVal.Text = $"{initial}%";
        // With more than one panel, the note says they are adjusted together.
        _lblBrightnessNote.Text = panels.Count > 1 ? "两块屏同步调节" : "已检测到面板屏";
        _brightnessBar.Enabled = true;
        _brightnessReady = true;
    }

    /// <summary>
    /// Sends the value to the panels on a pool thread. The setting is stored and saved only when at
    /// least one panel accepted it, so a failed write keeps the previously saved value.
    /// </summary>
    private async void ApplyBrightnessAsync(int percent)
    {
        var count = await Task.Run(() => PanelBrightness.SetPanelsBrightness(percent));
        if (count > 0)
        {
            _settings.PanelBrightness = percent;
            SettingsStore.Save(_settings);
        }
    }

    // ================= tray =================

    private void BuildTray()
    {
        // Menu order: open, start and showcase; then the two role items; then the external window,
        // settings, feedback and exit. The settings and feedback items bring the window back
        // first, so their dialogs have a visible owner.
        var menu = new ContextMenuStrip();
        var open = new ToolStripMenuItem("打开启动器") { Font = new Font(Font, FontStyle.Bold) };
        open.Click += (_, _) => ShowFromTray();
        var start = new ToolStripMenuItem("开始飞行");
        start.Click += (_, _) => OnStartFlight();
        var toMobiflight = new ToolStripMenuItem("打开 MobiFlight 界面");
        toMobiflight.Click += (_, _) =>
        {
            // ShowMainWindow returns false when the external program is not running; the status
            // line then explains when the item becomes usable.
            if (!MobiflightService.ShowMainWindow())
                SetStatus("MobiFlight 尚未运行 · 点「开始飞行」后可用", Theme.TextSecondary);
        };
        var showcase = new ToolStripMenuItem("展示模式");
        showcase.Click += (_, _) => OpenShowcase();
        _trayRolePfd.Click += (_, _) => SetRole(PanelRole.Pfd);
        _trayRoleMfd.Click += (_, _) => SetRole(PanelRole.Mfd);
        var settingsItem = new ToolStripMenuItem("设置…");
        settingsItem.Click += (_, _) => { ShowFromTray(); OpenSettings(); };
        var feedback = new ToolStripMenuItem("意见反馈");
        feedback.Click += (_, _) => { ShowFromTray(); using var dlg = new FeedbackForm(); dlg.ShowDialog(this); };
        var exit = new ToolStripMenuItem("退出");
        // Setting _reallyExit before Close makes OnFormClosing let the close through instead of
        // hiding to the tray.
        exit.Click += (_, _) => { _reallyExit = true; Close(); };
        menu.Items.AddRange([
            open, start, showcase, new ToolStripSeparator(),
            _trayRolePfd, _trayRoleMfd, new ToolStripSeparator(),
            toMobiflight, settingsItem, feedback, exit,
        ]);
        _tray.Icon = AppIcon;
        _tray.Text = "TELRAVEL 启动器";
        _tray.ContextMenuStrip = menu;
        // The icon is visible from construction on, not only after the window hides.
        _tray.Visible = true;
        _tray.DoubleClick += (_, _) => ShowFromTray();
    }

    // ================= lifecycle =================

    protected override void OnLoad(EventArgs e)
    {
        // Runs once the window loads: role styles and a first health pass, then the background
        // preparation, whose task is kept for OnStartFlight and OnMfStatusTick.
        base.OnLoad(e);
        ApplyRoleStyles();
        RunHealthChecks();
        _prepareTask = PrepareAsync();
    }

    /// <summary>开机即后台自动部署,用户点「开始飞行」时通常已就绪。</summary>
    private async Task<(bool ok, string message)> PrepareAsync()
    {
        // Deploys the panel bundle, reports the result on the status line, refreshes the health
        // rows, then checks the runtime. The deploy result is returned whatever the runtime step
        // does.
        SetStatus("正在自动准备（部署面板配置）…", Theme.TextSecondary);
        var result = await MobiFlightBundle.EnsureDeployedAsync(_settings);
        // If the window closed during deployment, the result is still returned to any awaiter, but
        // no controls are touched.
        if (IsDisposed) return result;
        SetStatus(result.ok ? "已就绪 · 点「开始飞行」即可起飞" : result.message,
            result.ok ? Theme.TextSecondary : Theme.StatusWarn);
        RunHealthChecks();
        await EnsureVcRuntimeAsync(); // 开机静默检查运行库(缺失时弹同意框,每次启动最多一次)
        return result;
    }

    /// <summary>VC++ 2005 运行库补装弹窗。条件:MobiFlight 所在目录缺运行库 + 找到安装包 + 用户同意;每次启动最多问一次。</summary>
    private async Task EnsureVcRuntimeAsync()
    {
        try
        {
            // Returns quietly when the prompt was already shown, when VcRuntime reports the
            // runtime present for the resolved folder (null when no executable resolves), or when
            // no installer is found.
            if (_vcPrompted || IsDisposed) return;
            string? mfDir = null;
            var exe = MobiflightService.ResolveExecutable(_settings);
            if (exe != null) mfDir = Path.GetDirectoryName(Path.GetFullPath(exe));
            if (VcRuntime.IsPresent(mfDir)) return;
            var installer = VcRuntime.FindInstaller();
            if (installer == null) return;
            _vcPrompted = true;
            if (MessageBox.Show(this,
                "需要补装微软 VC++ 2005 运行库（MobiFlight 连接面板必需，约 3MB）。\n点「确定」后，请在系统弹窗中点「是」。",
                "补装运行库", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            // The modal prompt can outlast the window, so disposal is checked again before the
            // status label is touched.
            if (IsDisposed) return;
            SetStatus("正在补装 VC++ 2005 运行库…", Theme.TextSecondary);
            var ok = await VcRuntime.InstallAsync(installer);
            if (IsDisposed) return;
            // The health rows are rebuilt so they reflect the outcome of the install.
            RunHealthChecks();
            SetStatus(ok ? "运行库补装完成 · 已就绪 · 点「开始飞行」即可起飞"
                         : "运行库补装未完成 · 请重开启动器重试或联系售后",
                ok ? Theme.TextSecondary : Theme.StatusWarn);
        }
        catch { /* 仅开机阶段的静默检查;任何异常都不影响已启动的主窗口 */ }
    }

    /// <summary>还原上次窗口大小和位置;坐标不在任何现有屏幕内则用默认。</summary>
    private void RestoreWindowBounds()
    {
        // All four saved values must exist and the size must meet MinimumSize; otherwise the
        // window keeps its centered default.
        if (_settings.WindowX is int x && _settings.WindowY is int y
            && _settings.WindowWidth is int w && _settings.WindowHeight is int h
            && w >= MinimumSize.Width && h >= MinimumSize.Height)
        {
            var rect = new Rectangle(x, y, w, h);
            foreach (var scr in Screen.AllScreens)
            {
                // Partial overlap with any working area is enough. A window saved at x 3000 on a
                // second monitor that is no longer attached intersects none of the remaining
                // screens and is centered instead.
                if (scr.WorkingArea.IntersectsWith(rect))
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = rect;
                    break;
                }
            }
        }
    }

    private void SaveWindowBounds()
    {
        // Only the bounds of a normal window are stored, so the last normal size survives a close
        // while maximized or minimized; the caller persists the settings.
        if (WindowState == FormWindowState.Normal)
        {
            _settings.WindowX = Bounds.X;
            _settings.WindowY = Bounds.Y;
            _settings.WindowWidth = Bounds.Width;
            _settings.WindowHeight = Bounds.Height;
        }
    }

    // ================= role =================

    private void SetRole(PanelRole role)
    {
        // Choosing the current role only repaints; there is no save and no health rerun.
        if (_settings.Role == role) { ApplyRoleStyles(); return; }
        _settings.Role = role;
        SettingsStore.Save(_settings);
        ApplyRoleStyles();
        RunHealthChecks(); // 固件槽位随角色变化,重新核对一次
    }

    private void ApplyRoleStyles()
    {
        // Any role other than Pfd is shown as MFD, so exactly one button and one tray item are
        // marked.
        var isPfd = _settings.Role == PanelRole.Pfd;
        StyleRoleButton(_btnPfd, selected: isPfd);
        StyleRoleButton(_btnMfd, selected: !isPfd);
        _lblRoleCaption.Text = isPfd ? "当前角色：PFD（带自动驾驶组）" : "当前角色：MFD";
        _trayRolePfd.Checked = isPfd;
        _trayRoleMfd.Checked = !isPfd;
    }

    private static void StyleRoleButton(RoundedButton btn, bool selected)
    {
        // The selected button gets the cream fill plus a metal gradient whose stops depend on the
        // theme; the unselected one goes back to flat dark-button colors with no gradient.
        if (selected)
        {
            btn.FillColor = Theme.Cream;
            btn.FillHoverColor = Theme.Cream;
            btn.FillDownColor = Theme.Cream;
            btn.ForeColor = Theme.CreamText;
            btn.UseMetalGradient = true;
            btn.MetalStops = ReferenceEquals(Theme.Current, Theme.Light)
                // 明亮背景:暖近白 → 沙 → 米底
                ? new[] { Color.FromArgb(250, 250, 248), Color.FromArgb(238, 238, 234), Color.FromArgb(222, 222, 217) }
                : new[] { Color.FromArgb(244, 246, 248), Color.FromArgb(201, 206, 214), Color.FromArgb(232, 235, 239) };
        }
        else
        {
            btn.FillColor = Theme.DarkButton;
            btn.FillHoverColor = Theme.DarkButtonHover;
            btn.FillDownColor = Theme.DarkButtonDown;
            btn.ForeColor = Theme.TextPrimary;
            btn.UseMetalGradient = false;
            btn.MetalStops = null;
        }
        // Repaints right away so the new fill shows without waiting for the next paint.
        btn.Invalidate();
    }

    // ================= health =================

    private void RunHealthChecks()
    {
        // Runs every check synchronously on the UI thread, then rebuilds the table with one row
        // per result.
        var results = HealthCheckRunner.RunAll(_settings);
        _healthRows.SuspendLayout();
        // Rows are rebuilt from scratch each time, so the number of health results can change
        // between runs.
        // The old rows are disposed along with their fonts, so their handles are not left behind.
        foreach (var c in _healthRows.Controls.Cast<Control>().ToArray()) using (c.Font) c.Dispose();
        _healthRows.Controls.Clear();
        _healthRows.RowStyles.Clear();
        // An empty result list leaves zero rows and the loop never runs, so the division below is
        // never reached.
        _healthRows.RowCount = results.Count;
        for (int i = 0; i < results.Count; i++)
        {
            // Rows share the height equally; five results give 20 % each.
            _healthRows.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / results.Count));
            var r = results[i];
            // Ok, Fail and Warn map to their own colors; any other status falls through to the
            // unknown color.
            var dot = new Label
            {
                Text = "●", Font = Theme.Ui(9f),
                ForeColor = r.Status == HealthStatus.Ok ? Theme.StatusOk
                          : r.Status == HealthStatus.Fail ? Theme.StatusFail
                          : r.Status == HealthStatus.Warn ? Theme.StatusWarn : Theme.StatusUnknown,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            };
            var nameLabel = new Label
            {
                Text = r.Name, Font = Theme.Ui(11f), ForeColor = Theme.TextPrimary,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            };
            var detailLabel = new Label
            {
                Text = r.Detail, Font = Theme.Ui(10f), ForeColor = Theme.TextSecondary,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true,
            };
            _healthRows.Controls.Add(dot, 0, i);
            _healthRows.Controls.Add(nameLabel, 1, i);
            _healthRows.Controls.Add(detailLabel, 2, i);
        }
        _healthRows.ResumeLayout();
    }

    private async void OnStartFlight()
    {
        // A second click while a start is in progress returns here. The finally block clears the
        // flag on every exit path, including the early return and exceptions.
        if (_starting) return;
        _starting = true;
        try
        {
            // A preparation task that is still running is awaited and checked here; once it has
            // finished, this block is skipped and the start goes straight to
            // MobiflightService.Start.
            if (_prepareTask is { IsCompleted: false })
            {
                SetStatus("自动准备马上完成…", Theme.TextSecondary);
                var prepared = await _prepareTask;
                if (!prepared.ok)
                {
                    SetStatus(prepared.message, Theme.StatusFail);
                    MessageBox.Show(this, prepared.message, "无法开始飞行", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // On success the status turns OK, the health rows refresh, hiding of the external
            // window is scheduled without awaiting it, and the launcher hides to the tray.
            var result = MobiflightService.Start(_settings);
            if (result.Success)
            {
                SetStatus(result.Message, Theme.StatusOk);
                RunHealthChecks();
                MobiflightService.HideMainWindowAsync(20000); // MobiFlight 窗口 20s 后自动隐藏
                HideToTray();
            }
            else
            {
                SetStatus(result.Message, Theme.StatusFail);
                MessageBox.Show(this, result.Message, "无法开始飞行", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally { _starting = false; }
    }

    /// <summary>
    /// The single place that writes the status line; text and color always change together.
    /// </summary>
    private void SetStatus(string text, Color color)
    {
        _lblStatus.Text = text;
        _lblStatus.ForeColor = color;
    }

    /// <summary>检测外部启动的 MobiFlight,运行与否同步到状态文字。</summary>
    private void OnMfStatusTick()
    {
        if (_starting) return;                       // 本次点击正在处理,不抢状态
        if (_prepareTask is { IsCompleted: false }) return; // 自动部署进行中,维持「正在准备」
        bool running;
        // Any error while resolving or probing the process skips this tick without changing the
        // text.
        try { var exe = MobiflightService.ResolveExecutable(_settings); running = exe != null && MobiflightService.IsRunning(exe); }
        catch { return; }
        // The text changes only on a transition: a start writes the running message once, and a
        // stop writes the ready message once.
        if (running && !_mfRunningShown)
        {
            _mfRunningShown = true;
            SetStatus("MobiFlight 运行中（窗口已隐藏 · 右键托盘图标可打开界面）", Theme.StatusOk);
        }
        else if (!running && _mfRunningShown)
        {
            _mfRunningShown = false;
            SetStatus("已就绪 · 点「开始飞行」即可起飞", Theme.TextSecondary);
        }
    }

    // ================= features =================

    private void OnAlignPopouts()
    {
        // On success the watchdog timer starts and keeps calling PopoutAligner.Watchdog every 5 s;
        // a later successful alignment calls Start again on the running timer. The message goes to
        // both the status line and a dialog.
        var (ok, message) = PopoutAligner.Align(_settings);
        if (ok) _alignWatchTimer.Start();
        SetStatus(message, ok ? Theme.StatusOk : Theme.StatusWarn);
        MessageBox.Show(this, message, "弹屏对位",
            MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>检查更新；有下载地址时后台静默下载，就绪后点击版本号重启完成更新。</summary>
    private async Task CheckUpdateAsync()
    {
        // No newer version does nothing. A version without a DownloadUrl only shows the
        // download-page prompt. Otherwise the update is staged in the background, and a staging
        // failure falls back to the same prompt.
        var info = await UpdateService.CheckAsync();
        if (info is null || IsDisposed) return;   // null=未发现新版本
        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
        {
            ShowUpdatePrompt(info); // 清单未填下载地址：点击打开下载页
            return;
        }
        _lblVersion.Text = $"发现新版本 v{info.Version} · 正在后台下载…";
        var staged = await UpdateService.TryStageUpdateAsync(info);
        if (IsDisposed) return;
        if (staged)
        {
            // From here on, a click on the version label restarts the program rather than opening
            // a page.
            _updateStaged = true;
            _lblVersion.Text = $"新版本 v{info.Version} 已就绪 · 点击重启完成更新";
            _lblVersion.ForeColor = Color.FromArgb(255, 190, 60); // 琥珀提示
            _lblVersion.Cursor = Cursors.Hand;
        }
        else
        {
            ShowUpdatePrompt(info); // 下载/校验失败时回落到「点击下载」
        }
    }

    private void ShowUpdatePrompt(UpdateInfo info)
    {
        // The link uses PageUrl rather than DownloadUrl, and the label gets the same amber style
        // as a staged update.
        _updateUrl = info.PageUrl;
        _lblVersion.Text = $"发现新版本 v{info.Version} · 点击下载";
        _lblVersion.ForeColor = Color.FromArgb(255, 190, 60);
        _lblVersion.Cursor = Cursors.Hand;
    }

    /// <summary>自更新收尾：经 cmd 等待 2 秒后重新启动自身，当前进程随即退出。</summary>
    private void RestartForUpdate()
    {
        try{
            // Without a known executable path nothing is started, and the process keeps running.
            var exe = Environment.ProcessPath ?? "";
            if(exe.Length==0)return;
            // The empty quoted title is needed because start takes its first quoted argument as a
            // window title; the executable path is quoted so that spaces in it survive.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak >nul & start \"\" \"{exe}\"")
            { CreateNoWindow = true, UseShellExecute = false });
            // Application.Exit closes the form with a non-user close reason, so OnFormClosing does
            // not turn the close into a hide.
            Application.Exit();
        }catch { /* ignore */ }
    }

    /// <summary>设置弹窗:保存后立即刷新角色样式与体检。</summary>
    private void OpenSettings()
    {
        // The dialog receives the shared settings instance; on any result other than OK, nothing
        // here is refreshed.
        using var dlg = new SettingsForm(_settings);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            ApplyRoleStyles();
            RunHealthChecks(); // 角色变了固件槽位要重新核对一次
            SetStatus("设置已保存。", Theme.TextSecondary);
        }
    }

    /// <summary>
    /// Informational dialog whose title is the feature name followed by a fixed suffix.
    /// </summary>
    private void ShowPlaceholder(string feature, string note)
        => MessageBox.Show(this, note, $"{feature} · 开发中", MessageBoxButtons.OK, MessageBoxIcon.Information);

    private void OpenShowcase()
    {
        // Only one showcase exists at a time; a second request activates the existing window.
        if (_showcase != null) { _showcase.Activate(); return; }
        _showcase = new ShowcaseForm(_settings, ShowcaseForm.FindTargetScreen());
        // Clearing the field on close lets the next request, manual or idle, create a fresh
        // window.
        _showcase.FormClosed += (_, _) => _showcase = null;
        _showcase.Show();
    }

    /// <summary>自动展示模式:模拟器全部未运行时,GetLastInputInfo 测空闲;超过阈值自动切屏。</summary>
    private void CheckShowcaseIdle()
    {
        // Nothing happens while a showcase is open or when the idle setting is zero or negative.
        if (_showcase != null || _settings.ShowcaseIdleMinutes <= 0) return;
        // A failure while detecting simulators is ignored and treated as none running.
        try { if (Simulators.AnyRunning()) return; } catch { }
        var idle = GetIdleSeconds();
        // Minutes are compared as seconds: a setting of 10 opens the showcase once input has been
        // idle for 600 s, checked every 5 s.
        if (idle >= _settings.ShowcaseIdleMinutes * 60) OpenShowcase();
    }

    /// <summary>
    /// Layout follows the Win32 LASTINPUTINFO structure: a size field followed by the tick count of
    /// the last input.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    private static long GetIdleSeconds()
    {
        // The API requires cbSize to hold the structure size, which is 8 bytes for two uints.
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // A failed call reports zero idle seconds, so the showcase does not open.
        if (!GetLastInputInfo(ref info)) return 0;
        // Both operands are uint, so the subtraction wraps with the 32-bit tick counter: a last
        // input at 4,294,960,000 and a current count of 3,000 give 10,296 ms, returned as 10 s.
        var idleTicks = (uint)Environment.TickCount - info.dwTime;
        return idleTicks / 1000;
    }

    // ================= tray window behaviors =================

    /// <summary>线程安全地把启动器拉到前台（从托盘还原或隐藏态）。</summary>
    public void RequestShow()
    {
        if (IsDisposed) return;
        try
        {
            // From another thread the call is queued back onto the UI thread, where InvokeRequired
            // is false and the window is shown.
            if (InvokeRequired) { BeginInvoke(new Action(RequestShow)); return; }
            ShowFromTray();
        }
        // 关闭过程中可能读到半销毁句柄，一律静默吞掉。
        catch (InvalidOperationException) { }
    }

    private void ShowFromTray()
    {
        // Show first, then restore from minimized, then activate and raise, so a hidden or
        // minimized window comes back in front.
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    private void HideToTray()
    {
        // Hides without closing; the form, its timers and the tray icon keep running.
        Hide();
        if (!_balloonShown)
        {
            _balloonShown = true;
            _tray.ShowBalloonTip(2500, "TELRAVEL 启动器", "已缩到系统托盘常驻，双击托盘图标可重新打开。", ToolTipIcon.Info);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Bounds and settings are saved on every close attempt, including ones turned into a hide.
        // Save errors are ignored so they cannot stop the close.
        SaveWindowBounds();
        try { SettingsStore.Save(_settings); } catch { }
        // 用户关窗只缩到托盘，托盘「退出」才真正退出
        if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        // Removes the icon from the tray as the form really closes.
        _tray.Visible = false;
        base.OnFormClosing(e);
    }

    /// <summary>启动器自绘图标:深色底 + 橙色「X」。</summary>
    private static Icon CreateAppIcon()
    {
        // Draws a 64 px square: a card-colored rounded tile inset 2 px with 12 px corners, and a
        // bold amber X centered in a rectangle shifted 3 px down.
        using var bmp = new Bitmap(64, 64);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var bg = Theme.RoundedRect(new Rectangle(2, 2, 60, 60), 12))
            using (var brush = new SolidBrush(Theme.Card))
                g.FillPath(brush, bg);
            using (var font = new Font("Segoe UI", 32f, FontStyle.Bold))
            using (var brush = new SolidBrush(Theme.Amber))
            using (var fmt = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString("X", font, brush, new RectangleF(0, 3, 64, 60), fmt);
        }
        // The bitmap is disposed on return; the icon is built from the HICON handle taken from it.
        return Icon.FromHandle(bmp.GetHicon());
    }

    /// <summary>
    /// Built once per process and shared by the window and the tray icon.
    /// </summary>
    private static readonly Icon AppIcon = CreateAppIcon();
}
