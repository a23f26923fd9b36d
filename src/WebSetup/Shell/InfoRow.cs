using System;
using System.Windows.Forms;

namespace ElraTro.WebSetup.Pages;

/// <summary>One line of a summary: a name on the left, its (possibly multi-line) value beside it.</summary>
internal sealed class InfoRow : Control
{
    private const int NameWidth = 150;
    private readonly Label _name = new() { AutoSize = false, Font = Ui.Body, ForeColor = Ui.Soft, UseMnemonic = false };
    private readonly Label _value = new() { AutoSize = false, Font = Ui.Body, ForeColor = Ui.Ink, UseMnemonic = false };

    public InfoRow()
    {
        Controls.Add(_name);
        Controls.Add(_value);
    }

    /// <summary>Lines up with the page's other blocks; pages give a margin where they want one.</summary>
    protected override Padding DefaultMargin => Padding.Empty;

    public void Set(string name, string value)
    {
        _name.Text = name ?? string.Empty;
        _value.Text = value ?? string.Empty;
        Arrange(Width);
        Parent?.PerformLayout();
    }

    public int HeightFor(int width) => Arrange(width, false);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Arrange(Width);
    }

    private int Arrange(int width, bool place = true)
    {
        var nameWidth = Ui.Scale(NameWidth);
        var valueWidth = Math.Max(1, width - nameWidth);
        var nameHeight = Ui.TextHeight(_name.Text, _name.Font, nameWidth);
        var valueHeight = Ui.TextHeight(_value.Text, _value.Font, valueWidth);
        var height = Math.Max(nameHeight, valueHeight) + 2;
        if (place)
        {
            _name.SetBounds(0, 0, nameWidth, height);
            _value.SetBounds(nameWidth, 0, valueWidth, height);
        }
        return height;
    }
}
