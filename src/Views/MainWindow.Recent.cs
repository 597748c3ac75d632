/*
 * Builds the home screen's Recent section, the Shortcuts and Your setup side cards, and a helper
 * that opens Settings at the typing-help steps. Recent takes up to three of the newest history
 * entries and builds each one with RecentRow, which uses RecentTime for the timestamp and
 * RecentMeta for the meta line. Each row keeps its own state in captured locals: expanded, copied,
 * menuOpen and the current copy button. The local BuildTextHost, the copy timer, the hover
 * handlers and the row menu all read and change that shared state. SetupCard builds one
 * SetupButton per setting, and each button shrinks its caption to fit. RevealTypingHelp opens
 * Settings, then scrolls twice: once at once, and again at Loaded priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ValriNor.Core;
using ValriNor.Platform;

namespace ValriNor.Views;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds a heading with a "View all" link, then either a short message or a rounded card of
    /// rows. Both paths wrap the panel in HomeA11y with the same name and automation id.
    /// </summary>
    FrameworkElement Recent()
    {
        var panel = new StackPanel();
        var heading = Portal.Text("Recent", Portal.SectionHead);
        heading.VerticalAlignment = VerticalAlignment.Center;
        System.Windows.Automation.AutomationProperties.SetHeadingLevel(
            heading, System.Windows.Automation.AutomationHeadingLevel.Level2);
        var viewAll = PortalControls.Link("View all", () => Navigate("History"));
        // The link stays disabled while history is empty, since the History page would have
        // nothing to list.
        viewAll.IsEnabled = storage.History.Count > 0;
        System.Windows.Automation.AutomationProperties.SetName(viewAll, "View all history");
        System.Windows.Automation.AutomationProperties.SetAutomationId(
            viewAll, "home-recent-view-all");
        var head = new DockPanel
        {
            Margin = new Thickness(2, 28, 2, 10),
            LastChildFill = true
        };
        // viewAll is docked right and added before the heading. With LastChildFill, the heading,
        // as the last child, takes the remaining width.
        DockPanel.SetDock(viewAll, Dock.Right);
        head.Children.Add(viewAll);
        head.Children.Add(heading);
        panel.Children.Add(head);

        if (storage.History.Count == 0)
        {
            // The empty text depends on SaveHistory, so "nothing yet" reads differently from
            // "history is off".
            var empty = PortalControls.Text(
                controller.Settings.SaveHistory
                    ? "Your recent dictations will appear here."
                    : "History is off. Your dictations won’t be saved here.",
                PortalControls.Style(13, FontWeights.Normal), "ink3", wrap: true);
            empty.Margin = new Thickness(2, 14, 2, 14);
            panel.Children.Add(empty);
            return new HomeA11y(panel, "Recent", "home-recent",
                AutomationControlType.Group);
        }

        var list = new StackPanel();
        var first = true;
        // Rows are ordered newest first and capped at three, so two entries give two rows. Only
        // the top row gets first = true, which leaves it without a divider.
        foreach (var item in storage.History
            .OrderByDescending(x => x.Date).Take(3))
        {
            list.Children.Add(RecentRow(item, first));
            first = false;
        }
        var card = new StrokedBorder
        {
            Child = list,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
        card.SetResourceReference(Border.BorderBrushProperty, Portal.Key("line"));
        // The list is clipped to radius 11, one less than the card's 12, so its corners sit inside
        // the 1-pixel border.
        PortalControls.ClipRounded(list, 12 - 1);
        panel.Children.Add(card);
        return new HomeA11y(panel, "Recent", "home-recent",
            AutomationControlType.Group);
    }

    /// <summary>
    /// Returns the short time ("t") when the local calendar date is today, and month plus day ("MMM
    /// d") otherwise, both in the current culture. Converting to local time first means an entry
    /// saved under another offset is judged by the local day.
    /// </summary>
    static string RecentTime(DateTimeOffset date)
    {
        var local = date.ToLocalTime().DateTime;
        return local.Date == DateTime.Today
            ? local.ToString("t")
            : local.ToString("MMM d");
    }

    /// <summary>
    /// Returns the meta line's parts. Before is the target, or null when it is blank. After is a
    /// rewrite mode name. Chip is a translation label. At most one of After and Chip is non-null.
    /// </summary>
    static (string? Before, string? After, string? Chip) RecentMeta(HistoryEntry item)
    {
        var target = string.IsNullOrWhiteSpace(item.Target) ? null : item.Target;
        // For Translate modes, the text after the arrow is matched against each language's Native
        // exactly, or its Code or Name ignoring case. "Translate → fr" gives "Translated to " plus
        // the Name of a language whose Code is "fr". An unmatched "fr" gives "Translated to fr". A
        // mode with no arrow leaves arrowTarget empty and gives "Translation".
        if (item.Mode.StartsWith("Translate", StringComparison.Ordinal))
        {
            var arrow = item.Mode.IndexOf('→');
            var arrowTarget = arrow >= 0 ? item.Mode[(arrow + 1)..].Trim() : "";
            var into = TranslationLanguage.All.FirstOrDefault(x =>
                x.Native == arrowTarget
                || x.Code.Equals(arrowTarget, StringComparison.OrdinalIgnoreCase)
                || x.Name.Equals(arrowTarget, StringComparison.OrdinalIgnoreCase));
            return (target, null, into is null
                ? (arrowTarget.Length > 0 ? "Translated to " + arrowTarget : "Translation")
                : "Translated to " + into.Name);
        }

        // Any other mode is parsed as RewriteMode. IsDefined rejects numeric text such as "42",
        // which TryParse accepts even when no member has that value. A rejected or unparsable mode
        // is shown as its raw text.
        return (target,
            Enum.TryParse<RewriteMode>(item.Mode, out var mode) && Enum.IsDefined(mode)
                ? ModeName(mode)
                : item.Mode,
            null);
    }

    /// <summary>
    /// Returns false after a toast when SetText throws a COMException, so callers can stop before
    /// announcing a copy.
    /// </summary>
    bool CopyToClipboard(string text)
    {
        try { System.Windows.Clipboard.SetText(text); return true; }
        catch (System.Runtime.InteropServices.COMException)
        {
            ShowToast("Clipboard is busy. Try again.");
            return false;
        }
    }

    /// <summary>
    /// Builds one row with a time column, a body and an action strip. The body holds the preview,
    /// the meta line and, when the raw words differ from the final text after trimming, a hidden
    /// "what you said" panel. That same hasOriginal test also decides whether the eye button and
    /// the expand-for-edit case appear.
    /// </summary>
    FrameworkElement RecentRow(HistoryEntry item, bool first)
    {
        // The row opens compact; expanding it shows the whole dictation and,
        // for a rewritten one, the words as spoken.
        var hasOriginal = !string.IsNullOrWhiteSpace(item.Raw)
            && item.Raw.Trim() != item.Text.Trim();
        var rowText = Portal.RowText;
        var time = PortalControls.Text(RecentTime(item.Date),
            PortalControls.Style(12), "ink3");
        // The time is pinned to one 21-pixel line with tabular digits, so times line up across
        // stacked rows. Its width of 58 matches the grid's first column.
        time.Height = 21;
        time.Width = 58;
        time.VerticalAlignment = VerticalAlignment.Top;
        time.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        time.LineHeight = 21;
        Typography.SetNumeralAlignment(time, FontNumeralAlignment.Tabular);

        // textHost's content is replaced, not edited, each time BuildTextHost runs.
        var textHost = new ContentControl
        {
            Focusable = false,
            IsTabStop = false
        };
        var children = new List<UIElement>();
        // Shown only on an expanded row.
        var original = new Grid
        {
            Margin = new Thickness(0, 9, 0, 0),
            Visibility = Visibility.Collapsed
        };
        var body = new StackPanel();
        body.Children.Add(textHost);
        if (hasOriginal)
        {
            body.Children.Add(original);
        }
        var expanded = false;
        FrameworkElement? showLess = null;

        // Meta order is Before, a "·" only when something follows it, After, the green translation
        // chip, and the hidden Show less link.
        var meta = RecentMeta(item);
        var metaStyle = PortalControls.Style(12, FontWeights.Normal);
        if (meta.Before is not null)
        {
            children.Add(PortalControls.Text(meta.Before, metaStyle, "ink3"));
            if (meta.After is not null || meta.Chip is not null)
            {
                children.Add(PortalControls.Text("·", metaStyle, "ink3"));
            }
        }
        if (meta.After is not null)
        {
            children.Add(PortalControls.Text(meta.After, metaStyle, "ink3"));
        }
        if (meta.Chip is not null)
        {
            var face = PortalControls.HStack(4,
                [
                PortalControls.Glyph("character.bubble", 9.5, "greenText"),
                PortalControls.Text(meta.Chip, PortalControls.Style(11.5, FontWeights.Medium), "greenText")
                ]);
            var chip = new Border
            {
                Child = face,
                Height = 18,
                Padding = new Thickness(6, 0, 6, 0),
                CornerRadius = new CornerRadius(5)
            };
            chip.SetResourceReference(Border.BackgroundProperty, Portal.Key("greenSoft"));
            children.Add(chip);
        }
        // Show less only clears expanded and rebuilds. BuildTextHost decides whether this link is
        // visible.
        showLess = PortalControls.Link("Show less", () =>
        {
            expanded = false;
            BuildTextHost();
        });
        showLess.Visibility = Visibility.Collapsed;
        children.Add(showLess);
        var metaRow = PortalControls.HStack(6, children.ToArray());
        metaRow.Margin = new Thickness(0, 3, 0, 0);
        // Inserted at index 1, between the preview at index 0 and the optional original panel, so
        // the meta line sits under the text.
        body.Children.Insert(1, metaRow);

        // Rebuilds the preview label from the captured expanded flag. It runs for the first build,
        // for Show less, for a click on the label, and whenever RecentMenu calls the delegate it
        // is given.
        void BuildTextHost()
        {
            var rowStyle = PortalControls.Style(13, FontWeights.Normal);
            const int collapsedLines = 3;
            // Text of 102 characters or more (3 × 34) counts as truncated.
            var looksTruncated = item.Text.Length >= collapsedLines * 34;
            var status = expanded ? " Expanded." : looksTruncated ? " Collapsed, truncated." : "";
            var realAction = (!expanded
                ? "Opens the full dictation"
                : "Shows the full dictation, with the editing you kept")
                + ". Right-click for more.";
            var label = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                LineHeight = rowStyle.LineHeight,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
            Typography.SetNumeralAlignment(label, FontNumeralAlignment.Tabular);
            // A click has three cases. An expanded row collapses. Short text is copied and
            // announced, stopping early if the clipboard fails. Long text expands. The accessible
            // name joins the action with the current status.
            var hostA11y = SettingsUi.Link(label, realAction + status, _ =>
            {
                if (expanded)
                {
                    expanded = false;
                    BuildTextHost();
                }
                else if (!looksTruncated)
                {
                    if (!CopyToClipboard(item.Text))
                        return;
                    SettingsUi.AnnounceCopied(label);
                    ShowToast("Copied");
                }
                else
                {
                    expanded = true;
                    BuildTextHost();
                }
            });
            SettingsUi.StyleText(label, rowStyle, rowText);
            label.Foreground = rowStyle.Brush("ink1", this);
            label.LineHeight = 20;
            label.LineStackingStrategy = LineStackingStrategy.MaxHeight;

            // Span is 34 for text of 102 to 135 characters, and 102 otherwise. A 120-character
            // text previews about 33 characters, while a 200-character text starts from a clip of
            // 101.
            var span = looksTruncated && item.Text.Length < (collapsedLines + 1) * 34
                ? 34
                : collapsedLines * 34;
            var hasEdit = item.Rewritten && hasOriginal;
            var showMore = !expanded && (looksTruncated || hasEdit);
            // When Show more applies, one character is held back for the ellipsis. For an
            // 80-character rewritten entry, clip is min(101, 80) = 80, which is not below the
            // length, so nothing is cut.
            var clip = Math.Min(showMore ? span - 1 : span, item.Text.Length);
            if (!expanded && clip < item.Text.Length)
            {
                // Break at the last space at or before the clip point, but never below half the
                // clip point, so a long unbroken word cannot shrink the preview to almost nothing.
                // With a clip of 101 and no space, cut is -1 and clip becomes 50.
                var cut = item.Text.LastIndexOf(' ', clip);
                // A space at index 60 with a clip of 101 gives max(50, 61) = 61, so the preview
                // keeps that space and then adds the ellipsis.
                clip = Math.Max(clip >> 1, cut + 1);
            }
            // Steps back one character when the cut would fall between the halves of a surrogate
            // pair, so no lone high surrogate is shown before the ellipsis.
            if (clip > 0 && clip < item.Text.Length && char.IsHighSurrogate(item.Text[clip - 1]))
            {
                clip--;
            }
            // The full text is shown when expanded or when nothing was cut; otherwise the prefix
            // plus "…".
            label.Inlines.Add(new Run(expanded || clip >= item.Text.Length
                ? item.Text
                : item.Text[..clip] + "…"));
            // The first call to BuildTextHost comes after showLess is assigned, so the
            // null-forgiving operator holds.
            showLess!.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            original.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            // The name is set here only when the hosting link left it empty.
            if (hostA11y is not null && string.IsNullOrEmpty(hostA11y.Name))
            {
                hostA11y.Name = realAction + status;
            }
            textHost.Content = hostA11y;
        }

        BuildTextHost();

        // The bar is added after the chip, so it is drawn over the chip's square left edge. The
        // chip's right corners are rounded.
        if (hasOriginal)
        {
            var said = PortalControls.VStack(2,
                [
                PortalControls.Text("What you said",
                    PortalControls.Style(11, FontWeights.SemiBold), "ink3"),
                PortalControls.SelectableText(item.Raw,
                    new Portal.TextStyle(13, 20, FontWeights.Normal), "ink2")
                ]);
            var chip = new Border
            {
                Child = said,
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(0, 8, 8, 0)
            };
            chip.SetResourceReference(Border.BackgroundProperty, Portal.Key("fillThin"));
            var bar = new Rectangle { Width = 2, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            bar.SetResourceReference(Shape.FillProperty, Portal.Key("lineStrong"));
            original.Children.Add(chip);
            original.Children.Add(bar);
        }

        // Copy and the menu sit at the top right, drawn almost transparent
        // but still laid out, so keyboard focus can land on them.
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top, Opacity = 0.001 };
        // copied and copy are captured by the hover handlers and passed to SetRecentRowHover on
        // every call, so that call always sees whichever button is currently shown.
        var copied = false;
        // menuOpen stops the focus-leave handler from resetting hover while the context menu holds
        // focus.
        var menuOpen = false;
        var row = new System.Windows.Controls.Border
        {
            Padding = new Thickness(14, 11, 10, 11),
            // A non-null background is what turns WPF hit testing on.
            Background = Brushes.Transparent
        };
        FrameworkElement? copy = null;
        // Copy swaps in a check mark for a moment, then the copy button again.
        FrameworkElement CopyButton()
        {
            PortalIconButton button = PortalControls.IconButton("doc.on.doc", "Copy", () =>
            {
                if (!CopyToClipboard(item.Text)) return;
                var index = actions.Children.IndexOf(copy);
                // The row may have been rebuilt and lost the button; then nothing is swapped in.
                if (index < 0) return;
                // Focus moves to the replacement when the old button had it, so keyboard focus is
                // not lost when the button leaves the tree.
                var hadFocus = copy!.IsKeyboardFocused;
                PortalIconButton check = PortalControls.IconButton("checkmark", "Copied", null, ControlSize.Small);
                actions.Children[index] = check;
                copy = check;
                copied = true;
                if (hadFocus) check.Focus();
                SetRecentRowHover(row, actions, copy, copied, row.IsMouseOver);
                // Each copy starts its own one-shot timer, which stops itself on its first tick.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(Portal.Timing.CopiedFeedback) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    // A later copy put a newer check in place; this older timer leaves it alone.
                    var position = actions.Children.IndexOf(check);
                    if (!ReferenceEquals(copy, check) || position < 0) return;
                    var focused = check.IsKeyboardFocused;
                    copy = CopyButton();
                    actions.Children[position] = copy;
                    copied = false;
                    if (focused) copy.Focus();
                    SetRecentRowHover(row, actions, copy, copied, row.IsMouseOver);
                };
                timer.Start();
            }, ControlSize.Small);
            System.Windows.Automation.AutomationProperties.SetAutomationId(button, "home-recent-copy-" + item.Id);
            return button;
        }
        copy = CopyButton();
        actions.Children.Add(copy);
        // The eye button exists only when the raw words differ from the text, and its click shows
        // a toast.
        if (hasOriginal)
        {
            var eye = PortalControls.IconButton("eye", "Show what you said",
                () => ShowToast("What you said"), ControlSize.Small);
            eye.Margin = new Thickness(2, 0, 0, 0);
            // Row-scoped, so the buttons of two rows stay apart.
            System.Windows.Automation.AutomationProperties.SetAutomationId(
                eye, "home-recent-show-original-" + item.Id);
            actions.Children.Add(eye);
        }
        FrameworkElement? more = null;
        // more is declared first so the lambda can use it as PlacementTarget. Each click builds a
        // new menu from RecentMenu and passes BuildTextHost, so menu actions can rebuild the
        // preview.
        more = PortalControls.IconButton("ellipsis", "More actions", () =>
        {
            var menu = new ContextMenu
            {
                PlacementTarget = more,
                Placement = PlacementMode.Bottom,
                ItemsSource = RecentMenu(item, BuildTextHost)
            };
            // menuOpen is set before IsOpen and cleared on Closed, covering the whole time the
            // menu is open.
            menu.Closed += (_, _) => menuOpen = false;
            menuOpen = true;
            menu.IsOpen = true;
        }, ControlSize.Small);
        more.Margin = new Thickness(2, 0, 0, 0);
        System.Windows.Automation.AutomationProperties.SetAutomationId(
            more, "home-recent-more-" + item.Id);
        actions.Children.Add(more);
        // Once focus leaves the actions, re-read the hover in case the
        // pointer still rests on this row.
        actions.IsKeyboardFocusWithinChanged += (_, _) =>
        {
            // Hover is first cleared, then set again only when the element under the pointer is
            // the row or one of its descendants.
            if (!actions.IsKeyboardFocusWithin && !menuOpen)
            {
                SetRecentRowHover(row, actions, copy, copied, false);
                if (Mouse.DirectlyOver is DependencyObject over
                    && (ReferenceEquals(over, row)
                        || HomeA11y.IsDescendant(over, row)))
                {
                    SetRecentRowHover(row, actions, copy, copied, true);
                }
            }
        };

        var grid = new Grid();
        // The columns are 58 for the time, an 8 gap, a star body, an 8 gap, and auto-width
        // actions. time has no column set, so it stays in column 0.
        foreach (var width in new GridLength[] { new(58), new(8), new(1, GridUnitType.Star), new(8), GridLength.Auto })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
        Grid.SetColumn(body, 2);
        Grid.SetColumn(actions, 4);
        grid.Children.Add(time);
        grid.Children.Add(body);
        grid.Children.Add(actions);
        row.Child = grid;

        row.MouseEnter += (_, _) => SetRecentRowHover(row, actions, copy, copied, true);
        row.MouseLeave += (_, _) => SetRecentRowHover(row, actions, copy, copied, false);
        // The row's own menu uses the same RecentMenu items and rebuild delegate as the ellipsis
        // button.
        PortalControls.AttachMenu(row, () => RecentMenu(item, BuildTextHost));

        // The summary's accessible name is the time plus each present meta part after a comma, for
        // example "Mar 4, Translated to fr" when there is no target.
        var summary = new HomeA11y(row, RecentTime(item.Date)
            + (meta.Before is null ? "" : ", " + meta.Before)
            + (meta.After is null ? "" : ", " + meta.After)
            + (meta.Chip is null ? "" : ", " + meta.Chip));
        if (first)
        {
            return summary;
        }
        // The first row has no divider; the rest are separated by a line
        // starting past the time column.
        var divider = new Rectangle
        {
            Height = 1,
            Margin = new Thickness(72, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        divider.SetResourceReference(Shape.FillProperty, Portal.Key("line"));
        // The divider is added to the summary after the row and ignores hit testing. Its left
        // margin of 72 is the row's left padding of 14 plus the 58 time column.
        summary.Children.Add(divider);
        return summary;
    }

    /// <summary>
    /// A small, dimmed level-2 heading shared by the Shortcuts and Your setup cards.
    /// </summary>
    static FrameworkElement SideHeading(string title)
    {
        var heading = PortalControls.Text(title,
            PortalControls.Style(12, FontWeights.Medium), "ink3");
        heading.Margin = new Thickness(8, 6, 8, 6);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        return heading;
    }

    /// <summary>
    /// Lists shortcut rows, each a name beside key caps. Dictate always appears, Translate only
    /// with double-tap translation and without hold-only, Paste last dictation only when enabled,
    /// and Cancel always.
    /// </summary>
    FrameworkElement ShortcutsCard()
    {
        var settings = controller.Settings;
        var stack = new StackPanel();
        stack.Children.Add(SideHeading("Shortcuts"));
        var parts = ShortcutParts(settings.ShortcutLabel).ToArray();
        void Row(string name, IReadOnlyList<string> keys, string? caption)
        {
            // Caps are joined with "+" text, so ["Ctrl", "Alt", "V"] gives Ctrl, +, Alt, +, V.
            var value = PortalControls.HStack(6,
                keys.SelectMany((part, index) => index == 0
                    ? [PortalControls.KeyCap(part)]
                    : new UIElement[]
                    {
                        PortalControls.Text("+", PortalControls.Style(13),
                            "ink3", false),
                        PortalControls.KeyCap(part)
                    }).ToArray());
            // A custom shortcut gets a reset action. It resets the key, reports the change, and
            // navigates Home again so the card is rebuilt with the default.
            if (settings.ShortcutKeyCustom)
            {
                Chains.AddResetColour(value, () =>
                {
                    settings.ResetShortcutKey();
                    ShortcutChanged();
                    Navigate("Home");
                });
            }
            var labelText = PortalControls.Text(name,
                PortalControls.Style(13, FontWeights.Normal), "ink2");
            // The label is wrapped as clickable with an action that does nothing.
            var label = PortalControls.Clickable(labelText, () => { });
            stack.Children.Add(PortalControls.OneKeyRow(label, value, caption));
        }

        Row("Dictate", parts, settings.HoldToTalkOnly ? "hold" : null);
        if (settings.DoubleTapTranslates && !settings.HoldToTalkOnly)
            Row("Translate", parts, "double-press");
        if (settings.PasteLastEnabled)
            Row("Paste last dictation", ["Ctrl", "Alt", "V"], null);
        Row("Cancel", ["Esc"], null);

        return new HomeA11y(PortalControls.PortalPanel(stack, new Thickness(8)), "Shortcuts", "home-shortcuts");
    }

    FrameworkElement SetupCard()
    {
        var settings = controller.Settings;
        var stack = new StackPanel();
        stack.Children.Add(SideHeading("Your setup"));
        var microphone = "System default";
        // An empty MicrophoneId means "System default". An id with no matching device gives "Saved
        // microphone not connected". If enumeration throws either of the two caught exception
        // types, the text falls back to "Saved microphone".
        if (settings.MicrophoneId.Length > 0)
        {
            try
            {
                microphone = AudioCapture.Devices()
                    .FirstOrDefault(x => x.Id == settings.MicrophoneId)?.Name
                    ?? "Saved microphone not connected";
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                microphone = "Saved microphone";
            }
        }
        // The translation language is first matched by code ignoring case, then looked up through
        // TranslationLanguage.Find.
        var target = TranslationLanguage.All.FirstOrDefault(x =>
                x.Code.Equals(settings.TranslationLanguage, StringComparison.OrdinalIgnoreCase))
            ?? TranslationLanguage.Find(settings.TranslationLanguage);
        foreach (var (id, caption, valueText, glyph, open) in new (string, string, string, string, Action)[]
        {
            ("rewrite", "Rewrite", ModeName(settings.Mode), "pencil.line", () => OpenSettings("Dictation", "Rewrite")),
            ("languages", "Languages you speak", LanguageNames(settings.Languages), "globe", () => OpenSettings("Dictation", "Languages")),
            ("translation", "Translation", "Into " + target.Name, "character.bubble", () => OpenSettings("Translation")),
            ("microphone", "Microphone", microphone, "mic", () => OpenSettings("Dictation", "Microphone"))
        })
        {
            // The stack already holds the heading, so Count == 1 is true only for the first setup
            // row. That row gets a 1.33 top margin and passes first = true, which shortens its
            // bottom padding to 6.67.
            var row = SetupButton(id, caption, valueText, glyph, open, stack.Children.Count == 1);
            if (stack.Children.Count == 1) row.Margin = new Thickness(0, 1.33, 0, 0);
            stack.Children.Add(row);
        }
        var recheck = PortalControls.Link("Check setup ›",
            RequestSetup);
        recheck.Margin = new Thickness(8, 4, 8, 2);
        recheck.ToolTip = "Check your microphone and speaking keys again";
        System.Windows.Automation.AutomationProperties.SetName(recheck, "Check setup");
        System.Windows.Automation.AutomationProperties.SetAutomationId(
            recheck, "home-setup-check");
        stack.Children.Add(recheck);

        return new HomeA11y(PortalControls.PortalPanel(stack, new Thickness(8)),
            "Your setup", "home-setup");
    }

    /// <summary>
    /// Builds a full-width button with a glyph tile, a caption above a value, and a chevron.
    /// Hovering fades in a rounded overlay, and a click runs open.
    /// </summary>
    static FrameworkElement SetupButton(string id, string caption, string value,
        string glyph, Action open, bool first = false)
    {
        const double pencilSlide = 0.25;
        const double captionSlide = 0.75;
        // The pencil glyph is drawn smaller, at 10.625 instead of 12.5, and nudged down 0.25.
        // Every caption is nudged up 0.75, added to an existing TranslateTransform when there is
        // one.
        var pencil = glyph == "pencil.line";
        var glyphSize = pencil ? 10.625 : 12.5;
        var glyphView = PortalControls.Glyph(glyph, glyphSize, "ink2", 24);
        if (pencil) glyphView.RenderTransform = new TranslateTransform(0, pencilSlide);
        var tile = new StrokedBorder
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), Child = glyphView,
            VerticalAlignment = VerticalAlignment.Center
        };
        tile.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
        tile.SetResourceReference(Border.BorderBrushProperty, Portal.Key("line"));
        var captionText = PortalControls.Text(caption,
            PortalControls.Style(11.5, FontWeights.Normal), "ink3");
        captionText.TextTrimming = TextTrimming.None;
        if (captionText.RenderTransform is TranslateTransform shift) shift.Y -= captionSlide;
        else captionText.RenderTransform = new TranslateTransform(0, -captionSlide);
        var valueText = PortalControls.Text(value,
            PortalControls.Style(13, FontWeights.Normal), "ink1", wrap: true);
        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { captionText, valueText }
        };
        // Shrink the caption in steps until it fits on one line; failing
        // that, let it wrap to at most two lines.
        texts.SizeChanged += (_, e) =>
        {
            // Changes under half a pixel of width are ignored, so height-only resizes do not
            // measure the caption again.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < .5) return;
            var width = e.NewSize.Width;
            // Sizes 11.5, 10.5 and 10 pass through Portal.RenderSize and are measured with
            // FormattedText at the element's DPI; the first that fits on one line wins. If none
            // fits, the caption returns to 11.5 and wraps, capped at twice the rounded-up line
            // height.
            foreach (var px in new[] { 11.5, 10.5, 10.0 })
            {
                var pixels = Portal.RenderSize(px);
                var tested = new System.Windows.Media.FormattedText(caption,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    new Typeface(Portal.TextFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    pixels, Brushes.Black, VisualTreeHelper.GetDpi(texts).PixelsPerDip);
                if (tested.WidthIncludingTrailingWhitespace <= width)
                {
                    captionText.FontSize = pixels;
                    captionText.TextWrapping = TextWrapping.NoWrap;
                    return;
                }
            }
            captionText.FontSize = Portal.RenderSize(11.5);
            captionText.TextWrapping = TextWrapping.Wrap;
            captionText.MaxHeight = 2 * Math.Ceiling(Portal.TextFont.LineSpacing * captionText.FontSize);
        };
        var chevron = PortalControls.Glyph("chevron.right", 10, "ink4", 10, 13);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        var grid = new Grid();
        foreach (var width in new GridLength[] { GridLength.Auto, new(9), new(1, GridUnitType.Star),
            new(9), GridLength.Auto })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
        Grid.SetColumn(texts, 2);
        Grid.SetColumn(chevron, 4);
        grid.Children.Add(tile);
        grid.Children.Add(texts);
        grid.Children.Add(chevron);
        // The overlay starts transparent behind the content. The fade shows it whenever
        // state.Hover is true or null, since the test is != false.
        var hover = new Border { CornerRadius = new CornerRadius(10), Opacity = 0 };
        hover.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
        var surface = new Grid();
        surface.Children.Add(hover);
        surface.Children.Add(new Border
        {
            Child = grid,
            Padding = new Thickness(8, 8, 8, first ? 6.67 : 8)
        });
        var row = new PortalButton
        {
            Content = surface,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        Chrome.Setup(row, 10, state =>
            Chrome.Fade(hover, state.Hover != false ? 1 : 0, state.Animate, Portal.Timing.Hover), Portal.Metrics.DisabledOpacity);
        // The accessible name joins caption and value, for example "Microphone: System default".
        AutomationProperties.SetName(row, caption + ": " + value);
        AutomationProperties.SetAutomationId(row, "home-setup-" + id);
        row.Click += (_, _) => open();
        return row;
    }

    // Opens Settings at About & help with the typing-help steps expanded.
    internal void RevealTypingHelp()
    {
        // Scroll returns when Settings is closed or the anchor, scroller or content is missing. It
        // forces layout so TranslatePoint is current, then scrolls to 12 pixels above the anchor,
        // never below zero.
        void Scroll()
        {
            if (!settingsOpen || typingHelpAnchor is null || settingsScroller is null) return;
            settingsScroller.UpdateLayout();
            if (!typingHelpAnchor.IsVisible) return;

            settingsScroller.ScrollToVerticalOffset(Math.Max(0,
                typingHelpAnchor.TranslatePoint(new(), settingsContent).Y
                    + settingsContent.Margin.Top - 12));
        }

        // Settings is opened only when it is not already open, and the method stops if
        // OpenSettings reports failure.
        if (!settingsOpen && !OpenSettings("About & help"))
        {
            return;
        }
        ShowSettingsSection("About & help");
        if (typingHelpSteps is not null)
        {
            // The steps panel is shown before the first scroll, so the anchor can be laid out and
            // visible.
            typingHelpSteps.Visibility = Visibility.Visible;
        }
        if (typingHelpToggle is not null)
        {
            // The visible label goes to "Hide steps" beside the expanded
            // panel.
            SettingsUi.Retitle(typingHelpToggle, "Hide steps");
        }
        Scroll();
        // Second pass after the tree settles.
        Dispatcher.BeginInvoke(new Action(Scroll),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
