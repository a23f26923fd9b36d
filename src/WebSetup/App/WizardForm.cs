/*
 * Shows one wizard page at a time in the host panel and moves between pages, skipping any page
 * whose IsApplicable is false. The navigation methods share _index, _busy and _advancePending:
 * GoNext awaits the page's OnNextAsync with the buttons disabled, Back and Cancel are refused when
 * the page forbids them, and RefreshChrome redraws after each change. Closing the window in any
 * way cancels the setup's Lifetime.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElraTro.WebSetup.Pages;
using ElraTro.WebSetup.Services;

namespace ElraTro.WebSetup.App;

/// <summary>
/// The setup window: the steps on the left, the current page's title and subtitle above it, the
/// page itself (scrolling) and Back / Next / Cancel below. Next waits for the page's
/// OnNextAsync and moves on only when it answers true, to the next page that applies; Cancel
/// cancels the setup's lifetime and closes; Next on the last page closes the window.
/// </summary>
internal sealed class WizardForm : Form
{
    private readonly SetupContext _ctx;
    private readonly IReadOnlyList<WizardPage> _pages;
    private readonly Panel _steps = new() { Dock = DockStyle.Left, BackColor = Color.FromArgb(16, 43, 74) };
    private readonly Label _product = new() { Text = "ElraTro Setup", Font = new Font("Segoe UI Semibold", 13f), ForeColor = Color.White, AutoSize = false, UseMnemonic = false };
    private readonly List<Label> _stepLabels = new();
    private readonly Panel _header = new() { Dock = DockStyle.Top, BackColor = Color.White };
    private readonly Label _title = new() { Font = new Font("Segoe UI Semibold", 15f), ForeColor = Ui.Ink, AutoSize = false, UseMnemonic = false };
    private readonly Label _subtitle = new() { Font = Ui.Body, ForeColor = Ui.Soft, AutoSize = false, UseMnemonic = false };
    private readonly Panel _host = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    private readonly Panel _buttons = new() { Dock = DockStyle.Bottom, BackColor = Ui.Panel };
    private readonly Button _back = Ui.Button("< Back");
    private readonly Button _next = Ui.Button("Next", primary: true);
    private readonly Button _cancel = Ui.Button("Cancel");
    /// <summary>
    /// -1 until OnLoad shows the first applicable page, and it stays -1 (Current is null) when no
    /// page applies.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// True while a page's OnNextAsync runs; it disables Back and Next and turns AdvanceRequested
    /// into _advancePending.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set when a page asks to advance during its own OnNextAsync; GoNext acts on it once that call
    /// returns.
    /// </summary>
    private bool _advancePending;

    public WizardForm(SetupContext ctx, IReadOnlyList<WizardPage> pages)
    {
        _ctx = ctx;
        _pages = pages;
        Text = "ElraTro Setup " + ctx.SetupVersion;
        Font = Ui.Body;
        BackColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(Ui.Scale(960), Ui.Scale(680));
        MinimumSize = new Size(Ui.Scale(820), Ui.Scale(560));

        _steps.Width = Ui.Scale(210);
        _steps.Controls.Add(_product);
        _product.SetBounds(Ui.Scale(20), Ui.Scale(22), Ui.Scale(180), Ui.Scale(32));

        _header.Height = Ui.Scale(84);
        _header.Controls.Add(_title);
        _header.Controls.Add(_subtitle);
        // The subtitle wraps to the header's width, so a resize changes the height that
        // ArrangeHeader computes.
        _header.Resize += (_, _) => ArrangeHeader();

        _buttons.Height = Ui.Scale(56);
        foreach (var button in new[] { _back, _next, _cancel })
        {
            button.AutoSize = false;
            button.Size = new Size(Ui.Scale(104), Ui.Scale(32));
            _buttons.Controls.Add(button);
        }
        _buttons.Resize += (_, _) => ArrangeButtons();
        _back.Click += (_, _) => GoBack();
        _next.Click += (_, _) => GoNext();
        _cancel.Click += (_, _) => CancelSetup();

        // Docked controls are laid out last-added first: host fills what the others leave.
        Controls.Add(_host);
        Controls.Add(_header);
        Controls.Add(_buttons);
        Controls.Add(_steps);

        foreach (var page in _pages)
        {
            page.Dock = DockStyle.Fill;
            // Events from a page that is not on screen are ignored, so a hidden page cannot redraw
            // the buttons or move the wizard on.
            page.StateChanged += () => { if (ReferenceEquals(page, Current)) RefreshChrome(); };
            page.AdvanceRequested += () => { if (ReferenceEquals(page, Current)) GoNext(); };
        }
    }

    private WizardPage? Current => _index >= 0 ? _pages[_index] : null;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // From -1 the search starts at index 0; if no page applies, the window opens empty.
        var first = NextApplicable(-1, +1);
        if (first >= 0) ShowPage(first);
    }

    private int NextApplicable(int from, int step)
    {
        // Tests the indexes past from in the direction of step, e.g. from 3 with step -1 it tests
        // 2, 1, 0.
        for (var i = from + step; i >= 0 && i < _pages.Count; i += step)
            if (_pages[i].IsApplicable) return i;
        return -1;
    }

    private void ShowPage(int index)
    {
        var page = _pages[index];
        _host.SuspendLayout();
        // Clearing only takes the old page out of the panel; the pages are kept for Back and are
        // disposed in Dispose.
        _host.Controls.Clear();
        _host.Controls.Add(page);
        _host.ResumeLayout(true);
        _index = index;
        // The page's own code posts work with BeginInvoke, which needs its window.
        _ = page.Handle;
        SetupLog.Info("Page: " + page.StepName);
        RefreshChrome();
        page.OnEnter();
        // OnEnter may change what the page shows and which pages apply.
        RefreshChrome();
    }

    private async void GoNext()
    {
        var page = Current;
        if (page == null) return;
        if (_busy)
        {
            // A page asking to advance while its own Next is still running (Retry that finished).
            _advancePending = true;
            return;
        }
        if (!page.CanGoNext) return;
        _busy = true;
        RefreshChrome();
        bool ok;
        try
        {
            // While this awaits, the UI keeps handling clicks; _busy makes Back do nothing and
            // turns a second GoNext into a pending request.
            ok = await page.OnNextAsync();
        }
        catch (Exception ex)
        {
            SetupLog.Error("Step '" + page.StepName + "' failed", ex);
            MessageBox.Show(this, ex.Message, page.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            ok = false;
        }
        finally
        {
            _busy = false;
        }
        // The window may have closed while OnNextAsync ran.
        if (IsDisposed) return;
        // A step that failed but was asked to advance in the meantime (its Retry finished) runs
        // again at once, but only if the same page is still current.
        if (!ok && _advancePending && ReferenceEquals(page, Current))
        {
            _advancePending = false;
            GoNext();
            return;
        }
        _advancePending = false;
        // On failure, or if another page became current in the meantime, the wizard stays where it
        // is and only re-enables its buttons.
        if (!ok || !ReferenceEquals(page, Current))
        {
            RefreshChrome();
            return;
        }
        var next = NextApplicable(_index, +1);
        if (next < 0)
        {
            // The last page (Finish): the setup is over.
            Close();
            return;
        }
        ShowPage(next);
    }

    private void GoBack()
    {
        var page = Current;
        // Back is refused while a step runs or when the page forbids it.
        if (page == null || _busy || !page.CanGoBack) return;
        var previous = NextApplicable(_index, -1);
        if (previous >= 0) ShowPage(previous);
    }

    private void CancelSetup()
    {
        var page = Current;
        // A page that must not be interrupted ignores Cancel; with no page shown, Cancel always
        // works.
        if (page != null && !page.CanCancel) return;
        SetupLog.Info("Setup cancelled on " + (page?.StepName ?? "start"));
        _ctx.Lifetime.Cancel();
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the window mid-way counts as Cancel, so a step that must not be interrupted
        // keeps the window open; the last page always closes.
        var page = Current;
        // A close is held back only when it is a UserClosing close, the current page forbids
        // Cancel, and an applicable page still follows it.
        if (e.CloseReason == CloseReason.UserClosing && page != null && !page.CanCancel
            && NextApplicable(_index, +1) >= 0)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Every way of closing, Finish included, ends with Lifetime cancelled; the check avoids
        // cancelling it twice.
        if (!_ctx.Lifetime.IsCancellationRequested) _ctx.Lifetime.Cancel();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        // Only the current page is in the window; the others are disposed with it here.
        if (disposing)
            foreach (var page in _pages)
                if (!ReferenceEquals(page, Current)) page.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Title, subtitle, steps and buttons from the current page's state.</summary>
    private void RefreshChrome()
    {
        var page = Current;
        if (page == null || IsDisposed) return;
        _title.Text = page.Title;
        _subtitle.Text = page.Subtitle;
        // Back shows whenever an earlier applicable page exists, and is only disabled when the
        // page or a running step forbids it.
        _back.Visible = NextApplicable(_index, -1) >= 0;
        _back.Enabled = !_busy && page.CanGoBack;
        _next.Enabled = !_busy && page.CanGoNext;
        _next.Text = page.NextText;
        _cancel.Enabled = page.CanCancel;
        // Cancel stays visible except on the last applicable page when that page cannot cancel.
        _cancel.Visible = page.CanCancel || NextApplicable(_index, +1) >= 0;
        UseWaitCursor = _busy;
        RefreshSteps();
        ArrangeHeader();
    }

    /// <summary>The applicable pages' step names: done ones ticked, the current one bold.</summary>
    private void RefreshSteps()
    {
        var applicable = _pages.Where(p => p.IsApplicable).ToList();
        while (_stepLabels.Count < applicable.Count)
        {
            var label = new Label { AutoSize = false, UseMnemonic = false, BackColor = Color.Transparent };
            _stepLabels.Add(label);
            _steps.Controls.Add(label);
        }
        var current = Current;
        // -1 when the current page is not applicable, and then no step is ticked or bold.
        var currentAt = current == null ? -1 : applicable.IndexOf(current);
        for (var i = 0; i < _stepLabels.Count; i++)
        {
            var label = _stepLabels[i];
            label.Visible = i < applicable.Count;
            if (!label.Visible) continue;
            var done = i < currentAt;
            var now = i == currentAt;
            label.Text = (done ? "✓  " : now ? "›  " : "    ") + applicable[i].StepName;
            label.Font = now ? Ui.BodyBold : Ui.Body;
            label.ForeColor = now ? Color.White : done ? Color.FromArgb(170, 214, 170) : Color.FromArgb(160, 176, 196);
            label.SetBounds(Ui.Scale(20), Ui.Scale(76) + i * Ui.Scale(30), _steps.Width - Ui.Scale(24), Ui.Scale(26));
        }
    }

    private void ArrangeHeader()
    {
        // Max keeps the width at least 1 when the header is narrower than its 56-unit margins.
        var width = Math.Max(1, _header.ClientSize.Width - Ui.Scale(56));
        _title.SetBounds(Ui.Scale(28), Ui.Scale(14), width, Ui.Scale(32));
        var subtitleHeight = Ui.TextHeight(_subtitle.Text, _subtitle.Font, width) + 2;
        _subtitle.SetBounds(Ui.Scale(28), Ui.Scale(48), width, subtitleHeight);
        var height = Ui.Scale(48) + subtitleHeight + Ui.Scale(12);
        // Setting Height raises Resize, which runs ArrangeHeader again; assigning it only on a
        // change stops that from repeating.
        if (_header.Height != height) _header.Height = height;
    }

    private void ArrangeButtons()
    {
        // The buttons are right-aligned and vertically centred: Cancel sits 20 units from the
        // edge, Next 16 to its left, and Back 8 to the left of Next.
        var y = (_buttons.ClientSize.Height - _next.Height) / 2;
        var right = _buttons.ClientSize.Width - Ui.Scale(20);
        _cancel.Location = new Point(right - _cancel.Width, y);
        _next.Location = new Point(_cancel.Left - Ui.Scale(16) - _next.Width, y);
        _back.Location = new Point(_next.Left - Ui.Scale(8) - _back.Width, y);
    }
}
