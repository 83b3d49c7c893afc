/*
 * Runs the installer's main window. The constructor starts the window hidden, non-interactive and
 * not activated, then wires the startup view, the slideshow timer and the window events. The
 * Opened handler runs startup in order: an installer self-update check, a helper-file refresh, the
 * Twitch status and then InitializeAsync. InitializeAsync loads the saved selection, discovers
 * game installations, picks one and loads the catalog. Closing is refused while a transfer is
 * busy, and Closed cancels the lifetime token and pending requests and disposes what the window
 * owns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow : Window
{
    private readonly StartupView _startup = new();
    private readonly SelectionStore _store = new();
    /// <summary>
    /// The catalog address comes from RENMEREN_CATALOG_URL when that variable is set and non-empty,
    /// and from a built-in default otherwise. A malformed value makes the Uri constructor throw
    /// while the window is being constructed.
    /// </summary>
    private readonly CatalogClient _catalogClient = new(new Uri(Environment.GetEnvironmentVariable("RENMEREN_CATALOG_URL") is { Length: > 0 } catalogUrl
        ? catalogUrl : "https://mods.catalog.example/catalog.json"));
    private readonly MediaService _media;
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Ordinal comparison treats identifiers that differ only in letter case as distinct entries.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.Ordinal);
    private readonly DispatcherTimer _slides = new() { Interval = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Startup work runs on this token, and Closed cancels it. A cancellation that comes from it is
    /// swallowed by the Opened handler.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource? _catalogRequest, _cardRequest, _imageRequest;
    private string _target = "";
    private CatalogDocument? _catalog;
    private SavedSelection? _saved;
    private IReadOnlyList<GameInstallation> _games = [];
    private GameInstallation? _game;
    private CancellationTokenSource? _replayScan;
    private CatalogMod? _current;
    private int _slide;
    /// <summary>
    /// _closing is set in the Closing handler, and the startup error path checks it so the error
    /// view is not shown on a window that is going away.
    /// </summary>
    private bool _autoplay = true, _closing;
    /// <summary>
    /// While this is true, Closing cancels the close and every caption close button stays disabled.
    /// </summary>
    private bool _transferBusy;
    private Bitmap? _bitmap;
    private Image _gallery = null!;
    private TextBlock _imageStatus = null!, _count = null!;
    private Grid _detail = null!;
    private Image _galleryBackdrop = null!;
    private readonly List<Button> _dots = [];
    private string? _lastAudioUrl;
    private Button _continue = null!, _pauseButton = null!;
    private bool _cleanBeforeInstall = true, _cleanGameLogs = true, _reusePrevious = true,
        _cleanPreviousPatches, _cleanReplays;
    private bool _initialRevealComplete;
    private LogoSplashWindow? _logoSplash;
    private StartupWindowRegion? _startupWindowRegion;
    private CheckBox? _selectAll;
    private readonly Dictionary<string, CheckBox> _modChecks = new(StringComparer.Ordinal);
    private bool _selectionBatch;
    private CancellationTokenSource? _clientSelectionRequest;
    private Button? _closeGameButton;
    private Control? _closeGameDisplaced;
    private bool _closingGames;
    private CancellationTokenSource? _planRequest;
    private InstallationPlan? _installationPlan;
    private Border _reusePanel = null!, _spaceWarning = null!;
    private TextBlock _planTotal = null!, _tipTotal = null!, _tipReused = null!, _tipRequired = null!,
        _tipDependencies = null!, _tipReusedLabel = null!;
    private Control _tipReusedRow = null!, _tipDependencyRow = null!;
    private CheckBox _reuseCheck = null!;
    private bool _windowOpened, _windowFitPending, _fittingWindow;
    private readonly List<Button> _captionCloseButtons = [];
    private CancellationTokenSource? _transferCancellation;
    private Task? _transferTask;
    private readonly Dictionary<string, TransferRow> _transferRows = new(StringComparer.Ordinal);
    private string _transferPhase = "download";
    private TextBlock _transferTitle = null!, _transferPercent = null!, _transferSummary = null!,
        _transferMessage = null!;
    private ProgressBar _transferTotal = null!;
    private StackPanel _transferActions = null!;
    private Border _transferResult = null!;
    private Button _cancelTransfer = null!;
    private bool _transferFinished;
    private readonly TwitchStatusClient _twitchClient = new();
    private readonly TwitchHeaderView _twitchHeader = new();
    private TwitchStreamStatus _twitchStatus;
    private Button? _completionLiveButton;
    private bool _uninstallStarting;
    private Action? _refreshUninstallAction;
    private Control? _uninstallFocusTarget;
    private bool _reinstallChosen;
    private bool _updateMode, _updateStarting, _installStarting;
    private CancellationTokenSource? _updateCheck, _updateStartCheck;
    private InstalledUpdateScan? _updateScan;
    private VerificationRetry? _verificationRetry;
    private bool _verificationRetryBlocked;

    public MainWindow()
    {
        InitializeComponent();
        // The window stays invisible and ignores input until the startup code reveals it, for
        // example through RevealInitialWindowAfterRender on the error path.
        Opacity = 0;
        IsHitTestVisible = false;
        ShowActivated = false;
        TwitchHeaderHost.Children.Add(_twitchHeader);
        _twitchHeader.ChannelRequested += OpenLink;
        AddChrome(null);
        AddChrome(_startup.CaptionButtons);
        StartupHost.Children.Add(_startup);
        _startup.RetryRequested += async () => await LoadCatalogAsync();
        // This is created here, not as a field initializer, because it needs the _store instance,
        // and field initializers cannot read other instance fields.
        _media = new MediaService(_store.Root);
        _slides.Tick += async (_, _) =>
        {
            // The slideshow advances only with autoplay on, no image status visible and more than
            // one screenshot. A null _imageStatus or _current makes the lifted comparison false,
            // so no advance happens.
            if (_autoplay && _imageStatus?.IsVisible == false && _current?.Screenshots.Count > 1)
                await ShowSlideAsync(_slide + 1);
        };
        Opened += async (_, _) =>
        {
            try
            {
                // The startup region is Windows-only. Closed disposes it and logs any failure.
                if (OperatingSystem.IsWindows())
                    _startupWindowRegion = StartupWindowRegion.Suppress(this);
                _windowOpened = true;
                FitWindowToScreen(true);
                // The splash appears only on Windows and only when no incoming self-update is
                // pending.
                if (OperatingSystem.IsWindows() && InstallerSelfUpdate.Incoming == null)
                {
                    _logoSplash = new LogoSplashWindow();
                    _logoSplash.Show();
                    InstanceGuard.Current?.Attach(_logoSplash);
                }
                // When the self-update starts, the window closes at once and the rest of startup
                // is skipped.
                if (await InstallerSelfUpdate.TryStartAsync(_lifetime.Token))
                {
                    Close();
                    return;
                }
                if (OperatingSystem.IsWindows())
                    await NativeHelperFiles.RefreshExistingAsync(_store, _lifetime.Token);
                // The call is not awaited, so the Twitch status loads alongside initialization.
                RefreshTwitchAsync(_lifetime.Token);
                await InitializeAsync();
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (StartupUpdateException ex)
            {
                // A failed startup update reuses the existing splash or creates one and shows the
                // failure on it. Closing that splash then closes the main window.
                _logoSplash ??= new LogoSplashWindow();
                _logoSplash.ShowFailure(ex.Space);
                if (!_logoSplash.IsVisible)
                    _logoSplash.Show();
                InstanceGuard.Current?.Attach(_logoSplash);
                _logoSplash.Closed += (_, _) => Close();
            }
            catch (Exception ex)
            {
                // Any other startup failure is logged. Unless the window is closing, it shows the
                // error view with its retry and reveals the window.
                InstallerLog.Error("window-startup", ex);
                if (!_closing)
                {
                    _startup.ShowError();
                    RevealInitialWindowAfterRender();
                }
            }
        };
        // Changes of scale, position or screen queue a refit instead of fitting at once.
        // Screens.Changed is detached again in Closed.
        ScalingChanged += QueueWindowFit;
        PositionChanged += (_, _) => QueueWindowFit(this, EventArgs.Empty);
        Screens.Changed += QueueWindowFit;
        Closing += (_, args) =>
        {
            // A busy transfer blocks closing, which matches the disabled caption close buttons.
            if (_transferBusy)
            {
                args.Cancel = true;
                return;
            }
            _closing = true;
        };
        Closed += (_, _) =>
        {
            _windowOpened = false;
            Screens.Changed -= QueueWindowFit;
            // A failure while disposing the region is logged so that the remaining cleanup still
            // runs.
            try
            {
                _startupWindowRegion?.Dispose();
            }
            catch (Exception ex)
            {
                InstallerLog.Error("startup-region-close", ex);
            }
            _startupWindowRegion = null;
            // Pending work is cancelled before the media service and bitmap it may still use are
            // disposed.
            _lifetime.Cancel();
            _catalogRequest?.Cancel();
            _cardRequest?.Cancel();
            _imageRequest?.Cancel();
            _planRequest?.Cancel();
            _transferCancellation?.Cancel();
            _updateCheck?.Cancel();
            _twitchClient.Dispose();
            _logoSplash?.Close();
            _logoSplash = null;
            _startup.Stop();
            _slides.Stop();
            _media.Dispose();
            _bitmap?.Dispose();
        };
        // The loading state is set before the window opens, so the first reveal already shows it.
        _startup.ShowLoading();
    }

    private static TextBlock Text(string value, double size = 14, bool bold = false) => new()
    {
        Text = value,
        FontSize = size,
        FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// The optional style is added as a CSS-like class, and each click invokes the given action.
    /// </summary>
    private static Button Button(string title, Action action, string? style = null)
    {
        var button = new Button { Content = title };
        if (style != null)
            button.Classes.Add(style);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Panels default to 18 units of padding, while folder content panels use 24.
    /// </summary>
    private static Border Panel(Control content, Thickness? padding = null)
    {
        var border = new Border
        {
            Child = content,
            Padding = padding ?? new Thickness(18)
        };
        border.Classes.Add("panel");
        return border;
    }

    private static Border FolderContentPanel(Control content) => Panel(content, new Thickness(24));

    /// <summary>
    /// The flag and the enabled state of the caption close buttons are kept in step here so the
    /// Closing guard and the UI agree.
    /// </summary>
    private void SetTransferBusy(bool busy)
    {
        _transferBusy = busy;
        foreach (var button in _captionCloseButtons)
            button.IsEnabled = !busy;
    }

    private void Notice(string? message, bool runningGame = false)
    {
        // A null or empty message hides the notice. The runningGame flag separately shows or hides
        // the close-game action.
        NoticeHost.IsVisible = !string.IsNullOrEmpty(message);
        NoticeText.Text = message ?? "";
        SetCloseGameActionVisible(runningGame);
    }

    private async Task InitializeAsync()
    {
        try
        {
            // If loading fails, the error is logged and shown as a notice, and _target stays
            // empty, so discovery runs without a remembered path.
            _saved = await _store.LoadAsync(_lifetime.Token);
            _target = _saved?.LastTargetPath ?? "";
        }
        catch (Exception ex)
        {
            InstallerLog.Error("ui", ex);
            Notice("Не вдалося прочитати збережений вибір: " + ex.Message);
        }
        try
        {
            // File.Delete does not throw for a missing file. IO and permission errors are ignored,
            // so a locked log cannot stop startup.
            File.Delete(Path.Combine(_store.Root, "game-discovery.log"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        try
        {
            // Cancellation ends initialization without loading the catalog. Any other failure is
            // logged, and startup continues with no games.
            _games = await GameDiscovery.FindAsync(_target, _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            InstallerLog.Error("game-registration", ex);
            _games = [];
        }
        // When a game is chosen, _target becomes its patch path. Otherwise the saved path,
        // possibly empty, is kept for the catalog step.
        _game = GameDiscovery.SelectInitial(_games, _target);
        if (_game != null)
            _target = _game.PatchPath;
        await LoadCatalogAsync();
    }
}
