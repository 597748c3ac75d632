/*
 * Turns a table of light and dark colours into WPF brushes and sets up text elements to match.
 * Apply picks each token's colour for the mode, flattens translucent ink onto the card colour, and
 * stores a frozen brush under a "Portal."-prefixed key. In high-contrast mode it stores system
 * brushes instead. Text and Block bind their foreground to those keys by resource reference, so a
 * later Apply restyles elements already on screen. The TextBlock path sets the family, rounded
 * size and weight, snaps lines to whole-pixel baselines, and re-checks on each resize whether the
 * block wrapped; the nested classes hold fixed spacing, size, radius and timing constants.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValriNor.Core;

namespace ValriNor.Views;

// The Portal design language: colour tokens, type ramp and layout constants.
public static class Portal
{
    // 28 pt marks the display threshold. Below it a run stays on the ordinary family.
    public const double DisplayMinimumSize = 28;

    /// <summary>
    /// Apply writes every brush under this key, and every lookup and resource reference reads
    /// through it, so all three must agree on the prefix: "ink1" becomes "Portal.ink1".
    /// </summary>
    public static string Key(string token) => $"Portal.{token}";

    /// The token's current brush from the application resources; null before the palette is applied.
    public static Brush? Brush(string token) => Application.Current?.TryFindResource(Key(token)) as Brush;

    /// <summary>
    /// The ordinary family, used by Apply and NaturalLineHeight for every style below
    /// DisplayMinimumSize.
    /// </summary>
    public static FontFamily TextFont => ProductDesign.Font;

    // Composites a translucent colour over another; exact for opaque backdrops.
    public static Color Over(Color top, Color under)
    {
        // The top colour's alpha as a 0–1 weight; the backdrop gets the remainder, and the result
        // is always opaque.
        var alpha = top.A / 255.0;
        // Rounds each channel to the nearest byte, e.g. ink2 in light mode (alpha 189, channel 12)
        // over white gives 12×0.741 + 255×0.259 ≈ 74.9, which becomes 75.
        byte Mix(byte over, byte beneath) =>
            (byte)Math.Round((over * alpha) + (beneath * (1 - alpha)));
        // The backdrop's own alpha is dropped, so a translucent backdrop is treated as if it were
        // opaque.
        return Color.FromRgb(Mix(top.R, under.R), Mix(top.G, under.G), Mix(top.B, under.B));
    }

    /// <summary>
    /// Unpacks a packed 0xAARRGGBB value, so alpha comes from the top byte and blue from the bottom
    /// byte.
    /// </summary>
    public static Color ColorOf(uint argb) => Color.FromArgb(
        (byte)(argb >> 24),
        (byte)(argb >> 16),
        (byte)(argb >> 8),
        (byte)argb);

    // Portal tokens. Light mode uses the first value, dark mode the second.
    public static readonly (string Name, uint Light, uint Dark)[] Tokens =
    {
        ("bg", 0xFFFFFFFFu, 0xFF131416u),
        ("card", 0xFFFFFFFFu, 0xFF202225u),
        ("cardEdge", 0x00FFFFFFu, 0x0DFFFFFFu),
        ("fillThin", 0x11786E60u, 0x0AFFFFFFu),
        ("fillTough", 0x1C786E60u, 0x14FFFFFFu),
        ("hover", 0x14786E60u, 0x0FFFFFFFu),
        ("selected", 0x24786E60u, 0x1AFFFFFFu),
        ("line", 0x29786E60u, 0x14FFFFFFu),
        ("lineStrong", 0x4C786E60u, 0x29FFFFFFu),
        ("dot", 0x38786E60u, 0x1AFFFFFFu),
        ("ink1", 0xFF0C0C0Cu, 0xFFF4F4F3u),
        ("ink2", 0xBD0C0C0Cu, 0xBDF4F4F3u),
        ("ink3", 0x990C0C0Cu, 0x94F4F4F3u),
        ("ink4", 0x5C0C0C0Cu, 0x5CF4F4F3u),
        ("green", 0xFF055D4Fu, 0xFF055D4Fu),
        ("greenHover", 0xFF044137u, 0xFF0A6E5Eu),
        ("greenText", 0xFF055D4Fu, 0xFF68D6B9u),
        ("greenSoft", 0x14055D4Fu, 0x1A00D0AFu),
        ("greenSel", 0x1A055D4Fu, 0x2400D0AFu),
        ("switchOn", 0xFF055D4Fu, 0xFF12866Fu),
        ("switchOff", 0x47786E60u, 0x2EFFFFFFu),
        ("mint", 0xFF00D0AFu, 0xFF00D0AFu),
        ("mintSoft", 0x2400D0AFu, 0x2400D0AFu),
        ("ok", 0xFF0E9475u, 0xFF68D6B9u),
        ("warnDot", 0xFFD08A00u, 0xFFEFC275u),
        ("amber", 0xFF8A5A00u, 0xFFEFC275u),
        ("amberSoft", 0x1FD69614u, 0x1CEFC275u),
        ("flag", 0xFFB3261Eu, 0xFFFF9187u),
        ("flagLine", 0x4CB3261Eu, 0x52FF9187u),
        ("hm0", 0x17786E60u, 0x0FFFFFFFu),
        ("hm1", 0xFFCDEFE7u, 0xFF183B34u),
        ("hm2", 0xFF86D9C6u, 0xFF1D6455u),
        ("hm3", 0xFF2EAE93u, 0xFF2E9F86u),
        ("hm4", 0xFF055D4Fu, 0xFF68D6B9u),
        ("hatch", 0x52786E60u, 0x2EFFFFFFu),
        ("scrim", 0x5718140Eu, 0x8C000000u),
        ("tipBg", 0xFF1E1C19u, 0xFFF4F4F3u),
        ("tipInk", 0xFFF4F4F3u, 0xFF131416u),
        ("focusRing", 0x4C055D4Fu, 0x5768D6B9u),
        ("popRing", 0x1F14100Au, 0x1FFFFFFFu),
        ("popShadow", 0x3D14100Au, 0xA6000000u),
        ("popShadowNear", 0x0F14100Au, 0x00000000u),
        ("highlight", 0x4C00D0AFu, 0x4C00D0AFu),
        ("raisedShadow", 0x1414100Au, 0x1414100Au),
    };

    /// <summary>
    /// Can be called again to switch mode: each token's entry is overwritten, and elements bound by
    /// resource reference pick up the new brush.
    /// </summary>
    public static void Apply(ResourceDictionary resources, bool dark, bool highContrast)
    {
        foreach (var (name, light, night) in Tokens)
        {
            // Only the mode chooses the column; a token whose two values are equal, such as
            // "mint", looks the same in both modes.
            var value = dark ? night : light;
            var candidate = ColorOf(value);
            // Translucent ink is composited once against the card surface (white in light mode).
            if (name.StartsWith("ink", StringComparison.Ordinal) && candidate.A < 255)
            {
                // In light mode -1 cast to uint is 0xFFFFFFFF, opaque white, which matches the
                // card's light value; in dark mode the card's dark entry 0xFF202225 is looked up
                // in the table.
                var card = (uint)(dark ? (int)Tokens.First(t => t.Name == "card").Dark : -1);
                // Ink is flattened to an opaque colour here, so text drawn on surfaces other than
                // the card keeps the colour it would have on the card.
                candidate = Over(candidate, ColorOf(card));
            }
            // In high-contrast mode the table colour is not used: surface tokens map to the window
            // brush, accent and heat-map tokens to the highlight brush, and every other token,
            // including ink, lines and flags, to the window text brush.
            Brush brush = highContrast ? HighContrast(name) : new SolidColorBrush(candidate);
            // A frozen brush is read-only and can be shared by every element and thread that
            // resolves the key.
            if (brush.CanFreeze) brush.Freeze();
            resources[Key(name)] = brush;
        }
    }

    // In high-contrast mode the whole token set collapses into the system colours.
    static Brush HighContrast(string token) => token switch
    {
        "bg" or "card" or "fillThin" or "mintSoft" or "cardEdge" or "fillTough" or "greenSoft" or "amberSoft" or "hover" or "hm0" or "tipInk" or "raisedShadow" or "popShadowNear" => SystemColors.WindowBrush,
        "mint" or "selected" or "switchOn" or "greenSel" or "highlight" or "focusRing" or "green" or "hm1" or "hm2" or "hm3" or "hm4" or "greenHover" => SystemColors.HighlightBrush,
        "tipBg" => SystemColors.WindowTextBrush,
        _ => SystemColors.WindowTextBrush,
    };

    // Tracked single-line text uses TrackedText; everything else is a plain TextBlock.
    public static FrameworkElement Text(string text, TextStyle style, string token = "ink1", bool wrap = false)
    {
        // Tracking is measured in pixels (em × size), so the PageTitle style at -0.026 em × 34
        // gives -0.884 and takes this path, while Body with 0 does not; wrapping text always falls
        // back to a TextBlock.
        if (!wrap && Math.Abs(style.Tracking) >= 0.1)
        {
            var tracked = new TrackedText { Text = text, TextStyle = style };
            // A resource reference rather than a fixed brush, so a later Apply recolours this
            // text.
            tracked.SetResourceReference(TrackedText.ForegroundProperty, Key(token));
            return tracked;
        }
        // Passes wrap explicitly, so a single-line request here gets no wrapping and an ellipsis
        // even though Block defaults to wrapping.
        return Block(text, style, token, wrap);
    }

    public static TextBlock Block(string text, TextStyle style, string token = "ink1", bool wrap = true)
    {
        // Wrapping text gets the orphan guard and no trimming; single-line text is left as given
        // and trimmed with an ellipsis at a character boundary.
        var block = new TextBlock
        {
            Text = wrap ? NoOrphan(text) : text,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        // Must run before the foreground reference and after the text is set; it reads nothing
        // from the text but sets the font that the line snapping measures.
        Apply(block, style);
        block.SetResourceReference(TextBlock.ForegroundProperty, Key(token));
        return block;
    }

    // Binds the last two words with a non-breaking space so a wrapped line never ends on one word.
    public static string NoOrphan(string text)
    {
        // Null and empty come back unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        // Trailing whitespace is ignored, so a space at the very end is never the one joined.
        var end = text.TrimEnd().Length;
        // Finds the last space inside the trimmed length; for "Turn on the app" this is the space
        // before "app".
        var lastSpace = text.LastIndexOf(' ', Math.Max(0, end - 1));
        // Skips text with no inner space or only a leading one, and short two-word text under 16
        // characters such as "Hello world", which is left free to break.
        if (lastSpace <= 0 || (text.IndexOf(' ') == lastSpace && text.Length < 16)) return text;
        // If a line break follows the last space, the last line is already a single word, so the
        // text is left as it is.
        if (text.LastIndexOf('\n', end - 1) > lastSpace) return text;
        return text.Substring(0, lastSpace) + "\u00A0" + text.Substring(lastSpace + 1);
    }

    // Baseline and line pitch for a family at a size, each rounded to whole pixels.
    public static (double, double) MacLine(FontFamily family, double size)
    {
        // FontFamily.Baseline and LineSpacing are fractions of the em, so ascent is the baseline
        // share and descent is the rest of the line.
        var ascent = family.Baseline;
        var descent = family.LineSpacing - family.Baseline;
        // Ascent and descent are rounded separately; for a family with Baseline 0.97 and
        // LineSpacing 1.21 at 14 px this gives a baseline of 14 and a descent of 3, so the pitch
        // is 17.
        var baseline = Math.Round(ascent * size);
        return (baseline, baseline + Math.Round(descent * size));
    }

    public static void Apply(TextBlock block, TextStyle style)
    {
        // Styles at 28 pt or more, here only HomeTitle and PageTitle, switch to the display family
        // and always get SemiBold whatever weight the style names.
        block.FontFamily = style.UsesDisplay ? DisplayFont : TextFont;
        // Sets the rounded size before MacLines runs, because MacLines measures block.FontSize and
        // not the style's size.
        block.FontSize = RenderSize(style.Size);
        block.FontWeight = style.UsesDisplay ? FontWeights.SemiBold : style.Weight;
        // A style always has a line height, so the extra-spacing branch in MacLines is always
        // considered on this path.
        MacLines(block, style.LineHeight);
    }

    // Single lines sit on the rounded pitch; once the block wraps, the extra line height
    // is spread between lines and taken back off the bottom margin.
    public static void MacLines(TextBlock block, double? lineHeight)
    {
        var family = block.FontFamily;
        var size = block.FontSize;
        var (macBase, macLine) = MacLine(family, size);
        // The extra is the design line height minus the font's natural line height rounded up; for
        // Body (20) with a natural 17 that is 3, and a negative gap is clamped to 0.
        var spacing = lineHeight is double height
            ? Math.Max(0, height - Math.Ceiling(family.LineSpacing * size))
            : 0;
        // With BlockLineHeight stacking, WPF places the baseline at this share of the line height,
        // which lift then corrects.
        var ascentShare = family.Baseline / family.LineSpacing;
        var lift = new TranslateTransform();
        var trimmed = 0.0;

        void Pitch(double pitch, bool wrapped)
        {
            block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            if (block.LineHeight != pitch) block.LineHeight = pitch;
            // Moves the text from WPF's fractional baseline to the rounded one, e.g. 14 −
            // 17×0.8017 ≈ 0.37 px downward for the 17 px pitch above.
            lift.Y = macBase - pitch * ascentShare;
            // Installs the lift only when no other transform is set, so a transform assigned by
            // someone else is kept and the baseline is left uncorrected.
            if (block.RenderTransform != lift
                && (block.RenderTransform == null || block.RenderTransform == Transform.Identity))
            {
                block.RenderTransform = lift;
            }
            // Extra spacing is used only once the block has wrapped.
            var extra = wrapped ? spacing : 0;
            if (extra != trimmed)
            {
                var margin = block.Margin;
                // Adds back whatever was trimmed before and subtracts the new amount, so with
                // spacing 3 wrapping takes 3 off the bottom margin and unwrapping restores it;
                // other edits to the margin survive.
                block.Margin = new Thickness(margin.Left, margin.Top, margin.Right, margin.Bottom + trimmed - extra);
                // trimmed belongs to this call and is kept for its handler, so the adjustment
                // never builds up over repeated resizes.
                trimmed = extra;
            }
        }

        Pitch(macLine, false);
        // With no extra spacing the single-line pitch fits every line count, so no resize handler
        // is attached.
        if (spacing <= 0) return;
        // The handler stays attached for the block's lifetime and re-checks the line count on
        // every size change.
        block.SizeChanged += (_, _) =>
        {
            var pitch = block.LineHeight > 0 ? block.LineHeight : macLine;
            // Line count is estimated from the current pitch: 34 px at a pitch of 17 is 2 lines,
            // so the pitch becomes 20, and 40 / 20 still counts as 2, so it stays there.
            if ((int)Math.Round(block.ActualHeight / pitch) > 1)
            {
                Pitch(macLine + spacing, true);
                return;
            }
            Pitch(macLine, false);
        };
    }

    // Half-pixel sizes are rounded up.
    public static double RenderSize(double size) =>
        Math.Abs(size - Math.Floor(size) - 0.5) < 0.001 ? Math.Ceiling(size) : size;

    /// <summary>
    /// Uses the same rounded-up natural height that MacLines subtracts from a style's line height,
    /// but with the style's size before RenderSize rounding.
    /// </summary>
    public static double NaturalLineHeight(TextStyle style) =>
        Math.Ceiling((style.UsesDisplay ? DisplayFont : TextFont).LineSpacing * style.Size);

    /// <summary>
    /// Loaded from the fonts folder packed into the application assembly, and used for every style
    /// at or above DisplayMinimumSize.
    /// </summary>
    public static readonly FontFamily DisplayFont = new(
        new Uri("pack://application:,,,/ValriNor;component/Assets/Fonts/"),
        "./#Inter Display");

    public sealed record TextStyle(double Size, double LineHeight, FontWeight Weight, double TrackingEm)
    {
        /// <summary>
        /// Shorthand for untracked text at normal weight.
        /// </summary>
        public TextStyle(double size, double lineHeight) : this(size, lineHeight, FontWeights.Normal, 0) { }
        public TextStyle(double size, double lineHeight, FontWeight weight) : this(size, lineHeight, weight, 0) { }
        /// <summary>
        /// Compares the unrounded size, so 27.5 stays on the ordinary family even though it renders
        /// at 28.
        /// </summary>
        public bool UsesDisplay => Size >= DisplayMinimumSize;
        /// <summary>
        /// Converts em to pixels, e.g. HomeTitle at -0.032 em × 44 gives -1.408.
        /// </summary>
        public double Tracking => TrackingEm * Size;

        /// The token's brush as the owner's resources resolve it.
        public Brush? Brush(string token, FrameworkElement owner) => owner.TryFindResource(Key(token)) as Brush;
    }

    // The type ramp: size, line height, weight and tracking in em.
    public static readonly TextStyle HomeTitle = new(44, 52, FontWeights.SemiBold, -0.032);
    public static readonly TextStyle PageTitle = new(34, 40, FontWeights.SemiBold, -0.026);
    public static readonly TextStyle SectionTitle = new(22, 28, FontWeights.SemiBold, -0.016);
    /// <summary>
    /// Line height equals size, so whenever the family's LineSpacing exceeds 1 the extra spacing
    /// clamps to 0 and no resize handler is attached; KeyCap behaves the same way.
    /// </summary>
    public static readonly TextStyle BigKeyCap = new(23, 23, FontWeights.SemiBold, -0.010);
    public static readonly TextStyle InsightsHeading = new(20, 24, FontWeights.SemiBold, -0.012);
    public static readonly TextStyle StatValue = new(26, 30, FontWeights.SemiBold, -0.022);
    public static readonly TextStyle MiniValue = new(24, 28, FontWeights.SemiBold, -0.022);
    public static readonly TextStyle LearnValue = new(22, 26, FontWeights.SemiBold, -0.022);
    public static readonly TextStyle SectionHead = new(16, 20, FontWeights.SemiBold, -0.010);
    public static readonly TextStyle SheetTitle = new(17, 22, FontWeights.SemiBold, -0.010);
    /// <summary>
    /// Has the same values as SheetTitle, so the two records compare equal.
    /// </summary>
    public static readonly TextStyle EmptyTitle = new(17, 22, FontWeights.SemiBold, -0.010);
    public static readonly TextStyle Brand = new(15, 20, FontWeights.SemiBold, -0.012);
    public static readonly TextStyle Lead = new(15, 20, FontWeights.Normal, 0);
    public static readonly TextStyle Body = new(14, 20, FontWeights.Normal, 0);
    public static readonly TextStyle Chip = new(14, 20, FontWeights.Normal, 0);
    public static readonly TextStyle RowText = new(14, 21, FontWeights.Normal, 0);
    public static readonly TextStyle RowTitle = new(14, 21, FontWeights.Medium, 0);
    public static readonly TextStyle SettingTitle = new(14, 20, FontWeights.Medium, 0);
    public static readonly TextStyle NavLabel = new(14, 20, FontWeights.Medium, 0);
    public static readonly TextStyle BannerTitle = new(14, 19, FontWeights.SemiBold, 0);
    /// <summary>
    /// RenderSize draws this 13.5 size at 14, and Pill, PillSmall, Link, QuietLink and KeyCap are
    /// rounded up the same way.
    /// </summary>
    public static readonly TextStyle Control = new(13.5, 18, FontWeights.Normal, 0);
    public static readonly TextStyle Pill = new(13.5, 18, FontWeights.Medium, 0);
    public static readonly TextStyle PillSmall = new(12.5, 16, FontWeights.Medium, 0);
    public static readonly TextStyle Link = new(13.5, 18, FontWeights.Medium, 0);
    public static readonly TextStyle QuietLink = new(12.5, 16, FontWeights.Normal, 0);
    public static readonly TextStyle Secondary = new(13, 18, FontWeights.Normal, 0);
    public static readonly TextStyle Banner = new(13, 19, FontWeights.Normal, 0);
    public static readonly TextStyle Caption = new(12, 16, FontWeights.Normal, 0);
    public static readonly TextStyle KeyCap = new(12.5, 12.5, FontWeights.SemiBold, 0);
    public static readonly TextStyle Micro = new(11, 14, FontWeights.Normal, 0);
    public static readonly TextStyle HeatmapLabel = new(10, 14, FontWeights.Normal, 0);

    /// <summary>
    /// Spacing between repeated items in the named layouts.
    /// </summary>
    public static class Gap
    {
        public const double RailNav = 2;
        public const double HomeColumns = 24;
        public const double SideCards = 16;
        public const double StatGrid = 12;
        public const double Insights = 12;
        public const double WordGridRow = 10;
        public const double WordGridColumn = 8;
        public const double Banners = 8;
    }

    public static class Metrics
    {
        // Utility buttons and inputs.
        public const double PillHeight = 32;
        public const double PillSmallHeight = 26;
        public const double PillPadding = 14;
        public const double PillSmallPadding = 11;
        /// <summary>
        /// Repeats the Pill style's size as a separate constant, so changing one does not change
        /// the other; KeyCapFont and BigKeyCapFont repeat their styles in the same way.
        /// </summary>
        public const double PillFont = 13.5;
        public const double PillSmallFont = 12.5;
        public const double PillIcon = 15;
        public const double PillGap = 6;
        public const double DisabledOpacity = 0.42;

        public const double IconButton = 30;
        public const double IconButtonGlyph = 16;
        public const double IconButtonSmall = 26;
        public const double IconButtonSmallGlyph = 15;
        public const double BadgeDot = 6;
        public const double BadgeInset = 5;

        public const double SegmentHeight = 30;
        public const double SegmentSmallHeight = 26;
        public const double SegmentPadding = 12;
        public const double SegmentSmallPadding = 11;
        public const double SegmentFont = 13.5;
        public const double SegmentSmallFont = 13;
        public const double SegmentTrackPadding = 4;
        public const double SegmentGap = 4;
        public const double SegmentIcon = 14;
        public const double SegmentCountFont = 12;

        public const double SearchCollapsed = 32;
        public const double SearchExpanded = 210;
        public const double SearchGlyph = 15;
        public const double SearchFont = 13.5;
        public const double SearchLeadingInset = 32;
        /// <summary>
        /// Equals the clear button (20) plus its inset (5) on each side.
        /// </summary>
        public const double SearchTrailingInset = 30;
        public const double SearchClear = 20;
        public const double SearchClearInset = 5;
        public const double SearchClearGlyph = 12;

        /// <summary>
        /// Knob 15 plus an inset of 2 on each side gives the height of 19.
        /// </summary>
        public const double SwitchWidth = 32;
        public const double SwitchHeight = 19;
        public const double SwitchKnob = 15;
        public const double SwitchInset = 2;
        /// <summary>
        /// Distance the knob can move: 32 − 15 − 2×2 = 13.
        /// </summary>
        public const double SwitchTravel = 13;

        public const double KeyCapHeight = 24;
        public const double KeyCapMinWidth = 24;
        public const double KeyCapPadding = 7;
        public const double KeyCapFont = 12.5;
        public const double KeyCapGap = 5;
        public const double KeyCapCaptionFont = 11;
        public const double BigKeyCapHeight = 44;
        public const double BigKeyCapMinWidth = 56;
        public const double BigKeyCapPadding = 13;
        public const double BigKeyCapFont = 23;
        public const double BigKeyCapEdge = 2;

        public const double FieldHeight = 34;
        public const double FieldPadding = 11;
        public const double FieldFont = 14;
        public const double SelectHeight = 32;
        public const double SelectMinWidth = 210;
        public const double SelectNarrowMinWidth = 150;
        public const double SelectLeadingPadding = 11;
        public const double SelectTrailingPadding = 32;
        public const double SelectChevron = 14;
        public const double SelectChevronInset = 10;

        public const double ChipMinHeight = 42;
        public const double ChipPadding = 8;
        public const double ChipGap = 9;
        public const double ChipIconTile = 24;
        public const double ChipActionsReserve = 56;

        public const double DialogWidth = 940;
        public const double DialogHeight = 652;
        public const double DialogHorizontalMargin = 80;
        public const double DialogVerticalMargin = 64;
        public const double DialogNavWidth = 200;

        public const double SheetWidth = 440;
        public const double SheetPadding = 20;
        public const double SheetMargin = 48;

        /// <summary>
        /// The panel width (208) plus its inset (8).
        /// </summary>
        public const double RailColumn = 216;
        public const double RailPanel = 208;
        public const double RailInset = 8;
        public const double RailTopPadding = 44;
        public const double RailSidePadding = 10;
        public const double NavItemHeight = 36;
        public const double NavItemPadding = 10;
        public const double NavItemGap = 10;
        public const double NavGlyph = 17;

        public const double PageMaxWidth = 1080;
        public const double PageSidePadding = 28;
        public const double PageBottomPadding = 48;
        public const double PageTopOffset = 4;
        public const double TitleRowMinHeight = 44;
        public const double TitleRowBottom = 18;
        public const double TitleRowGap = 16;

        public const double RowControlGap = 24;
        public const double RowVerticalPadding = 12;
        public const double RowHelpMaxWidth = 470;
        public const double RowStackedGap = 10;

        public const double GroupTopSpacing = 30;
        public const double GroupHeaderBottom = 10;
        public const double GroupHeaderGlyph = 16;

        public const double BannerIconTile = 30;
        public const double ToastBottom = 20;
        public const double ToastVerticalPadding = 9;
        public const double ToastHorizontalPadding = 14;
        public const double ToastMaxWidth = 520;

        public const double EmptyVerticalPadding = 72;
        public const double EmptyHorizontalPadding = 16;

        public const double DotGridSpacing = 8;
        public const double DotGridDot = 2;
        public const double FocusRingWidth = 3;
    }

    /// <summary>
    /// Corner radii per surface; entries that share a value are separate constants, so changing
    /// Card does not move Dialog or Sheet.
    /// </summary>
    public static class Radius
    {
        public const double Rail = 18;
        public const double Insights = 20;
        public const double Card = 14;
        public const double Dialog = 14;
        public const double Sheet = 14;
        public const double StatusCard = 14;
        public const double Banner = 14;
        public const double SideCard = 16;
        public const double Panel = 16;
        public const double HistoryBlock = 12;
        public const double PrivacyCard = 12;
        public const double Toast = 12;
        public const double Chip = 10;
        public const double Notice = 10;
        public const double ExampleBox = 10;
        public const double Nav = 9;
        public const double BannerIconTile = 9;
        public const double Field = 8;
        public const double PillSelect = 8;
        public const double IconButton = 8;
        public const double IconButtonSmall = 7;
        public const double ChipIconTile = 7;
        public const double KeyCap = 6;
        public const double BigKeyCap = 11;
    }

    public static class Timing
    {
        public const double Hover = 0.15;
        public const double Search = 0.2;
        public const double Page = 0.2;
        public const double PageRise = 4;
        public const double Dialog = 0.18;
        public const double HeatmapColumn = 0.012;
        public const double Counter = 0.3;
        public const double SwitchTravel = 0.25;
        public const double ReduceMotion = 0.15;
        public const double Toast = 1.8;
        public const double ToastWithAction = 5.0;
        public const double CopiedFeedback = 1.4;
        public const double ChipFlash = 1.6;
        public const double StatusPulse = 1.4;
    }
}
