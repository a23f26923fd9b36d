/*
 * Shows one selectable card made of a glyph, a bold title and a short text, and styles it by
 * selection, hover, focus and enabled state. Arrange both places the three parts and returns the
 * card's height; HeightFor calls it without placing so a parent can measure first. A click on the
 * card or on any part, or Space or Enter, raises the card's Click, and the owning ChoiceGroup
 * answers by setting Selected. All cards share one check for the icon font.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace ElraTro.WebSetup.Pages;

/// <summary>
/// A selectable card: a glyph, a bold title and a short text. The glyph is a Segoe MDL2 Assets
/// code point; on a machine without that font the plain fallback character is shown instead.
/// A click, Space or Enter asks its <see cref="ChoiceGroup"/> to select it.
/// </summary>
internal sealed class ChoiceCard : Control
{
    private const string IconFont = "Segoe MDL2 Assets";
    /// <summary>
    /// The font list is read once, on first use, and every card reuses the answer; any failure
    /// while listing fonts counts as the font being absent, so the fallback glyph is shown.
    /// </summary>
    private static readonly Lazy<bool> HasIconFont = new(() =>
    {
        try
        {
            using var fonts = new InstalledFontCollection();
            return fonts.Families.Any(f => f.Name.Equals(IconFont, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return false;
        }
    });

    private readonly Label _glyph = new() { AutoSize = false, UseMnemonic = false, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
    private readonly Label _title = new() { AutoSize = false, Font = Ui.BodyBold, ForeColor = Ui.Ink, UseMnemonic = false, BackColor = Color.Transparent };
    private readonly Label _text = new() { AutoSize = false, Font = Ui.Body, ForeColor = Ui.Soft, UseMnemonic = false, BackColor = Color.Transparent };
    private bool _selected;
    private bool _hover;

    public ChoiceCard(string glyph, string fallbackGlyph, string title, string text, object value)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        Value = value;
        Text = title;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 0, Ui.Scale(8));
        Padding = new Padding(Ui.Scale(12), Ui.Scale(10), Ui.Scale(12), Ui.Scale(10));
        BackColor = Color.White;
        _glyph.Text = HasIconFont.Value ? glyph : fallbackGlyph;
        _glyph.Font = HasIconFont.Value ? new Font(IconFont, 18f) : new Font(Ui.Body.FontFamily, 18f);
        _glyph.ForeColor = Ui.Brand;
        _title.Text = title;
        _text.Text = text;
        foreach (var part in new Control[] { _glyph, _title, _text })
        {
            // The parts pass their clicks and hover on to the card.
            part.Click += (_, _) => OnClick(EventArgs.Empty);
            part.MouseEnter += (_, _) => SetHover(true);
            // Moving from one part to another, or onto the card itself, keeps the hover; it clears
            // only once the pointer is outside the card's client area.
            part.MouseLeave += (_, _) => SetHover(ClientRectangle.Contains(PointToClient(MousePosition)));
            part.Cursor = Cursors.Hand;
            Controls.Add(part);
        }
    }

    /// <summary>What choosing this card means (the group's Value while it is selected).</summary>
    public object Value { get; }

    /// <summary>Set by the group; drawn with the brand border and a tinted background.</summary>
    public bool Selected
    {
        get => _selected;
        internal set
        {
            // The group sets Selected on every card each time the selection moves, so an unchanged
            // value returns here without an accessibility event or a repaint.
            if (_selected == value) return;
            _selected = value;
            AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            Restyle();
        }
    }

    public int HeightFor(int width) => Arrange(width, false);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Arrange(Width);
    }

    /// <summary>
    /// At 96 DPI, width 400 gives left 12+40+8=60 and inner 400-60-12=328. A title 21 high with no
    /// text needs 21+2+0=23, so the 40-pixel glyph sets the height to 10+40+10=60. With a text 38
    /// high it needs 21+2+38=61, giving 81.
    /// </summary>
    private int Arrange(int width, bool place = true)
    {
        var glyphWidth = Ui.Scale(40);
        var left = Padding.Left + glyphWidth + Ui.Scale(8);
        var inner = Math.Max(1, width - left - Padding.Right);
        var titleHeight = Ui.TextHeight(_title.Text, _title.Font, inner) + 2;
        var textHeight = _text.Text.Length == 0 ? 0 : Ui.TextHeight(_text.Text, _text.Font, inner) + 2;
        var height = Padding.Top + Math.Max(glyphWidth, titleHeight + Ui.Scale(2) + textHeight) + Padding.Bottom;
        if (place)
        {
            _glyph.SetBounds(Padding.Left, Padding.Top, glyphWidth, glyphWidth);
            _title.SetBounds(left, Padding.Top, inner, titleHeight);
            _text.SetBounds(left, Padding.Top + titleHeight + Ui.Scale(2), inner, textHeight);
        }
        return height;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A card that is already selected leaves the key unhandled, so e.Handled stays false and
        // no Click is raised.
        if (e.KeyCode is Keys.Space or Keys.Enter && !Selected)
        {
            e.Handled = true;
            OnClick(EventArgs.Empty);
        }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Restyle();
    }

    /// <summary>
    /// Repaints on focus changes so that OnPaint adds or removes the focus rectangle.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); SetHover(true); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); SetHover(ClientRectangle.Contains(PointToClient(MousePosition))); }

    private void SetHover(bool hover)
    {
        if (_hover == hover) return;
        _hover = hover;
        Restyle();
    }

    private void Restyle()
    {
        // The checks run in order: disabled wins over selected, selected wins over hover, and
        // hover wins over plain white.
        BackColor = !Enabled ? Ui.Panel : _selected ? Color.FromArgb(232, 242, 252) : _hover ? Color.FromArgb(247, 250, 253) : Color.White;
        _title.ForeColor = Enabled ? Ui.Ink : Ui.Muted;
        _text.ForeColor = Enabled ? Ui.Soft : Ui.Muted;
        _glyph.ForeColor = Enabled ? Ui.Brand : Ui.Muted;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var border = !Enabled ? Color.FromArgb(220, 223, 228) : _selected ? Ui.Brand : Color.FromArgb(200, 204, 210);
        var thickness = _selected ? 2 : 1;
        // The pen is centred on its line, so the rectangle is offset by half the thickness to keep
        // the stroke inside the card. With thickness 2 it is drawn at 1,1 with size Width-2 by
        // Height-2. With thickness 1 it is drawn at 0,0 with size Width-1 by Height-1.
        using (var pen = new Pen(border, thickness))
            e.Graphics.DrawRectangle(pen, thickness / 2, thickness / 2, Width - thickness, Height - thickness);
        // ShowFocusCues is normally false until the keyboard is used, so a mouse click draws no
        // dotted rectangle. The 4-pixel inset keeps it clear of the border.
        if (Focused && ShowFocusCues)
        {
            var focus = ClientRectangle;
            focus.Inflate(-4, -4);
            ControlPaint.DrawFocusRectangle(e.Graphics, focus);
        }
    }
}
