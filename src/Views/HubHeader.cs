/*
 * Builds the wizard's header: a top row with the wordmark and a step counter, above a HubStepBar.
 * The constructor ends with SetStep so the counter text is filled in before first display; later
 * calls either advance the existing bar or replace it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ValriNor.Core;

namespace ValriNor.Views;

/// <summary>
/// The wizard's page header: the name in the accent at the top leading edge, a
/// positions counter on the trailing edge, and the progress strip under them.
/// </summary>
public sealed class HubHeader : StackPanel
{
    private readonly TextBlock counter;
    private HubStepBar bar;
    private int total;

    public HubHeader(int step, int total, string title)
    {
        this.total = total;
        Margin = new(32, 25, 32, 10);
        StackPanel wordmark = PortalControls.HStack(8,
            PortalControls.Glyph("waveform.and.mic", 15),
            HubControls.Text(ProductDesign.Name, 14, FontWeights.SemiBold, null, false));
        wordmark.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        counter = HubControls.Text("", 12, FontWeights.Medium, "HelperTextBrush", false);
        counter.VerticalAlignment = VerticalAlignment.Center;
        DockPanel top = new();
        // The counter is added first and docked right, so the wordmark, added last, fills the
        // remaining width.
        DockPanel.SetDock(counter, Dock.Right);
        top.Children.Add(counter);
        top.Children.Add(wordmark);
        bar = new(total, step) { Margin = new(0, 20, 0, 0) };
        Children.Add(top);
        Children.Add(bar);
        SetStep(step, total, title);
    }

    public void SetStep(int step, int total, string title)
    {
        // HubStepBar fixes its total at construction, so a new count needs a new bar, appended
        // after the top row.
        if (total != this.total)
        {
            this.total = total;
            Children.Remove(bar);
            bar = new(total, step) { Margin = new(0, 20, 0, 0) };
            Children.Add(bar);
        }
        else bar.SetStep(step);
        // The step is zero-based: step 2 with total 5 reads "3 of 5".
        counter.Text = $"{step + 1} of {total} · {title}";
        AutomationProperties.SetName(counter, $"Step {step + 1} of {total}, {title}");
    }
}
