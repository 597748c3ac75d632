/*
 * Builds one WPF history row for a dictation entry: a hover fill, an optional top separator line,
 * and a three-column grid holding the time, the text with optional raw and note blocks, and hover
 * action buttons. The flags menuOpen, copied and rawOpen, plus mouse-over and keyboard focus, all
 * feed Refresh, which fades the action buttons and the hover fill in or out. Each toggle flips its
 * own flag and updates visibility, labels and tooltips. Rich builds the read-only text boxes,
 * using Split to highlight query matches, and KeepFlush holds their document padding at zero.
 * UpdateClamp runs on every size change and measures the text to decide whether to cap the body at
 * three lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using ValriNor.Core;

namespace ValriNor.Views;

/// <summary>
/// One dictation row: a 58 px time column, the text with hover copy/expand
/// actions and — when there is a distinct raw text or a note — expandable
/// what-you-said / recording-details blocks below it.
/// </summary>
public sealed class HistoryRow : Grid
{
    /// <summary>
    /// Used both as the time column's width and as the Viewbox's MaxWidth, so the two always agree.
    /// </summary>
    private const double TimeColumn = 58;
    /// <summary>
    /// Number of lines the body shows before it is capped and the "Show full text" link appears.
    /// </summary>
    private const double ClampLines = 3;

    public HistoryEntry Entry { get; }

    private readonly Border hoverFill;
    private readonly StackPanel actions;
    private readonly PortalIconButton copy;
    private readonly PortalIconButton? eye;
    private readonly FrameworkElement? rawBlock;
    private readonly FrameworkElement? noteBlock;
    private readonly RichTextBox body;
    private readonly PortalButton showFull;
    private readonly FrameworkElement metaRow;
    private readonly HistoryRowOptions options;
    /// <summary>
    /// Fires once after the copied-feedback interval, and its Tick handler stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer copiedTimer = new() { Interval = TimeSpan.FromSeconds(Portal.Timing.CopiedFeedback) };
    /// <summary>
    /// Set while either the right-click menu or the ellipsis menu is open, so the actions stay
    /// visible during that time.
    /// </summary>
    private bool menuOpen;
    private bool copied;
    private bool expanded;
    private bool rawOpen;
    private bool noteOpen;
    /// <summary>
    /// Written by MetaRow during construction and read later by UpdateClamp to decide whether the
    /// meta row stays visible.
    /// </summary>
    private bool metaHasContent;

    public HistoryRow(HistoryEntry entry, HistoryRowOptions options)
    {
        Entry = entry;
        this.options = options;
        // A transparent brush, unlike a null background, makes the empty parts of the row
        // hit-testable, so hover and right-click work across the whole row.
        Background = Brushes.Transparent;

        bool hasRaw = HasRaw(entry);
        bool hasNote = !string.IsNullOrEmpty(entry.Note);

        // Added first, so it paints behind everything else. Because it is not hit-testable, it
        // never takes mouse input away from the row.
        hoverFill = new Border { Opacity = 0, IsHitTestVisible = false };
        hoverFill.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
        Children.Add(hoverFill);

        if (!options.First)
        {
            // The left margin of 72 is the grid's 14 px margin plus the 58 px time column, so the
            // line starts where the text column starts.
            var line = new StrokedBorder
            {
                Height = 1, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(72, 0, 0, 0), IsHitTestVisible = false,
                SnapsToDevicePixels = false, UseLayoutRounding = false,
            };
            line.SetResourceReference(Border.BackgroundProperty, Portal.Key("line"));
            Children.Add(line);
        }

        var grid = new Grid { Margin = new Thickness(14, 11, 7, 11) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TimeColumn) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Children.Add(grid);

        // Top offset of the first text line. It grows for the translation badge and for CJK text.
        // For example, with a language set and Japanese text: 1.2 + 1.2 + 0.9 = 3.3.
        double firstLine = 1.2 + (options.Language != null ? 1.2 : 0) + (HasCjk(entry.Text) ? 0.9 : 0);
        string time = entry.Date.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        TextBlock timeText = PortalControls.Text(time, PortalControls.Style(12), "ink3");
        Typography.SetNumeralAlignment(timeText, FontNumeralAlignment.Tabular);
        timeText.TextTrimming = TextTrimming.None;
        // The timestamp only shrinks, never growing wider than the 58 px column.
        var timeView = new Viewbox { Child = timeText, StretchDirection = StretchDirection.DownOnly, Stretch = Stretch.Uniform };
        timeView.MaxWidth = TimeColumn;
        timeView.HorizontalAlignment = HorizontalAlignment.Left;
        timeView.VerticalAlignment = VerticalAlignment.Top;
        // Net top margin is firstLine + 2, so with firstLine 1.2 the time sits 3.2 px down.
        timeView.Margin = new Thickness(0, firstLine + 14 - 12, 0, 0);
        grid.Children.Add(timeView);

        body = Rich(entry.Text, options.Query, Portal.RowText, "ink1");
        AutomationProperties.SetName(body, "Dictation text");
        // Starts collapsed. UpdateClamp shows the link once the measured text is taller than three
        // lines.
        showFull = SmallLink("Show full text", ToggleExpanded);
        showFull.Margin = new Thickness(4, 0, 0, 0);
        showFull.Visibility = Visibility.Collapsed;
        // MetaRow also sets metaHasContent, so it must run before the first UpdateClamp.
        metaRow = MetaRow(options, showFull);
        metaRow.Margin = new Thickness(0, 3, 0, 0);
        var content = new StackPanel { Margin = new Thickness(8, firstLine, 0, 0) };
        content.Children.Add(body);
        content.Children.Add(metaRow);
        // The raw block, and the eye button further down, exist only when HasRaw holds. ToggleRaw
        // and MenuItems treat a null block as "no raw".
        if (hasRaw)
        {
            rawBlock = Block("What you said", entry.Raw, options.Query);
            rawBlock.Visibility = Visibility.Collapsed;
            content.Children.Add(rawBlock);
        }
        if (hasNote)
        {
            // An empty query turns highlighting off, so the recording details are never marked.
            noteBlock = Block("Recording details", entry.Note, string.Empty);
            noteBlock.Visibility = Visibility.Collapsed;
            content.Children.Add(noteBlock);
        }
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        copy = Action("doc.on.doc", "Copy dictation", "Copy", CopyText);
        if (hasRaw) eye = Action("eye", "Show what you said", null, ToggleRaw);
        // No click action is passed here. The Click handler is attached on the next line so the
        // button can pass itself as the menu anchor.
        var more = Action("ellipsis", "More actions for dictation", "More actions", null);
        more.Click += (_, _) => OpenMenu(more);
        actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, firstLine + 14 - (15.6 + 3), 0, 0),
            Opacity = 0.001,
        };
        actions.Children.Add(copy);
        if (eye != null) actions.Children.Add(eye);
        actions.Children.Add(more);
        Grid.SetColumn(actions, 2);
        // Added after the content column, so the hover buttons paint over it.
        grid.Children.Add(actions);

        // Right-click anywhere on the row or its text boxes opens the row menu.
        List<FrameworkElement> contextAreas = [this, body];
        // Inside each block, FindRich finds the text box that receives the right-click menu.
        foreach (FrameworkElement block in new[] { rawBlock, noteBlock })
            if (block != null && FindRich(block) is { } areaBody) contextAreas.Add(areaBody);
        foreach (FrameworkElement area in contextAreas)
        {
            // Each right-click menu is built with context: true, so it includes Copy and the
            // show/hide toggle. The Opened and Closed events drive menuOpen.
            PortalControls.AttachMenu(area, () => MenuItems(context: true));
            area.ContextMenu!.Opened += (_, _) => { menuOpen = true; Refresh(); };
            area.ContextMenu.Closed += (_, _) => { menuOpen = false; Refresh(); };
        }

        // 1.4 s "it worked" beat, then back to the copy glyph.
        copiedTimer.Tick += (_, _) => { copiedTimer.Stop(); SetCopied(false); };
        SizeChanged += (_, _) => UpdateClamp();
        // Stops a pending feedback tick once the row leaves the tree.
        Unloaded += (_, _) => copiedTimer.Stop();

        // Screen readers: the whole row is one element named by its time and context
        // ("9:41, Translated to Spanish").
        string context = options.Language != null
            ? string.Join(", ", new[] { options.Meta.TrimEnd(' ', '·'), "Translated to " + options.Language }.Where(s => s.Length > 0))
            : options.Meta;
        AutomationProperties.SetName(this, time + (context.Length > 0 ? ", " + context : ""));
        // Applies the starting state with no fade.
        Refresh(animate: false);
    }

    /// <summary>
    /// Checks the Unicode blocks for Hiragana/Katakana, CJK Extension A and Unified Ideographs, CJK
    /// Compatibility Ideographs and Hangul Syllables. A single match is enough to add the 0.9 px
    /// offset.
    /// </summary>
    private static bool HasCjk(string text) => text.Any(c =>
        (c is >= (char)0x3040 and <= (char)0x30FF) || (c is >= (char)0x3400 and <= (char)0x9FFF)
        || (c is >= (char)0xF900 and <= (char)0xFAFF) || (c is >= (char)0xAC00 and <= (char)0xD7AF));

    /// <summary>
    /// True only when a transcript has a genuinely-distinct raw source to disclose.
    /// </summary>
    public static bool HasRaw(HistoryEntry entry) => !string.IsNullOrWhiteSpace(entry.Raw) && entry.Raw.Trim() != entry.Text.Trim();

    protected override AutomationPeer OnCreateAutomationPeer() => new NamedGroupPeer(this, AutomationControlType.ListItem);

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Re-evaluates when hover or focus-within changes. The fade animates only once the row is
        // loaded.
        if (e.Property == IsMouseOverProperty || e.Property == IsKeyboardFocusWithinProperty) Refresh(IsLoaded);
    }

    private void Refresh(bool animate = true)
    {
        if (actions == null) return; // before the buttons exist
        // Neither noteOpen nor expanded keeps the actions visible. Only these five conditions do.
        bool show = IsMouseOver || IsKeyboardFocusWithin || menuOpen || copied || rawOpen;
        Chrome.Fade(actions, show ? 1 : 0.001, animate, Portal.Timing.Hover);
        // The fill follows the mouse only, not keyboard focus.
        Chrome.Fade(hoverFill, IsMouseOver ? 1 : 0, animate, Portal.Timing.Hover);
    }

    private PortalIconButton Action(string glyph, string label, string? tooltip, Action? click)
    {
        var button = PortalControls.IconButton(glyph, label, click, ControlSize.Small, tooltip);
        button.Margin = new Thickness(3);
        return button;
    }

    private void CopyText()
    {
        // If options.Copy reports failure, no feedback is shown.
        if (!options.Copy(Entry.Text)) return;
        SetCopied(true);
        // Stopping before starting restarts the interval, so copying again keeps the checkmark for
        // a full new period.
        copiedTimer.Stop();
        copiedTimer.Start();
    }

    private void SetCopied(bool value)
    {
        copied = value;
        // Replaces only the text of the first TextBlock inside the button's Grid content. If the
        // content has another shape, the glyph stays as it is, but the name and tooltip still
        // change.
        if (copy.Content is Grid copyStack
            && copyStack.Children.OfType<TextBlock>().FirstOrDefault() is { } glyph)
        {
            var newGlyph = Glyphs.Make(value ? "checkmark" : "doc.on.doc", 15);
            // Glyphs.Make can return either a bare TextBlock or a Border wrapping one. Only its
            // text is reused.
            var text = newGlyph as TextBlock ?? (TextBlock)((Border)newGlyph).Child!;
            glyph.Text = text.Text;
            // Green while copied. ClearValue drops the local value, so the glyph falls back to its
            // inherited foreground.
            if (value) glyph.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key("greenText"));
            else glyph.ClearValue(TextBlock.ForegroundProperty);
        }
        AutomationProperties.SetName(copy, value ? "Copied" : "Copy dictation");
        copy.ToolTip = value ? "Copied" : "Copy";
        // Refresh keeps the actions shown while copied is true.
        Refresh();
    }

    private void ToggleRaw()
    {
        if (rawBlock == null || eye == null) return;
        rawOpen = !rawOpen;
        rawBlock.Visibility = rawOpen ? Visibility.Visible : Visibility.Collapsed;
        eye.IsOn = rawOpen;
        string label = rawOpen ? "Hide what you said" : "Show what you said";
        AutomationProperties.SetName(eye, label);
        eye.ToolTip = label;
        // rawOpen is one of the conditions that keeps the actions visible, so the fade is
        // recomputed.
        Refresh();
    }

    private void ToggleNote()
    {
        if (noteBlock == null) return;
        noteOpen = !noteOpen;
        // No Refresh is needed here, because noteOpen does not affect the actions' visibility.
        noteBlock.Visibility = noteOpen ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ToggleExpanded()
    {
        expanded = !expanded;
        // Re-applies the height cap, or lifts it, based on the new expanded value.
        UpdateClamp();
        string label = expanded ? "Show less" : "Show full text";
        // Only a TextBlock label gets the new text. The automation name changes in every case.
        if (showFull.Content is TextBlock tb) tb.Text = label;
        AutomationProperties.SetName(showFull, label);
    }

    /// <summary>
    /// With context false (the ellipsis menu), Copy and the raw show/hide entry are left out.
    /// Labels read rawOpen and noteOpen at the moment the sequence is enumerated.
    /// </summary>
    private IEnumerable<object> MenuItems(bool context)
    {
        bool hasRaw = rawBlock != null;
        if (context) yield return PortalControls.MenuEntry("Copy", CopyText, "doc.on.doc");
        if (hasRaw) yield return PortalControls.MenuEntry("Copy what you said", options.CopyRaw, "doc.on.doc");
        if (context && hasRaw) yield return PortalControls.MenuEntry(rawOpen ? "Hide what you said" : "Show what you said", ToggleRaw, "eye");
        if (noteBlock != null) yield return PortalControls.MenuEntry(noteOpen ? "Hide recording details" : "Show recording details", ToggleNote, "info.circle");
        // The separator appears only when some entry precedes Delete. For example, with context
        // false, no raw and no note, the menu holds only the Delete entry.
        if (context || hasRaw || noteBlock != null) yield return new Separator();
        yield return PortalControls.MenuEntry("Delete from history", options.Delete, "trash", false, false, options.CanDelete);
    }

    private void OpenMenu(FrameworkElement anchor)
    {
        // A new menu is built on every click, so its labels match the current toggle states. The
        // −12 horizontal offset shifts it left of the anchor.
        var menu = new ContextMenu
        {
            PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            HorizontalOffset = -12,
        };
        foreach (object item in MenuItems(context: false)) menu.Items.Add(item);
        menu.Opened += (_, _) => { menuOpen = true; Refresh(); };
        menu.Closed += (_, _) => { menuOpen = false; Refresh(); };
        menu.IsOpen = true;
    }

    /// <summary>
    /// Offer "Show full text" only when the wrapped text goes past the clamp's
    /// third line. Called on every size change of the row.
    /// </summary>
    private void UpdateClamp()
    {
        double width = body.ActualWidth;
        // Before layout the width is zero. The later SizeChanged event runs this again.
        if (width <= 0) return;
        // The same face the RichTextBox renders; `Run` boundaries don't induce breaks, so one string.
        var typeface = new Typeface(Portal.TextFont, FontStyles.Normal, Portal.RowText.Weight, FontStretches.Normal);
        double pixelsPerDip = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var measured = new FormattedText(
            Entry.Text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface,
            Portal.RowText.Size, Brushes.Black, pixelsPerDip)
        { MaxTextWidth = Math.Max(1, width), LineHeight = Portal.RowText.LineHeight };
        // The 0.5 tolerance absorbs rounding. For example, with LineHeight 20 the threshold is
        // 60.5, so four lines (80) overflow and the body is capped at 60.
        bool overflows = measured.Height > ClampLines * Portal.RowText.LineHeight + 0.5;
        body.MaxHeight = overflows && !expanded ? ClampLines * Portal.RowText.LineHeight : double.PositiveInfinity;
        showFull.Visibility = overflows ? Visibility.Visible : Visibility.Collapsed;
        // The meta row shows when it has its own content or needs to carry the link.
        metaRow.Visibility = metaHasContent || overflows ? Visibility.Visible : Visibility.Collapsed;
    }

    private FrameworkElement MetaRow(HistoryRowOptions o, PortalButton link)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var grid = new Grid { MinHeight = 16 };
        grid.Children.Add(wrap);
        // Set here, during construction, before UpdateClamp first reads it.
        metaHasContent = o.Meta.Length > 0 || o.Language != null;
        // The 1.33 px bottom margin raises the caption and badge text only when the badge is
        // present.
        double opticalDrop = o.Language != null ? 1.33 : 0;
        if (o.Meta.Length > 0)
        {
            var meta = PortalControls.Text(o.Meta, Portal.Caption, "ink3");
            meta.VerticalAlignment = VerticalAlignment.Center;
            meta.Margin = new Thickness(0, 0, 6, opticalDrop);
            wrap.Children.Add(meta);
        }
        if (o.Language != null)
        {
            var language = PortalControls.Text("Translated to " + o.Language, PortalControls.Style(11.5, FontWeights.Medium), "greenText");
            language.Margin = new Thickness(0, 0, 0, opticalDrop);
            var badge = new Border
            {
                Child = PortalControls.HStack(2, BadgeGlyph(), language),
                Height = 18,
                Padding = new Thickness(4, 0, 6.83, 0),
                CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            badge.SetResourceReference(Border.BackgroundProperty, Portal.Key("greenSoft"));
            wrap.Children.Add(badge);
        }
        wrap.Children.Add(link);
        // This starting visibility lasts until UpdateClamp overrides it on the first size change.
        grid.Visibility = metaHasContent ? Visibility.Visible : Visibility.Collapsed;
        return grid;
    }

    /// <summary>The translate glyph, nudged up half a pixel onto the label.</summary>
    private static FrameworkElement BadgeGlyph()
    {
        var glyph = PortalControls.Glyph("translate.badge", 15, "greenText", 15, 13);
        glyph.RenderTransform = new TranslateTransform(0, -0.5);
        return glyph;
    }

    /// <summary>
    /// Builds a card with a 2 px left rule, holding a small header and a rich text box. The header
    /// also becomes the box's accessible name.
    /// </summary>
    private static FrameworkElement Block(string header, string text, string query)
    {
        var head = PortalControls.Text(header, PortalControls.Style(11, FontWeights.SemiBold), "ink3");
        var body = Rich(text, query, Portal.Banner, "ink2");
        AutomationProperties.SetName(body, header);
        var block = new Border
        {
            BorderThickness = new Thickness(2, 0, 0, 0), CornerRadius = new CornerRadius(0, 8, 8, 0),
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 9, 0, 0),
            Child = PortalControls.VStack(2, head, body),
        };
        block.SetResourceReference(Border.BackgroundProperty, Portal.Key("fillThin"));
        block.SetResourceReference(Border.BorderBrushProperty, Portal.Key("lineStrong"));
        return block;
    }

    /// <summary>
    /// Static descriptors shared by every box. KeepFlush uses them to subscribe to value changes on
    /// any FlowDocument.
    /// </summary>
    private static readonly System.ComponentModel.DependencyPropertyDescriptor PagePadding =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(FlowDocument.PagePaddingProperty, typeof(FlowDocument));
    private static readonly System.ComponentModel.DependencyPropertyDescriptor DocumentInk =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(FlowDocument.ForegroundProperty, typeof(FlowDocument));

    /// <summary>
    /// Searches depth-first through the logical tree and returns the first RichTextBox, which is
    /// the root itself if the root is one.
    /// </summary>
    private static System.Windows.Controls.RichTextBox? FindRich(DependencyObject root)
    {
        if (root is System.Windows.Controls.RichTextBox box) return box;
        foreach (object child in System.Windows.LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject dep && FindRich(dep) is { } found) return found;
        return null;
    }

    /// <summary>Small text button, underlined on hover.</summary>
    private static PortalButton SmallLink(string title, Action click)
    {
        var label = PortalControls.TextLabel(title, PortalControls.Style(12, FontWeights.Medium));
        var button = new PortalButton { Content = label, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(button, title);
        // Chrome calls this on each hover or press change: hover darkens and underlines the label,
        // and press dims it to 0.8.
        Chrome.Setup(button, 4, state =>
        {
            label.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key(state.Hover ? "ink1" : "ink3"));
            label.TextDecorations = state.Hover ? TextDecorations.Underline : null;
            label.Opacity = state.Pressed ? 0.8 : 1;
        }, Portal.Metrics.DisabledOpacity);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The shared read-only text box: one per string, with no chrome, padding
    /// or document margin, and query matches highlighted.
    /// </summary>
    public static RichTextBox Rich(string text, string query, Portal.TextStyle style, string token)
    {
        // OverridesDefaultStyle, together with the one-element template below, removes the default
        // border, scroll viewer and padding.
        var box = new RichTextBox
        {
            OverridesDefaultStyle = true, IsReadOnly = true, IsReadOnlyCaretVisible = false, IsTabStop = false,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Margin = new Thickness(0), MinHeight = 0, FocusVisualStyle = null, AcceptsTab = false,
        };
        // RichTextBox places its content in the template element named PART_ContentHost, so a bare
        // Decorator is enough.
        var factory = new FrameworkElementFactory(typeof(Decorator), "PART_ContentHost");
        box.ClipToBounds = true; // a clamped box must not paint its text past its bounds
        box.Template = new ControlTemplate(typeof(RichTextBox)) { VisualTree = factory };
        // One paragraph for the whole text, so lines advance by the paragraph's uniform line height.
        var paragraph = new Paragraph { Margin = new Thickness(0), LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
        // Highlighting splits on culture-aware matches, ignoring case, diacritics and width.
        foreach (var (part, isMatch) in Split(text, query))
        {
            var run = new Run(part);
            if (isMatch) run.SetResourceReference(Run.BackgroundProperty, Portal.Key("highlight"));
            paragraph.Inlines.Add(run);
        }
        var document = new FlowDocument(paragraph)
        {
            PagePadding = new Thickness(0), FontFamily = Portal.TextFont,
            FontSize = style.Size, FontWeight = style.Weight, TextAlignment = TextAlignment.Left,
        };
        document.SetResourceReference(FlowDocument.ForegroundProperty, Portal.Key(token));
        box.Document = document;
        // Portal.MacLine returns a base offset and a tight line height for the font at its render
        // size.
        var (macBase, macLine) = Portal.MacLine(Portal.TextFont, Portal.RenderSize(style.Size));
        // Extra spacing that wrapped lines need to reach the style's line height, floored at 0.
        // For example, LineHeight 22 with LineSpacing 1.2 at size 15 gives 22 − ceil(18) = 4.
        double spacing = Math.Max(0, style.LineHeight - Math.Ceiling(Portal.TextFont.LineSpacing * Portal.RenderSize(style.Size)));
        // The share of the line spacing that lies above the baseline, used to keep the baseline
        // fixed as the line height changes.
        double ascentShare = Portal.TextFont.Baseline / Portal.TextFont.LineSpacing;
        // A single line uses the tight line height; wrapped text adds the extra spacing, and the
        // box is shifted so the text's baseline stays in place, with the trailing spacing pulled
        // into the bottom margin.
        var lift = new TranslateTransform();
        box.RenderTransform = lift;
        // Holds how much spacing is currently subtracted from the bottom margin, so each Apply
        // call adjusts only by the difference.
        double trimmed = 0;
        void Apply(bool wrapped)
        {
            double lineHeight = wrapped ? macLine + spacing : macLine;
            if (paragraph.LineHeight != lineHeight) paragraph.LineHeight = lineHeight; // skip the redundant invalidate
            // Taller lines push the baseline down by lineHeight × ascentShare, and this lift moves
            // the text back up.
            lift.Y = macBase - lineHeight * ascentShare;
            double bonus = wrapped ? spacing : 0;
            if (bonus != trimmed)
            {
                var margin = box.Margin;
                // With spacing 4, wrapping lowers the bottom margin by 4, and returning to one
                // line adds the 4 back.
                box.Margin = new Thickness(margin.Left, margin.Top, margin.Right, margin.Bottom + trimmed - bonus);
                trimmed = bonus;
            }
        }
        Apply(false);
        // Only when spacing is positive does wrapping change anything. Lines are estimated as
        // ActualHeight / line height, rounded. For example, 44 / 22 = 2, which counts as wrapped.
        if (spacing > 0) box.SizeChanged += (_, _) => Apply(Math.Round(box.ActualHeight / (paragraph.LineHeight > 0 ? paragraph.LineHeight : macLine)) > 1);
        KeepFlush(box);
        box.SetResourceReference(TextBoxBase.SelectionBrushProperty, Portal.Key("greenText"));
        box.SetResourceReference(TextBoxBase.CaretBrushProperty, Portal.Key("ink1"));
        return box;
    }

    /// <summary>
    /// Keep the box's document padding at zero whenever something resets it.
    /// </summary>
    private static void KeepFlush(System.Windows.Controls.RichTextBox box)
    {
        // The document that currently has padding and foreground handlers attached, or null.
        FlowDocument? watched = null;
        void Restore()
        {
            // The whole document can be nulled and re-assigned: check the current one.
            if (box.Document is { } current && current.PagePadding != new Thickness(0)) current.PagePadding = new Thickness(0);
        }
        // A change to either watched property simply re-runs Restore.
        void OnDocumentChanged(object? _, EventArgs __) => Restore();
        void ReleaseDocumentWatch()
        {
            if (watched == null) return;
            PagePadding.RemoveValueChanged(watched, OnDocumentChanged);
            DocumentInk.RemoveValueChanged(watched, OnDocumentChanged);
            watched = null;
        }
        void EnsureDocumentWatch()
        {
            // Handlers are swapped only when the document object itself has been replaced.
            if (!ReferenceEquals(watched, box.Document))
            {
                ReleaseDocumentWatch();
                if ((watched = box.Document) is { } document)
                {
                    PagePadding.AddValueChanged(document, OnDocumentChanged);
                    DocumentInk.AddValueChanged(document, OnDocumentChanged);
                }
            }
            Restore();
        }
        box.Loaded += (_, _) => EnsureDocumentWatch();
        // Removing the handlers on Unload matters because the shared static descriptors keep every
        // added handler until it is removed.
        box.Unloaded += (_, _) => ReleaseDocumentWatch();
        box.IsVisibleChanged += (_, _) => Restore();
        box.SizeChanged += (_, _) => Restore();
        // Covers the document assigned before the box is loaded.
        Restore();
    }
    /// <summary>Splits text into runs, marking the culture-aware matches of the
    /// query (case, diacritics and width ignored).</summary>
    public static IEnumerable<(string Text, bool Match)> Split(string text, string query)
    {
        // With no query, the whole text is one unmatched run, even when the text is empty.
        if (string.IsNullOrEmpty(query)) { yield return (text, false); yield break; }
        var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
        int start = 0;
        while (start < text.Length)
        {
            // The index is relative to start. The matched length can differ from the query's
            // length, for example when combining marks are ignored.
            int index = compare.IndexOf(text.AsSpan(start), query.AsSpan(), System.Globalization.CompareOptions.IgnoreCase
                | System.Globalization.CompareOptions.IgnoreNonSpace | System.Globalization.CompareOptions.IgnoreWidth, out int length);
            // A zero-length match would never advance start, so the search stops there.
            if (index < 0 || length <= 0) break;
            if (index > 0) yield return (text.Substring(start, index), false);
            yield return (text.Substring(start + index, length), true);
            // For example, text "Hello hello" with query "HELLO" yields ("Hello", true), then ("
            // ", false) and ("hello", true), ending with start at 11.
            start += index + length;
        }
        // Emits any unmatched text left after the last match.
        if (start < text.Length) yield return (text[start..], false);
    }
}
