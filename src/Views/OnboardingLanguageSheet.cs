/*
 * Builds the language-picker panel and keeps its parts in step. The search box rebuilds a filtered
 * list of checkboxes on each change, and each click edits a private copy of the chosen codes and
 * then refreshes the summary, the Done button and the Chinese-writing row. Changes reach the
 * caller only through the done callback, which receives an array copy of the codes and the chosen
 * writing variant. ListFrame caps the list's height so the header and footer stay visible.
 */
using ValriNor.Core;
using static ValriNor.Views.Portal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ValriNor.Views;

/// <summary>
/// The panel for changing languages after setup: a search field, a filtered
/// list of checkable languages, and a summary a screen reader reads back.
/// </summary>
internal static class OnboardingLanguageSheet
{
    public const double Width = 500;

    /// <summary>
    /// Maps each code to its catalog name, falling back to the code itself when the name is null,
    /// then shows the first two names and a count of the rest. For example, four codes give "A, B
    /// +2", while two codes give just "A, B".
    /// </summary>
    public static string Summary(IEnumerable<string> codes)
    {
        var names = codes
            .Select(code => LanguageCatalog.All.FirstOrDefault(x => x.Code == code).Name ?? code)
            .ToArray();
        var shown = string.Join(", ", names.Take(2));
        return names.Length > 2 ? $"{shown} +{names.Length - 2}" : shown;
    }

    /// <summary>
    /// True when any code starts with "zh" in any case, or is exactly "yue"; Refresh uses this to
    /// show or hide the writing-variant row.
    /// </summary>
    private static bool Chinese(IEnumerable<string> codes) =>
        codes.Any(c => c.StartsWith("zh", StringComparison.OrdinalIgnoreCase) || c == "yue");

    public static FrameworkElement Build(Settings current,
        Action<string[], string> done, Action cancel, out IInputElement focus)
    {
        // Both values are working copies (ToList builds a new list), so cancelling leaves the
        // caller's settings untouched.
        var variant = current.ChineseVariant;
        var selected = current.Languages.ToList();

        var title = new TrackedText
        {
            Text = "Languages you speak",
            TextStyle = new TextStyle(24, 0, FontWeights.SemiBold, -0.016666666666666666),
        };
        title.SetResourceReference(TrackedText.ForegroundProperty, "InkBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        var guidance = OnboardingParts.Text(
            "Choose one or more. Dictation keeps the language you speak.",
            14, FontWeights.Normal, "HelperTextBrush", live: true);
        var head = PortalControls.VStack(4, title, guidance);
        head.Margin = new Thickness(0, 0, 0, 4);

        var search = new PortalField("Search languages", "Search languages") { MinHeight = 36 };
        if (search.TextBox != null) search.TextBox.FontSize = 14;

        // One answer to what the picker holds, and it says so after a pick the
        // same way it says so on entry.
        var summary = OnboardingParts.Text("", 12, FontWeights.Normal, "HelperTextBrush", live: true);
        summary.MaxHeight = 2 * Math.Ceiling(TextFont.LineSpacing * 12);
        AutomationProperties.SetLiveSetting(summary, AutomationLiveSetting.Polite);

        var list = new StackPanel();

        var scroll = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        AutomationProperties.SetName(scroll, "Languages");

        var script = new PortalSelect("Chinese writing",
            [new SelectOption("Simplified", "Simplified"), new SelectOption("Traditional", "Traditional")],
            variant, narrow: true) { MinWidth = 190 };
        script.SelectionChanged += value => variant = (string)value;

        var scriptRow = OnboardingParts.Spread(
            OnboardingParts.Text("Chinese writing", 14, FontWeights.Medium, "InkBrush", live: true),
            script);
        ((FrameworkElement)scriptRow.Children[1]).VerticalAlignment = VerticalAlignment.Center;

        // Declared before Refresh because Refresh captures it, but it is only assigned further
        // down; Refresh must not run until that assignment has happened.
        PortalButton doneButton;
        // Recomputes everything that depends on the selection: an empty selection shows a warning,
        // uses the warning brush and disables Done.
        void Refresh()
        {
            OnboardingParts.SetText(summary, selected.Count == 0 ? "Choose at least one language."
                : Summary(selected));
            summary.SetResourceReference(TextBlock.ForegroundProperty,
                selected.Count == 0 ? "WarningBrush" : "HelperTextBrush");
            doneButton.IsEnabled = selected.Count > 0;
            scriptRow.Visibility = Chinese(selected) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Rebuilds every row from scratch. Each checkbox starts from the selected list, so picks
        // survive filtering even when their rows are hidden. A blank query after trimming shows
        // the whole catalog.
        void Populate()
        {
            list.Children.Clear();
            var query = search.Text.Trim();
            var rows = LanguageCatalog.All
                .Where(x => query.Length == 0
                            || x.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                            || x.Code.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (rows.Length == 0)
            {
                var empty = OnboardingParts.Text("No languages match your search.",
                    13, FontWeights.Normal, "HelperTextBrush", live: true);
                empty.Margin = new Thickness(0, 14, 0, 14);
                list.Children.Add(empty);
                return;
            }
            foreach (var (code, name) in rows)
            {
                var check = new OnboardingCheck(name, selected.Contains(code),
                    fontSize: 14, verticalPadding: 9);
                check.Click += (_, _) =>
                {
                    if (check.IsChecked == true)
                    {
                        // The Contains check keeps a code from being added twice.
                        if (!selected.Contains(code)) selected.Add(code);
                    }
                    else selected.Remove(code);
                    Refresh();
                };
                list.Children.Add(check);
            }
        }

        doneButton = HubControls.Button("Done", HubKind.Primary, false, () =>
        {
            // The count check repeats the button's enabled state. The spread copies the list so
            // the caller does not share the working list.
            if (selected.Count > 0) done([.. selected], variant);
        });
        doneButton.IsDefault = true;
        doneButton.HorizontalAlignment = HorizontalAlignment.Right;
        var buttonRow = OnboardingParts.Spread(
            new Border { Child = HubControls.Button("Cancel", HubKind.Secondary, false, cancel),
                HorizontalAlignment = HorizontalAlignment.Left },
            doneButton);

        if (search.TextBox != null) search.TextBox.TextChanged += (_, _) => Populate();

        // Populate comes first so the rows exist, and Refresh follows once doneButton is assigned.
        Populate();
        Refresh();

        // Focus is the field's box when it has one.
        focus = search.TextBox ?? (IInputElement)search;

        // The header and footer are docked before the frame is added last, so with LastChildFill
        // the list takes whatever height remains between them.
        var header = PortalControls.VStack(16, head, search, summary);
        header.Margin = new Thickness(0, 0, 0, 16);
        DockPanel.SetDock(header, Dock.Top);
        var footer = PortalControls.VStack(16, scriptRow, buttonRow);
        footer.Margin = new Thickness(0, 16, 0, 0);
        DockPanel.SetDock(footer, Dock.Bottom);

        var frame = new ListFrame { Child = scroll };

        return new DockPanel
        {
            LastChildFill = true,
            Margin = new Thickness(28),
            Children = { header, footer, frame },
        };
    }

    /// <summary>
    /// Gives the list a capped height: the full frame when the space is
    /// unbounded, otherwise the available height kept between the least and
    /// the frame, so the rows never spread into pages.
    /// </summary>
    private sealed class ListFrame : Decorator
    {
        private const double Frame = 240;
        private const double Least = 70;

        /// <summary>
        /// Unbounded space gets the full 240. Otherwise the height is clamped to the range 70 to
        /// 240: 100 available gives 100, 500 gives 240, and 40 gives 70, which can overflow a very
        /// small container.
        /// </summary>
        private static double FrameHeight(Size available)
        {
            if (double.IsInfinity(available.Height)) return Frame;
            return Math.Max(Least, Math.Min(Frame, available.Height));
        }

        protected override Size MeasureOverride(Size available)
        {
            var height = FrameHeight(available);
            // The child is measured at the capped height, so the ScrollViewer scrolls within it
            // instead of growing to fit every row.
            Child?.Measure(new Size(available.Width, height));
            return new Size(Child?.DesiredSize.Width ?? 0, height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            // The child gets the whole final rectangle, whatever height the parent settled on.
            Child?.Arrange(new Rect(final));
            return final;
        }
    }
}
