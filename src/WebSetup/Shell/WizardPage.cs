using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElraTro.WebSetup.Pages;

/// <summary>
/// One step of the wizard. The window shows the page's <see cref="Title"/> and
/// <see cref="Subtitle"/> above it and its <see cref="StepName"/> in the list of steps, enables
/// Back / Next / Cancel from the Can* members whenever <see cref="StateChanged"/> fires, calls
/// <see cref="OnEnter"/> each time the page is shown and moves on only when
/// <see cref="OnNextAsync"/> answers true. Pages whose <see cref="IsApplicable"/> is false are
/// skipped.
/// </summary>
internal abstract class WizardPage : Stack
{
    protected WizardPage(SetupContext ctx)
    {
        Ctx = ctx;
        AutoScroll = true;
        BackColor = System.Drawing.Color.White;
        Inset = new Padding(S(28), S(16), S(28), S(20));
    }

    protected SetupContext Ctx { get; }

    public abstract string StepName { get; }
    public abstract string Title { get; }
    public virtual string Subtitle => string.Empty;
    public virtual bool CanGoNext => true;
    public virtual bool CanGoBack => true;
    public virtual bool CanCancel => true;
    public virtual bool IsApplicable => true;
    public virtual string NextText => "Next";

    /// <summary>Raised when a Can* member, NextText or Title may have changed.</summary>
    public event Action? StateChanged;

    /// <summary>Raised when the page wants the wizard to go on as if Next was clicked.</summary>
    public event Action? AdvanceRequested;

    /// <summary>Called every time the page is shown, also when coming back to it.</summary>
    public abstract void OnEnter();

    /// <summary>Next was clicked: true moves on, false stays on this page.</summary>
    public virtual Task<bool> OnNextAsync() => Task.FromResult(true);

    protected void RaiseStateChanged() => StateChanged?.Invoke();

    protected void RequestAdvance() => AdvanceRequested?.Invoke();

    /// <summary>Pixels at 96 DPI, scaled to this screen.</summary>
    protected int S(int pixels) => Ui.Scale(pixels);
}
