using System.Windows.Media;
using ValriNor.Views;

namespace ValriNor.Core;

/// <summary>
/// The visual half of the design data: the text family, named metrics and the hub's colour tokens.
/// Colours the Portal palette already holds are read from <see cref="Portal.Tokens"/>; the rest
/// are listed here as light and dark 0xAARRGGBB values.
/// </summary>
public static partial class ProductDesign
{
    /// The ordinary text family. Sizes of 28 and above use Portal.DisplayFont instead.
    public static FontFamily Font => UiFonts.Text;

    // Held apart so that ProductDesign's own initializer never loads WPF: Core reads the copy and
    // defaults where WPF is absent.
    static class UiFonts
    {
        public static readonly FontFamily Text = new("Segoe UI Variable Text, Segoe UI");
    }

    static readonly Dictionary<string, double> Metrics = new(StringComparer.Ordinal)
    {
        ["bodySize"] = 14,
        ["radius"] = 8,
        ["cardPadding"] = 16,
        ["cardRadius"] = 14,
        ["pageGap"] = 16,
        ["settingVertical"] = 12,
        ["settingControlGap"] = 24,
        ["homeTwoColumnWidth"] = 760,
        ["homeColumnSpacing"] = 24,
        ["overlayPreviewMaximum"] = 220,
        ["overlayBarCount"] = 9,
        ["overlayBarWidth"] = 180,
        ["overlayHandleWidth"] = 40,
        ["overlayHandleHeight"] = 10,
    };

    // Hub tokens that have no Portal counterpart, or a different name there.
    static readonly Dictionary<string, (uint Light, uint Dark)> Colours = new(StringComparer.Ordinal)
    {
        ["cream"] = (0xFFFAF9F6u, 0xFF131416u),
        ["rail"] = (0xFFF3F1ECu, 0xFF1A1B1Eu),
        ["overlayCard"] = (0xFF262626u, 0xFF262626u),
        ["overlayBlack"] = (0xFF000000u, 0xFF000000u),
    };

    // Hub names for colours the Portal palette already holds.
    static readonly Dictionary<string, string> PortalNames = new(StringComparer.Ordinal)
    {
        ["ink"] = "ink1",
        ["body"] = "ink2",
        ["helper"] = "ink3",
        ["eyebrow"] = "ink3",
        ["line2"] = "lineStrong",
        ["field"] = "lineStrong",
        ["buttonGreen"] = "green",
        ["selection"] = "selected",
    };

    public static double Metric(string key) => Metrics[key];

    /// A new brush of the token's colour in the given scheme; an unknown token throws.
    public static SolidColorBrush Brush(string token, bool dark)
    {
        uint value;
        if (Colours.TryGetValue(token, out var pair)) value = dark ? pair.Dark : pair.Light;
        else
        {
            var name = PortalNames.TryGetValue(token, out var portal) ? portal : token;
            var entry = Portal.Tokens.First(t => t.Name == name);
            value = dark ? entry.Dark : entry.Light;
        }
        var brush = new SolidColorBrush(Portal.ColorOf(value));
        brush.Freeze();
        return brush;
    }
}
