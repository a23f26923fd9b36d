using System;
using System.Drawing;
using System.Windows.Forms;
using ElraTro.Licensing;

namespace ElraTro.WebSetup.Pages;

/// <summary>
/// A coloured note: a strip and a bold title in the colour of its level, the body below.
/// Hidden until <see cref="Show(AuditLevel, string, string)"/>; Hide() is Control's own.
/// </summary>
internal sealed class Banner : Control
{
    private const int Strip = 4;
    private readonly Label _title = new() { AutoSize = false, Font = Ui.BodyBold, UseMnemonic = false, BackColor = Color.Transparent };
    private readonly Label _body = new() { AutoSize = false, Font = Ui.Body, ForeColor = Ui.Ink, UseMnemonic = false, BackColor = Color.Transparent };
    private Color _accent = Ui.Brand;

    public Banner()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Padding = new Padding(Ui.Scale(12), Ui.Scale(8), Ui.Scale(12), Ui.Scale(8));
        Controls.Add(_title);
        Controls.Add(_body);
        Visible = false;
    }

    /// <summary>Lines up with the page's other blocks; pages give a margin where they want one.</summary>
    protected override Padding DefaultMargin => Padding.Empty;

    public void Show(AuditLevel level, string title, string body)
    {
        _accent = Ui.LevelColor(level);
        _title.Text = title ?? string.Empty;
        _title.ForeColor = _accent;
        _body.Text = body ?? string.Empty;
        _body.Visible = _body.Text.Length > 0;
        BackColor = Blend(_accent, Color.White, 0.9f);
        Visible = true;
        Arrange(Width);
        // A banner already showing keeps its place, but its height may change with the text.
        Parent?.PerformLayout();
        Invalidate();
    }

    public int HeightFor(int width) => Arrange(width, false);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Arrange(Width);
    }

    private int Arrange(int width, bool place = true)
    {
        var left = Ui.Scale(Strip) + Padding.Left;
        var inner = Math.Max(1, width - left - Padding.Right);
        var titleHeight = Ui.TextHeight(_title.Text, _title.Font, inner) + 2;
        var bodyHeight = _body.Text.Length == 0 ? 0 : Ui.TextHeight(_body.Text, _body.Font, inner) + 2;
        var gap = bodyHeight > 0 ? Ui.Scale(2) : 0;
        if (place)
        {
            _title.SetBounds(left, Padding.Top, inner, titleHeight);
            _body.SetBounds(left, Padding.Top + titleHeight + gap, inner, bodyHeight);
        }
        return Padding.Top + titleHeight + gap + bodyHeight + Padding.Bottom;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var strip = new SolidBrush(_accent);
        e.Graphics.FillRectangle(strip, 0, 0, Ui.Scale(Strip), Height);
    }

    private static Color Blend(Color a, Color b, float towardB) => Color.FromArgb(
        (int)(a.R + (b.R - a.R) * towardB),
        (int)(a.G + (b.G - a.G) * towardB),
        (int)(a.B + (b.B - a.B) * towardB));
}
