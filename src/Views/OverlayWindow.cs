/*
 * Presents the dictation controller's state as a floating, non-activating pill. The pill can be a
 * recording bar with a live waveform and timer, a result card holding the text to copy, an error
 * card, or a small handle that starts hands-free dictation. The constructor builds the whole
 * visual tree once and subscribes to the controller. After that, RefreshState is the one place
 * that asks OverlayPresentation for a phase and then shows, fills and positions the matching
 * layer. A 30-per-second timer runs Animate, which feeds the microphone level into Step and calls
 * RefreshState again once recording stops. Costly layout and chip rebuilds sit behind string cache
 * keys, and all brushes come from a shared cache of frozen brushes.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ValriNor.Core;
using ValriNor.Platform;
using WpfCursors = System.Windows.Input.Cursors;

namespace ValriNor.Views;

/// <summary>
/// The floating dictation pill. It shows recording, work, a brief notice, the result card,
/// the failure card, or the quiet idle handle.
/// </summary>
public sealed class OverlayWindow : Window
{
    /// <summary>
    /// The radius is half the minimum height, so a bar at minimum height has fully round ends.
    /// ShapeBar still caps the radius at half the actual height.
    /// </summary>
    private const double BarMinHeight = 40;
    private const double BarRadius = 20;
    /// <summary>
    /// These pads are the bar row's side margins. FitRecordingBar and LayoutRow subtract the same
    /// two values (26 in total) when they turn the bar's width into room for the row.
    /// </summary>
    private const double LeadingPad = 12;
    private const double TrailingPad = 14;
    /// <summary>
    /// Caps both the warning tooltip's width and the room LayoutRow gives to the truncated warning
    /// text.
    /// </summary>
    private const double DetailMaximum = 360;
    /// <summary>
    /// Upper bound on the live preview's width in LayoutRow, however much room the row has left.
    /// </summary>
    private const double PreviewSlot = 300;

    /// <summary>
    /// The single source of phase, level, timer, settings and preview text. Each refresh reads it
    /// again rather than caching its values.
    /// </summary>
    private readonly DictationController controller;
    /// <summary>
    /// The bar is layered: barFill paints the background and glow, barRow holds the content, and
    /// barRing draws the outline on top without taking hits.
    /// </summary>
    private readonly Border bar = new(), barFill = new(), barRing = new(), handle = new();
    private readonly Border resultCard = new(), errorCard = new(), resultRing = new(), errorRing = new();
    /// <summary>
    /// Each card frame stacks the card and its ring in one cell, so the ring's outline is drawn
    /// over the card's content.
    /// </summary>
    private readonly Grid resultFrame = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top },
        errorFrame = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top },
        barSurface = new(),
        leadingSlot = new() { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center },
        center = new() { Height = 24, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The row's MaxWidth comes from FitRecordingBar. LayoutRow's measuring assumes everything fits
    /// on one line of this panel.
    /// </summary>
    private readonly WrapPanel barRow = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left },
        targets = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Border leading = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The small dot over the leading icon. It is shown only while recording without the shortcut
    /// keys held, which is the hands-free case.
    /// </summary>
    private readonly Ellipse recordingLight = new()
        {
            Width = 6, Height = 6, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -1, -0.5, 0), IsHitTestVisible = false
        },
        glow = new()
        {
            Width = 150, Height = 32, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false, Effect = new BlurEffect { Radius = 21, KernelType = KernelType.Gaussian }
        };
    /// <summary>
    /// The fixed width of 108 fits bars of width 2 plus 1 px margins on each side, which is 4 per
    /// bar.
    /// </summary>
    private readonly StackPanel waveform = new()
    {
        Orientation = Orientation.Horizontal, Width = 108, Height = 24, Margin = new Thickness(1, 0, 1, 0),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false
    };
    /// <summary>
    /// One rectangle per bar. Step animates their heights from the centre outward.
    /// </summary>
    private readonly Rectangle[] bars;
    private readonly TextBlock status = new()
        {
            FontSize = 12, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        },
        elapsed = new()
        {
            FontFamily = Mono, FontSize = 11, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.NoWrap,
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        },
        detailText = new() { FontSize = 11, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center },
        preview = new()
        {
            FontSize = 12, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
    /// <summary>
    /// Opened and closed by clicking the warning button, and forced closed when the warning hides
    /// or the window hides.
    /// </summary>
    private readonly ToolTip detailTip = new() { MaxWidth = DetailMaximum };
    /// <summary>
    /// stop and cancel are assigned in the constructor through BarButton. recover is disabled while
    /// its recovery call runs.
    /// </summary>
    private readonly Button stop, cancel, detail = new(), recover = new() { Content = "Recover text", Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>
    /// Items are native language names. The selection is mapped back to a code through
    /// TranslationLanguage.Find.
    /// </summary>
    private readonly ComboBox language = new()
    {
        Margin = new Thickness(8, 0, 0, 0),
        ItemsSource = TranslationLanguage.All.Select(x => x.Native).ToArray()
    };
    private readonly TextBlock languageName = new()
    {
        FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
        MaxWidth = 120, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0)
    };
    /// <summary>
    /// Two presentations for the language picker. RefreshBar places the compact one in language.Tag
    /// when the favorite chips are visible, and the full pill otherwise.
    /// </summary>
    private readonly StackPanel languagePill = new() { Orientation = Orientation.Horizontal },
        languageCompact = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock resultTitle = new()
        {
            Text = "Your text is ready", FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 12, 0)
        },
        resultNote = new()
        {
            FontSize = 12, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 64,
            Margin = new Thickness(0, 12, 0, 0), LineStackingStrategy = LineStackingStrategy.MaxHeight, LineHeight = 15,
            Padding = new Thickness(0, 0, 0, 2)
        },
        scrollHint = new()
        {
            Text = "Scroll to read all your text. Copy includes everything.", FontSize = 11, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 12, 0, 0)
        };
    /// <summary>
    /// The transcript box. Its height stays between 52 and the design metric, so long text scrolls
    /// instead of growing the card.
    /// </summary>
    private readonly TextBox text = new() { MinHeight = 52, MaxHeight = ProductDesign.Metric("overlayPreviewMaximum") };
    private readonly Button copy = new() { Content = "Copy" },
        typingHelp = new() { Content = "Typing help", Margin = new Thickness(0, 0, 8, 0) },
        dismiss = new() { Content = "Dismiss" };
    /// <summary>
    /// Assigned in BuildResultCard, which the constructor runs before ApplyPalette sets its
    /// foreground.
    /// </summary>
    private Button dismissPreview = null!;
    private readonly TextBlock errorTitle = new()
        {
            Text = "Connection needs attention", FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0)
        },
        errorMessage = new()
        {
            FontSize = 12, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 124,
            Margin = new Thickness(0, 10, 0, 0)
        };
    private readonly Border errorIcon = new(), resultIcon = new();
    private readonly Button startButton = new();
    private readonly Button settings = new() { Content = "Settings", Margin = new Thickness(0, 0, 8, 0) };

    /// <summary>
    /// Fixed accent colors used only outside high-contrast mode.
    /// </summary>
    private static readonly Color Success = Color.FromRgb(102, 230, 153);
    private static readonly Color HandsFree = Color.FromRgb(255, 77, 77);
    private static readonly Color ErrorAccent = Color.FromRgb(255, 158, 107);
    private static readonly Color Mint = Color.FromRgb(0, 208, 175);
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas");
    /// <summary>
    /// Sets both the number of rectangles and the history length. The static arrays below are
    /// indexed by bar, so every window shares one shape.
    /// </summary>
    private static readonly int BarCount = (int)ProductDesign.Metric("overlayBarCount");
    /// <summary>
    /// One animation step. Each bar's height animation lasts exactly this long, so consecutive
    /// ticks blend into each other.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1.0 / 30.0);
    /// <summary>
    /// Per-bar height factors in [0.9, 1.05). They give the meter a steady uneven profile rather
    /// than a flat one.
    /// </summary>
    private static readonly double[] weights = Enumerable.Range(0, BarCount).Select(i => 0.9 + 0.15 * Unit(i, 0x51)).ToArray();
    /// <summary>
    /// Per-bar drift frequencies of 0.15 to 0.35 cycles per second and phases in [0, 2π). Step uses
    /// them for a slow ±3% wobble.
    /// </summary>
    private static readonly double[] driftFrequency = Enumerable.Range(0, BarCount).Select(i => 0.15 + 0.2 * Unit(i, 0xa7)).ToArray();
    private static readonly double[] driftPhase = Enumerable.Range(0, BarCount).Select(i => 2 * Math.PI * Unit(i, 0x3d)).ToArray();
    /// <summary>
    /// Cache keys of the last built chip set and row layout. Setting either to "" forces the next
    /// refresh to rebuild or re-measure.
    /// </summary>
    private string targetsShown = "", layoutShown = "";
    /// <summary>
    /// noteText is a lasting message shown in the warning or on a card, and it is cleared when a
    /// new recording starts. briefNotice is the text shown during the Notice phase.
    /// </summary>
    private string noteText = "", briefNotice = "";
    /// <summary>
    /// interacted becomes true on any mouse press and resets when the window hides. wasRecording
    /// lets RefreshState detect the start and end of a recording.
    /// </summary>
    private bool interacted, wasRecording;
    /// <summary>
    /// selectingLanguage suppresses the picker's change handler while code sets the selection.
    /// previewFits remembers that LayoutRow had to drop the preview, so the drop survives cached
    /// refreshes.
    /// </summary>
    private bool selectingLanguage, previewFits = true;
    private readonly DispatcherTimer animation;
    /// <summary>
    /// Nullable, so the first ApplyPalette call always runs whichever contrast mode is active.
    /// </summary>
    private bool? paletteContrast;
    /// <summary>
    /// Static and only ever added to, so each distinct color yields one brush for the life of the
    /// process.
    /// </summary>
    private static readonly Dictionary<Color, SolidColorBrush> brushes = new();
    /// <summary>
    /// Deadlines in Environment.TickCount64 milliseconds. A value of 0 means the deadline has
    /// expired.
    /// </summary>
    private long insertedUntil, noticeUntil;
    /// <summary>
    /// history[0] holds the newest smoothed level. Each step shifts the values outward, so a bar at
    /// distance d from the centre shows the level from d ticks ago.
    /// </summary>
    private readonly double[] history = new double[BarCount / 2 + 1];
    private double smoothed;
    /// <summary>
    /// Counts Step calls since the last reset. It provides the time input for the drift wobble.
    /// </summary>
    private int ticks;
    /// <summary>
    /// Turns true on the first audible level of a recording, so the waveform's fade-in runs once.
    /// </summary>
    private bool micLive;

    /// <summary>
    /// Raised when the user presses Typing help on the result card.
    /// </summary>
    public event Action? TypingHelpRequested;
    /// <summary>
    /// Raised from the error card's Settings button. RefreshCard hides that button while no handler
    /// is attached.
    /// </summary>
    public event Action? SettingsRequested;

    /// <summary>
    /// Builds every visual piece once, wires the controller's events and window input, applies the
    /// palette, and ends with one RefreshState that decides what shows.
    /// </summary>
    public OverlayWindow(DictationController controller)
    {
        this.controller = controller;
        controller.BriefNotice += ShowBriefNotice;
        // The window unsubscribes on close, so the controller holds no reference to a closed
        // window.
        Closed += (_, _) => controller.BriefNotice -= ShowBriefNotice;
        // The window sizes itself to whichever layer is visible, so switching between bar, card
        // and handle resizes it.
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        // Showing the pill does not activate it. Together with the non-activating setup on
        // SourceInitialized, the pill is meant to appear without taking activation.
        ShowActivated = false;
        Topmost = true;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF only allows a transparent window when WindowStyle is None, which is set above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        FontFamily = Portal.TextFont;
        FontSize = 12;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;

        // All four layers share one grid cell, and RefreshState makes at most one visible.
        // FitRecordingBar subtracts 8 for this margin on both sides.
        var content = new Grid { Margin = new Thickness(4) };
        content.Children.Add(bar);
        content.Children.Add(resultFrame);
        content.Children.Add(errorFrame);
        content.Children.Add(handle);
        this.Content = content;
        resultFrame.Children.Add(resultCard);
        resultFrame.Children.Add(resultRing);
        errorFrame.Children.Add(errorCard);
        errorFrame.Children.Add(errorRing);
        foreach (var ring in new[] { resultRing, errorRing })
        {
            ring.BorderThickness = new Thickness(1);
            ring.IsHitTestVisible = false;
        }
        // The pill is scaled as a whole with the user's text size.
        content.LayoutTransform = new ScaleTransform(WindowsUsability.TextScale, WindowsUsability.TextScale);
        // FitRecordingBar clamps this starting minimum against the available width on every
        // refresh.
        bar.MinHeight = BarMinHeight; bar.MinWidth = ProductDesign.Metric("overlayBarWidth");
        bar.HorizontalAlignment = HorizontalAlignment.Left; bar.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetAutomationId(bar, "OverlayBar");
        bar.Child = barSurface;
        barSurface.Children.Add(barFill);
        barSurface.Children.Add(barRow);
        barSurface.Children.Add(barRing);
        // The glow grid does not clip, but ShapeBar's rounded clip on barFill trims the glow to
        // the bar's shape.
        barFill.Child = new Grid { ClipToBounds = false, Children = { glow } };
        // The negative margins give the fixed-size ellipse a slot wider than the bar and raise it
        // to the bar's top edge, so it stays centred however narrow the bar is.
        glow.Margin = new Thickness(-200, -18, -200, 0);
        barRing.BorderThickness = new Thickness(1);
        barRing.IsHitTestVisible = false;
        barRow.Margin = new Thickness(LeadingPad, 4, TrailingPad, 4);
        // The rounded corners and the clip depend on the measured size, so they are redone
        // whenever the surface resizes.
        barSurface.SizeChanged += (_, _) => ShapeBar();
        // An empty tag never equals a glyph role, so the first RefreshBar always builds the
        // leading icon.
        leading.Tag = "";
        leading.Margin = new Thickness(0, 1, 0, 0);
        AutomationProperties.SetAutomationId(leading, "OverlayLeadingIcon");
        AutomationProperties.SetName(leading, "");
        leadingSlot.Children.Add(leading);
        leadingSlot.Children.Add(recordingLight);
        barRow.Children.Add(leadingSlot);
        AutomationProperties.SetAutomationId(recordingLight, "OverlayHandsFreeLight");
        AutomationProperties.SetName(recordingLight, "Hands-free recording");
        // Every bar starts at the resting height of 2. Step animates each one between 2 and 18.
        bars = Enumerable.Range(0, BarCount).Select(_ => new Rectangle
        {
            Width = 2, Height = 2, RadiusX = 1, RadiusY = 1,
            Margin = new Thickness(1, 0, 1, 0), VerticalAlignment = VerticalAlignment.Center,
            Fill = Brushes.White
        }).ToArray();
        foreach (var rect in bars) waveform.Children.Add(rect);
        // An opacity mask fades the meter's ends, so only the bars' own coverage is drawn.
        var ramp = new GradientStopCollection();
        // The mask's alpha rises along a square-root curve over the first 18% of the width and
        // falls the same way over the last 18%. For example, at = 0.25 gives alpha round(255 ×
        // 0.5) = 128 at offset 0.045.
        foreach (var at in new[] { 0.0, 0.25, 0.5, 0.75, 1.0 })
        {
            var opacity = (byte)Math.Round(255 * Math.Sqrt(at));
            ramp.Add(new GradientStop(Color.FromArgb(opacity, 0, 0, 0), 0.18 * at));
        }
        foreach (var at in new[] { 1.0, 0.75, 0.5, 0.25, 0.0 })
        {
            var opacity = (byte)Math.Round(255 * Math.Sqrt(at));
            ramp.Add(new GradientStop(Color.FromArgb(opacity, 0, 0, 0), 1 - 0.18 * at));
        }
        waveform.OpacityMask = new LinearGradientBrush(ramp, new Point(0, .5), new Point(1, .5));
        AutomationProperties.SetAutomationId(waveform, "OverlayWaveform");
        // Half opacity until the microphone picks up sound.
        waveform.Opacity = 0.5;
        center.Children.Add(waveform);
        center.Children.Add(status);
        barRow.Children.Add(center);
        AutomationProperties.SetAutomationId(status, "OverlayStatus");
        // A polite live region, so screen readers announce changes in the status text without
        // interrupting.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        barRow.Children.Add(elapsed);
        // FindResource throws if the style key is missing from the resources in scope.
        detail.Style = (Style)FindResource("OverlayDetailButton");
        detail.Content = detailText;
        detail.ToolTip = detailTip;
        detailTip.PlacementTarget = detail;
        AutomationProperties.SetName(detail, "Recording warning");
        // Clicking toggles the tooltip, so the full warning can be read without hovering.
        detail.Click += (_, _) => detailTip.IsOpen = !detailTip.IsOpen;
        barRow.Children.Add(detail);
        targets.Children.Clear();
        AutomationProperties.SetAutomationId(targets, "OverlayTranslationTargets");
        barRow.Children.Add(targets);
        language.Style = (Style)FindResource("OverlayLanguagePicker");
        AutomationProperties.SetName(language, "Choose the language to translate into");
        language.ToolTip = "Choose the language to translate into";
        // The full presentation is an arrow, the language name and a chevron. The compact one is
        // only the chevron.
        languagePill.Children.Add(Sym("arrow.right.tile", 9));
        languagePill.Children.Add(languageName);
        languagePill.Children.Add(Sym("chevron.down", 8));
        languageCompact.Children.Add(Sym("chevron.down", 8));
        barRow.Children.Add(language);
        AutomationProperties.SetAutomationId(preview, "OverlayPreview");
        barRow.Children.Add(preview);
        // Both route to the controller. Whether the pill then changes follows from the controller
        // state that RefreshState reads next.
        stop = BarButton("Stop recording", "stop.fill", 10, () => controller.StopFromUi());
        cancel = BarButton("Cancel (Esc)", "xmark.bold", 11, () => controller.Cancel());
        barRow.Children.Add(stop);
        barRow.Children.Add(cancel);
        recover.Style = (Style)FindResource("OverlayPillButton");
        // The button is disabled during the await, so a second click cannot start another
        // recovery. Any failure becomes a brief notice, and finally re-enables the button in both
        // cases.
        recover.Click += async (_, _) =>
        {
            recover.IsEnabled = false;
            try { await controller.RecoverCancelledAsync(); }
            catch { ShowBriefNotice("Couldn’t recover yet. Your audio is in Saved recordings."); }
            finally { recover.IsEnabled = true; }
        };
        barRow.Children.Add(recover);
        BuildResultCard();
        BuildErrorCard();
        BuildHandle();
        // Only user changes reach the controller. RefreshBar sets the selection with
        // selectingLanguage true, so its own assignment is ignored here.
        language.SelectionChanged += (_, _) =>
        {
            if (!selectingLanguage && language.SelectedItem is string native)
                controller.SetTranslationLanguage(TranslationLanguage.Find(native).Code);
        };
        SourceInitialized += (_, _) => Native.NonActivating(this);
        PreviewMouseDown += (_, _) => interacted = true;
        // Escape cancels the dictation and hides at once, without waiting for the next refresh.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { controller.Cancel(); Hide(); } };
        // Deferred to Loaded priority, so KeepVisible runs after the new size has been laid out.
        SizeChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            OverlayPlacement.KeepVisible(this, true)), DispatcherPriority.Loaded);
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            // Re-fit the pill's text: a monitor with a different DPI changes how much fits.
            layoutShown = "";
            RefreshState();
        }));
        // Each tick calls Animate. RefreshState starts and stops the timer by phase, and the final
        // RefreshState below decides whether it runs.
        animation = new DispatcherTimer(Tick, DispatcherPriority.Background, (_, _) => Animate(), Dispatcher);
        // A delivery opens the short Inserted phase through Inserted.
        controller.Delivered += Inserted;
        Closed += (_, _) => { animation.Stop(); controller.Delivered -= Inserted; };
        // The palette is applied before the first refresh, so the resource brushes exist before
        // any style uses them.
        ApplyPalette(SystemParameters.HighContrast);
        RefreshState();
    }

    /// <summary>
    /// Lays out the result card. The heading sits on top, then the note and scroll hint, and the
    /// transcript box fills the remaining height because the DockPanel's last child fills.
    /// </summary>
    private void BuildResultCard()
    {
        resultCard.CornerRadius = resultRing.CornerRadius = new CornerRadius(14);
        resultCard.Padding = new Thickness(16);

        var layout = new DockPanel { LastChildFill = true };
        resultCard.Child = layout;

        var heading = new DockPanel { LastChildFill = true };
        resultIcon.Child = Sym("doc.text", 14);
        resultIcon.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(resultIcon, Dock.Left);
        heading.Children.Add(resultIcon);
        dismissPreview = BarButton("Dismiss", "xmark.bold", 11, DismissCard);
        dismissPreview.ToolTip = "Dismiss (Esc)";
        dismissPreview.Margin = new Thickness(6, -2, -2, -2);
        copy.Style = (Style)FindResource("OverlayPrimaryPill");
        AutomationProperties.SetName(copy, "Copy text");
        typingHelp.Style = (Style)FindResource("OverlayPillButton");
        typingHelp.Click += delegate { TypingHelpRequested?.Invoke(); };
        // The buttons dock right in order, so Dismiss ends up at the far right with Copy and
        // Typing help to its left. The title takes the width that is left and trims with an
        // ellipsis.
        foreach (var actionButton in new FrameworkElement[] { dismissPreview, copy, typingHelp })
        {
            DockPanel.SetDock(actionButton, Dock.Right);
            heading.Children.Add(actionButton);
        }
        heading.Children.Add(resultTitle);
        DockPanel.SetDock(heading, Dock.Top);
        layout.Children.Add(heading);

        DockPanel.SetDock(resultNote, Dock.Top);
        layout.Children.Add(resultNote);

        DockPanel.SetDock(scrollHint, Dock.Top);
        layout.Children.Add(scrollHint);

        text.Style = (Style)FindResource("OverlayTranscript");
        text.Margin = new Thickness(0, 12, 0, 0);
        AutomationProperties.SetName(text, "Complete dictation text");
        layout.Children.Add(text);
        // Uses the transcript's inner ScrollViewer events. More than 1 px of hidden height counts
        // as overflow, which shows the hint and tightens the gap above the box from 12 to 6.
        text.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        {
            var overflow = e.ExtentHeight > e.ViewportHeight + 1;
            if (scrollHint.Visibility != (overflow ? Visibility.Visible : Visibility.Collapsed))
                scrollHint.Visibility = overflow ? Visibility.Visible : Visibility.Collapsed;
            text.Margin = new Thickness(0, overflow ? 6 : 12, 0, 0);
        }));
        scrollHint.Visibility = Visibility.Collapsed;
        // Copies the controller's full preview rather than the box's visible text. A successful
        // copy reports it to the controller and hides the pill.
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText can lose a contended clipboard race; the card must survive
            // that and keep the text for another try.
            try
            {
                Clipboard.SetText(controller.Preview);
                controller.Copied();
                Hide();
            }
            catch (COMException) { noteText = "The clipboard is busy. Try Copy again."; RefreshState(); }
        };
    }

    /// <summary>
    /// Lays out the error card as a stack: icon and title, the message from noteText, then a row
    /// with Settings and Dismiss.
    /// </summary>
    private void BuildErrorCard()
    {
        errorCard.CornerRadius = errorRing.CornerRadius = new CornerRadius(8);
        errorCard.Padding = new Thickness(16);

        var layout = new StackPanel();
        errorCard.Child = layout;

        var heading = new DockPanel { LastChildFill = true };
        errorIcon.Child = Sym("exclamationmark.triangle.fill", 13);
        errorIcon.VerticalAlignment = VerticalAlignment.Center;
        // The fixed icon width with a centred glyph keeps the title's start the same for glyphs of
        // different widths.
        errorIcon.Width = 16.5;
        ((FrameworkElement)errorIcon.Child).HorizontalAlignment = HorizontalAlignment.Center;
        DockPanel.SetDock(errorIcon, Dock.Left);
        heading.Children.Add(errorIcon);
        heading.Children.Add(errorTitle);
        layout.Children.Add(heading);
        layout.Children.Add(errorMessage);

        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        settings.Style = (Style)FindResource("OverlayPrimaryPill");
        // The request is raised first. The dictation is then cancelled and the card hidden through
        // DismissCard.
        settings.Click += (_, _) => { SettingsRequested?.Invoke(); DismissCard(); };
        dismiss.Style = (Style)FindResource("OverlayPillButton");
        dismiss.Click += (_, _) => DismissCard();
        actions.Children.Add(settings);
        actions.Children.Add(dismiss);
        layout.Children.Add(actions);
    }

    /// <summary>
    /// Builds the idle handle. It is a capsule drawn inside a chromeless button, and clicking it
    /// asks the controller to start dictation.
    /// </summary>
    private void BuildHandle()
    {
        // The handle is a small capsule; clicking it starts hands-free dictation.
        var pill = new Border
        {
            Width = ProductDesign.Metric("overlayHandleWidth"),
            Height = ProductDesign.Metric("overlayHandleHeight"),
            CornerRadius = new CornerRadius(ProductDesign.Metric("overlayHandleHeight") / 2),
            BorderThickness = new Thickness(0.5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The capsule takes the button's brushes; the button's own template draws none.
        pill.SetBinding(Border.BackgroundProperty, new Binding("Background") { Source = startButton });
        pill.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { Source = startButton });
        // The custom template removes the default button chrome. The capsule then paints with
        // whatever Background RefreshState gives the button.
        startButton.Template = HandleTemplate();
        startButton.Content = pill;
        startButton.Width = 52;
        startButton.Height = 32;
        startButton.MinHeight = 0;
        startButton.Margin = new Thickness(0);
        startButton.Padding = new Thickness(0);
        startButton.Cursor = WpfCursors.Hand;
        AutomationProperties.SetName(startButton, "Start speaking");
        startButton.ToolTip = "Click to start hands-free dictation";
        // RefreshState changes this button's background darkness depending on whether the shortcut
        // keys are held.
        startButton.Click += (_, _) => controller.StartFromUi();
        handle.Child = startButton;
        handle.ToolTip = "Click to start hands-free dictation";
        // A transparent background lets the whole handle take clicks.
        handle.Background = Brushes.Transparent;
        handle.HorizontalAlignment = HorizontalAlignment.Left;
        handle.VerticalAlignment = VerticalAlignment.Top;
    }

    /// <summary>
    /// Builds a button template of a transparent grid around a centred presenter. Without a
    /// background, only the capsule's painted pixels would take clicks.
    /// </summary>
    private static ControlTemplate HandleTemplate()
    {
        // A transparent hit surface under the content so the whole 52 x 32 frame takes hits.
        var root = new FrameworkElementFactory(typeof(Grid));
        root.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(presenter);
        return new ControlTemplate(typeof(Button)) { VisualTree = root };
    }

    private static FrameworkElement Sym(string name, double size) => Glyphs.Make(name, size);

    /// <summary>
    /// Creates an icon-only action button. Its title serves as both the tooltip and the accessible
    /// name, and each click runs the given action.
    /// </summary>
    private Button BarButton(string title, string symbol, double size, Action action)
    {
        var button = new Button { Content = Sym(symbol, size), Style = (Style)FindResource("OverlayActionButton"), ToolTip = title };
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Shared by the card's close button, the error card's Dismiss and Settings. It cancels the
    /// dictation and hides immediately.
    /// </summary>
    private void DismissCard()
    {
        controller.Cancel();
        Hide();
    }

    /// <summary>
    /// Opens a 700 ms window in which OverlayPresentation.Phase is told a text insertion just
    /// happened. Later timer-driven refreshes end it once the time passes.
    /// </summary>
    private void Inserted(FocusTarget target, string value)
    {
        insertedUntil = Environment.TickCount64 + 700;
        RefreshState();
    }

    /// <summary>
    /// Rounds the bar to its actual size, with the radius min(20, height / 2). A 40-high bar gets
    /// 20, and a 30-high bar gets 15.
    /// </summary>
    private void ShapeBar()
    {
        var width = barSurface.ActualWidth;
        var height = barSurface.ActualHeight;
        var radius = Math.Min(BarRadius, height / 2);
        // Before layout, the size is 0, and a clip built then would hide everything.
        if (width <= 0 || height <= 0) return;
        barFill.CornerRadius = barRing.CornerRadius = new CornerRadius(radius);
        // The clip keeps the fill and the overhanging glow inside the rounded outline.
        barFill.Clip = new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
    }

    /// <summary>A frozen white brush at the given opacity, shared between redraws.</summary>
    private static SolidColorBrush White(double alpha) =>
        Frozen(Color.FromArgb((byte)Math.Round(alpha * 255), 255, 255, 255));

    /// <summary>One shared, frozen brush per color: hundreds of distinct
    /// primitive brushes would be hundreds of composition-graph resources.</summary>
    private static SolidColorBrush Frozen(Color color)
    {
        // The cache is keyed by exact ARGB. Frozen brushes cannot be changed, so one instance can
        // back every element that uses the color.
        if (!brushes.TryGetValue(color, out var brush))
        {
            brushes[color] = brush = new SolidColorBrush(color);
            brush.Freeze();
        }
        return brush;
    }

    /// <summary>
    /// In high contrast this always returns the system text brush. Otherwise it returns the opaque
    /// color of white at the given alpha laid over the given color. Tone(0.8) over black is gray
    /// 204.
    /// </summary>
    private static Brush Tone(double alpha) => Tone(alpha, Colors.Black);
    private static Brush Tone(double alpha, Color under) =>
        SystemParameters.HighContrast ? SystemColors.WindowTextBrush : Frozen(Over(alpha, under));

    /// <summary>
    /// Blends white over under. Over(0.12, Black) gives round(30.6) = 31 per channel, and Tone(0.9)
    /// over that gives round(229.5 + 3.1) = 233.
    /// </summary>
    private static Color Over(double alpha, Color under) => Color.FromRgb(
        (byte)Math.Round(255 * alpha + under.R * (1 - alpha)),
        (byte)Math.Round(255 * alpha + under.G * (1 - alpha)),
        (byte)Math.Round(255 * alpha + under.B * (1 - alpha)));

    /// <summary>
    /// Read from the design brush on every use, so blends made on a palette change follow the
    /// current card color.
    /// </summary>
    private static Color Card => ProductDesign.Brush("overlayCard", false).Color;

    /// <summary>
    /// Blends any top color over under. Mix(0.18, Black, Card) is the card darkened by 18%.
    /// </summary>
    private static Color Mix(double alpha, Color top, Color under) => Color.FromRgb(
        (byte)Math.Round(top.R * alpha + under.R * (1 - alpha)),
        (byte)Math.Round(top.G * alpha + under.G * (1 - alpha)),
        (byte)Math.Round(top.B * alpha + under.B * (1 - alpha)));

    /// <summary>
    /// Sets every brush that depends on high contrast: window resources that the overlay styles
    /// look up by key, plus direct assignments on this window's elements. Switching modes also
    /// clears both cache keys, so chips and layout are rebuilt with the new brushes.
    /// </summary>
    private void ApplyPalette(bool hc)
    {
        // A repeated call with the same mode does nothing, so RefreshState can call this every
        // time cheaply.
        if (paletteContrast == hc) return;
        paletteContrast = hc;
        Brush ink = hc ? SystemColors.WindowTextBrush : Brushes.White;
        Brush button = hc ? SystemColors.ControlBrush : White(0.12);
        Resources["OverlayInkBrush"] = ink;
        Resources["OverlayGlyphBrush"] = Tone(0.9, Over(0.12, Colors.Black));
        Resources["OverlaySecondaryInkBrush"] = Tone(0.85, Over(0.12, Colors.Black));
        Resources["OverlayChipInkBrush"] = Tone(0.9, Over(0.14, Colors.Black));
        Resources["OverlayButtonBrush"] = button;
        Resources["OverlayButtonHoverBrush"] = hc ? SystemColors.ControlBrush : White(0.2);
        Resources["OverlayButtonPressedBrush"] = hc ? SystemColors.ControlBrush : White(0.28);
        Resources["OverlayControlBrush"] = hc ? SystemColors.ControlBrush : White(0.14);
        Resources["OverlayControlHoverBrush"] = hc ? SystemColors.ControlBrush : White(0.22);
        Resources["OverlayEdgeBrush"] = hc ? SystemColors.WindowTextBrush : Brushes.Transparent;
        Resources["OverlayPrimaryBrush"] = hc ? SystemColors.HighlightBrush : Frozen(Color.FromRgb(5, 93, 79));
        Resources["OverlayPrimaryPressedBrush"] = hc ? SystemColors.HighlightBrush : Frozen(Color.FromRgb(4, 65, 55));
        Resources["OverlayPrimaryInkBrush"] = hc ? SystemColors.HighlightTextBrush : Frozen(Color.FromRgb(242, 241, 240));
        Resources["OverlaySurfaceBrush"] = hc ? SystemColors.WindowBrush : Frozen(Color.FromRgb(31, 31, 31));
        Resources["OverlayTranscriptBrush"] = hc ? SystemColors.WindowBrush : Frozen(Color.FromArgb(46, 0, 0, 0));
        Resources["OverlayTranscriptInkBrush"] = Tone(0.92, Mix(0.18, Colors.Black, Card));
        // In high contrast, removing the transcript's local ink overrides lets the inherited
        // resources apply. Otherwise fixed overrides are set.
        if (hc)
        {
            text.Resources.Remove(Portal.Key("ink4"));
            text.Resources.Remove(Portal.Key("ink3"));
        }
        else
        {
            text.Resources[Portal.Key("ink4")] = Frozen(Portal.ColorOf(0x5CF4F4F3u));
            text.Resources[Portal.Key("ink3")] = Frozen(Portal.ColorOf(0x94F4F4F3u));
        }
        barFill.Background = hc ? SystemColors.WindowBrush : ProductDesign.Brush("overlayBlack", false);
        barRing.BorderBrush = hc ? SystemColors.WindowTextBrush : Frozen(Over(0.32, Colors.Black));
        var card = hc ? SystemColors.WindowBrush : ProductDesign.Brush("overlayCard", false);
        resultCard.Background = errorCard.Background = card;
        resultRing.BorderBrush = hc ? SystemColors.WindowTextBrush : Frozen(Mix(0.2, Colors.White, Card));
        errorRing.BorderBrush = hc ? SystemColors.WindowTextBrush : Frozen(Mix(0.3, Color.FromRgb(119, 119, 119), Card));
        foreach (var rect in bars)
            rect.Fill = hc ? SystemColors.WindowTextBrush : Brushes.White;
        recordingLight.Fill = hc ? SystemColors.HighlightBrush : Frozen(HandsFree);
        elapsed.Foreground = Tone(0.8);
        detailText.Foreground = Tone(0.8);
        preview.Foreground = Tone(0.85);
        languageName.Foreground = Tone(0.9, Over(0.14, Colors.Black));
        resultTitle.Foreground = errorTitle.Foreground = ink;
        resultNote.Foreground = errorMessage.Foreground = Tone(0.75, Card);
        scrollHint.Foreground = Tone(0.65, Card);
        dismissPreview.Foreground = Tone(0.8, Over(0.12, Card));
        dismiss.Foreground = Tone(0.85, Over(0.12, Card));
        TextElement.SetForeground(resultIcon, hc ? ink : Frozen(Mint));
        TextElement.SetForeground(errorIcon, hc ? ink : Frozen(ErrorAccent));
        foreach (UIElement pill in new UIElement[] { languagePill, languageCompact })
            TextElement.SetForeground(pill, Tone(0.9, Over(0.14, Colors.Black)));
        startButton.BorderBrush = hc ? SystemColors.WindowTextBrush : White(0.25);
        targetsShown = "";
        layoutShown = "";
    }

    /// <summary>
    /// Runs each timer tick. When not recording, it only refreshes, which lets the Inserted and
    /// Notice phases expire and then stops the timer. While recording, it advances the meter and
    /// timer and keeps the hands-free light and Stop tooltip in step with the shortcut keys.
    /// </summary>
    private void Animate()
    {
        if (!controller.IsRecording)
        {
            RefreshState();
            return;
        }
        Step(controller.Level);
        var label = OverlayPresentation.Elapsed(controller.RecordingSeconds);
        if (label != elapsed.Text)
        {
            // The row width depends on the label length, so only a change in length clears the
            // layout key and re-measures.
            var lengthChanged = label.Length != elapsed.Text.Length;
            SetElapsed(label);
            if (lengthChanged)
            {
                layoutShown = "";
                RefreshState();
            }
        }
        recordingLight.Visibility = controller.Shortcuts.IsHeld ? Visibility.Collapsed : Visibility.Visible;
        StopTip();
    }

    /// <summary>
    /// Reserves about 6.8 px per character in the monospaced font. For example, 4 characters
    /// reserve ceiling(27.2) = 28, so ticking digits don't shift the row.
    /// </summary>
    private void SetElapsed(string label)
    {
        elapsed.Text = label;
        elapsed.MinWidth = Math.Ceiling(label.Length * 6.8);
        AutomationProperties.SetName(elapsed, "Recorded " + label);
    }

    /// <summary>
    /// Assigns the tooltip and help text only when the text differs, since this runs on every tick.
    /// </summary>
    private void StopTip()
    {
        var tip = controller.Shortcuts.IsHeld ? "Finish (release keys)" : "Finish";
        if (stop.ToolTip as string != tip)
        {
            stop.ToolTip = tip;
            AutomationProperties.SetHelpText(stop, tip);
        }
    }

    /// <summary>
    /// Advances the meter by one tick using the controller's level. A level that is not finite is
    /// treated as silence.
    /// </summary>
    private void Step(double target)
    {
        if (!double.IsFinite(target)) target = 0;
        // The first level above 0.02 in a recording fades the waveform from half to full opacity
        // over 0.2 s, once.
        if (target > 0.02 && !micLive)
        {
            micLive = true;
            waveform.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(0.2))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        }
        // Rises fast and falls slowly. From 0, a target of 1 moves to 0.7. If the target then
        // drops to 0, the level moves to 0.7 − 0.21 = 0.49.
        smoothed += (target - smoothed) * (target > smoothed ? 0.7 : 0.3);
        Array.Copy(history, 0, history, 1, history.Length - 1);
        history[0] = smoothed;
        var half = BarCount / 2;
        var t = ticks * Tick.TotalSeconds;
        // Each bar's fixed weight is scaled by a wobble of at most ±3%, using that bar's drift
        // frequency and phase at time t.
        double Shape(int n) => weights[n] * (1 + 0.03 * Math.Sin(2 * Math.PI * driftFrequency[n] * t + driftPhase[n]));
        ticks++;
        var duration = new Duration(Tick);
        for (var distance = 0; distance <= half; distance++)
        {
            // Bars further from the centre are damped linearly, by 0.6 / (half + 1) per step. With
            // BarCount 9, half is 4: distance 0 keeps 100%, distance 4 keeps 1 - 4/5 * 0.6, which
            // is 52%.
            var level = history[Math.Min(distance, history.Length - 1)] * (1 - (double)distance / (half + 1) * 0.6);
            foreach (var index in distance == 0 ? new[] { half } : new[] { half - distance, half + distance })
            {
                // When BarCount is even, half + half equals BarCount, and this check skips it.
                if (index >= 0 && index < bars.Length)
                    bars[index].BeginAnimation(FrameworkElement.HeightProperty,
                        new DoubleAnimation(2 + 16 * Math.Min(1, level * Shape(index)), duration),
                        HandoffBehavior.SnapshotAndReplace);
            }
        }
    }

    /// <summary>
    /// Returns the meter to its resting state at the start and end of each recording. Clearing the
    /// animations with null lets the local opacity and heights apply again.
    /// </summary>
    private void ResetWaveform()
    {
        Array.Clear(history);
        smoothed = 0;
        ticks = 0;
        micLive = false;
        waveform.BeginAnimation(UIElement.OpacityProperty, null);
        waveform.Opacity = 0.5;
        foreach (var rect in bars)
        {
            rect.BeginAnimation(FrameworkElement.HeightProperty, null);
            rect.Height = 2;
        }
    }

    /// <summary>
    /// Recomputes the whole pill from the controller. It sizes the bar for the screen, detects the
    /// start and end of recording, resolves the phase, and then hides, or shows and fills, one
    /// layer. It also places the window and runs the timer only for the animated phases.
    /// </summary>
    public void RefreshState()
    {
        var available = OverlayPlacement.AvailableSize(this);
        // The available width is in scaled pixels. Dividing by the text scale gives the unscaled
        // units the bar is laid out in.
        FitRecordingBar(available.Width / WindowsUsability.TextScale);

        var recording = controller.IsRecording;
        // A new recording clears the last note and both deadlines, so an old insertion or notice
        // cannot show during it.
        if (recording && !wasRecording)
        {
            noteText = "";
            insertedUntil = noticeUntil = 0;
            ResetWaveform();
            SetElapsed(OverlayPresentation.Elapsed(controller.RecordingSeconds));
        }
        if (!recording && wasRecording) ResetWaveform();
        wasRecording = recording;
        var phase = OverlayPresentation.Phase(recording, controller.HasDictationWork,
            controller.State, Environment.TickCount64 < insertedUntil,
            controller.Settings.ShowIdleHandle);
        // Working, Error and Result cancel a pending notice outright. Any other phase except
        // Recording is replaced by Notice until the 10 s deadline passes.
        if (phase == OverlayPhase.Working || phase is OverlayPhase.Error or OverlayPhase.Result) noticeUntil = 0;
        if (phase is not (OverlayPhase.Recording or OverlayPhase.Error or OverlayPhase.Result)
            && Environment.TickCount64 < noticeUntil) phase = OverlayPhase.Notice;
        // Hiding also closes the tooltip, stops the timer and forgets interaction, so the next
        // card follows its destination again.
        if (phase == OverlayPhase.Hidden)
        {
            detailTip.IsOpen = false;
            Hide();
            animation.Stop();
            interacted = false;
            return;
        }

        var highContrast = SystemParameters.HighContrast;
        ApplyPalette(highContrast);
        var card = phase is OverlayPhase.Error or OverlayPhase.Result;
        bar.Visibility = card || phase == OverlayPhase.Handle ? Visibility.Collapsed : Visibility.Visible;
        resultFrame.Visibility = phase == OverlayPhase.Result ? Visibility.Visible : Visibility.Collapsed;
        errorFrame.Visibility = phase == OverlayPhase.Error ? Visibility.Visible : Visibility.Collapsed;
        handle.Visibility = phase == OverlayPhase.Handle ? Visibility.Visible : Visibility.Collapsed;
        if (phase == OverlayPhase.Handle)
        {
            startButton.Background = highContrast
                ? SystemColors.WindowTextBrush
                : Frozen(Color.FromArgb(controller.Shortcuts.IsHeld ? (byte)0xd9 : (byte)0x59, 0, 0, 0));
        }
        else if (card)
            RefreshCard(phase);
        else
            RefreshBar(phase, recording, highContrast);
        // The window is filled before it is shown, so the first frame already shows the right
        // layer.
        if (!IsVisible) Show();
        // A card the user has interacted with stays where it is.
        if (!interacted || !card) OverlayPlacement.FollowDestination(this);
        // These three phases change over time without controller events, so the timer refreshes
        // them until they end.
        if (phase is OverlayPhase.Recording or OverlayPhase.Inserted or OverlayPhase.Notice)
            animation.Start();
        else
            animation.Stop();
    }

    /// <summary>
    /// Fills the bar for Recording, Working, Inserted and Notice. It chooses the leading icon and
    /// status, the warning, the translation chips and picker, the preview and action buttons, and
    /// the glow, and then fits the row.
    /// </summary>
    private void RefreshBar(OverlayPhase phase, bool recording, bool hc)
    {
        var state = controller.State;
        // Translation is detected from the controller's state text, case-insensitively. The same
        // check decides the globe icon, the status text, the chips and the language picker.
        var translating = state.Contains("translat", StringComparison.OrdinalIgnoreCase);
        var active = phase is OverlayPhase.Recording or OverlayPhase.Working;
        var (glyph, symbol, tint) = phase switch
        {
            OverlayPhase.Recording => translating ? ("globe", "globe", Tone(1)) : ("microphone", "mic.fill.bar", Tone(1)),
            OverlayPhase.Inserted => ("check", "checkmark.bold", hc ? SystemColors.WindowTextBrush : Frozen(Success)),
            OverlayPhase.Notice => ("notice", "exclamationmark.circle.bar", Tone(0.8)),
            _ => state.Contains("Transcrib", StringComparison.OrdinalIgnoreCase)
                ? ("waveform", "waveform.bars", Tone(0.8))
                : ("sparkle", "sparkles", Tone(0.8))
        };
        // The glyph is rebuilt only when its role changes.
        if (leading.Tag as string != glyph)
        {
            leading.Tag = glyph;
            leading.Child = Sym(symbol, 12);
        }
        TextElement.SetForeground(leading, tint);
        recordingLight.Visibility = recording && !controller.Shortcuts.IsHeld ? Visibility.Visible : Visibility.Collapsed;
        waveform.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        status.Visibility = recording ? Visibility.Collapsed : Visibility.Visible;
        status.Text = phase == OverlayPhase.Notice ? briefNotice : phase == OverlayPhase.Inserted
            ? "Inserted" : translating ? "Translating…" : "Finishing…";
        status.Foreground = phase == OverlayPhase.Notice ? Tone(0.9) : phase == OverlayPhase.Inserted
            ? (hc ? SystemColors.WindowTextBrush : Frozen(Success)) : Tone(0.85);
        elapsed.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        if (recording) StopTip();
        // The note takes priority. Otherwise a Working state that ends in an ellipsis, other than
        // the two routine ones, is shown as the warning. A state of "Uploading…", for example,
        // would show.
        var detailFull = !active ? "" : noteText.Length > 0 ? noteText
            : phase == OverlayPhase.Working && state.EndsWith('…') && state is not ("Transcribing…" or "Rewriting…") ? state : "";
        detail.Visibility = detailFull.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        detailTip.Content = detailFull;
        AutomationProperties.SetHelpText(detail, detailFull);
        AutomationProperties.SetName(detail, noteText.Length > 0 ? "Recording warning" : detailFull);
        if (detail.Visibility != Visibility.Visible) detailTip.IsOpen = false;
        RefreshTargets(translating && phase == OverlayPhase.Recording, hc);
        var compact = targets.Visibility == Visibility.Visible;
        language.Visibility = translating && active ? Visibility.Visible : Visibility.Collapsed;
        var name = TranslationLanguage.Find(controller.Settings.TranslationLanguage).Native;
        // The guard stops the picker's change handler from sending this programmatic selection
        // back to the controller.
        selectingLanguage = true;
        language.SelectedItem = name;
        selectingLanguage = false;
        languageName.Text = name;
        var presentation = compact ? languageCompact : languagePill;
        // The tag is reassigned only when the presentation changes. LayoutRow's key includes the
        // tag's hash.
        if (!ReferenceEquals(language.Tag, presentation)) language.Tag = presentation;
        language.Padding = compact ? new Thickness(0) : new Thickness(9, 0, 10, 0);
        language.Margin = compact ? new Thickness(-1, 0, -5, 0) : new Thickness(8, 0, 0, 0);
        preview.Visibility = controller.Settings.ShowPreview && active ? Visibility.Visible : Visibility.Collapsed;
        stop.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        cancel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        // The recovery button appears only in a notice while the controller still holds a
        // cancelled recording's path.
        recover.Visibility = phase == OverlayPhase.Notice && controller.CancelledRecordingPath is not null
            ? Visibility.Visible : Visibility.Collapsed;
        glow.Visibility = recording && !hc ? Visibility.Visible : Visibility.Collapsed;
        // The glow brush is regenerated only when its tint changes.
        var tintColor = controller.Settings.Mode == RewriteMode.Local ? Mint : ProductDesign.Brush("green", false).Color;
        // Only the red and green channels are compared, which tells the two possible tints apart.
        if (glow.Fill is not RadialGradientBrush previous
            || previous.GradientStops[0].Color.R != tintColor.R || previous.GradientStops[0].Color.G != tintColor.G)
        {
            var stops = new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(242, tintColor.R, tintColor.G, tintColor.B), 0),
                new GradientStop(Color.FromArgb(0, tintColor.R, tintColor.G, tintColor.B), 1)
            };
            // Absolute coordinates put the centre at (75, 16), the middle of the 150 × 32 ellipse,
            // and fade to transparent at radius 58.
            var gradient = new RadialGradientBrush(stops)
            {
                MappingMode = BrushMappingMode.Absolute,
                Center = new Point(75, 16),
                GradientOrigin = new Point(75, 16),
                RadiusX = 58,
                RadiusY = 58
            };
            gradient.Freeze();
            glow.Fill = gradient;
        }
        LayoutRow(phase, detailFull);
    }

    /// <summary>
    /// Fits the warning and the preview into the room the row leaves, measuring only when
    /// something that affects the layout has changed.
    /// </summary>
    private void LayoutRow(OverlayPhase phase, string detailFull)
    {
        // Everything that changes the row's width goes into the key. When nothing has changed, the
        // expensive measuring and truncation are skipped.
        var show = preview.Visibility == Visibility.Visible;
        var shown = show ? controller.Preview : "";
        var layoutKey = string.Join("\u001f", phase, detailFull,
            shown, barRow.MaxWidth, elapsed.Text.Length, status.Text, targetsShown,
            language.Visibility, language.Tag?.GetHashCode(), languageName.Text,
            recover.Visibility, stop.Visibility,
            cancel.Visibility, waveform.Visibility, preview.Visibility, elapsed.Visibility,
            bar.MinWidth, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        if (layoutKey == layoutShown)
        {
            // RefreshBar has just made the preview visible again, so a cached fit that dropped it
            // must drop it again.
            if (!previewFits) preview.Visibility = Visibility.Collapsed;
            return;
        }
        layoutShown = layoutKey;
        previewFits = true;
        var maximum = barRow.MaxWidth;
        center.MinWidth = 0;
        // Resetting the preview's width and text, and the centre's minimum width, keeps stale
        // values out of the measurements below.
        preview.Width = double.NaN;
        preview.Text = "";
        detailText.Text = detailFull;
        // The status may wrap but keeps at least 60. With a maximum of 400 and no recovery button,
        // its limit is 400 − 26 − 8 = 366.
        status.MaxWidth = Math.Max(60, maximum - 26 - 8 - (recover.Visibility == Visibility.Visible ? Natural(recover) : 0));
        var fixedWidth = 0.0;
        // Natural width of every visible item except the two flexible ones. The warning is
        // measured after it is truncated.
        foreach (UIElement child in barRow.Children)
            if (child.Visibility == Visibility.Visible && child != detail && child != preview)
                fixedWidth += Natural(child);
        var trailingAvailable = maximum - fixedWidth;
        var trailingRequired = preview.Visibility == Visibility.Visible;
        if (detail.Visibility == Visibility.Visible)
        {
            // The warning gets between 60 and 360. It leaves 88 spare when a preview must follow,
            // so the preview keeps at least about 80.
            var available = Math.Max(60, Math.Min(DetailMaximum, trailingAvailable - 8 - (trailingRequired ? 88 : 0)));
            detailText.Text = Truncate(detailFull, available, detailText, true);
            trailingAvailable -= Natural(detail);
        }
        if (trailingRequired)
        {
            var available = Math.Min(PreviewSlot, trailingAvailable - 8);
            // A preview narrower than 40 is dropped rather than shown as little more than an
            // ellipsis.
            if (available < 40)
            {
                preview.Visibility = Visibility.Collapsed;
                previewFits = false;
            }
            else
            {
                preview.Width = available;
                // Line breaks become spaces, and the front is cut, so the newest words stay
                // visible.
                preview.Text = Truncate(shown.ReplaceLineEndings(" "), available, preview, false);
                trailingAvailable -= available + 8;
            }
        }
        // A short row is padded through the centre's minimum width to reach the bar's minimum
        // width. If the row uses 150 where 200 is required, the centre grows by 50.
        var minimumWidth = bar.MinWidth - LeadingPad - TrailingPad;
        var usedWidth = maximum - trailingAvailable;
        if (usedWidth < minimumWidth)
            center.MinWidth = Natural(center) - center.Margin.Left + (minimumWidth - usedWidth);
    }

    /// <summary>
    /// Measures an element with unlimited room and returns its unconstrained width. This also
    /// refreshes the element's DesiredSize.
    /// </summary>
    private static double Natural(UIElement element)
    {
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return element.DesiredSize.Width;
    }

    /// <summary>Truncates to a measured width, from the front or in the middle, cutting only on
    /// text element boundaries so no accent is left dangling on the cut.</summary>
    private string Truncate(string value, double width, TextBlock style, bool middle)
    {
        if (value.Length == 0 || Measure(value, style) <= width) return value;
        var starts = StringInfo.ParseCombiningCharacters(value);
        var count = starts.Length;
        string Cut(int keep)
        {
            // A front cut keeps the last keep elements, so keep 2 of "abcdef" is "…ef". A middle
            // cut keeps ceil(keep / 2) elements from the front and floor(keep / 2) from the back,
            // so keep 3 is "ab…f".
            if (!middle) return keep > 0 ? "…" + value[starts[count - keep]..] : "…";
            var head = (keep + 1) / 2;
            var tail = keep / 2;
            return value[..(head < count ? starts[head] : value.Length)] + "…"
                + (tail > 0 ? value[starts[count - tail]..] : "");
        }
        var low = 0;
        var high = count - 1;
        // The search starts at count − 1 because the full value has already failed. Rounding the
        // midpoint up ensures each pass narrows the range.
        while (low < high)
        {
            var keep = (low + high + 1) / 2;
            if (Measure(Cut(keep), style) <= width) low = keep;
            else high = keep - 1;
        }
        return Cut(low);
    }

    /// <summary>
    /// Measures with the style element's typeface and size at the window's current DPI. Trailing
    /// spaces count toward the width.
    /// </summary>
    private double Measure(string value, TextBlock style) => new FormattedText(
        value, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
        new Typeface(style.FontFamily, style.FontStyle, style.FontWeight, style.FontStretch),
        style.FontSize, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;

    /// <summary>
    /// Sizes and fills the visible card from the controller's preview and noteText. Both cards keep
    /// a maximum height of at least 140, even on short screens.
    /// </summary>
    private void RefreshCard(OverlayPhase phase)
    {
        var available = OverlayPlacement.AvailableSize(this);
        // The card is sized before the text-size scale, so undo the scale first.
        available = new Size(available.Width / WindowsUsability.TextScale,
            available.Height / WindowsUsability.TextScale);
        if (phase == OverlayPhase.Result)
        {
            resultCard.Width = OverlayPresentation.CardWidth(controller.Preview.Length,
                available.Width);
            resultCard.MaxHeight = Math.Max(140, available.Height - 24);
            // The text is replaced only when the preview changes, so repeated refreshes don't
            // rewrite the box while it is being read or selected.
            if (text.Text != controller.Preview) text.Text = controller.Preview;
            resultNote.Text = noteText;
            resultNote.ToolTip = noteText.Length > 0 ? noteText : null;
            resultNote.Visibility = noteText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Typing help shows only for TextDelivery's refusal of an editor that hides its caret.
            typingHelp.Visibility = noteText == TextDelivery.TypingHelpNote
                ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            // The error card is at most 380 wide and leaves 32 of screen margin. It never goes
            // below 1, even on tiny work areas.
            errorCard.Width = Math.Max(1, Math.Min(380, available.Width - 32));
            errorCard.MaxHeight = Math.Max(140, available.Height - 24);
            // Settings is offered only when something handles it.
            settings.Visibility = SettingsRequested is null ? Visibility.Collapsed : Visibility.Visible;
            errorMessage.Text = noteText;
            errorMessage.ToolTip = noteText.Length > 0 ? noteText : null;
            errorMessage.Visibility = noteText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Derives the bar's limits from the unscaled available width. For example, 600 gives a bar max
    /// of 592, a row max of 566 and a chip max of 558. The minimum bar width shrinks to the maximum
    /// on narrow screens.
    /// </summary>
    internal void FitRecordingBar(double availableWidth)
    {
        bar.MaxWidth = Math.Max(1, availableWidth - 8);
        bar.MinWidth = Math.Min(ProductDesign.Metric("overlayBarWidth"), bar.MaxWidth);
        barRow.MaxWidth = Math.Max(1, bar.MaxWidth - LeadingPad - TrailingPad);
        targets.MaxWidth = Math.Max(1, barRow.MaxWidth - 8);
    }

    /// <summary>
    /// The translation favorites as numbered chips, rebuilt only when the favorites, the
    /// selected language or the contrast mode change.
    /// </summary>
    private void RefreshTargets(bool visible, bool hc)
    {
        // Visibility is set before the cache check, so hiding the chips works even when the key is
        // unchanged.
        var favorites = visible ? controller.Settings.TranslationFavorites : new List<string>();
        targets.Visibility = favorites.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var selected = controller.Settings.TranslationLanguage;
        // The key covers the favorite order, the selected code and the contrast mode, the three
        // things that change the chips' look.
        var rendered = string.Join(",", favorites) + "|" + selected + "|" + hc;
        if (rendered == targetsShown) return;
        targetsShown = rendered;
        targets.Children.Clear();
        if (favorites.Count == 0) return;
        var arrow = Sym("arrow.right.tile", 9);
        arrow.VerticalAlignment = VerticalAlignment.Center;
        TextElement.SetForeground(arrow, Tone(0.9));
        targets.Children.Add(arrow);
        StackPanel Label(int? position, string name)
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Favorite chips carry their 1-based key number. The badge for a language outside the
            // favorites passes null and has no number.
            if (position is { } slot)
                inner.Children.Add(new TextBlock
                {
                    Text = slot.ToString(CultureInfo.InvariantCulture), FontSize = 10, FontWeight = FontWeights.Bold,
                    Opacity = 0.65, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center
                });
            inner.Children.Add(new TextBlock
            {
                Text = name, FontSize = 11, FontWeight = FontWeights.SemiBold,
                MaxWidth = 72, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            return inner;
        }
        Brush bg = hc ? SystemColors.HighlightBrush : White(0.92);
        Brush fg = hc ? SystemColors.HighlightTextBrush : Brushes.Black;
        var selectedVisible = false;
        for (var index = 0; index < favorites.Count; index++)
        {
            var language = TranslationLanguage.Find(favorites[index]);
            var slot = index + 1;
            var chosen = language.Code == selected;
            selectedVisible |= chosen;
            var chip = new Button
            {
                Content = Label(slot, language.Native),
                Style = (Style)FindResource("OverlayTargetChip"),
                ToolTip = "Press " + slot + " to translate into " + language.Name
            };
            if (chosen) { chip.Background = bg; chip.Foreground = fg; }
            AutomationProperties.SetName(chip, "Translate into " + language.Name + ", key " + slot + (chosen ? ", selected" : ""));
            AutomationProperties.SetAutomationId(chip, $"OverlayTranslationTarget{slot}");
            // slot is a fresh local in each pass, so every chip selects its own favorite number.
            chip.Click += (_, _) => controller.SelectTranslationFavorite(slot);
            targets.Children.Add(chip);
        }
        // The current language still shows when it is not among the favorites.
        if (!selectedVisible)
        {
            var language = TranslationLanguage.Find(selected);
            // A plain border with no click action, so the current language shows but cannot be
            // chosen from here.
            var current = new Border
            {
                Height = 22, CornerRadius = new CornerRadius(11), Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Background = bg,
                BorderBrush = hc ? SystemColors.WindowTextBrush : null,
                BorderThickness = new Thickness(hc ? 1 : 0),
                Child = Label(null, language.Native)
            };
            TextElement.SetForeground(current, fg);
            AutomationProperties.SetName(current, "Translating into " + language.Name);
            targets.Children.Add(current);
        }
    }

    /// <summary>
    /// The message lasts until the next recording starts. A null message is treated as no message.
    /// </summary>
    public void ShowNotice(string message)
    {
        noteText = message ?? "";
        RefreshState();
    }

    /// <summary>A short notice, shown only when nothing else claims the bar.</summary>
    public void ShowBriefNotice(string message)
    {
        // Sets a 10 s deadline. RefreshState shows the notice only while no recording, error or
        // result claims the pill.
        briefNotice = message;
        noticeUntil = Environment.TickCount64 + 10000;
        RefreshState();
    }

    /// <summary>
    /// Maps a bar index and salt to a fixed value in multiples of 0.0001, from 0 to 0.9999. The
    /// same bar therefore gets the same shape every run.
    /// </summary>
    private static double Unit(int index, ulong salt)
    {
        // A fixed hash of index and salt, as a fraction in [0, 1).
        var z = unchecked((index + 1L) * (long)0x9e3779b97f4a7c15UL ^ (long)salt);
        // >>> is an unsigned shift, so the mixing treats the long as raw bits.
        z = unchecked((z ^ (z >>> 31)) * (long)0xbf58476d1ce4e5b9UL);
        return (ulong)(z ^ (z >>> 29)) % 10000 / 10000.0;
    }
}
