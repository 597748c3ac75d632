using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ValriNor.Core;
using ValriNor.Platform;

namespace ValriNor.Views;

/// <summary>The settings form: opening and closing it, its sections and sheets, and applying a change.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Opens the settings form on a section (the last one shown, else the first), and moves focus to
    /// one of its quick settings when named. False when the reader kept the page's unsaved changes.
    /// </summary>
    public bool OpenSettings(string? section = null, string? focus = null)
    {
        section = section is not null && settingsSections.ContainsKey(section)
            ? section : settingsSection ?? SettingsSectionNames[0];
        if (!settingsOpen)
        {
            // The form covers the page; the page's unsaved edits would be left behind unseen.
            if (PageHasChanges)
            {
                if (!uiActions.Confirm("Discard the unsaved changes on this page?", "Unsaved changes")) return false;
                drafts.Clear();
                pageStale = true;
            }
            focusBeforeSettings = Keyboard.FocusedElement;
            settingsOpen = true;
            pageHost.Visibility = Visibility.Collapsed;
            settingsHost.Visibility = Visibility.Visible;
            SyncSettings();
        }
        ShowSettingsSection(section);
        SyncPageChoice();
        SyncNavigation();
        RefreshStatus();
        if (focus is not null && quickSettings.TryGetValue(focus, out var target))
        {
            // Focus waits for the section's layout, so the control can scroll into view.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                target.BringIntoView();
                target.Focus();
            }), DispatcherPriority.Loaded);
        }
        return true;
    }

    /// <summary>
    /// Closes the form, asking first when a field holds unsaved text. False when the reader keeps it
    /// open.
    /// </summary>
    public bool CloseSettings()
    {
        if (!settingsOpen) return true;
        var discard = SettingsHaveChanges;
        if (discard && !uiActions.Confirm("Discard your unsaved settings changes?", "Unsaved changes")) return false;
        foreach (var close in settingsSheets.ToList()) close();
        settingsDialogClose?.Invoke();
        StopMicTest();
        settingsOpen = false;
        settingsHost.Visibility = Visibility.Collapsed;
        pageHost.Visibility = Visibility.Visible;
        // Discarded text lives only in the fields, so the sections are built afresh from the
        // saved settings.
        if (discard) RebuildSettingsSections();
        if (pageStale)
        {
            pageStale = false;
            ShowPage(current ?? "Home", refresh: true);
        }
        SyncPageChoice();
        SyncNavigation();
        RefreshStatus();
        focusBeforeSettings?.Focus();
        focusBeforeSettings = null;
        return true;
    }

    private void RebuildSettingsSections()
    {
        settingsContent.Children.Clear();
        settingsSections.Clear();
        quickSettings.Clear();
        settingsSync.Clear();
        settingsDrafts.Clear();
        settingsAddressDrafts.Clear();
        BuildSettingsSections();
        if (settingsSection is not null) ShowSettingsSection(settingsSection);
    }

    /// <summary>A section of the form: its heading and lead, then the groups the builder adds.</summary>
    private StackPanel SettingsPage(string name, string? lead = null)
    {
        var section = new StackPanel { Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(section, name);
        section.Children.Add(PortalControls.SectionHeader(name, lead));
        settingsSections[name] = section;
        settingsContent.Children.Add(section);
        return section;
    }

    /// <summary>The lead line under a section's heading, when the section was made with one.</summary>
    private static TextBlock? SectionLead(StackPanel section) =>
        section.Children.Count > 0 && section.Children[0] is Panel header && header.Children.Count > 1
            ? header.Children[1] as TextBlock : null;

    private void ShowSettingsSection(string name)
    {
        if (!settingsSections.ContainsKey(name)) name = SettingsSectionNames[0];
        settingsSection = name;
        foreach (var (key, section) in settingsSections)
            section.Visibility = key == name ? Visibility.Visible : Visibility.Collapsed;
        selectingSection = true;
        try
        {
            settingsNav.SelectedIndex = Array.IndexOf(SettingsSectionNames, name);
            settingsSectionPicker.SelectedValue = name;
        }
        finally { selectingSection = false; }
        settingsScroller.ScrollToTop();
    }

    /// <summary>Shows a sheet over the form; returns the action that closes it.</summary>
    private Action PresentSettingsSheet(FrameworkElement sheet, IInputElement? focus)
    {
        Action? close = null;
        close = settingsOverlay.PresentSheet(sheet, () => true, () =>
        {
            settingsSheets.Remove(close!);
            if (settingsDialogClose == close) settingsDialogClose = null;
            SyncSettings();
        }, true, focus);
        settingsSheets.Add(close);
        settingsDialogClose = close;
        return close;
    }

    /// <summary>
    /// Applies one change to a copy of the settings and saves it through the controller. A refused
    /// change is reported to <paramref name="failed"/>, or as a notice, and the form shows the saved
    /// values again.
    /// </summary>
    private bool ApplySetting(Action<Settings> change, Action<string>? failed = null)
    {
        var updated = controller.Settings.Snapshot();
        change(updated);
        try
        {
            controller.UpdateSettings(updated);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            var message = SettingsError(ex);
            if (failed is not null) failed(message);
            else ShowToast(message);
            SyncSettings();
            return false;
        }
        pageStale = true;
        SyncSettings();
        RefreshStatus();
        return true;
    }

    /// <summary>Writes the saved settings back into every control of the form.</summary>
    private void SyncSettings()
    {
        // Re-entry from a control's own change event would sync the list while it runs.
        if (syncingSettings) return;
        syncingSettings = true;
        try
        {
            foreach (var sync in settingsSync.ToList()) sync();
        }
        finally { syncingSettings = false; }
    }

    /// <summary>What a failed settings action tells the reader.</summary>
    private static string SettingsError(Exception error) => error switch
    {
        IOException or UnauthorizedAccessException => "ValriNor couldn’t save this change. Nothing was changed.",
        _ => SafeError(error),
    };

    /// <summary>
    /// An error as the reader may see it: messages written for people pass through; anything else
    /// gets a plain sentence.
    /// </summary>
    private static string SafeError(Exception error) => error switch
    {
        InvalidDataException or InvalidOperationException or HttpRequestException => error.Message,
        OperationCanceledException => "The action was cancelled.",
        UnauthorizedAccessException => "Windows denied access. Check the file’s permissions and try again.",
        IOException => "The file couldn’t be read or written. Close other programs using it and try again.",
        COMException or Win32Exception => "Windows couldn’t complete that action. Try again.",
        _ => "That action couldn’t finish. Try again.",
    };
}
