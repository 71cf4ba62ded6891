using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.App;
using AlsaNor.Core.Security;
using System.Runtime.CompilerServices;
using AlsaNor.Core.Time;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.Session;
using AlsaNor.Desktop.Onboarding;
using AlsaNor.Desktop.Theme;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// Swaps which page the shell puts on screen, once a cashier is signed in.
/// </summary>
/// <remarks>
/// A Frame's own navigation journal is switched off (D-22), so switching
/// screens is this plain swap of <see cref="CurrentScreen"/>.
/// Sign-out remains one route: the Logout command locks the session and
/// then asks the shell to navigate to the SignIn screen, whose cashier
/// menu is then live (R-6.30).
/// </remarks>
public sealed partial class ShellNavigator : ObservableObject, IDisposable
{
    /// <summary>The shell destinations, in the order the rail shows them.</summary>
    /// <remarks>
    /// Each destination carries the lowest role that may reach it. The
    /// lockout is cosmetic (R-1.48): a cashier who names a screen anyway
    /// is refused, and that refusal is the same denial whatever the screen.
    /// </remarks>
    public static readonly ShellDestination[] Destinations =
    [
        new("Dashboard", "لوحة التحكم", true, false, PosRole.Cashier),
        new("Sale", "البيع", true, true, PosRole.Cashier),
        new("Inventory", "المخزون", true, true, PosRole.Cashier),
        new("Debts", "الديون", true, true, PosRole.Cashier),
        new("Cashbox", "الخزينة", true, true, PosRole.Cashier),
        new("Shift", "الورديّة", true, true, PosRole.Cashier),
        new("Attendance", "الحضور (كشك QR)", true, false, PosRole.Cashier),
        new("Staff", "الموظفون", true, false, PosRole.Owner),
        new("Prescriptions", "الوصفات", true, true, PosRole.Pharmacist),
        new("Import", "الاستيراد والأسعار", true, false, PosRole.Owner),
        new("Branches", "الفروع", true, false, PosRole.Owner),
        new("Reports", "التقارير", true, false, PosRole.Owner),
        new("Sync", "المزامنة", true, false, PosRole.Owner),
        new("Support", "الدعم", true, false, PosRole.Cashier),
        new("Backup", "النسخ والاسترجاع", true, false, PosRole.Owner),
        new("Alerts", "التنبيهات", true, false, PosRole.Pharmacist),
        new("Users", "المستخدمون", true, false, PosRole.Owner),
        new("Settings", "الإعدادات", true, false, PosRole.Owner),
    ];

    /// <summary>Destinations a signed-in user has their hand on (R-1.47).</summary>
    public static IReadOnlyList<ShellDestination> PrimaryDestinations { get; } =
        [
            .. Destinations.Where(destination => destination.Primary),
        ];

    /// <summary>Destinations behind the overflow menu.</summary>
    public static IReadOnlyList<ShellDestination> OverflowDestinations { get; } =
        [
            .. Destinations.Where(destination => !destination.Primary),
        ];

    public static IReadOnlyList<ShellDestination> PrimaryFor(PosRole role) => [
        ..PrimaryDestinations.Where(d => role >= d.MinimumRole)
    ];

    public static IReadOnlyList<ShellDestination> OverflowFor(PosRole role) => [
        ..OverflowDestinations.Where(d => role >= d.MinimumRole)
    ];

    /// <summary>The signed-in role. Cashier when nobody is at the till.</summary>
    public PosRole SignedInRole => _session.User?.Role ?? PosRole.Cashier;

    /// <summary>Raised whenever a screen is entered or a user signs in.</summary>
    public event EventHandler<PosRole>? SignedInRoleChanged;

    private void AnnounceRole() =>
        SignedInRoleChanged?.Invoke(this, SignedInRole);

    /// <summary>May a user of <paramref name="role"/> reach the destination with this key?</summary>
    public static bool RoleMayReach(PosRole role, string destinationKey)
    {
        ArgumentNullException.ThrowIfNull(destinationKey);

        var destination = Destinations.FirstOrDefault(d =>
            string.Equals(d.Key, destinationKey, StringComparison.Ordinal));
        // A key absent from Destinations is let through here; Navigate then logs it as unbuilt
        // rather than refusing it, so a new screen must get a row above to be role-gated.
        return destination is null || role >= destination.MinimumRole;
    }

    /// <summary>
    /// The banner's current string, kept so the once-per-second clock tick
    /// only re-renders the shell when the licence moves a day or two.
    /// </summary>
    private string _lastLicenceBannerAr = string.Empty;

    /// <summary>The page the shell is showing.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportCurrentCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintCurrentCommand))]
    private ShellScreen? _currentScreen;

    /// <summary>Whether the sale screen is on, so the shell goes full height.</summary>
    [ObservableProperty]
    private bool _isPosMode;

    /// <summary>Whether this desktop is locked right now (D-28).</summary>
    [ObservableProperty]
    private bool _isLocked;

    /// <summary>Whether a cashier is signed in, so the shell shows who and where.</summary>
    [ObservableProperty]
    private bool _isSignedIn;

    /// <summary>Whether a cash session is open (C-19); false when no till is set up here.</summary>
    [ObservableProperty]
    private bool _isShiftOpen;

    /// <summary>Whether this account runs the dark palette (default light, T-28).</summary>
    [ObservableProperty]
    private bool _isDarkTheme;

    /// <summary>Whether the signed-in role may change the theme (<c>settings.manage</c>).</summary>
    [ObservableProperty]
    private bool _canChangeTheme;

    /// <summary>What the shell says after a theme change or a failed one; empty otherwise.</summary>
    [ObservableProperty]
    private string _themeNoticeAr = string.Empty;

    /// <summary>What the shell says after a print or export attempt; empty until then.</summary>
    [ObservableProperty]
    private string _exportMessageAr = string.Empty;

    /// <summary>«your-pharmacy-name» as the owner typed it at the welcome screen.</summary>
    [ObservableProperty]
    private string _pharmacyName = string.Empty;

    /// <summary>The cashier and their role, as the shell's title bar shows them.</summary>
    [ObservableProperty]
    private string _userText = string.Empty;

    /// <summary>The title bar's wall-clock readout (T-8, «19:44  2026-11-21»).</summary>
    [ObservableProperty]
    private string _clockText = string.Empty;

    /// <summary>«19:44» — the top-bar card's large line (T-11).</summary>
    [ObservableProperty]
    private string _clockTimeText = string.Empty;

    /// <summary>«2026-11-21 · الجمعة» — the top-bar card's small line under the time (T-11).</summary>
    [ObservableProperty]
    private string _clockDateText = string.Empty;

    /// <summary>The «وردية · [cashier] · مفتوحة منذ [time]» line, or «لا وردية مفتوحة».</summary>
    [ObservableProperty]
    private string _shiftPillAr = string.Empty;

    /// <summary>The onboarding tour's visibility, disposition and current step (T-53).</summary>
    public TourViewModel Tour { get; } = new(TourStore.Default);

    /// <summary>First-run welcome gate (D-39): set until the owner creates the first account.</summary>
    [ObservableProperty]
    private bool _needsFirstRun;

    /// <summary>The rail's last chosen destination, restored after the lock (D-20).</summary>
    [ObservableProperty]
    private string _lastRailDestinationKey = string.Empty;

    public ShellNavigator(
        PosSession session,
        LoginViewModel loginViewModel,
        ShiftViewModel shiftViewModel,
        WelcomeViewModel welcomeViewModel,
        DashboardViewModel dashboardViewModel,
        InventoryViewModel inventoryViewModel,
        DebtCollectionViewModel debtViewModel,
        ReportsViewModel reportsViewModel,
        SettingsViewModel settingsViewModel,
        CashboxViewModel cashboxViewModel,
        StaffViewModel staffViewModel,
        UsersViewModel usersViewModel,
        PrescriptionsViewModel prescriptionsViewModel,
        ShorthandRegisterViewModel shorthandViewModel,
        InsuranceRegisterViewModel insuranceViewModel,
        OpenShiftsViewModel openShiftsViewModel,
        ClinicalLayerViewModel clinicalViewModel,
        BranchesViewModel branchesViewModel,
        PriceImportViewModel priceImportViewModel,
        SyncReviewViewModel syncViewModel,
        EnrolmentViewModel enrolmentViewModel,
        SupportViewModel supportViewModel,
        BackupRestoreViewModel backupViewModel,
        AlertsCenterViewModel alertsCenterViewModel,
        AlertCenterViewModel alertCenterViewModel,
        PosSaleViewModel saleViewModel,
        IApprovalPrompter prompter,
        PermissionChecker permissions,
        GridExportService export,
        IShellBranding branding,
        IShellShiftFacts shiftFacts,
        ISettingsGateway settings,
        SyncCadence cadence,
        IClock clock,
        ILogger<ShellNavigator> logger,
        ILicenceState? licence = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(loginViewModel);
        ArgumentNullException.ThrowIfNull(shiftViewModel);
        ArgumentNullException.ThrowIfNull(welcomeViewModel);
        ArgumentNullException.ThrowIfNull(dashboardViewModel);
        ArgumentNullException.ThrowIfNull(inventoryViewModel);
        ArgumentNullException.ThrowIfNull(debtViewModel);
        ArgumentNullException.ThrowIfNull(reportsViewModel);
        ArgumentNullException.ThrowIfNull(settingsViewModel);
        ArgumentNullException.ThrowIfNull(cashboxViewModel);
        ArgumentNullException.ThrowIfNull(prescriptionsViewModel);
        ArgumentNullException.ThrowIfNull(shorthandViewModel);
        ArgumentNullException.ThrowIfNull(insuranceViewModel);
        ArgumentNullException.ThrowIfNull(openShiftsViewModel);
        ArgumentNullException.ThrowIfNull(clinicalViewModel);
        ArgumentNullException.ThrowIfNull(branchesViewModel);
        ArgumentNullException.ThrowIfNull(syncViewModel);
        ArgumentNullException.ThrowIfNull(alertCenterViewModel);
        ArgumentNullException.ThrowIfNull(prompter);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(export);
        ArgumentNullException.ThrowIfNull(branding);
        ArgumentNullException.ThrowIfNull(shiftFacts);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(cadence);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _session = session;
        _loginViewModel = loginViewModel;
        _shiftViewModel = shiftViewModel;
        _welcomeViewModel = welcomeViewModel;
        _dashboardViewModel = dashboardViewModel;
        _inventoryViewModel = inventoryViewModel;
        _debtViewModel = debtViewModel;
        _reportsViewModel = reportsViewModel;
        _settingsViewModel = settingsViewModel;
        _cashboxViewModel = cashboxViewModel;
        _staffViewModel = staffViewModel;
        _prescriptionsViewModel = prescriptionsViewModel;
        _branchesViewModel = branchesViewModel;
        _priceImportViewModel = priceImportViewModel
            ?? throw new ArgumentNullException(nameof(priceImportViewModel));
        _syncViewModel = syncViewModel;
        Alerts = alertCenterViewModel;
        _saleScreen = new ShellScreen("Sale", saleViewModel);

        _saleViewModel = saleViewModel
          ?? throw new ArgumentNullException(nameof(saleViewModel));
        _prescriptionsViewModel.DispenseRequested += OnDispenseRequested;
        _prompter = prompter;
        _permissions = permissions;
        _export = export;
        _branding = branding;
        _shiftFacts = shiftFacts;
        _settings = settings;
        _cadence = cadence;
        _clock = clock;
        _logger = logger;
        // Optional, and null from a bare host: the absence reads as a full licence.
        _licence = licence;

        _loginScreen = new ShellScreen("Login", loginViewModel);
        _shiftScreen = new ShellScreen("Shift", shiftViewModel);
        _welcomeScreen = new ShellScreen("Welcome", welcomeViewModel);
        _dashboardScreen = new ShellScreen("Dashboard", dashboardViewModel);
        _inventoryScreen = new ShellScreen("Inventory", inventoryViewModel);
        _debtScreen = new ShellScreen("Debts", debtViewModel);
        _reportsScreen = new ShellScreen("Reports", reportsViewModel);
        _settingsScreen = new ShellScreen("Settings", settingsViewModel);
        _cashboxScreen = new ShellScreen("Cashbox", cashboxViewModel);
        _staffScreen = new ShellScreen("Staff", staffViewModel);
        _usersScreen = new ShellScreen("Users", usersViewModel);
        _usersViewModel = usersViewModel;
        _prescriptionsScreen = new ShellScreen("Prescriptions", prescriptionsViewModel);
        _branchesScreen = new ShellScreen("Branches", branchesViewModel);
        _priceImportScreen = new ShellScreen("Import", _priceImportViewModel);
        _syncScreen = new ShellScreen("Sync", syncViewModel);
        _enrolmentViewModel = enrolmentViewModel
            ?? throw new ArgumentNullException(nameof(enrolmentViewModel));
        _enrolmentScreen = new ShellScreen("Enrolment", enrolmentViewModel);
        _supportViewModel = supportViewModel
            ?? throw new ArgumentNullException(nameof(supportViewModel));
        _supportScreen = new ShellScreen("Support", supportViewModel);
        _backupViewModel = backupViewModel
            ?? throw new ArgumentNullException(nameof(backupViewModel));
        _backupScreen = new ShellScreen("Backup", backupViewModel);
        _alertsCenterViewModel = alertsCenterViewModel
            ?? throw new ArgumentNullException(nameof(alertsCenterViewModel));
        _alertsCenterScreen = new ShellScreen("Alerts", alertsCenterViewModel);

        // Each screen's approval prompt is a closure over the shared prompter, so the wording
        // shown names the action that needs approval.
        _shiftViewModel.ApprovalPrompt = () => _prompter.PromptAsync(
            "إغلاق الورديّة بفارق نقدي يحتاج موافقة المالك أو الصيدلاني.");
        _shiftViewModel.IncomingCashierPrompt = () => _prompter.PromptAsync(
            "الكاشير المستلِم: أدخِل رمزَك إقرارًا باستلام الدرج وما فيه من نقد.");

        _inventoryViewModel.Receiving.ApprovalPrompt = () => _prompter.PromptAsync(
            "استلام بضاعة يحتاج موافقة صيدلاني.");
        _inventoryViewModel.SupplierReturns.ApprovalPrompt = () => _prompter.PromptAsync(
            "إرجاع البضاعة إلى المورّد يحتاج موافقة المالك.");
        _inventoryViewModel.ItemCard.ApprovalPrompt = () => _prompter.PromptAsync(
            "إضافة صنف أو تعديل أسعاره يحتاج موافقة.");
        _inventoryViewModel.SupplierCard.ApprovalPrompt = () => _prompter.PromptAsync(
            "إضافة مورّد تحتاج موافقة صيدلاني.");
        _inventoryViewModel.StockWriteOff.ApprovalPrompt = () => _prompter.PromptAsync(
            "إتلاف المخزون يحتاج موافقة المالك في كل مرّة.");
        _debtViewModel.ApprovalPrompt = () => _prompter.PromptAsync(
            "إسقاط دين الزبون أو إلغاء تحصيل يحتاج موافقة المالك.");
        _reportsViewModel.ApprovalPrompt = () => _prompter.PromptAsync(
            "عرض التقارير الإدارية يحتاج موافقة المالك.");
        _cashboxViewModel.ApprovalPrompt = () => _prompter.PromptAsync(
            "إخراج مبلغ من الدرج يحتاج موافقة صيدلاني.");
        _syncViewModel.Status.ApprovalPrompt = () => _prompter.PromptAsync(
            "سيبدأ البيع قبل استلام ما كُتب على الويب. قد تظهر فروق في المخزون تحتاج مراجعة.");
        // Sync status and enrolment route back through the shell so those swaps still go through
        // EnterScreen.
        _syncViewModel.Status.DetailsRequested = ShowSync;
        _syncViewModel.OpenEnrolmentRequested = ShowEnrolment;
        _enrolmentViewModel.BackRequested = ShowSync;

        _loginViewModel.SignedIn += OnSignedIn;
        _loginViewModel.FirstRunRequired += OnFirstRunRequired;
        _welcomeViewModel.OwnerCreated += OnOwnerCreated;
        _session.Changed += OnSessionChanged;
        _session.ShiftChanged += OnShiftChanged;
        _session.CashierSwapped += OnCashierSwapped;
        // The tour asks through Navigate, so its steps get the same role check as the rail.
        Tour.DestinationRequested += (_, destination) => Navigate(destination);
        settingsViewModel.TourRequested += (_, _) => Tour.Start();

        // Properties are read from the session before the first screen is shown so the title bar
        // matches the session from the start.
        ReadSession();
        ShowSignIn();
    }

    /// <summary>Starts the shell clock (T-8); idempotent, no-ops once disposed.</summary>
    public void StartClock()
    {
        // Returns on a second call so only one pair of timers ever runs, and never restarts timers
        // after Dispose.
        if (_disposed || _clockTimer is not null)
        {
            return;
        }

        // Ticked once at once so the clock text is filled before the first one-second interval
        // passes.
        TickClock();
        _clockTimer = new UiTimer(TimeSpan.FromSeconds(1));
        _clockTimer.Tick += (_, _) => TickClock();
        _clockTimer.Start();

        // Alert refresh (T-63) runs on its own five-minute timer.
        _alertTimer = new UiTimer(TimeSpan.FromMinutes(5));
        _alertTimer.Tick += (_, _) => RefreshAlerts();
        _alertTimer.Start();
        SyncStatus.Start();
    }

    /// <summary>
    /// Reads the title-bar pharmacy name (R-1.9 / T-10) once, at startup.
    /// </summary>
    /// <remarks>
    /// ConfigureAwait(true), unlike the settings screen's own load: this
    /// writes the shell's own view-model, which must stay on the UI thread.
    /// </remarks>
    public async Task LoadBrandingAsync()
    {
        try
        {
            var branding = await _branding.ReadBrandingAsync().ConfigureAwait(true);
            PharmacyName = branding.PharmacyNameArabic;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The shell could not read the pharmacy name for its top bar");
        }
    }

    /// <summary>The title bar's «تزامن: متصل — 09:48» line (T-16).</summary>
    public SyncStatusViewModel SyncStatus => _syncViewModel.Status;

    /// <summary>
    /// The title bar's remaining-days line (R-14.26): "" when no licence
    /// state is known, otherwise the licence's own wording. Re-announced by
    /// the clock tick whenever the wording moves.
    /// </summary>
    public string LicenceBannerAr => _licence?.StateAr ?? string.Empty;

    /// <summary>True once reports' rental or trial has lapsed (R-14.23).</summary>
    public bool LicenceLocks => _licence?.LocksReports ?? false;

    /// <summary>True once the pharmacy's account left the system.</summary>
    public bool IsAccountClosed => _licence?.Level == LicenceLevel.Closed;
    /// <summary>The D-38 alert-center badge and dropdown (C-96, R-14.32).</summary>
    public AlertCenterViewModel Alerts { get; }

    /// <summary>The sign-in form the shell listens to; the lock screen unlocks through it.</summary>
    public LoginViewModel Login => _loginViewModel;

    /// <summary>Exports the grid screen on screen right now (R-14.24).</summary>
    [RelayCommand(CanExecute = nameof(CanExportCurrent))]
    public async Task ExportCurrentAsync()
    {
        var outcome = await _export
            .ExportAsync(CurrentGrid())
            .ConfigureAwait(true);
        ExportMessageAr = outcome.MessageAr;
    }

    /// <summary>Prints the grid screen on screen right now (R-14.24).</summary>
    [RelayCommand(CanExecute = nameof(CanExportCurrent))]
    public async Task PrintCurrentAsync()
    {
        var outcome = await _export
            .PrintAsync(CurrentGrid())
            .ConfigureAwait(true);
        ExportMessageAr = outcome.MessageAr;
    }

    private bool CanExportCurrent() => CurrentGrid() is not null;

    private IExportableGrid? CurrentGrid() => CurrentScreen?.ViewModel as IExportableGrid;

    /// <summary>Shows the sign-in screen. Nobody is using the shell right now.</summary>
    public void ShowSignIn()
    {
        AnnounceRole();

        // Disposes any open sensitive scope, since sign-in is entered as non-sensitive.
        EnterScreen(sensitive: false);
        IsPosMode = false;
        CurrentScreen = _loginScreen;
    }

    /// <summary>Shows the first-run welcome page (D-39).</summary>
    public void ShowWelcome()
    {
        EnterScreen(sensitive: false);
        IsPosMode = false;
        CurrentScreen = _welcomeScreen;
    }
    /// <summary>Shows the dashboard. Used by ShellHost on SignedIn.</summary>
    public void ShowDashboard()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        EnterScreen(sensitive: true);
        IsPosMode = false;
        CurrentScreen = _dashboardScreen;
        // The dashboard reloads on each entry, not only the first.
        _dashboardViewModel.RefreshCommand.Execute(null);
    }

    /// <summary>Shows the shift screen.</summary>
    public void ShowShift()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        EnterScreen(sensitive: true);
        // The signed-in cashier's shift still open in the database is taken up again (a sign-in starts with none).
        _shiftViewModel.RefreshCommand.Execute(null);
        IsPosMode = false;
        CurrentScreen = _shiftScreen;
    }

    /// <summary>Opens the prescription's prefilled sale (R-8.19).</summary>
    private async void OnDispenseRequested(object? sender, PrescriptionHandover handover)
    {
        try
        {
            await _saleViewModel.DispensePrescriptionAsync(
                handover.PrescriptionId, handover.Matched, handover.UnmatchedCount)
              .ConfigureAwait(true);
            // The sale screen opens only after the prescription has been loaded into the sale; on
            // a failure it is logged and the shell stays put.
            ShowSale();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The prescription {PrescriptionId} could not be dispensed", handover.PrescriptionId);
        }
    }
    /// <summary>Shows the sale screen. SaleShell opens the till on its Loaded event.</summary>
    public void ShowSale()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        // The sale screen is non-sensitive and switches the shell to full height through
        // IsPosMode.
        EnterScreen(sensitive: false);

        IsPosMode = true;
        CurrentScreen = _saleScreen;
    }

    /// <summary>Shows the inventory screen.</summary>
    public void ShowInventory()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        EnterScreen(sensitive: true);

        IsPosMode = false;
        CurrentScreen = _inventoryScreen;
        _inventoryViewModel.Expiry.RefreshCommand.Execute(null);
        _inventoryViewModel.Forecast.RefreshCommand.Execute(null);
    }

    /// <summary>Shows the customer-debts screen.</summary>
    public void ShowDebts()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        EnterScreen(sensitive: false);

        IsPosMode = false;
        CurrentScreen = _debtScreen;
        _debtViewModel.LoadCommand.Execute(null);
    }

    /// <summary>
    /// Shows the reports screen (R-5.28). A cashier stays on the screen
    /// they were on instead.
    /// </summary>
    /// <remarks>
    /// The permission is taken here, not inside ReportsViewModel: a refused
    /// navigation leaves the cashier where they were, which is the right
    /// thing for a screen a cashier was never meant to reach in the first
    /// place - the shell's own rail never shows it to them.
    ///
    /// Navigate goes through this method, so a stale ShellDestination the
    /// rail still offers a cashier cannot slip past it either.
    /// </remarks>
    public async void ShowReports()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        var actingUser = _session.User;
        if (actingUser is null)
        {
            ShowSignIn();
            return;
        }

        var licence = _licence;
        // A lapsed licence stops reports before any approval prompt is shown; the refusal is told
        // through the export message line.
        if (licence is { LocksReports: true })
        {
            ExportMessageAr = licence.LockedAr;
            return;
        }

        // A user below the permission is asked for a supervisor's approval
        // instead of being let in. ConfigureAwait(true): the writes below
        // are this view-model's own.
        try
        {
            // Reports falls back to CancelledPrompt when no approval prompt is wired, so a user
            // below the permission is refused instead of prompted.
            var grant = await _permissions.RequireAsync(
                actingUser,
                PosPermission.ViewBusinessReports,
                _reportsViewModel.ApprovalPrompt ?? CancelledPrompt).ConfigureAwait(true);
            // A refused grant returns without EnterScreen, so the current screen, its sensitive
            // scope and the export message stay as they were.
            if (!grant.Granted)
            {
                _logger.LogInformation(
                    "«التقارير» was refused for {UserName}; the shell did not navigate", actingUser.Username);
                return;
            }

            EnterScreen(sensitive: true);

            IsPosMode = false;
            CurrentScreen = _reportsScreen;
            _reportsViewModel.LoadCommand.Execute(null);
            _reportsViewModel.LiveAnalytics.RefreshCommand.Execute(null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The shell could not open «التقارير»");
        }
    }

    /// <summary>
    /// Shows the settings screen (R-5.26), with the same gate ShowReports uses.
    /// </summary>
    public async void ShowSettings()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        var actingUser = _session.User;
        if (actingUser is null)
        {
            ShowSignIn();
            return;
        }

        try
        {
            // Settings, and Staff below, pass CancelledPrompt directly: no supervisor approval is
            // offered, so only a role that already holds the permission gets in.
            var grant = await _permissions.RequireAsync(
                actingUser,
                PosPermission.ChangeSettings,
                requireApprovalPin: false,
                CancelledPrompt).ConfigureAwait(true);
            if (!grant.Granted)
            {
                _logger.LogInformation(
                    "«الإعدادات» was refused for {UserName}; the shell did not navigate", actingUser.Username);
                return;
            }

            EnterScreen(sensitive: true);

            IsPosMode = false;
            CurrentScreen = _settingsScreen;
            _settingsViewModel.LoadCommand.Execute(null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The shell could not open «الإعدادات»");
        }
    }

    /// <summary>Raised when the sidebar's «الحضور (كشك QR)» row is chosen.</summary>
    /// <remarks>
    /// The shell does not host the attendance kiosk itself; whoever listens
    /// to this event opens it.
    /// </remarks>
    public event EventHandler? AttendanceKioskRequested;

    /// <summary>Shows the users screen with its live table (D-31).</summary>
    public void ShowUsers()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        EnterScreen(sensitive: true);

        IsPosMode = false;
        CurrentScreen = _usersScreen;
        _usersViewModel.LoadAsync();
    }

    /// <summary>Shows the staff screen, behind the same permission gate.</summary>
    public async void ShowStaff()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        var actingUser = _session.User;
        if (actingUser is null)
        {
            ShowSignIn();
            return;
        }

        try
        {
            var grant = await _permissions.RequireAsync(
                actingUser,
                PosPermission.ManageStaff,
                requireApprovalPin: false,
                CancelledPrompt).ConfigureAwait(true);
            if (!grant.Granted)
            {
                _logger.LogInformation(
                    "«الموظفون» was refused for {UserName}; the shell did not navigate", actingUser.Username);
                return;
            }

            EnterScreen(sensitive: true);

            IsPosMode = false;
            CurrentScreen = _staffScreen;
            _staffViewModel.LoadCommand.Execute(null);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "«الموظفون» could not be opened");
        }
    }

    /// <summary>Shows the prescription queue (R-5.29, R-8.24).</summary>
    public void ShowPrescriptions()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        EnterScreen(sensitive: true);

        IsPosMode = false;
        CurrentScreen = _prescriptionsScreen;
        _prescriptionsViewModel.LoadCommand.Execute(null);
    }

    /// <summary>Shows the support screen and its ticket queue.</summary>
    public void ShowSupport()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        EnterScreen(sensitive: false);

        IsPosMode = false;
        CurrentScreen = _supportScreen;
        _supportViewModel.LoadCommand.Execute(null);
        // The feedback panel refreshes along with the support screen.
        _supportViewModel.Feedback.LoadCommand.Execute(null);
    }

    /// <summary>Opens the alert center and closes the bell's dropdown (T-63).</summary>
    [RelayCommand]
    public void ShowAlertsCenter()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        Alerts.IsBellOpen = false;
        EnterScreen(sensitive: false);
        IsPosMode = false;
        CurrentScreen = _alertsCenterScreen;
        _alertsCenterViewModel.LoadCommand.Execute(null);
    }

    /// <summary>Shows backup / restore for the configured store db (T-64).</summary>
    public void ShowBackup()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        EnterScreen(sensitive: false);
        IsPosMode = false;
        CurrentScreen = _backupScreen;
        _backupViewModel.LoadCommand.Execute(null);
    }

    /// <summary>Shows the branch screen.</summary>
    public void ShowBranches()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        EnterScreen(sensitive: true);

        IsPosMode = false;
        CurrentScreen = _branchesScreen;
        _branchesViewModel.LoadCommand.Execute(null);
    }

    /// <summary>Shows the price-import screen.</summary>
    public void ShowImport()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        EnterScreen(sensitive: true);

        IsPosMode = false;
        CurrentScreen = _priceImportScreen;
        _priceImportViewModel.LoadCommand.Execute(null);
    }

    /// <summary>Shows the cash-session page, including المصروفات (C-113).</summary>
    public void ShowCashbox()
    {
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
            return;
        }

        EnterScreen(sensitive: true);

        IsPosMode = false;
        CurrentScreen = _cashboxScreen;
        _cashboxViewModel.LoadCommand.Execute(null);
    }

    /// <summary>Shows the hosted-console synchronisation screen (R-5.33, R-9.1).</summary>
    public void ShowSync()
    {
        // Sync and enrolment skip the signed-in check, so they can be shown with nobody signed in.
        EnterScreen(sensitive: false);

        IsPosMode = false;
        CurrentScreen = _syncScreen;
        _syncViewModel.LoadCommand.Execute(null);
    }

    private void ShowEnrolment()
    {
        EnterScreen(sensitive: false);

        IsPosMode = false;
        CurrentScreen = _enrolmentScreen;
        _enrolmentViewModel.LoadCommand.Execute(null);
    }

    /// <summary>
    /// Swaps to a named destination, the way the sidebar's rail button and a
    /// shortcut both ask (T-10).
    /// </summary>
    /// <remarks>
    /// A destination nothing here is built for yet is logged, not thrown
    /// (T-52/T-53): the sidebar controls are live outer handlers that must never
    /// let an exception reach a repository caller, and a shortcut already
    /// ate its own failure for the same reason.
    /// </remarks>
    public void Navigate(string destinationKey)
    {
        ArgumentNullException.ThrowIfNull(destinationKey);

        // Lockout is cosmetic (R-1.48): a cashier who names a destination
        // the rail never showed them is refused with a logged line, not
        // silently let in. LogOut never goes through this method - it
        // locks the session and lets the lock leg navigate to SignIn.
        var actingUser = _session.User;
        // With nobody signed in the role check is skipped; each Show method then sends the shell
        // to sign-in on its own.
        if (actingUser is not null && !RoleMayReach(actingUser.Role, destinationKey))
        {
            _logger.LogInformation(
                "Navigation to {Destination} refused for role {Role}", destinationKey, actingUser.Role);
            return;
        }

        // D-20: remember the chosen rail tab without widening the main shell
        // ViewModel beyond existing fields.
        LastRailDestinationKey = destinationKey;

        if (string.Equals(destinationKey, "Dashboard", StringComparison.Ordinal))
        {
            ShowDashboard();
        }
        else if (string.Equals(destinationKey, "Sale", StringComparison.Ordinal))
        {
            ShowSale();
        }
        else if (string.Equals(destinationKey, "Inventory", StringComparison.Ordinal))
        {
            ShowInventory();
        }
        else if (string.Equals(destinationKey, "Debts", StringComparison.Ordinal))
        {
            ShowDebts();
        }
        else if (string.Equals(destinationKey, "Reports", StringComparison.Ordinal))
        {
            ShowReports();
        }
        else if (string.Equals(destinationKey, "Cashbox", StringComparison.Ordinal))
        {
            ShowCashbox();
        }
        else if (string.Equals(destinationKey, "Shift", StringComparison.Ordinal))
        {
            ShowShift();
        }
        else if (string.Equals(destinationKey, "Staff", StringComparison.Ordinal))
        {
            ShowStaff();
        }
        else if (string.Equals(destinationKey, "Users", StringComparison.Ordinal))
        {
            ShowUsers();
        }
        else if (string.Equals(destinationKey, "Attendance", StringComparison.Ordinal))
        {
            // Attendance changes no screen here; with no listener the rail choice does nothing.
            AttendanceKioskRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (string.Equals(destinationKey, "Prescriptions", StringComparison.Ordinal))
        {
            ShowPrescriptions();
        }
        else if (string.Equals(destinationKey, "Branches", StringComparison.Ordinal))
        {
            ShowBranches();
        }
        else if (string.Equals(destinationKey, "Import", StringComparison.Ordinal))
        {
            ShowImport();
        }
        else if (string.Equals(destinationKey, "Support", StringComparison.Ordinal))
        {
            ShowSupport();
        }
        else if (string.Equals(destinationKey, "Backup", StringComparison.Ordinal))
        {
            ShowBackup();
        }
        else if (string.Equals(destinationKey, "Alerts", StringComparison.Ordinal))
        {
            ShowAlertsCenter();
        }
        else if (string.Equals(destinationKey, "Settings", StringComparison.Ordinal))
        {
            ShowSettings();
        }
        else if (string.Equals(destinationKey, "Sync", StringComparison.Ordinal))
        {
            ShowSync();
        }
        else
        {
            // Unknown keys are logged rather than thrown, because rail and shortcut handlers must
            // not let an exception escape.
            _logger.LogInformation(
                "Shell destination {Destination} is not built in this release; the rail did nothing",
                destinationKey);
        }
    }

    /// <summary>
    /// Locks the desktop for an attended shift (T-12): the Shell's
    /// «اقفِل الشاشة» button and (T-13) the same action's shortcut both run
    /// through here.
    /// </summary>
    public void Lock()
    {
        _session.Lock();
    }

    /// <summary>Detaches the shell from the services it was subscribed to.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so a second Dispose, or a later StartClock, returns at once.
        _disposed = true;
        _clockTimer?.Stop();
        _clockTimer = null;
        _alertTimer?.Stop();
        _alertTimer = null;
        _sensitiveScope?.Dispose();
        _sensitiveScope = null;
        // The sync status is disposed here, so it must not be used after the shell is disposed.
        _syncViewModel.Status.Dispose();
        _loginViewModel.SignedIn -= OnSignedIn;
        _loginViewModel.FirstRunRequired -= OnFirstRunRequired;
        _welcomeViewModel.OwnerCreated -= OnOwnerCreated;
        _prescriptionsViewModel.DispenseRequested -= OnDispenseRequested;
        _session.Changed -= OnSessionChanged;
        _session.ShiftChanged -= OnShiftChanged;
        _session.CashierSwapped -= OnCashierSwapped;
    }

    /// <summary>
    /// A cashier swap always lands on the shift screen, whatever screen was showing.
    /// </summary>
    private void OnCashierSwapped(object? sender, SignedInUser whoCameBack) => ShowShift();

    /// <summary>
    /// Announces the role, clears the export message, opens (or closes) the
    /// screen's own sensitive-data scope, and restarts the idle clock.
    /// </summary>
    private void EnterScreen(bool sensitive)
    {
        AnnounceRole();

        ExportMessageAr = string.Empty;
        _cadence.SignalInteraction();
        // The previous screen's sensitive scope is disposed before a new one opens, so at most one
        // scope is held; a non-sensitive screen leaves none open.
        _sensitiveScope?.Dispose();
        // Only screens entered with sensitive: true hold a scope from the cadence; sale, debts,
        // support, backup, sync, enrolment, alerts and sign-in do not.
        _sensitiveScope = sensitive ? _cadence.EnterSensitiveScreen() : null;
    }

    /// <summary>One clock tick: reformats the title bar's wall-clock readout.</summary>
    /// <remarks>
    /// Synchronous and off the database entirely, so the timer is never
    /// handed to an async callback (D-10).
    /// </remarks>
    private void TickClock()
    {
        // The time comes from the injected clock as Unix milliseconds UTC and is shown in the
        // machine's local zone.
        var nowUtc = DateTimeOffset.FromUnixTimeMilliseconds(_clock.UnixMillisecondsUtc());
        var now = nowUtc.ToLocalTime();
        ClockText = now.ToString("HH:mm  yyyy-MM-dd", CultureInfo.InvariantCulture);
        ClockTimeText = now.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Digits and separators use the invariant culture; only the weekday name is Arabic, from
        // the ar-EG culture.
        ClockDateText = $"{now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} · {ArabicDays.GetDayName(now.DayOfWeek)}";

        // The licence banner changes on its own as days tick down; notify
        // only when the wording actually moved so the once-per-second
        // readout above does not re-render the shell with it.
        var bannerAr = LicenceBannerAr;
        // Ordinal comparison of the whole wording: the notify fires once per change, e.g. when the
        // remaining-days text moves from one day count to the next, not on each of the 86,400
        // ticks a day.
        if (!string.Equals(bannerAr, _lastLicenceBannerAr, StringComparison.Ordinal))
        {
            _lastLicenceBannerAr = bannerAr;
            OnPropertyChanged(nameof(LicenceBannerAr));
            // LicenceLocks is notified alongside the banner because both read the same licence
            // state and change together as the licence lapses.
            OnPropertyChanged(nameof(LicenceLocks));
        }
    }

    /// <summary>Reloads the bell's alerts while someone is signed in.</summary>
    private void RefreshAlerts()
    {
        // Alert refreshes are skipped while nobody is signed in, both from the timer and from
        // sign-in.
        if (_session.IsSignedIn)
        {
            Alerts.RefreshCommand.Execute(null);
        }
    }

    private void OnSignedIn(object? sender, SignedInUser user)
    {
        AnnounceRole();
        NeedsFirstRun = false;
        RefreshAlerts();
        // A user who already has a cash session goes straight to the sale screen; otherwise the
        // shift screen, where a session is opened.
        if (_session.CashSessionId is not null)
        {
            ShowSale();
            return;
        }

        // No cash session yet: the shift screen is where one is opened.
        ShowShift();
    }

    private void OnFirstRunRequired(object? sender, EventArgs e)
    {
        NeedsFirstRun = true;
        _logger.LogWarning(
            "This installation has never had an app_users row; showing D-39's welcome screen so the owner can create the first Owner account and name the pharmacy.");
        ShowWelcome();
    }

    private async void OnOwnerCreated(object? sender, SignedInUser owner)
    {
        NeedsFirstRun = false;
        // The sign-in screen is shown before the reloads so the welcome page is gone even if the
        // user list or branding fails to load.
        ShowSignIn();
        try
        {
            // Both awaits land on the UI thread because the shell's own
            // view-model assignments must.
            await _loginViewModel.LoadUsersCommand.ExecuteAsync(null).ConfigureAwait(true);
            await LoadBrandingAsync().ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The first Owner was created but the shell could not reload the sign-in screen");
        }
    }
    private void OnSessionChanged(object? sender, EventArgs e)
    {
        ReadSession();

        // While locked the lock screen covers the shell; when someone signs
        // out afterwards, the shell is clean for the next cashier.
        if (!_session.IsSignedIn)
        {
            ShowSignIn();
        }
    }

    private void ReadSession()
    {
        IsLocked = _session.IsLocked;
        IsSignedIn = _session.IsSignedIn;
        var user = _session.User;
        // Empty when nobody is signed in, so the title bar shows no name.
        UserText = user is null ? string.Empty : $"{user.DisplayName} — {RoleText(user.Role)}";
        RefreshShift();

        // Not awaited: RefreshThemeAsync logs its own failures.
        _ = RefreshThemeAsync();
    }

    private void OnShiftChanged(object? sender, EventArgs e) => RefreshShift();

    [RelayCommand]
    private async Task ToggleThemeAsync()
    {
        var user = _session.User;
        if (user is null)
        {
            return;
        }

        // The wanted mode is the opposite of what is shown now; IsDarkTheme only flips after the
        // save succeeds.
        var wanted = IsDarkTheme ? CareThemeMode.Light : CareThemeMode.Dark;
        try
        {
            // ConfigureAwait(true): CanChangeTheme/IsDarkTheme/ThemeNoticeAr
            // are this view-model's own properties, written on the WPF thread.
            await _settings.SaveSettingsAsync(
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["ui.theme"] = CareThemeSetting.ToSettingValue(wanted),
                    },
                    user.AppUserId)
                .ConfigureAwait(true);
            IsDarkTheme = wanted == CareThemeMode.Dark;
            ThemeNoticeAr = ThemeSavedAr;
        }
        catch (UnauthorizedAccessException)
        {
            ThemeNoticeAr = "تغييرُ المظهر من صلاحية المالك.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The theme setting could not be saved");
            ThemeNoticeAr = "تعذّر حفظ المظهر. حاول مرّةً أخرى.";
        }
    }

    /// <summary>
    /// Reads this installation's stored theme and whether the signed-in role
    /// may change it (T-12); called from ReadSession.
    /// </summary>
    /// <remarks>
    /// ConfigureAwait(true) because IsDarkTheme/CanChangeTheme/ThemeNoticeAr
    /// are this view-model's own writes that must land on the WPF thread.
    /// </remarks>
    public async Task RefreshThemeAsync()
    {
        // Cleared first so that with no user, or while the read is in flight, the toggle is off
        // and no stale notice shows.
        CanChangeTheme = false;
        ThemeNoticeAr = string.Empty;

        var user = _session.User;
        if (user is null)
        {
            return;
        }

        // The toggle follows the static permission matrix for the role; no approval prompt is
        // involved in showing it.
        CanChangeTheme = PosPermissionMatrix.IsGrantedTo(
            user.Role,
            PosPermission.ChangeSettings);
        try
        {
            var settings = await _settings.ReadSettingsAsync().ConfigureAwait(true);
            // A missing or unparseable ui.theme value falls to whatever Parse returns; only an
            // explicit dark value turns the dark palette on.
            IsDarkTheme = CareThemeSetting.Parse(settings.GetValueOrDefault("ui.theme")) == CareThemeMode.Dark;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The shell could not read the stored theme for its toggle");
        }
    }

    /// <summary>
    /// Resets the top bar's shift pill on a session or shift change (C-19);
    /// the actual query stays in <see cref="RefreshShiftAsync"/> because this
    /// one is called synchronously from ReadSession and OnShiftChanged.
    /// </summary>
    private void RefreshShift()
    {
        var user = _session.User;
        if (user is null)
        {
            IsShiftOpen = false;
            ShiftPillAr = string.Empty;
            return;
        }

        // The pill shows the no-shift wording until the query answers, and keeps it if the query
        // fails.
        IsShiftOpen = false;
        ShiftPillAr = NoShiftAr;
        _ = RefreshShiftAsync(user);
    }

    /// <summary>Reads the user's open shift into the pill, unless the user changed meanwhile.</summary>
    private async Task RefreshShiftAsync(SignedInUser user)
    {
        try
        {
            var openFacts = await _shiftFacts
                .FindOpenAsync(user.AppUserId)
                .ConfigureAwait(true);
            // The user may have signed out or swapped while the query ran; writing the pill for a
            // stale user would show another cashier's shift, so the result is dropped unless the
            // same SignedInUser instance is still current.
            if (!ReferenceEquals(_session.User, user))
            {
                return;
            }

            if (openFacts is null)
            {
                IsShiftOpen = false;
                ShiftPillAr = NoShiftAr;
                return;
            }

            var openedAtLocal = DateTimeOffset.FromUnixTimeMilliseconds(openFacts.OpenedAtUtcMs)
                .ToLocalTime();

            IsShiftOpen = true;
            ShiftPillAr = string.Create(CultureInfo.InvariantCulture, $"وردية · {user.DisplayName} · مفتوحة منذ {openedAtLocal:HH:mm}");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The shell could not read the open shift for its top bar");
        }
    }

    /// <summary>
    /// A null answer stands for a cancelled approval prompt, so RequireAsync sees no approving user
    /// and no password.
    /// </summary>
    private static Task<(Guid ApprovingUserId, string Password)?> CancelledPrompt() =>
        Task.FromResult<(Guid ApprovingUserId, string Password)?>(null);

    // Role wording comes from the shared labels, so each screen that shows
    // a role reads the same text.
    private static string RoleText(PosRole role) => PosRoleLabels.LabelAr(role);

    private readonly PosSession _session;
    private readonly LoginViewModel _loginViewModel;
    private readonly ShiftViewModel _shiftViewModel;
    private readonly WelcomeViewModel _welcomeViewModel;
    private readonly DashboardViewModel _dashboardViewModel;
    private readonly InventoryViewModel _inventoryViewModel;
    private readonly DebtCollectionViewModel _debtViewModel;
    private readonly ReportsViewModel _reportsViewModel;
    private readonly SettingsViewModel _settingsViewModel;
    private readonly CashboxViewModel _cashboxViewModel;
    private readonly StaffViewModel _staffViewModel;
    private readonly PrescriptionsViewModel _prescriptionsViewModel;
    private readonly PosSaleViewModel _saleViewModel;
    private readonly BranchesViewModel _branchesViewModel;
    private readonly PriceImportViewModel _priceImportViewModel;
    private readonly SyncReviewViewModel _syncViewModel;
    private readonly SupportViewModel _supportViewModel;
    private readonly BackupRestoreViewModel _backupViewModel;
    private readonly AlertsCenterViewModel _alertsCenterViewModel;
    private readonly ShellScreen _saleScreen;
    private readonly ShellScreen _loginScreen;
    private readonly ShellScreen _shiftScreen;
    private readonly ShellScreen _welcomeScreen;
    private readonly ShellScreen _dashboardScreen;
    private readonly ShellScreen _inventoryScreen;
    private readonly ShellScreen _debtScreen;
    private readonly ShellScreen _reportsScreen;
    private readonly ShellScreen _settingsScreen;
    private readonly ShellScreen _cashboxScreen;
    private readonly ShellScreen _staffScreen;
    private readonly ShellScreen _usersScreen;
    private readonly UsersViewModel _usersViewModel;
    private readonly ShellScreen _prescriptionsScreen;
    private readonly ShellScreen _branchesScreen;
    private readonly ShellScreen _priceImportScreen;
    private readonly ShellScreen _syncScreen;
    private readonly ShellScreen _enrolmentScreen;
    private readonly EnrolmentViewModel _enrolmentViewModel;
    private readonly ShellScreen _supportScreen;
    private readonly ShellScreen _backupScreen;
    private readonly ShellScreen _alertsCenterScreen;
    private readonly IApprovalPrompter _prompter;
    private readonly PermissionChecker _permissions;
    private readonly GridExportService _export;
    private readonly IShellBranding _branding;
    private readonly IShellShiftFacts _shiftFacts;
    private readonly ISettingsGateway _settings;
    private readonly SyncCadence _cadence;
    private readonly IClock _clock;
    private readonly ILogger<ShellNavigator> _logger;
    private UiTimer? _clockTimer;
    private UiTimer? _alertTimer;
    private IDisposable? _sensitiveScope;
    private bool _disposed;
    private readonly ILicenceState? _licence;

    /// <summary>What the top bar says after theme-toggle notices (Arabic copy §8.15).</summary>
    public const string ThemeSavedAr = "حُفظ المظهر.";

    /// <summary>What the top bar says where no cash session is open (Arabic copy §8.15).</summary>
    internal const string NoShiftAr = "لا وردية مفتوحة";

    /// <summary>Ar-EG day names (depends on full-ICU, the spec §8.11 decision recorded for sale ops).</summary>
    private static readonly DateTimeFormatInfo ArabicDays = new CultureInfo("ar-EG").DateTimeFormat;
}
