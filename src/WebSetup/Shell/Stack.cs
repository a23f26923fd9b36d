using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElraTro.WebSetup.Pages;

/// <summary>
/// A panel that lays its visible children top to bottom, <see cref="Gap"/> pixels apart and
/// <see cref="Inset"/> inside its edges. Hidden children take no room. Blocks (panels, lists,
/// banners, cards, multi-line boxes) take the full width; labels wrap to it; other controls keep
/// their own width. A stack inside a stack is as tall as its content.
/// </summary>
internal class Stack : Panel
{
    private int _gap = 8;
    private Padding _inset = Padding.Empty;
    private bool _arranging;

    public Stack()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>A stack inside a stack lines up with its neighbours; pages give a margin where they want one.</summary>
    protected override Padding DefaultMargin => Padding.Empty;

    /// <summary>Pixels between two visible children.</summary>
    public int Gap
    {
        get => _gap;
        set { _gap = value; PerformLayout(); }
    }

    /// <summary>Space between the edges of the stack and its children.</summary>
    public Padding Inset
    {
        get => _inset;
        set { _inset = value; PerformLayout(); }
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        // A label's height follows its text, so a new text lays the stack out again.
        if (e.Control is Label) e.Control.TextChanged += OnChildChanged;
        PerformLayout();
    }

    protected override void OnControlRemoved(ControlEventArgs e)
    {
        base.OnControlRemoved(e);
        e.Control.TextChanged -= OnChildChanged;
        PerformLayout();
    }

    private void OnChildChanged(object? sender, EventArgs e) => PerformLayout();

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible) PerformLayout();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // Control.Visible reads false for every child while the stack itself is not shown, so
        // a hidden stack is laid out when it is shown (OnVisibleChanged).
        if (!_arranging && Visible)
        {
            _arranging = true;
            try { Arrange(ClientSize.Width, true); }
            finally { _arranging = false; }
        }
        base.OnLayout(levent);
    }

    /// <summary>The height the children need at the given width.</summary>
    public int HeightFor(int width) => Arrange(width, false);

    /// <summary>
    /// Places the children (place = true) or only measures them, and returns the height used.
    /// </summary>
    private int Arrange(int width, bool place)
    {
        var scroll = place ? AutoScrollPosition : Point.Empty;
        var inner = Math.Max(0, width - _inset.Horizontal - (place && VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0));
        int y = _inset.Top;
        bool first = true;
        foreach (Control child in Controls)
        {
            if (!child.Visible) continue;
            if (!first) y += _gap;
            first = false;
            var margin = child.Margin;
            var avail = Math.Max(1, inner - margin.Horizontal);
            var size = Measure(child, avail);
            if (place)
            {
                child.SetBounds(_inset.Left + margin.Left + scroll.X, y + margin.Top + scroll.Y, size.Width, size.Height);
            }
            y += margin.Top + size.Height + margin.Bottom;
        }
        y += _inset.Bottom;
        if (place && !AutoScroll && Height != y && Parent is not null && Dock != DockStyle.Fill)
            Height = y;
        if (place && AutoScroll) AutoScrollMinSize = new Size(0, y);
        return y;
    }

    private static Size Measure(Control child, int avail)
    {
        switch (child)
        {
            case Stack stack:
                return new Size(avail, stack.HeightFor(avail));
            case Banner banner:
                return new Size(avail, banner.HeightFor(avail));
            case InfoRow row:
                return new Size(avail, row.HeightFor(avail));
            case ChoiceCard card:
                return new Size(avail, card.HeightFor(avail));
            case Label label:
                {
                    // Wrapped to the width; a label keeps its own size only inside rows.
                    label.AutoSize = false;
                    return new Size(avail, Ui.TextHeight(label.Text, label.Font, avail) + label.Padding.Vertical + 2);
                }
            case CheckBox or RadioButton:
                {
                    var preferred = child.GetPreferredSize(Size.Empty);
                    return new Size(Math.Min(avail, Math.Max(preferred.Width, child.Width)), Math.Max(preferred.Height, child.Height));
                }
            case TextBox { Multiline: false }:
            case ComboBox:
            case Button:
                return new Size(Math.Min(avail, child.Width), child.Height);
            default:
                // Panels, rows, lists, progress bars and multi-line boxes take the full width.
                return new Size(avail, child.Height);
        }
    }
}
