using System;
using System.Drawing;
using System.Windows.Forms;
using ElraTro.Licensing;

namespace ElraTro.WebSetup.Pages;

/// <summary>
/// The look shared by every page: fonts, colours and small factories for the controls the
/// pages are built from. Sizes are given at 96 DPI and scaled by <see cref="DpiScale"/>.
/// </summary>
internal static class Ui
{
    public static readonly Font Body = new("Segoe UI", 9.75f);
    public static readonly Font BodyBold = new("Segoe UI", 9.75f, FontStyle.Bold);
    public static readonly Font Small = new("Segoe UI", 8.5f);
    public static readonly Font Heading = new("Segoe UI Semibold", 11.5f);
    public static readonly Font Key = new("Consolas", 11f);

    public static readonly Color Ink = Color.FromArgb(32, 33, 36);
    public static readonly Color Soft = Color.FromArgb(84, 88, 96);
    public static readonly Color Muted = Color.FromArgb(128, 132, 140);
    public static readonly Color Brand = Color.FromArgb(0, 103, 184);
    public static readonly Color BrandDark = Color.FromArgb(0, 70, 130);
    public static readonly Color Panel = Color.FromArgb(243, 245, 248);
    public static readonly Color Ok = Color.FromArgb(16, 124, 16);
    public static readonly Color Warn = Color.FromArgb(157, 93, 0);
    public static readonly Color Bad = Color.FromArgb(196, 43, 28);

    /// <summary>The screen's DPI against 96 (1.0 at 100 %, 1.5 at 150 %).</summary>
    public static readonly float DpiScale = ReadDpiScale();

    private static float ReadDpiScale()
    {
        try
        {
            using var screen = Graphics.FromHwnd(IntPtr.Zero);
            return screen.DpiX > 0 ? screen.DpiX / 96f : 1f;
        }
        catch (Exception)
        {
            return 1f;
        }
    }

    public static int Scale(int pixels) => (int)Math.Round(pixels * DpiScale);

    /// <summary>A label that wraps to the width of its page (see <see cref="Stack"/>).</summary>
    public static Label Text(string text, Font font, Color color = default)
    {
        return new Label
        {
            Text = text,
            Font = font,
            ForeColor = color == default ? Ink : color,
            AutoSize = true,
            UseMnemonic = false,
            Margin = new Padding(0),
        };
    }

    public static Label Caption(string text) => Text(text, Small, Soft);

    /// <summary>The height of text wrapped to width as a label draws it; an empty text counts as one line.</summary>
    public static int TextHeight(string text, Font font, int width)
        => TextRenderer.MeasureText(text.Length == 0 ? " " : text, font, new Size(width, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl).Height;

    public static CheckBox Check(string text)
    {
        return new CheckBox
        {
            Text = text,
            Font = Body,
            ForeColor = Ink,
            AutoSize = true,
            UseMnemonic = false,
            Margin = new Padding(0, 2, 0, 2),
        };
    }

    public static RadioButton Radio(string text, bool selected = false)
    {
        return new RadioButton
        {
            Text = text,
            Font = Body,
            ForeColor = Ink,
            AutoSize = true,
            UseMnemonic = false,
            Checked = selected,
            Margin = new Padding(0, 2, 0, 2),
        };
    }

    public static TextBox Input(int width)
    {
        return new TextBox { Font = Body, Width = Scale(width), Margin = new Padding(0, 0, 12, 0) };
    }

    /// <summary>
    /// A flat button: primary is filled with the brand colour, secondary is outlined in it, and
    /// neither is a plain grey button.
    /// </summary>
    public static Button Button(string text, bool primary = false, bool secondary = false)
    {
        var button = new Button
        {
            Text = text,
            Font = Body,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            MinimumSize = new Size(Scale(96), Scale(30)),
            Height = Scale(30),
            UseMnemonic = false,
            Margin = new Padding(0, 0, 8, 0),
            Cursor = Cursors.Hand,
        };
        // Disabled buttons are greyed, whatever their style: coloured text would look clickable.
        void Paint()
        {
            var on = button.Enabled;
            button.BackColor = !on ? Color.FromArgb(226, 229, 234) : primary ? Brand : secondary ? Color.White : Panel;
            button.ForeColor = !on ? Muted : primary ? Color.White : secondary ? Brand : Ink;
            button.FlatAppearance.BorderColor = on && primary ? BrandDark : on && secondary ? Brand : Color.FromArgb(200, 204, 210);
        }
        Paint();
        button.EnabledChanged += (_, _) => Paint();
        return button;
    }

    /// <summary>A row of controls side by side, as tall as given (scaled).</summary>
    public static FlowLayoutPanel Row(int height, params Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Height = Scale(height),
            Margin = new Padding(0),
            Padding = new Padding(0),
        };
        row.Controls.AddRange(controls);
        return row;
    }

    public static Color LevelColor(AuditLevel level)
    {
        switch (level)
        {
            case AuditLevel.Ok:
            case AuditLevel.Pass: return Ok;
            case AuditLevel.Info: return Brand;
            case AuditLevel.Warn: return Warn;
            default: return Bad;
        }
    }

    public static string LevelText(AuditLevel level)
    {
        switch (level)
        {
            case AuditLevel.Ok:
            case AuditLevel.Pass: return "OK";
            case AuditLevel.Info: return "Info";
            case AuditLevel.Warn: return "Low";
            case AuditLevel.Fail: return "Not enough";
            default: return "Error";
        }
    }
}
