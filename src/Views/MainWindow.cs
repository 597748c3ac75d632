/*
 * Main window state for the dictation app: it holds references to its page, settings, status,
 * update, microphone-test and sound-preview controls, along with the drafts that track unsaved
 * edits. SheetHost lazily adds one overlay layer above the window content for dictionary and model
 * sheets. The change and busy properties combine these fields so callers can ask whether the
 * window holds unsaved edits or has work still running. ShowPendingAccountSignIn writes a prompt
 * into the account sign-in status line.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using ValriNor.Core;
using ValriNor.Platform;
using ValriNor.Providers;

namespace ValriNor.Views;

public sealed partial class MainWindow : Window
{
    PortalOverlayHost dictionarySheetHost;
    readonly DictationController controller;
    readonly Storage storage;
    readonly KeyStore keys;
    readonly Func<ExpertiseAccount> accountFactory;
    readonly Action<string> openBrowser;
    readonly UiLeafActions uiActions;
    CancellationTokenSource accountSignIn;
    Button signInButton;
    Action refreshAccount;
    readonly AppUpdater updater;
    /// <summary>
    /// Each Draft pairs a live Read() value with its Saved value, and a draft counts as changed
    /// when the two differ. Page edits go in drafts and settings edits go in settingsDrafts, so the
    /// two can be checked apart.
    /// </summary>
    readonly List<Draft> drafts = [], settingsDrafts = [];
    List<Draft> draftTarget;
    bool trackDrafts;
    /// <summary>
    /// Counter of running UI actions; any value above zero makes HasActiveUiOperation true.
    /// </summary>
    int busyActions;
    TextBlock updateStatus;
    TextBlock settingsHeading;
    Action updateShell;
    Button checkUpdate, downloadUpdate, restartUpdate, cancelUpdate;
    const double RailColumn = Portal.Metrics.RailColumn, WideHome = 800, CompactWidth = 680, PageTopOffset = 22;
    readonly StackPanel page;
    readonly TextBlock state, statusDetail, compactState;
    readonly ShellStatusDot stateDot, compactDot;
    readonly PortalButton statusButton, statusFix, footerUpdate;
    readonly PortalIconButton settingsButton;
    ShellFix statusFixAction = ShellFix.None;
    FrameworkElement[] statusChain = [];
    (string title, string detail, bool clampDetail, string dotColor, bool dotPulse, ShellFix fix, bool staged)? shownStatus;
    readonly DockPanel pageHost;
    readonly Grid settingsHost;
    readonly StackPanel settingsContent, settingsTop;
    readonly Dictionary<string, StackPanel> settingsSections;
    readonly Dictionary<string, FrameworkElement> quickSettings;
    ListBox settingsNav;
    ComboBox settingsChooser;
    ScrollViewer settingsScroller;
    readonly StackPanel settingsSaveBar;
    readonly TextBlock settingsSaveState;
    bool settingsOpen, selectingSection;
    string settingsSection;
    IInputElement focusBeforeSettings;
    Action refreshHistory;
    Button savePage;
    IAudioCapture micTest;
    int micTestRequest;
    Task micTestStop;
    System.Windows.Threading.DispatcherTimer micTestTimer;
    Button micTestButton;
    TextBlock micTestStatus;
    Rectangle[] micTestBars;
    System.Media.SoundPlayer previewPlayer;
    System.Windows.Threading.DispatcherTimer previewTimer;
    readonly TextBlock notice;
    readonly Border noticeFrame;
    readonly PortalToastHost toastHost;
    readonly Dictionary<string, FrameworkElement> navigation;
    readonly ListBox railNav;
    ScrollViewer scroller;
    readonly Grid body;
    Action pageScrolled;
    readonly StackPanel saveBar;
    readonly TextBlock saveState;
    Button savePreferences;
    FrameworkElement connectionAnchor, typingHelpAnchor;
    string current;
    internal bool HistoryRevealsRecordings { get; private set; }
    bool allowClose;
    bool pageShown;
    readonly PortalSelect compactNavigation;
    bool selectingPage;
    TextBlock accountSignInStatus;
    bool sizedForScreen;
    string statusSub, historySearch = "", historyFilter = "All", selectedRecording = "";
    bool revealRecordings;
    StackPanel homeTop;
    string homeTopKey = "";
    int homeRecordings;
    bool homeWasIdle;
    string dictionarySearch = "", dictionaryFilter = "All";
    PortalOverlayHost settingsOverlay;
    Action settingsDialogClose;
    readonly List<Action> settingsSheets = [], settingsSync = [];
    bool syncingSettings;
    Action settingsRefusal;
    PortalSelect settingsSectionPicker;
    StackPanel settingsMicMeter;
    FrameworkElement typingHelpSteps;
    PortalButton typingHelpToggle;
    bool pageStale, micTestHeard;
    readonly Dictionary<string, Func<string>> settingsAddressDrafts = [];

    // Dictionary and model sheets live in their own host above pageHost.
    PortalOverlayHost SheetHost()
    {
        // The host is built once and cached, so every later call returns the same overlay.
        if (dictionarySheetHost is not null) return dictionarySheetHost;
        var host = new PortalOverlayHost();
        // When the window content is not already a Grid, the existing content is moved into a new
        // Grid so the overlay can be layered over it. The old content is added first, so it stays
        // underneath.
        if (Content is not Grid layers)
        {
            var scene = new Grid();
            var existing = Content as UIElement;
            Content = scene;
            if (existing is not null) scene.Children.Add(existing);
            layers = scene;
        }
        // The span must be at least 1, because a Grid with no definitions reports a count of 0.
        // For example, 3 columns and no rows give a column span of 3 and a row span of 1.
        Grid.SetColumnSpan(host, Math.Max(1, layers.ColumnDefinitions.Count));
        Grid.SetRowSpan(host, Math.Max(1, layers.RowDefinitions.Count));
        // A ZIndex of 9 draws the host above siblings that have a lower ZIndex, and those include
        // the moved content, which keeps the default of 0.
        Panel.SetZIndex(host, 9); layers.Children.Add(host);
        // The host is told which element it covers, which is the page area, not the whole window.
        host.Covered = pageHost;
        return dictionarySheetHost = host;
    }

    public event Action SetupRequested;

    public bool HasUnsavedChanges => PageHasChanges || SettingsHaveChanges;
    /// <summary>
    /// True while any of these holds: the busy counter is positive, a mic test exists, the mic
    /// test's stop task is unfinished, or a preview timer is set.
    /// </summary>
    public bool HasActiveUiOperation => busyActions > 0 || micTest is not null
        || micTestStop is { IsCompleted: false } || previewTimer is not null;
    bool PageHasChanges => drafts.Any(d => d.Read() != d.Saved);
    /// <summary>
    /// Settings drafts only count while settings are open, so edits left in a closed settings view
    /// do not count as unsaved.
    /// </summary>
    bool SettingsHaveChanges => settingsOpen && settingsDrafts.Any(d => d.Read() != d.Saved);
    public bool UpdateSettingsVisible => IsVisible && settingsOpen;
    public bool SettingsOpen => settingsOpen;
    public string SettingsSection => settingsSection;
    /// <summary>
    /// accountSignInStatus must already exist before this is called. BringIntoView scrolls the
    /// message into sight if it sits inside a scrolled area.
    /// </summary>
    internal void ShowPendingAccountSignIn(string userCode)
    {
        accountSignInStatus.Text = "Finish signing in in your browser.";
        accountSignInStatus.BringIntoView();
    }
}
