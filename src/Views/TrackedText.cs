/*
 * Draws one line of text character by character so that a tracking amount can be added between
 * characters and digits can take equal-width tabular figures. MeasureOverride computes each
 * character's x offset and, for tabular digits, a centring nudge, and caches them with the line
 * height and baseline. OnRender reads those caches, so rendering depends on a prior measure.
 * Digits are drawn as glyph runs from a fixed glyph index range when the font has it, otherwise as
 * formatted text. An automation peer reports the text to accessibility clients.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Documents;
using System.Windows.Media;

namespace ValriNor.Views;

/// <summary>Single-line text with per-character tracking and optional tabular figures.</summary>
public sealed class TrackedText : FrameworkElement
{
    /// <summary>
    /// Shares TextElement.Foreground so the brush inherits from ancestors; a change only re-renders
    /// because the brush does not affect metrics.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(
            typeof(TrackedText),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    private string text = "";
    public string Text
    {
        get => text;
        // Null becomes empty so that measure and render can index the string without checks.
        set { text = value ?? ""; InvalidateMeasure(); InvalidateVisual(); }
    }

    private Portal.TextStyle style = Portal.Body;
    public Portal.TextStyle TextStyle
    {
        get => style;
        set { style = value; InvalidateMeasure(); InvalidateVisual(); }
    }

    /// <summary>Optional digit metric override. Null follows the style token (stats and mini values are
    /// tabular).</summary>
    private bool? tabularDigits;
    public bool? TabularDigits
    {
        get => tabularDigits;
        set { tabularDigits = value; InvalidateMeasure(); InvalidateVisual(); }
    }

    /// <summary>
    /// An explicit TabularDigits wins; otherwise only the StatValue and MiniValue styles are
    /// tabular.
    /// </summary>
    private bool Tabular => tabularDigits ?? (style == Portal.StatValue || style == Portal.MiniValue);

    /// <summary>Glyph index of the zero in the font's tabular figure set.</summary>
    private const ushort TabularZero = 1359;

    private FormattedText Format(string value)
    {
        // Display styles always use SemiBold, and other styles use their own weight; Glyphs builds
        // the same typeface so both drawing paths match.
        var typeface = new Typeface(style.UsesDisplay ? Portal.DisplayFont : Portal.TextFont, FontStyles.Normal, style.UsesDisplay ? FontWeights.SemiBold : style.Weight, FontStretches.Normal);
        return new FormattedText(value, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            typeface, Portal.RenderSize(style.Size), Foreground,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    /// <summary>Glyph typeface of the current style; null when it is missing or lacks the tabular figure set.</summary>
    private GlyphTypeface? Glyphs()
    {
        var typeface = new Typeface(style.UsesDisplay ? Portal.DisplayFont : Portal.TextFont, FontStyles.Normal, style.UsesDisplay ? FontWeights.SemiBold : style.Weight, FontStretches.Normal);
        // Requires glyphs for all ten figures, TabularZero through TabularZero + 9, to exist.
        return typeface.TryGetGlyphTypeface(out var gt) && gt.GlyphCount > TabularZero + 9 ? gt : null;
    }

    private double[] offsets = [];
    private double[] nudges = []; // tabular digit re-centring, px
    private double width;
    private double height;
    private double baseline;

    protected override Size MeasureOverride(Size available)
    {
        // Arrays are rebuilt to the current text length on every measure, and OnRender indexes
        // them by character.
        offsets = new double[text.Length];
        nudges = new double[text.Length];

        double pen = 0;
        double fontSize = Portal.RenderSize(style.Size);
        var (baseline, lineHeight) = Portal.MacLine(
            style.UsesDisplay ? Portal.DisplayFont : Portal.TextFont, fontSize);
        // Line height and baseline come from Portal.MacLine for the font and size, not from
        // FormattedText, and are cached for OnRender.
        height = lineHeight; this.baseline = baseline;

        bool tabular = Tabular;
        var figures = tabular ? Glyphs() : null;
        double advance = 0;
        // The shared digit advance is the widest of the ten digits, taken from glyph widths scaled
        // by font size when available and from formatted text otherwise.
        if (tabular)
            for (char d = '0'; d <= '9'; d++)
                advance = Math.Max(advance, figures is { } gt ? gt.AdvanceWidths[(ushort)(TabularZero + d - '0')] * fontSize
                    : Format(d.ToString()).WidthIncludingTrailingWhitespace);

        for (int i = 0; i < text.Length; i++)
        {
            offsets[i] = pen;
            // Digit widths come from the tabular glyphs only when the font has them; when tabular
            // is on but the glyph set is absent, digits still get the common advance, built from
            // formatted widths.
            double intrinsic = char.IsAsciiDigit(text[i]) && figures is { } glyphs
                ? glyphs.AdvanceWidths[(ushort)(TabularZero + text[i] - '0')] * fontSize
                : Format(text[i].ToString()).WidthIncludingTrailingWhitespace;
            double width = intrinsic;
            if (tabular && char.IsAsciiDigit(text[i]))
            {
                width = advance;
                // The nudge centres a narrower digit in its cell: with advance 10 and intrinsic
                // width 8 it shifts right by 1.
                nudges[i] = (advance - intrinsic) / 2;
            }
            else if (i + 1 < text.Length && !(tabular && char.IsAsciiDigit(text[i + 1])))
            {
                // A non-digit's width is the pair's width minus the next character's, which folds
                // kerning between the two into the first advance; this is skipped when the next
                // character is a tabular digit, whose cell is fixed.
                width = Format(text.Substring(i, 2)).WidthIncludingTrailingWhitespace
                      - Format(text[i + 1].ToString()).WidthIncludingTrailingWhitespace;
            }
            // Tracking follows every character except the last, so no trailing gap widens the box.
            pen += width + (i + 1 < text.Length ? style.Tracking : 0);
        }
        this.width = Math.Max(0, pen);
        // Desired width is clipped to the available width, and height is always the line height.
        return new(Math.Min(this.width, available.Width), height);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Centres the measured line box vertically within the actual height.
        double top = (ActualHeight - height) / 2;
        double fontSize = Portal.RenderSize(style.Size);
        var figures = Tabular ? Glyphs() : null;
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (int i = 0; i < text.Length; i++)
        {
            // Whitespace is not drawn; its advance is already counted in the offsets.
            if (char.IsWhiteSpace(text[i])) continue;
            // Adds the centring nudge, which is zero for everything but tabular digits.
            double x = offsets[i] + (i < nudges.Length ? nudges[i] : 0);
            if (figures is { } gt && char.IsAsciiDigit(text[i]))
            {
                ushort index = (ushort)(TabularZero + text[i] - '0');
                var glyphRun = new GlyphRun(gt, 0, false, fontSize, (float)dpi,
                    [index], new Point(x, top + baseline), [gt.AdvanceWidths[index] * fontSize], null, null, null, null, null, null);
                dc.DrawGlyphRun(Foreground, glyphRun);
            }
            else
            {
                var formatted = Format(text[i].ToString());
                // DrawText places text by its top-left corner, so the text's own baseline is
                // subtracted to land it on the line baseline.
                dc.DrawText(formatted, new Point(x, top + baseline - formatted.Baseline));
            }
        }
    }

    /// <summary>Baseline offset from the top of the measured line box.</summary>
    public double BaselineOffset => baseline;

    // Exposes Text to accessibility clients as a TextBlock.
    protected override AutomationPeer OnCreateAutomationPeer() => new TrackedTextPeer(this);
    private sealed class TrackedTextPeer(TrackedText owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override string? GetNameCore() => ((TrackedText)Owner).Text;
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        protected override string GetClassNameCore() => "TextBlock";
    }
}
