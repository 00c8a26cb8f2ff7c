using System.Drawing.Drawing2D;

namespace SolveRen;

/// <summary>自绘圆角按钮：普通 / 悬停 / 按下三种底色，可选金属渐变、阴影和高光。</summary>
public class RoundedButton : Button
{
    private Color _fill = Theme.DarkButton, _hover = Theme.DarkButtonHover, _down = Theme.DarkButtonDown;
    private Color[]? _stops;
    private bool _metal, _over, _pressed;

    public RoundedButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
    }

    public int CornerRadius { get; set; } = 8;
    public bool EnableShadow { get; set; }
    public bool EnableShine { get; set; }
    public Color FillColor { get => _fill; set { _fill = value; Invalidate(); } }
    public Color FillHoverColor { get => _hover; set { _hover = value; Invalidate(); } }
    public Color FillDownColor { get => _down; set { _down = value; Invalidate(); } }
    public bool UseMetalGradient { get => _metal; set { _metal = value; Invalidate(); } }
    /// <summary>金属渐变三个色标，自上而下。</summary>
    public Color[]? MetalStops { get => _stops; set { _stops = value; Invalidate(); } }

    protected override bool ShowFocusCues => false;

    protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _over = _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool down = _pressed && Enabled, over = _over && Enabled;
        // 有阴影时按钮面底部留出 3px 给阴影
        var face = new Rectangle(0, 0, Width - 1, Height - (EnableShadow ? 4 : 1));
        if (down && EnableShadow) face.Offset(0, 1);
        if (EnableShadow)
            for (int i = 3; i >= 1; i--)
            {
                using var sp = Theme.RoundedRect(new Rectangle(face.X, face.Y + i, face.Width, face.Height), CornerRadius);
                using var sb = new SolidBrush(Color.FromArgb(down ? 14 : 24, 0, 0, 0));
                g.FillPath(sb, sp);
            }
        using var path = Theme.RoundedRect(face, CornerRadius);
        var baseColor = down ? _down : over ? _hover : _fill;
        if (_metal && _stops is { Length: 3 } && face.Height > 0)
        {
            using var lg = new LinearGradientBrush(face, _stops[0], _stops[2], LinearGradientMode.Vertical)
            {
                InterpolationColors = new ColorBlend { Colors = _stops, Positions = [0f, 0.5f, 1f] },
            };
            g.FillPath(lg, path);
            // 金属面用半透明叠色表示悬停 / 按下
            if (down || over)
            {
                using var tint = new SolidBrush(down ? Color.FromArgb(40, 0, 0, 0) : Color.FromArgb(36, 255, 255, 255));
                g.FillPath(tint, path);
            }
            baseColor = _stops[1];
        }
        else
        {
            using var fb = new SolidBrush(baseColor);
            g.FillPath(fb, path);
        }
        if (EnableShine && face.Height > 1)
        {
            var top = new Rectangle(face.X, face.Y, face.Width, face.Height / 2);
            using var shine = new LinearGradientBrush(new Rectangle(top.X, top.Y - 1, top.Width, top.Height + 2),
                Color.FromArgb(46, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical);
            var clip = g.Clip;
            g.SetClip(path, CombineMode.Intersect);
            g.FillRectangle(shine, top);
            g.Clip = clip;
        }
        // 禁用时文字向底色靠拢
        var fc = Enabled ? ForeColor : Color.FromArgb((ForeColor.R + baseColor.R) / 2, (ForeColor.G + baseColor.G) / 2, (ForeColor.B + baseColor.B) / 2);
        using var tb = new SolidBrush(fc);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        sf.FormatFlags |= StringFormatFlags.NoWrap;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.DrawString(Text, Font, tb, face, sf);
    }
}
