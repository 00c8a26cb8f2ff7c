/*
 * Builds a fixed-size dialog that edits an AppSettings instance through a twelve-row, three-column
 * table of labelled path, option, text and location rows. Option rows are groups of four buttons:
 * a click stores the chosen value in a private field and restyles the group through
 * StyleToggleButton. Edits stay in fields and controls until Save copies them into the settings
 * object, calls SettingsStore.Save, sets DialogResult to OK and closes; Cancel closes without
 * writing anything. At save, location handling takes one of three paths: reset to automatic, pin a
 * validated edited coordinate, or leave the location values untouched.
 */
namespace SolveRen;

/// <summary>设置窗口（自管理）。</summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// Save writes every edited value into this object before persisting it, so nothing changes
    /// here until Save is clicked.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Set by any text change in the three location boxes after they are filled; only then does
    /// Save validate and pin the typed coordinates.
    /// </summary>
    private bool _locEdited;
    /// <summary>
    /// Checked before _locEdited at save, so resetting to automatic wins even if the boxes were
    /// also edited.
    /// </summary>
    private bool _locAutoRequested;          // 点了「恢复自动」
    private readonly TextBox _txtMobiflight = new();
    private readonly TextBox _txtPfd = new();
    private readonly TextBox _txtMfd = new();
    private readonly RoundedButton _btnThemeDark = new();
    private readonly RoundedButton _btnThemeLight = new();
    /// <summary>
    /// Each of these three arrays has four buttons, and RefreshShowcaseButtons and
    /// RefreshSimButtons index the matching option array or Simulators.Known by the same position,
    /// so lengths must agree.
    /// </summary>
    private readonly RoundedButton[] _btnShowcaseIdle = { new(), new(), new(), new() };
    private readonly RoundedButton[] _btnShowcaseRotate = { new(), new(), new(), new() };
    private readonly RoundedButton[] _btnSim = { new(), new(), new(), new() };
    private string _simKey = "msfs2020";
    private readonly TextBox _txtTrack = new();
    private readonly TextBox _txtMetar = new();
    private readonly TextBox _txtLocCity = new();
    private readonly TextBox _txtLocLat = new();
    private readonly TextBox _txtLocLon = new();
    private int _showcaseIdle = 5;
    private int _showcaseRotate = 20;
    private string _themeMode = "dark";
    /// <summary>
    /// Compared with _themeMode at save to decide whether to show the next-launch notice.
    /// </summary>
    private readonly string _origThemeMode = "dark";

    /// <summary>
    /// Button index i maps to the value at index i; an idle value of 0 is the first button.
    /// </summary>
    private static readonly int[] ShowcaseIdleOptions = { 0, 5, 10, 30 };
    private static readonly int[] ShowcaseRotateOptions = { 10, 20, 30, 60 };

    public SettingsForm(AppSettings settings)
    {
        _settings = settings;
        // Any stored value other than "light", including null or an unknown string, falls back to
        // dark.
        _themeMode = settings.ThemeMode == "light" ? "light" : "dark";
        _origThemeMode = _themeMode;
        // If a stored value is not in the option arrays, no button is highlighted, and Save writes
        // that value back unchanged unless a button is clicked.
        _showcaseIdle = settings.ShowcaseIdleMinutes;
        _showcaseRotate = settings.ShowcaseRotateSeconds;
        _simKey = settings.Simulator;
        Text = "设置 · TELRAVEL 启动器";
        ClientSize = new Size(660, 568);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Ui(10f, FontStyle.Regular);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Bg,
            Padding = new Padding(18, 16, 18, 12),
            ColumnCount = 3,
            RowCount = 12
        };
        // Columns: 128 px labels, a filling middle column, and 84 px for the browse buttons.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
        // Rows 0 to 9 are 44 px setting rows, row 10 is the 36 px auto-detect button, and row 11
        // takes the remaining height for Save and Cancel.
        for (var i = 0; i < 10; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        AddPathRow(layout, 0, "Mobiflight 程序", _txtMobiflight, settings.MobiflightPath,
            () => BrowseFile(_txtMobiflight, "Mobiflight 主程序 (*.exe)|*.exe|所有文件 (*.*)|*.*"));
        AddPathRow(layout, 1, "PFD 配置文件", _txtPfd, settings.PfdConfigPath,
            () => BrowseFile(_txtPfd, "MobiFlight 配置 (*.mfproj;*.mcc)|*.mfproj;*.mcc|所有文件 (*.*)|*.*"));
        AddPathRow(layout, 2, "MFD 配置文件", _txtMfd, settings.MfdConfigPath,
            () => BrowseFile(_txtMfd, "MobiFlight 配置 (*.mfproj;*.mcc)|*.mfproj;*.mcc|所有文件 (*.*)|*.*"));
        // The index passed to the callback selects from Simulators.Known, so these four labels
        // must be listed in the same order as that list.
        AddOptionRow(layout, 3, "飞行程序", _btnSim, new[] { "MSFS 2020", "MSFS 2024", "X-Plane", "P3D" }, i =>
        {
            _simKey = Simulators.Known[i].key;
            RefreshSimButtons();
        });
        // Applies the initial highlight for the key loaded from settings, since no button has been
        // clicked yet.
        RefreshSimButtons();

        var themeLabel = new Label { Text = "界面主题", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.TextPrimary };
        layout.Controls.Add(themeLabel, 0, 4);
        var themeRow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
        _btnThemeDark.Text = "暗色";
        _btnThemeLight.Text = "亮色";
        foreach (var tb in new[] { _btnThemeDark, _btnThemeLight })
        {
            tb.Width = 84; tb.Height = 34;
            tb.Font = Theme.Ui(9.5f); tb.Margin = new Padding(0, 5, 10, 5);
            themeRow.Controls.Add(tb);
        }
        _btnThemeDark.Click += (_, _) => { _themeMode = "dark"; RefreshThemeButtons(); };
        _btnThemeLight.Click += (_, _) => { _themeMode = "light"; RefreshThemeButtons(); };
        // Spans the middle and browse columns, because this row has no browse button.
        layout.SetColumnSpan(themeRow, 2);
        layout.Controls.Add(themeRow, 1, 4);
        RefreshThemeButtons();
        AddOptionRow(layout, 5, "展示模式", _btnShowcaseIdle, new[] { "关闭", "5 分钟", "10 分钟", "30 分钟" },
            i => { _showcaseIdle = ShowcaseIdleOptions[i]; RefreshShowcaseButtons(); });
        AddOptionRow(layout, 6, "轮换间隔", _btnShowcaseRotate, new[] { "10 秒", "20 秒", "30 秒", "60 秒" },
            i => { _showcaseRotate = ShowcaseRotateOptions[i]; RefreshShowcaseButtons(); });
        RefreshShowcaseButtons();
        AddTextRow(layout, 7, "追踪航班", _txtTrack, settings.TrackCallsign);
        AddTextRow(layout, 8, "气象机场", _txtMetar, settings.MetarAirport);
        var locLabel = new Label { Text = "常驻位置", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.TextPrimary };
        layout.Controls.Add(locLabel, 0, 9);
        // Pinned settings show the stored showcase location. Otherwise, if both cached coordinates
        // exist, they replace it, and the cached city is used only when non-empty; an empty
        // CachedCity keeps the stored city name.
        var locCity = settings.ShowcaseWeatherCity;
        var locLat = settings.ShowcaseWeatherLat;
        var locLon = settings.ShowcaseWeatherLon;
        if (!settings.ShowcaseLocationPinned && settings.CachedLat is { } cachedLat && settings.CachedLon is { } cachedLon)
        {
            locCity = string.IsNullOrEmpty(settings.CachedCity) ? locCity : settings.CachedCity;
            locLat = cachedLat; locLon = cachedLon;
        }
        var locRow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
        SetupLocBox(_txtLocCity, locCity, 96);
        // Invariant F4 formatting gives, for example, 31.91 as "31.9100" with a dot in every
        // culture, which matches the invariant parse at save.
        SetupLocBox(_txtLocLat, locLat.ToString("F4", System.Globalization.CultureInfo.InvariantCulture), 92);
        SetupLocBox(_txtLocLon, locLon.ToString("F4", System.Globalization.CultureInfo.InvariantCulture), 92);
        _txtLocCity.PlaceholderText = "城市"; _txtLocLat.PlaceholderText = "纬度"; _txtLocLon.PlaceholderText = "经度";
        var btnLocAuto = new RoundedButton
        {
            Text = "恢复自动", Width = 92, Height = 34, Font = Theme.Ui(9.5f),
            ForeColor = Theme.TextPrimary, Margin = new Padding(2, 5, 0, 5)
        };
        // Disables the three boxes and this button, so within this dialog the choice cannot be
        // undone except by cancelling; nothing is cleared until Save.
        btnLocAuto.Click += (_, _) =>
        {
            _locAutoRequested = true;
            _txtLocCity.Enabled = _txtLocLat.Enabled = _txtLocLon.Enabled = false;
            btnLocAuto.Enabled = false;
        };
        locRow.Controls.Add(_txtLocCity);
        locRow.Controls.Add(_txtLocLat);
        locRow.Controls.Add(_txtLocLon);
        locRow.Controls.Add(btnLocAuto);
        layout.SetColumnSpan(locRow, 2);
        layout.Controls.Add(locRow, 1, 9);
        // Only the label signals the pinned state; the boxes stay editable.
        if (settings.ShowcaseLocationPinned) locLabel.Text = "常驻位置（已锁定）";

        var autoBtn = new RoundedButton
        {
            Text = "自动查找 Mobiflight", Font = Theme.Ui(9.5f), ForeColor = Theme.TextPrimary, Dock = DockStyle.Fill,
            Margin = new Padding(0, 2, 0, 2)
        };
        autoBtn.Click += (_, _) =>
        {
            // A non-null result is written straight into the path box; a null result only shows a
            // notice and leaves the box unchanged.
            var found = MobiflightService.TryAutoDetect();
            if (found != null) _txtMobiflight.Text = found;
            else MessageBox.Show(this, "在常见安装位置没有找到 Mobiflight，请用「浏览」手动指定主程序路径。", "自动查找",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        layout.SetColumnSpan(autoBtn, 2);
        layout.Controls.Add(autoBtn, 1, 10);

        // Right-to-left flow puts the first added control, Save, at the far right and Cancel to
        // its left.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Bg,
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false
        };
        var saveBtn = new RoundedButton
        {
            Text = "保存",
            Width = 96,
            Height = 38,
            Font = Theme.Ui(10.5f, FontStyle.Bold),
            FillColor = Theme.Amber,
            FillHoverColor = Theme.AmberHover,
            FillDownColor = Theme.AmberDown,
            ForeColor = Theme.PrimaryText
        };
        saveBtn.Click += (_, _) =>
        {
            // The location branch runs before any other field is assigned, so a failed check
            // returns with _settings untouched and the dialog still open.
            if (_locAutoRequested)
            {
                // Clears the cache and unpins, so no cached or pinned location remains in the
                // saved settings.
                _settings.ShowcaseLocationPinned = false;
                _settings.CachedCity = "";
                _settings.CachedLat = null; _settings.CachedLon = null;
            }
            else if (_locEdited)
            {
                // NumberStyles.Float with the invariant culture accepts "31.91" and "-1e1" but
                // rejects "120,26", because thousands separators are not allowed; "91" parses but
                // fails the latitude range.
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Because of short-circuiting, lon is only parsed once the latitude has passed its
                // checks. Empty text fails to parse and is rejected.
                if (!double.TryParse(_txtLocLat.Text.Trim(), System.Globalization.NumberStyles.Float, inv, out var lat)
                    || lat is < -90 or > 90
                    || !double.TryParse(_txtLocLon.Text.Trim(), System.Globalization.NumberStyles.Float, inv, out var lon)
                    || lon is < -180 or > 180)
                {
                    MessageBox.Show(this, "常驻位置的经纬度格式不对：纬度应在 -90 到 90、经度在 -180 到 180 之间（小数格式，如 31.91 / 120.26）。", "常驻位置",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The city may be saved empty; only the coordinates are validated.
                _settings.ShowcaseWeatherCity = _txtLocCity.Text.Trim();
                _settings.ShowcaseWeatherLat = lat;
                _settings.ShowcaseWeatherLon = lon;
                _settings.ShowcaseLocationPinned = true;
            }
            _settings.ThemeMode = _themeMode;
            _settings.Simulator = _simKey;
            // Removes every space and uppercases, so " ab 123 " becomes "AB123"; the airport code
            // below is only trimmed and uppercased, keeping inner spaces.
            _settings.TrackCallsign = _txtTrack.Text.Trim().Replace(" ", "").ToUpperInvariant();
            _settings.MetarAirport = _txtMetar.Text.Trim().ToUpperInvariant();
            _settings.ShowcaseIdleMinutes = _showcaseIdle;
            _settings.ShowcaseRotateSeconds = _showcaseRotate;
            _settings.MobiflightPath = _txtMobiflight.Text.Trim();
            _settings.PfdConfigPath = _txtPfd.Text.Trim();
            _settings.MfdConfigPath = _txtMfd.Text.Trim();
            // Persists before closing, so the caller sees both the updated object and an OK
            // result.
            SettingsStore.Save(_settings);
            // The theme is not applied to this running session; the dialog only informs the user.
            if (_themeMode != _origThemeMode)
                MessageBox.Show(this, "界面主题已保存，将在下次启动启动器时生效。", "设置",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        };
        var cancelBtn = new RoundedButton
        {
            Text = "取消",
            Width = 96,
            Height = 38,
            Font = Theme.Ui(10.5f),
            ForeColor = Theme.TextPrimary,
            Margin = new Padding(10, 0, 0, 0)
        };
        cancelBtn.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        buttons.Controls.Add(saveBtn);
        buttons.Controls.Add(cancelBtn);
        layout.SetColumnSpan(buttons, 3);
        layout.Controls.Add(buttons, 0, 11);

        // Lets Enter and Esc trigger the same handlers as clicking Save and Cancel.
        AcceptButton = saveBtn;
        CancelButton = cancelBtn;
    }

    /// <summary>
    /// Styles one fixed-width box in the location row and hooks it to _locEdited.
    /// </summary>
    private void SetupLocBox(TextBox box, string value, int width)
    {
        box.Text = value;
        box.Width = width;
        box.BackColor = Theme.DarkButton;
        box.ForeColor = Theme.TextPrimary;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.Margin = new Padding(0, 6, 8, 6);
        // Subscribed after Text is assigned, so filling the box does not count as an edit.
        box.TextChanged += (_, _) => { _locEdited = true; };
    }

    /// <summary>
    /// Highlights the button whose Simulators.Known key equals _simKey; if none match, none is
    /// highlighted.
    /// </summary>
    private void RefreshSimButtons()
    {
        for (var i = 0; i < _btnSim.Length; i++)
            StyleToggleButton(_btnSim[i], Simulators.Known[i].key == _simKey);
    }

    /// <summary>
    /// The text box spans the middle and last columns because text rows have no browse button.
    /// </summary>
    private void AddTextRow(TableLayoutPanel layout, int row, string label, TextBox box, string value)
    {
        var lbl = new Label
        {
            Text = label,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Theme.TextPrimary
        };
        layout.Controls.Add(lbl, 0, row);
        box.Text = value;
        box.Dock = DockStyle.Fill;
        box.BackColor = Theme.DarkButton;
        box.ForeColor = Theme.TextPrimary;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.Margin = new Padding(0, 6, 0, 6);
        layout.SetColumnSpan(box, 2);
        layout.Controls.Add(box, 1, row);
    }

    /// <summary>
    /// Exactly one of the two buttons is highlighted, because _themeMode only ever holds "dark" or
    /// "light".
    /// </summary>
    private void RefreshThemeButtons()
    {
        StyleToggleButton(_btnThemeDark, _themeMode == "dark");
        StyleToggleButton(_btnThemeLight, _themeMode == "light");
    }

    /// <summary>
    /// Restyles both showcase groups together, because either group's click handler calls this.
    /// </summary>
    private void RefreshShowcaseButtons()
    {
        for (var i = 0; i < _btnShowcaseIdle.Length; i++)
            StyleToggleButton(_btnShowcaseIdle[i], ShowcaseIdleOptions[i] == _showcaseIdle);
        for (var i = 0; i < _btnShowcaseRotate.Length; i++)
            StyleToggleButton(_btnShowcaseRotate[i], ShowcaseRotateOptions[i] == _showcaseRotate);
    }

    /// <summary>
    /// Builds a label and a flow panel of fixed-size buttons in the given row; the buttons array,
    /// texts array and the callback's target array must have matching lengths.
    /// </summary>
    private void AddOptionRow(TableLayoutPanel layout, int row, string label, RoundedButton[] buttons, string[] texts, Action<int> onPick)
    {
        var lbl = new Label
        {
            Text = label,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Theme.TextPrimary
        };
        layout.Controls.Add(lbl, 0, row);
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Bg,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        for (var i = 0; i < buttons.Length; i++)
        {
            // A per-iteration copy: the for-loop variable is shared across iterations, so
            // capturing i directly would pass buttons.Length to every click.
            var idx = i;
            buttons[i].Text = texts[i];
            buttons[i].Width = 84;
            buttons[i].Height = 34;
            buttons[i].Font = Theme.Ui(9.5f);
            buttons[i].Margin = new Padding(0, 5, 10, 5);
            buttons[i].Click += (_, _) => onPick(idx);
            panel.Controls.Add(buttons[i]);
        }
        layout.SetColumnSpan(panel, 2);
        layout.Controls.Add(panel, 1, row);
    }

    /// <summary>
    /// Selected buttons get the amber fill set and primary text color; unselected ones get the dark
    /// set.
    /// </summary>
    private static void StyleToggleButton(RoundedButton btn, bool selected)
    {
        btn.FillColor = selected ? Theme.Amber : Theme.DarkButton;
        btn.FillHoverColor = selected ? Theme.AmberHover : Theme.DarkButtonHover;
        btn.FillDownColor = selected ? Theme.AmberDown : Theme.DarkButtonDown;
        btn.ForeColor = selected ? Theme.PrimaryText : Theme.TextPrimary;
    }

    /// <summary>
    /// Places the label in column 0, the path box in column 1 alone, and a browse button in column
    /// 2 that runs the supplied callback.
    /// </summary>
    private void AddPathRow(TableLayoutPanel layout, int row, string label, TextBox box, string value, Action browse)
    {
        var lbl = new Label
        {
            Text = label,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Theme.TextPrimary
        };
        layout.Controls.Add(lbl, 0, row);
        box.Text = value;
        box.Dock = DockStyle.Fill;
        box.BackColor = Theme.DarkButton;
        box.ForeColor = Theme.TextPrimary;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.Margin = new Padding(0, 6, 8, 6);
        layout.Controls.Add(box, 1, row);
        var btn = new RoundedButton
        {
            Text = "浏览…",
            Dock = DockStyle.Fill,
            Font = Theme.Ui(9.5f),
            ForeColor = Theme.TextPrimary,
            Margin = new Padding(0, 4, 0, 4)
        };
        btn.Click += (_, _) => browse();
        layout.Controls.Add(btn, 2, row);
    }

    private void BrowseFile(TextBox target, string filter)
    {
        using var dlg = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        // Pre-selects the current path only if it names an existing file; otherwise the dialog
        // opens with no file name.
        dlg.FileName = File.Exists(target.Text) ? target.Text : "";
        // Only a confirmed selection replaces the text; cancelling leaves the box as it was.
        if (dlg.ShowDialog(this) == DialogResult.OK) target.Text = dlg.FileName;
    }
}
