/*
 * Builds an on/off switch from a rounded track and a knob layered in one Grid, both coloured from
 * theme resources. Chrome.Setup receives a callback that runs with each visual state. The callback
 * reads the checked state, swaps the track between the switchOn and switchOff resources, and moves
 * the knob through a shared TranslateTransform.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValriNor.Views;

/// <summary>
/// The on/off switch: a switchOn/switchOff track with a knob that travels across it. It is a
/// ToggleButton, so Checked, Unchecked and IsChecked work as usual; IsOn reads and writes the same
/// state.
/// </summary>
public sealed class PortalSwitch : PortalToggle
{
    private readonly Border track;
    /// <summary>
    /// The knob's render transform; its X is 0 when off and Portal.Metrics.SwitchTravel when on.
    /// </summary>
    private readonly TranslateTransform travel = new();

    public PortalSwitch(string name, bool isOn = false)
    {
        IsChecked = isOn;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        var height = Portal.Metrics.SwitchHeight;
        // A corner radius of half the height rounds the track's ends; a height of 20 gives a
        // radius of 10.
        track = new Border
        {
            Width = Portal.Metrics.SwitchWidth,
            Height = height,
            CornerRadius = new CornerRadius(height / 2),
        };
        // Hit testing is off on the knob so pointer input reaches the switch itself.
        var knob = new Border
        {
            Width = Portal.Metrics.SwitchKnob,
            Height = Portal.Metrics.SwitchKnob,
            CornerRadius = new CornerRadius(Portal.Metrics.SwitchKnob / 2),
            Margin = new Thickness(Portal.Metrics.SwitchInset, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = travel,
            IsHitTestVisible = false,
        };
        knob.SetResourceReference(Border.BackgroundProperty, Portal.Key("knob"));
        Content = new Grid { Children = { track, knob } };
        AutomationProperties.SetName(this, name);
        Chrome.Setup(this, Chrome.Capsule, state =>
        {
            var on = IsOn;
            track.SetResourceReference(Border.BackgroundProperty, Portal.Key(on ? "switchOn" : "switchOff"));
            Chrome.Animate(travel, TranslateTransform.XProperty, on ? Portal.Metrics.SwitchTravel : 0,
                state.Animate && !Chrome.ReduceMotion, Portal.Timing.SwitchTravel);
        });
    }

    public bool IsOn
    {
        // A null IsChecked reads as off.
        get => IsChecked == true;
        set => IsChecked = value;
    }
}
