/*
 * Maps icon names to codepoints in the Segoe icon fonts and builds WPF elements that draw them at
 * a requested square size. Make looks up the codepoint pair in table and picks the Fluent or MDL2
 * character depending on which font was found when the type was first used. It then scales the
 * glyph by inkScale and, for names with shape or embolden entries, stacks transformed copies
 * inside a fixed-size Border. Has lets callers test a name first, since Make throws for unknown
 * names. Entries in the other three tables only take effect for names that also appear in table.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;

namespace ValriNor.Views;

/// <summary>Named icons drawn from Segoe Fluent Icons, with Segoe MDL2 Assets as the
/// fallback where Fluent is not installed.</summary>
public static class Glyphs
{
    // The pair is (Fluent, MDL2 fallback); the fallback defaults to the Fluent codepoint.
    private static (char Fluent, char MDL2) Icon(int fluent, int mdl2 = 0) => ((char)fluent, (char)(mdl2 == 0 ? fluent : mdl2));

    /// <summary>
    /// The keys are the public icon names accepted by Has and Make. Several names share one
    /// codepoint and differ only in their inkScale, shape or embolden entries, for example pencil,
    /// pencil.tile and pencil.line.
    /// </summary>
    private static readonly Dictionary<string, (char Fluent, char MDL2)> table = new()
    {
        ["waveform.and.mic"] = Icon(0xF12E),
        ["house"] = Icon(0xE80F),
        ["clock"] = Icon(0xE917, 0xE121),
        ["character.book.closed"] = Icon(0xE82D),
        ["person.crop.circle"] = Icon(0xE77B),
        ["questionmark.circle"] = Icon(0xE9CE),
        ["gearshape"] = Icon(0xE713),
        ["magnifyingglass"] = Icon(0xE721),
        ["plus"] = Icon(0xE710),
        ["plus.circle"] = Icon(0xECC8),
        ["pencil"] = Icon(0xE70F),
        ["pencil.tile"] = Icon(0xE70F),
        ["pencil.line"] = Icon(0xE70F),
        ["ellipsis"] = Icon(0xE712),
        ["xmark"] = Icon(0xE711),
        ["checkmark"] = Icon(0xE73E),
        ["checkmark.circle"] = Icon(0xE930),
        ["checkmark.circle.fill"] = Icon(0xEC61),
        ["doc.on.doc"] = Icon(0xE8C8),
        ["square.on.square"] = Icon(0xE8C8),
        ["eye"] = Icon(0xE890),
        ["info.circle"] = Icon(0xE946),
        ["exclamationmark.triangle"] = Icon(0xE7BA),
        ["exclamationmark.circle"] = Icon(0xE783),
        ["arrow.clockwise"] = Icon(0xE72C),
        ["arrow.clockwise.circle"] = Icon(0xE72C),
        ["trash"] = Icon(0xE74D),
        ["mic"] = Icon(0xE720),
        ["mic.fill"] = Icon(0xEC71),
        ["mic.slash"] = Icon(0xEC54),
        ["hand.raised"] = Icon(0xEC54),
        ["keyboard"] = Icon(0xE765),
        ["lock"] = Icon(0xE72E),
        ["bolt"] = Icon(0xE945),
        ["globe"] = Icon(0xE774),
        ["character.bubble"] = Icon(0xF2B7),
        ["translate"] = Icon(0xF2B7),
        ["translate.badge"] = Icon(0xF2B7),
        ["text.bubble"] = Icon(0xE8BD),
        ["slider.horizontal.3"] = Icon(0xE9E9),
        ["play.circle"] = Icon(0xE768),
        ["square.and.arrow.down"] = Icon(0xE8B5),
        ["network"] = Icon(0xE968),
        ["nosign"] = Icon(0xE733, 0xECE4),
        ["waveform"] = Icon(0xF61F),
        ["chevron.down"] = Icon(0xE70D),
        ["chevron.right"] = Icon(0xE76C),
        ["chevron.left"] = Icon(0xE76B),
        ["chevron.up"] = Icon(0xE70E),
        ["arrow.right"] = Icon(0xE72A),
        ["arrow.right.tile"] = Icon(0xE72A),
        ["person.fill"] = Icon(0xEA8C),
        ["textformat"] = Icon(0xE8D2),
        ["stop.fill"] = Icon(0xEE95, 0xE71A),
        ["xmark.bold"] = Icon(0xE711),
        ["sparkles"] = Icon(0xE794, 0xF4A5),
        ["waveform.bars"] = Icon(0xE659, 0xF61F),
        ["checkmark.bold"] = Icon(0xF78C),
        ["mic.fill.bar"] = Icon(0xEC71),
        ["exclamationmark.circle.bar"] = Icon(0xE783),
        ["doc.text"] = Icon(0xF000),
        ["exclamationmark.triangle.fill"] = Icon(0xF736, 0xE7BA),
    };

    // Per-icon size multipliers; names not listed draw at the requested size.
    private static readonly Dictionary<string, double> inkScale = new()
    {
        ["house"] = 1.2,
        ["clock"] = 1.03,
        ["character.book.closed"] = 1.1,
        ["person.crop.circle"] = 1.06,
        ["questionmark.circle"] = 1.06,
        ["gearshape"] = 1.12,
        ["chevron.down"] = 1.13,
        ["chevron.right"] = 1.2,
        ["chevron.left"] = 1.2,
        ["chevron.up"] = 1.2,
        ["keyboard"] = 1.18,
        ["character.bubble"] = 1.04,
        ["translate"] = 1.04,
        ["xmark"] = 1.12,
        ["xmark.bold"] = 1.12,
        ["sparkles"] = 1.0,
        ["waveform.bars"] = 1.30,
        ["checkmark.bold"] = 1.10,
        ["mic.fill.bar"] = 1.08,
        ["exclamationmark.circle.bar"] = 1.06,
        ["doc.text"] = 0.97,
        ["ellipsis"] = 1.18,
        ["info.circle"] = 1.08,
        ["plus"] = 1.10,
        ["magnifyingglass"] = 1.03,
        ["lock"] = 0.88,
        ["bolt"] = 0.92,
        ["arrow.clockwise"] = 0.88,
        ["pencil"] = 0.8,
        ["pencil.tile"] = 0.8,
        ["pencil.line"] = 1.10,
        ["translate.badge"] = 1.04,
        ["slider.horizontal.3"] = 0.96,
        ["arrow.right"] = 0.85,
        ["arrow.right.tile"] = 0.85,
    };

    // Vertical scale and shift applied around the glyph's center.
    private static readonly Dictionary<string, (double SquashY, double ShiftY)> shape = new()
    {
        ["bolt"] = (1.17, -0.600),
        ["arrow.clockwise"] = (1.19, -0.600),
        ["arrow.clockwise.circle"] = (1.19, -0.600),
        ["slider.horizontal.3"] = (0.90, 0.000),
        ["checkmark.bold"] = (1.36, -0.500),
        ["chevron.down"] = (1.11, 0.700),
        ["lock"] = (1.08, 0.000),
        ["pencil.line"] = (0.92, -0.500),
        ["translate.badge"] = (0.79, 0.000),
    };

    // Offset of a second copy of the glyph that thickens its strokes.
    private static readonly Dictionary<string, Vector> embolden = new()
    {
        ["slider.horizontal.3"] = new Vector(0.0, +0.670),
        ["xmark.bold"] = new Vector(0.400, 0.000),
        ["checkmark.bold"] = new Vector(0.350, 0.000),
        ["sparkles"] = new Vector(0.400, 0.000),
        ["waveform.bars"] = new Vector(0.350, 0.000),
        ["pencil.tile"] = new Vector(0.450, 0.000),
        ["arrow.right.tile"] = new Vector(0.300, 0.000),
        ["chevron.down"] = new Vector(0.450, 0.000),
        ["pencil.line"] = new Vector(0.350, 0.000),
    };

    /// <summary>
    /// This is evaluated once, when the type initializes, so a font installed while the app is
    /// running is not picked up until the next start.
    /// </summary>
    private static readonly bool fluentInstalled =
        Fonts.SystemFontFamilies.Any(f => f.Source == "Segoe Fluent Icons");

    /// <summary>
    /// Family and codepoint choice both depend on fluentInstalled, so the MDL2 character is always
    /// drawn with the MDL2 family.
    /// </summary>
    private static readonly FontFamily family =
        new(fluentInstalled ? "Segoe Fluent Icons" : "Segoe MDL2 Assets");

    /// <summary>Whether a glyph with this name exists.</summary>
    public static bool Has(string name) => table.ContainsKey(name);

    /// <summary>Draws a named glyph sized to the requested point box.</summary>
    public static FrameworkElement Make(string name, double size, string? token = null)
    {
        // An unknown name throws instead of returning an empty element, so callers that take names
        // from data should check Has first.
        if (!table.TryGetValue(name, out var pair))
            throw new KeyNotFoundException($"No Windows icon for {name}");
        var (fluent, mdl2) = pair;

        // Names not in inkScale draw at 1.0. Listing sparkles at 1.0 has the same effect as
        // leaving it out.
        var sizeScale = inkScale.TryGetValue(name, out var scale) ? scale : 1.0;

        // With size 16 and house at 1.2, glyphSize is 19.2 and bleed is 1.6. The margin of -1.6 on
        // each side shrinks the 19.2 box back to a 16 layout slot, so the larger ink overflows
        // evenly. A scale below 1 gives a negative bleed and a positive margin instead.
        var glyphSize = size * sizeScale;
        var bleed = (glyphSize - size) / 2;
        // LineHeight equal to the font size under BlockLineHeight keeps the line box the same
        // height as the element, so the glyph sits vertically within its own square.
        var icon = new TextBlock
        {
            Text = (fluentInstalled ? fluent : mdl2).ToString(),
            FontFamily = family,
            FontSize = glyphSize,
            Width = glyphSize,
            Height = glyphSize,
            Margin = new Thickness(-bleed),
            TextAlignment = TextAlignment.Center,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            LineHeight = glyphSize,
            IsHitTestVisible = false,
            Focusable = false,
            TextWrapping = TextWrapping.NoWrap,
        };

        // The icon's properties are rebuilt on a new TextBlock rather than reusing icon, because
        // one WPF element can have only one parent and both layers go into the same Grid. The copy
        // does not take over Tag or RenderTransform; those are set per layer below.
        TextBlock Copy()
        {
            var copy = new TextBlock
            {
                Text = icon.Text,
                FontFamily = icon.FontFamily,
                FontSize = icon.FontSize,
                Width = icon.Width,
                Height = icon.Height,
                Margin = icon.Margin,
                TextAlignment = icon.TextAlignment,
                LineStackingStrategy = icon.LineStackingStrategy,
                LineHeight = icon.LineHeight,
                IsHitTestVisible = false,
                Focusable = false,
                TextWrapping = TextWrapping.NoWrap,
            };
            // Grayscale antialiasing is used instead of ClearType, as on the main icon.
            TextOptions.SetTextRenderingMode(copy, TextRenderingMode.Grayscale);
            // A resource reference, unlike a fixed brush, updates the foreground when the resource
            // behind the key changes. With a null token the foreground is inherited.
            if (token != null) copy.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key(token));
            AutomationProperties.SetName(copy, "");
            return copy;
        }

        TextOptions.SetTextRenderingMode(icon, TextRenderingMode.Grayscale);
        if (token != null) icon.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key(token));
        AutomationProperties.SetName(icon, "");

        var hasShape = shape.TryGetValue(name, out var s);
        var hasEmbolden = embolden.TryGetValue(name, out var em);
        // With no transform entry, the bare TextBlock is returned. Its negative margin already
        // gives it a size-by-size footprint.
        if (!hasShape && !hasEmbolden) return icon;

        var layers = new List<TextBlock> { icon };
        if (hasEmbolden)
        {
            // The fill layer is a second copy drawn slightly offset, which thickens the strokes.
            var fill = Copy();
            // Tag carries the offset so the loop below can tell the fill layer from the original.
            // The original's Tag stays null, so it gets no extra offset.
            fill.Tag = em;
            layers.Add(fill);
        }
        // Every layer gets the same squash and shift, so both copies stay aligned apart from the
        // embolden offset.
        foreach (var layer in layers)
        {
            var t = new TransformGroup();
            if (hasShape)
            {
                // The scale applies around the element's center because of RenderTransformOrigin
                // (0.5, 0.5). The translate is not affected by the origin.
                t.Children.Add(new ScaleTransform(1.0, s.SquashY));
                t.Children.Add(new TranslateTransform(0, s.ShiftY));
            }
            if (layer.Tag is Vector b)
                t.Children.Add(new TranslateTransform(b.X, b.Y));
            layer.RenderTransformOrigin = new Point(0.5, 0.5);
            layer.RenderTransform = t;
        }
        if (hasEmbolden)
        {
            // Both layers shift back by half the offset so the thickened glyph stays centered.
            var by = -em.Y / 2;
            // For xmark.bold (0.4, 0), the fill ends up at +0.4 − 0.2 = +0.2 and the original at
            // −0.2, so the pair straddles the center.
            var bx = -em.X / 2;
            foreach (var layer in layers)
                ((TransformGroup)layer.RenderTransform).Children.Add(new TranslateTransform(bx, by));
        }
        // A Grid puts both layers in the same cell, so they overlap exactly. A shape-only icon
        // keeps its single TextBlock.
        UIElement inner = layers.Count == 1 ? icon : new Grid { Children = { layers[0], layers[1] } };
        // The Border fixes the layout box at exactly size by size, whatever transforms and bleed
        // the inner layers carry.
        var frame = new Border
        {
            Width = size,
            Height = size,
            Margin = new Thickness(0),
            IsHitTestVisible = false,
            Focusable = false,
            Child = inner,
        };
        // Every element built here, the outer Border and each layer, gets an empty automation
        // name.
        AutomationProperties.SetName(frame, "");
        return frame;
    }
}
