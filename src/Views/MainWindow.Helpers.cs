/*
 * Static helpers and small private types used to build the main window's UI and settings.
 * AddShortcut adds one labelled key-cap row to a shortcut section and gives it a spoken name. The
 * other helpers turn stored values into display text: sound file paths, model names, the end of a
 * key, and sensitivity levels. Draft records a field's starting value so later edits can be
 * detected. OptionLabel converts enum values to labels for one-way bindings, and the records carry
 * dictionary, sheet, recording and banner data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ValriNor.Core;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using WinFormsApplication = System.Windows.Forms.Application;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextBox = System.Windows.Controls.TextBox;

namespace ValriNor.Views;

public sealed partial class MainWindow : Window
{
    private static void AddShortcut(
        string label,
        IEnumerable<string> keys,
        string? caption,
        ref MainWindow.ShortcutList section)
    {
        // The keys are read into an array once because they are used twice, for the key caps and
        // for the spoken name; a lazy sequence would otherwise run twice.
        string[] list = Enumerable.ToArray(keys);
        System.Windows.Controls.TextBlock textBlock = PortalControls.Text(label, PortalControls.Style(12.0, FontWeights.Normal), "ink2", true);
        // A render transform moves the text up slightly without changing layout, so the row keeps
        // its measured size.
        textBlock.RenderTransform = new TranslateTransform(0.0, -0.8);
        System.Windows.Controls.StackPanel stackPanel = PortalControls.VStack(6.0, textBlock, PortalControls.KeyCaps(list, null, caption));
        stackPanel.Margin = new Thickness(8.0, 7.0, 8.0, 9.0);
        // The spoken name joins the keys with " + " and adds the caption after a comma only when
        // one is given. For example, "Paste" with keys Ctrl and V and no caption gives "Paste:
        // Ctrl + V".
        section.stack.Children.Add(new HomeA11y(stackPanel, label + ": " + string.Join(" + ", list) + ((caption != null) ? (", " + caption) : ""), null, AutomationControlType.Text, true));
    }

    internal static string SoundPath(string kind)
    {
        // The result is built from the app folder, so kind "start" gives
        // <base>/Sounds/minimal-start.wav. The file is not checked to exist.
        return Path.Combine(AppContext.BaseDirectory, "Sounds", "minimal-" + kind + ".wav");
    }

    /// <summary>
    /// Unknown ids are returned unchanged, so new models still show their raw id.
    /// </summary>
    internal static string ModelLabel(string id)
    {
        string result;
        switch (id)
        {
            case "claude-sonnet-5":
                result = "Claude Sonnet 5";
                break;
            case "gpt-6-luna":
                result = "GPT-6 Luna";
                break;
            default:
                result = id;
                break;
        }
        return result;
    }

    internal static string KeyTail(string key)
    {
        // Keeps only the last four characters, so "sk-abcdef" gives "cdef". Keys of four or fewer
        // characters are returned whole.
        return key.Length > 4 ? key.Substring(key.Length - 4) : key;
    }

    internal static string SensitivityLabel(double threshold)
    {
        // Both bounds are inclusive: 0.22 is Strict, 0.5 is Loose, and 0.3 falls between them as
        // Normal.
        return threshold <= 0.22 ? "Strict" : ((threshold >= 0.5) ? "Loose" : "Normal");
    }

    private sealed class Draft
    {
        public readonly Func<string> Read;
        public string Saved;
        public bool Credential;
        public Draft(Func<string> read, bool credential = false)
        {
            Read = read;
            // The read delegate runs here, so its source must already hold the starting value when
            // the Draft is made.
            Saved = read();
            Credential = credential;
        }

        /// <summary>The value as it would be saved: the text without surrounding spaces.</summary>
        public string Resolved(string? provider = null) => Read().Trim();

        /// <summary>
        /// The comparison uses the raw text, not the trimmed text, so adding only a trailing space
        /// marks the field dirty. The result stays true until Saved is reassigned.
        /// </summary>
        public bool IsDirty() => Read() != Saved;
    }

    private sealed class OptionLabel : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type target, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is RecognitionEngine)
            {
                switch ((RecognitionEngine)value)
                {
                    case RecognitionEngine.OpenAIPost:
                        return "OpenAI · after recording";
                    case RecognitionEngine.OpenAILive:
                        return "OpenAI · live";
                    case RecognitionEngine.AssemblyAI:
                        return "AssemblyAI · live";
                }
            }
            else if (value is RewriteMode)
            {
                switch ((RewriteMode)value)
                {
                    case RewriteMode.Full:
                        return "Full rewrite";
                    case RewriteMode.Light:
                        return "Light rewrite";
                    case RewriteMode.None:
                        return "No rewrite";
                    case RewriteMode.Local:
                        return "Basic cleanup (local)";
                }
            }
            // Enum values without a case, and any other type, fall back to ToString.
            return value.ToString() ?? "";
        }

        public object ConvertBack(object value, Type target, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returning DoNothing means the binding never writes a value back to its source.
            return System.Windows.Data.Binding.DoNothing;
        }
    }

    private sealed record DictionaryEntry(bool IsRule, string Text, string Spoken)
    {
        public string Id
        {
            get
            {
                // The prefix keeps rules, keyed by their spoken form, apart from plain words,
                // keyed by their text. For example, a rule spoken "Gee Pee Tee" gets the id "r:gee
                // pee tee". Only the ends of the whole string are trimmed.
                return (IsRule ? ("r:" + Spoken) : ("w:" + Text)).Trim().ToLowerInvariant();
            }
        }

        public string Display
        {
            get
            {
                string result;
                if (IsRule)
                {
                    result = Spoken + " → " + Text;
                }
                else
                {
                    result = Text;
                }
                return result;
            }
        }
    }

    private sealed record WordSheetEval(
        Func<ValueTuple<List<string>, List<Replacement>, string, string>?> Apply,
        string Message,
        bool OnSpoken,
        string[] Preview,
        string Button);

    private sealed record RecordingChoice(
        string Path,
        string Title,
        bool Readable,
        RecordingManifest Manifest);

    /// <summary>
    /// Record equality compares Lines by array reference, so two banners whose lines are equal but
    /// held in separate arrays are not equal.
    /// </summary>
    private sealed record HomeBanner(
        string Id,
        string Glyph,
        string Title,
        string[] Lines,
        string Action,
        bool Primary,
        System.Action Run);
}
