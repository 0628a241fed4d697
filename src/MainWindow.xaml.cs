/*
 * Wires keyboard shortcuts and screen-reader metadata into the main window, and queues and
 * prepares online inputs. InstallKeyboardAccessibility runs once: it binds four routed commands,
 * adds window-level key bindings, moves the file menu items from Click handlers to those commands,
 * and attaches localized help text keyed by automation IDs, which is reapplied on each language
 * change until the window unloads. Every tree search goes through EnumerateDescendants, which
 * walks both logical and visual children. Online sources are queued without downloading. Before a
 * join they are resolved one by one, and the most recent failure's item, log and error are kept in
 * fields for the failure actions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set by InstallKeyboardAccessibility before any binding is added, so a second call returns at
    /// once instead of adding duplicate command and key bindings.
    /// </summary>
    private bool _keyboardAccessibilityInstalled;
    private OnlineSourcePreparationService? _onlineSourcePreparationService;
    private MediaItem? _lastFailedOnlineItem;
    /// <summary>
    /// Copied from _isJoinConversion when a failure is recorded, so it reflects the mode that was
    /// running at that moment.
    /// </summary>
    private bool _lastOnlineFailureWasJoin;
    /// <summary>
    /// Set when cancellation interrupts join preparation, just before the cancellation is rethrown.
    /// </summary>
    private bool _cancelledDuringOnlinePreparation;
    private string? _lastFailedOnlineLookupUrl;
    private bool _proFormatsCollapsed;
    private bool _proRecentPresetsLoaded;
    private bool _proUpdatingCompression;
    private bool _proCompressionChanged;
    private bool _proClosingCompression;
    private double _proCompressionBaseBytes;
    private ConversionSettings? _proOriginalCompression;
    private MediaItem? _proAudioItem;
    private bool _proUpdatingAudio;
    private bool _proKeepUnrestoredRecovery;
    private bool _proVolumeWorkerRunning;
    private bool _proPreferencesInitialized;
    private ProApplicationRelease? _proPendingApplicationUpdate;
    private const string ProQueueDragFormat = "FreeMP3WMAOGGConverter.QueueItems.v1";
    private Point? _proQueueDragStart;
    private QueueInsertionAdorner? _proQueueInsertionAdorner;
    private AdornerLayer? _proQueueAdornerLayer;
    private ScrollViewer? _proQueueScrollViewer;
    private long _proQueueLastScroll;
    private bool _proQueueDragging;
    private const int ProCardsPerPage = 8;
    private bool _proRefreshing;
    private MediaItem? _proCompressionItem;
    private YtDlpReleaseInfo? _pendingToolUpdate;
    private string? _notifiedToolVersion;
    private readonly AppSettings _appSettings;
    private MediaProbeService _probeService;
    private ConversionService _conversionService;
    private OnlineMediaService _onlineMediaService;
    private readonly DiscTitleMediaItemAdapter _discTitleAdapter;
    private CancellationTokenSource? _conversionCancellation;
    private CancellationTokenSource? _onlineDownloadCancellation;
    private CancellationTokenSource? _discImportCancellation;
    private TaskCompletionSource<bool>? _discImportCompletion;
    private bool _closeHandshakeRunning;
    private bool _closeHandshakeComplete;
    private bool _isConverting;
    private int _formatPage;
    private EncodingRateMode _rateMode;
    private bool _twoPass;
    private JoinStrategy _joinStrategy;
    private bool _pauseAfterCurrent;
    private bool _isJoinConversion;
    private TaskCompletionSource<bool>? _resumeQueueSignal;
    private bool _isLoadingProject;
    private bool _isDirty;
    private string? _currentProjectPath;
    private bool _isClosing;
    private string? _lastOnlineDiagnosticLog;
    private string? _lastOnlineDiagnosticError;
    private readonly RecoveryAutosaveController _recoveryAutosave;

    /// <summary>
    /// Copies each file menu item's displayed gesture text onto its automation AcceleratorKey.
    /// Items are matched by gesture text rather than by localized header, and only the first Menu
    /// found in the window is scanned, including nested items.
    /// </summary>
    internal void PublishCommandAccelerators()
    {
        // Runtime menu items follow the selected language, while their command
        // gestures stay attached to the automation-identified menu items.
        Menu? rootMenu = EnumerateDescendants(this).OfType<Menu>().FirstOrDefault();
        if (rootMenu is null) return;
        foreach (MenuItem menuItem in EnumerateMenuItems(rootMenu))
        {
            // Items with any other gesture text, or with none, keep their current accelerator key.
            if (menuItem.InputGestureText is "Ctrl+N" or "Ctrl+Shift+O" or "Ctrl+S" or
                "Ctrl+O")
            {
                AutomationProperties.SetAcceleratorKey(menuItem, menuItem.InputGestureText);
            }
        }
    }

    internal void InstallKeyboardAccessibility()
    {
        if (_keyboardAccessibilityInstalled) return;
        _keyboardAccessibilityInstalled = true;

        // All four commands share ProjectCommand_CanExecute, so they are enabled and disabled
        // together during a conversion.
        CommandBindings.Add(new CommandBinding(
            NewProjectCommand, NewProjectCommand_Executed, ProjectCommand_CanExecute));
        CommandBindings.Add(new CommandBinding(
            OpenProjectCommand, OpenProjectCommand_Executed, ProjectCommand_CanExecute));
        CommandBindings.Add(new CommandBinding(
            SaveProjectCommand, SaveProjectCommand_Executed, ProjectCommand_CanExecute));
        CommandBindings.Add(new CommandBinding(
            AddMediaCommand, AddMediaCommand_Executed, ProjectCommand_CanExecute));

        // Publish these commands on the window so the focused control sees the
        // shortcut through the window's input bindings.
        InputBindings.Add(new KeyBinding(NewProjectCommand, Key.N, ModifierKeys.Control));
        // Ctrl+Shift+O opens a project while plain Ctrl+O adds media. Only the modifier set tells
        // the two bindings apart.
        InputBindings.Add(new KeyBinding(
            OpenProjectCommand, Key.O, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(
            SaveProjectCommand, Key.S, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(
            AddMediaCommand, Key.O, ModifierKeys.Control));
        // Must run before ConfigureAccessibilityMetadata, which finds the file menu items by the
        // automation IDs this call assigns.
        BindFileMenuCommands();
        ConfigureAccessibilityMetadata();
        DescribeAboutMenuItem();
        // Help text comes from T, so it is rebuilt on each language change. Both this handler and
        // the Unloaded handler are detached when the window unloads.
        LocalizationService.Current.LanguageChanged += Localization_LanguageChanged;
        Unloaded += KeyboardAccessibility_Unloaded;
        // HighContrastTheme.Refresh runs again whenever the queue's item containers are
        // regenerated or its selection changes.
        MediaList.ItemContainerGenerator.StatusChanged += (_, _) =>
            HighContrastTheme.Refresh(this);
        MediaList.SelectionChanged += (_, _) => HighContrastTheme.Refresh(this);

        // Move initial keyboard focus to the first import action once the
        // window is idle and nothing else holds focus.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsActive || Keyboard.FocusedElement is not null) return;
            // If no button carries the AddVideoButton automation ID, the null-conditional call
            // leaves focus unchanged.
            Button? firstAction = FindDescendant<Button>(
                this,
                candidate => AutomationProperties.GetAutomationId(candidate) == "AddVideoButton");
            firstAction?.Focus();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// The command name is the text with spaces removed, so "New Project" becomes "NewProject". The
    /// gesture is stored on the command itself.
    /// </summary>
    private static RoutedUICommand CreateCommand(string text, Key key, ModifierKeys modifiers)
    {
        return new RoutedUICommand(
            text,
            text.Replace(" ", string.Empty, StringComparison.Ordinal),
            typeof(MainWindow),
            new InputGestureCollection { new KeyGesture(key, modifiers) });
    }

    private void ProjectCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Project replacement must not interrupt an active conversion.
        e.CanExecute = !_isConverting;
        // Consume disabled shortcuts while converting instead of letting them
        // continue to a later handler with the same gesture.
        e.Handled = true;
    }

    /// <summary>
    /// The "New project" announcement is queued only if the click handler actually reset the queue.
    /// If NewProject_Click returns without a Reset event, nothing is announced.
    /// </summary>
    private void NewProjectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        bool resetCompleted = false;
        // The |= keeps the flag true once any Reset is seen, even if other change events follow
        // it.
        NotifyCollectionChangedEventHandler resetObserver = (_, args) =>
            resetCompleted |= args.Action == NotifyCollectionChangedAction.Reset;
        _mediaItems.CollectionChanged += resetObserver;
        // The finally detaches the observer even if the handler throws, so later resets elsewhere
        // cannot touch this local.
        try { NewProject_Click(sender, e); }
        finally { _mediaItems.CollectionChanged -= resetObserver; }
        if (resetCompleted) AnnounceNewProjectAfterLocalization();
        e.Handled = true;
    }

    /// <summary>
    /// Each Executed handler reuses the matching click handler and marks the routed command handled
    /// so it stops here.
    /// </summary>
    private void OpenProjectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        OpenProject_Click(sender, e);
        e.Handled = true;
    }

    private void SaveProjectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        SaveProject_Click(sender, e);
        e.Handled = true;
    }

    private void AddMediaCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AddFiles_Click(sender, e);
        e.Handled = true;
    }

    /// <summary>
    /// Menu items are found by gesture text. Each Click handler is removed before its Command is
    /// set, so a click runs the command once instead of both paths. Removing a handler that is not
    /// attached has no effect.
    /// </summary>
    private void BindFileMenuCommands()
    {
        Menu? rootMenu = FindDescendant<Menu>(this, _ => true);
        if (rootMenu is null) return;

        foreach (MenuItem item in EnumerateMenuItems(rootMenu))
        {
            switch (item.InputGestureText)
            {
                case "Ctrl+N":
                    item.Click -= NewProject_Click;
                    // The last argument is a localization key that ConfigureMenuCommand passes
                    // through T, not display text.
                    ConfigureMenuCommand(item, NewProjectCommand, "NewProjectMenuItem", "New project");
                    break;
                case "Ctrl+Shift+O":
                    item.Click -= OpenProject_Click;
                    ConfigureMenuCommand(item, OpenProjectCommand, "OpenProjectMenuItem", "Open project");
                    break;
                case "Ctrl+S":
                    item.Click -= SaveProject_Click;
                    ConfigureMenuCommand(item, SaveProjectCommand, "SaveProjectMenuItem", "Save project");
                    break;
                case "Ctrl+O":
                    item.Click -= AddFiles_Click;
                    ConfigureMenuCommand(item, AddMediaCommand, "AddMediaMenuItem", "Add media...");
                    break;
            }
        }
    }

    /// <summary>
    /// CommandTarget = this routes execution and CanExecute to the window's CommandBindings,
    /// whatever control has focus.
    /// </summary>
    private void ConfigureMenuCommand(
        MenuItem item, ICommand command, string automationId, string helpKey)
    {
        item.Command = command;
        item.CommandTarget = this;
        AutomationProperties.SetAutomationId(item, automationId);
        AutomationProperties.SetAccessKey(item, string.Empty);
        AutomationProperties.SetHelpText(item, T(helpKey));
    }

    /// <summary>
    /// Runs at install and on every language change. It only overwrites properties, so repeated
    /// calls leave the same result in the current language.
    /// </summary>
    private void ConfigureAccessibilityMetadata()
    {
        // Menu text changes with localization. Attach descriptions to stable
        // automation identifiers.
        Menu? rootMenu = FindDescendant<Menu>(this, _ => true);
        if (rootMenu is not null)
        {
            foreach (MenuItem item in EnumerateMenuItems(rootMenu))
            {
                string? helpKey = AutomationProperties.GetAutomationId(item) switch
                {
                    "NewProjectMenuItem" => "New project",
                    "OpenProjectMenuItem" => "Open project",
                    "SaveProjectMenuItem" => "Save project",
                    "AddMediaMenuItem" => "Add media...",
                    _ => null
                };
                if (helpKey is not null)
                    AutomationProperties.SetHelpText(item, T(helpKey));
            }
        }

        // Maps automation IDs to localization keys with exact, case-sensitive matching. Elements
        // whose automation ID matches no key get no help text from this table.
        Dictionary<string, string> controlHelp = new(StringComparer.Ordinal)
        {
            ["AddVideoButton"] = "Add video files",
            ["AddAudioButton"] = "Add audio files",
            ["AddDvdButton"] = "Add DVD or Blu-ray",
            ["AddPhotoButton"] = "Add photos",
            ["AddUrlButton"] = "Add online video URL",
            ["MediaQueue"] = "Media queue",
            ["PreviousFormatsButton"] = "Previous output formats",
            ["NextFormatsButton"] = "Next output formats",
            ["PauseQueueButton"] = "Pause after current file",
            ["RetryFailedJobsButton"] = "Retry failed jobs",
            ["PreviewOutputSampleButton"] = "Preview output sample",
            ["BrowsePresetsButton"] = "Browse presets...",
            ["OutputSettingsButton"] = "Output settings",
            ["CancelConversionButton"] = "Cancel",
            ["StartConversionButton"] = "Convert"
        };
        // The whole tree is scanned, so every element that shares one of these IDs receives the
        // same help text.
        foreach (FrameworkElement element in EnumerateDescendants(this).OfType<FrameworkElement>())
        {
            string automationId = AutomationProperties.GetAutomationId(element);
            if (controlHelp.TryGetValue(automationId, out string? helpKey))
                AutomationProperties.SetHelpText(element, T(helpKey));
        }

        AutomationProperties.SetHelpText(OverallStatusText, T("Ready — add files to begin"));
        // Assertive live regions interrupt current screen-reader speech, while Polite ones wait.
        // The overall status is therefore announced first.
        AutomationProperties.SetLiveSetting(OverallStatusText, AutomationLiveSetting.Assertive);
        AutomationProperties.SetHelpText(DetailStatusText, T("All processing stays on this computer."));
        AutomationProperties.SetLiveSetting(DetailStatusText, AutomationLiveSetting.Polite);
    }

    /// <summary>
    /// The About item's help text comes from branding rather than T. It is set only at install, not
    /// on language changes.
    /// </summary>
    private void DescribeAboutMenuItem()
    {
        MenuItem? aboutItem = FindDescendant<MenuItem>(
            this, item => AutomationProperties.GetAutomationId(item) == "AboutMenuItem");
        if (aboutItem is null) return;
        AutomationProperties.SetHelpText(aboutItem, BrandingService.Current.AboutTitle);
    }

    private void Localization_LanguageChanged(object? sender, EventArgs e)
    {
        ConfigureAccessibilityMetadata();
    }

    private void KeyboardAccessibility_Unloaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.Current.LanguageChanged -= Localization_LanguageChanged;
        Unloaded -= KeyboardAccessibility_Unloaded;
    }

    /// <summary>
    /// Depth-first, parent before children. For example, File containing New and Open yields File,
    /// New, Open. Entries that are not MenuItem instances are skipped along with anything under
    /// them.
    /// </summary>
    private static IEnumerable<MenuItem> EnumerateMenuItems(ItemsControl parent)
    {
        foreach (MenuItem item in parent.Items.OfType<MenuItem>())
        {
            yield return item;
            foreach (MenuItem child in EnumerateMenuItems(item)) yield return child;
        }
    }

    /// <summary>
    /// Iterative depth-first walk using a stack. The method is lazy, so a caller such as
    /// FirstOrDefault stops the walk at the first match.
    /// </summary>
    internal static IEnumerable<DependencyObject> EnumerateDescendants(DependencyObject root)
    {
        // Logical children reach popup text that may have no visual parent yet.
        // Visual children cover application-defined UserControl templates.
        HashSet<DependencyObject> visited = [];
        Stack<DependencyObject> pending = new();
        pending.Push(root);
        while (pending.Count > 0)
        {
            DependencyObject current = pending.Pop();
            // A node reachable through both the logical and the visual tree is yielded only once.
            if (!visited.Add(current)) continue;
            yield return current;

            try
            {
                foreach (DependencyObject child in LogicalTreeHelper.GetChildren(current)
                             .OfType<DependencyObject>())
                    pending.Push(child);
            }
            catch
            {
                // Some intentionally incomplete dependency objects cannot expose
                // logical children. Visual traversal below still covers them.
            }

            // VisualTreeHelper only accepts Visual and Visual3D, so other dependency objects are
            // walked through logical children alone.
            if (current is Visual or System.Windows.Media.Media3D.Visual3D)
            {
                try
                {
                    for (int index = 0; index < VisualTreeHelper.GetChildrenCount(current); index++)
                        pending.Push(VisualTreeHelper.GetChild(current, index));
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns the first match in EnumerateDescendants order, or null when none matches.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root, Func<T, bool> predicate)
        where T : DependencyObject
    {
        return EnumerateDescendants(root).OfType<T>().FirstOrDefault(predicate);
    }

    /// <summary>
    /// Queued at ContextIdle, so it runs after work already queued at Normal, Render, Background
    /// and other higher priorities. Its status text therefore replaces whatever that work leaves
    /// behind.
    /// </summary>
    internal void AnnounceNewProjectAfterLocalization()
    {
        Dispatcher.BeginInvoke(() =>
        {
            OverallStatusText.Text = T("New project");
            DetailStatusText.Text = T("Drop media here or choose Add files.");
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Nothing is downloaded here. Each source becomes a queued MediaItem, and duplicates,
    /// including repeats within the same batch, are dropped by _knownPaths.Add.
    /// </summary>
    private async Task AddOnlineSourcesAsync(
        IEnumerable<OnlineInputSource> sources, CancellationToken cancellationToken)
    {
        List<MediaItem> added = [];
        foreach (OnlineInputSource source in sources)
        {
            // If cancellation hits mid-loop, items already added stay queued, but the selection,
            // dirty flag and autosave below are skipped.
            cancellationToken.ThrowIfCancellationRequested();
            MediaItem item = OnlineSourcePreparationService.CreateMediaItem(source);
            if (!_knownPaths.Add(item.SourceIdentity)) continue;
            _mediaItems.Add(item);
            added.Add(item);
        }

        // Reached for an empty input or when every source was already queued. The project is not
        // marked dirty in that case.
        if (added.Count == 0)
        {
            OverallStatusText.Text = T("Ready");
            DetailStatusText.Text = T("The online input is already in the queue.");
            return;
        }

        MediaList.SelectedItem = added[0];
        _isDirty = true;
        _recoveryAutosave.Schedule();
        UpdateQueueState();
        OverallStatusText.Text = T("Added {0} online input(s)", added.Count);
        DetailStatusText.Text = T("Online inputs are queued. They download when Convert starts.");
        // Thumbnails load fire-and-forget. LoadOnlineThumbnailAsync catches its own exceptions, so
        // the discarded tasks do not fault.
        foreach (MediaItem item in added) _ = LoadOnlineThumbnailAsync(item);
        await Task.CompletedTask;
    }

    /// <summary>
    /// IsThumbnailLoading stops a second load for the same item, for example a retry click while
    /// one is running. The finally clears the flag on every outcome so a later retry can start.
    /// </summary>
    private async Task LoadOnlineThumbnailAsync(MediaItem item)
    {
        if (item.IsThumbnailLoading || _isClosing) return;
        item.IsThumbnailLoading = true;
        try
        {
            string? thumbnail = await _onlineSourcePreparationService!
                .LoadThumbnailAsync(item, _lifetime.Token);
            // The thumbnail is applied only if the window is not closing, a path came back, and
            // the item was not removed from the queue during the load.
            if (!_isClosing && thumbnail is not null && _mediaItems.Contains(item))
                item.ThumbnailPath = thumbnail;
        }
        catch (OperationCanceledException)
        {
            // The window closed while metadata was still being checked.
        }
        catch
        {
        }
        finally { item.IsThumbnailLoading = false; }
    }

    private async void RetryThumbnail_Click(object sender, RoutedEventArgs e)
    {
        // The sender's Tag carries the item. Retries are limited to online items still in the
        // queue.
        if (sender is not FrameworkElement { Tag: MediaItem item } ||
            !item.IsOnlineSource || !_mediaItems.Contains(item)) return;
        await LoadOnlineThumbnailAsync(item);
    }

    /// <summary>
    /// Items are prepared in order, and the first failure or cancellation stops the loop. Items
    /// after it are left unprepared and the exception reaches the caller.
    /// </summary>
    private async Task PrepareOnlineInputsForJoinAsync(
        IReadOnlyList<MediaItem> items, CancellationToken cancellationToken)
    {
        foreach (MediaItem item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Resolving all remote sources before FFmpeg prevents a running
                // join after a slow or failed source network call.
                await _onlineSourcePreparationService!.PrepareAsync(item, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The interrupted item is marked Cancelled with zero progress before rethrowing,
                // so its row does not show a stale partial percentage.
                _cancelledDuringOnlinePreparation = true;
                item.SetLocalizedStatus("Cancelled");
                item.Progress = 0;
                throw;
            }
            catch (Exception exception)
            {
                // The failure is recorded for the failure actions, then the original exception is
                // rethrown to stop the join.
                RecordOnlinePreparationFailure(item, exception, isRetry: false);
                throw;
            }
        }
    }

    /// <summary>
    /// Dispatcher.Invoke makes the caller wait until the UI is updated. _isClosing is checked again
    /// inside because it can change while the call waits for the UI thread.
    /// </summary>
    private void OnlineSourcePreparation_ProgressChanged(
        object? sender, OnlineSourcePreparationProgress progress)
    {
        if (_isClosing) return;
        Dispatcher.Invoke(() =>
        {
            if (_isClosing) return;
            progress.Item.Progress = progress.Percent;
            progress.Item.SetLocalizedStatus(progress.Message);
            // The percentage is shown with one decimal, for example 42.36 becomes "— 42.4%".
            OverallStatusText.Text = T(progress.Message) + $" — {progress.Percent:0.0}%";
            // Missing parts are dropped before joining with " · ". For example, name clip.mp4,
            // speed 1.2MiB/s and ETA "NA" give "clip.mp4 · 1.2MiB/s".
            DetailStatusText.Text = string.Join(" · ",
                new[]
                {
                    progress.Item.FileName,
                    string.IsNullOrWhiteSpace(progress.Speed) ? null : progress.Speed,
                    string.IsNullOrWhiteSpace(progress.Eta) || progress.Eta == "NA"
                        ? null : T("ETA {0}", progress.Eta)
                }.Where(x => x is not null));
        });
    }

    /// <summary>
    /// Download exceptions supply their own diagnostic log, while any other exception's full text
    /// is passed through RedactDiagnosticText. A blank message falls back to a localized error.
    /// Each call overwrites the last-failure fields, so only the latest failure is kept, and a
    /// failed ConversionResult carrying the error and log is returned.
    /// </summary>
    private ConversionResult RecordOnlinePreparationFailure(
        MediaItem item, Exception exception, bool isRetry)
    {
        string log = exception is OnlineDownloadException online
            ? online.DiagnosticLog
            : OnlineMediaService.RedactDiagnosticText(exception.ToString());
        string error = string.IsNullOrWhiteSpace(exception.Message)
            ? T("Could not prepare the online input.") : exception.Message;
        item.Progress = 0;
        item.SetLocalizedStatus("Failed");
        item.RecordJobResult(false, error, log, isRetry);
        _lastFailedOnlineItem = item;
        _lastOnlineFailureWasJoin = _isJoinConversion;
        _lastOnlineDiagnosticLog = log;
        _lastOnlineDiagnosticError = error;
        OnlineImportLogButton.Visibility = Visibility.Visible;
        OnlineFailureActions.Visibility = Visibility.Visible;
        return new ConversionResult(item, false, null, error, log);
    }
}
