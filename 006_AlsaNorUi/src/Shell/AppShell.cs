/*
 * Renders the signed-in chrome around a ShellNavigator view model. On each render, BuildRenderTree
 * reads Vm state to lay out the top bar, the sync row, an optional licence banner, the
 * role-filtered rail and the screen host, then stacks the lock overlay, the closed-account veil
 * and the tour above them. The view keeps only three pieces of state of its own: the
 * overflow-drawer toggle, the last second-window message and the theme it last pushed to the page.
 * OnViewModelSet registers the shell's chord handler with the session's KeyRouter once, and
 * Dispose removes it. OnAfterRenderAsync starts the clock and branding on first render and syncs
 * the theme to the page whenever the theme changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AlsaNor.App;
using AlsaNor.Desktop;
using AlsaNor.Desktop.Composition;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;
using AlsaNor.Ui.Screens;

namespace AlsaNor.Ui.Shell;

/// <summary>The signed-in app chrome: a navigation rail, a top bar with clock, shift and user, a sync row and the screen host. Screens render inside the host; the rail is role-filtered; locking, logout and the sync status are always one click away.</summary>
public class AppShell : VmView<ShellNavigator> {
    /// <summary>
    /// Whether the rail's overflow drawer is shown. The More button toggles it; Pick and any click
    /// inside the screen host clear it.
    /// </summary>
    private bool _moreOpen;
    /// <summary>
    /// Text returned by the host's second-window call, shown under that button. It stays until the
    /// next call replaces it.
    /// </summary>
    private string _secondWindowMessage = string.Empty;
    /// <summary>
    /// Handle returned by KeyRouter.Push. The ??= in OnViewModelSet keeps this to one registration
    /// even if the view model is set again, and Dispose releases it.
    /// </summary>
    private IDisposable? _keys;
    /// <summary>
    /// Theme last sent to the page. It starts null, and null never equals a bool, so the first
    /// OnAfterRenderAsync always pushes the current theme.
    /// </summary>
    private bool? _themeApplied;

    /// <summary>The JavaScript runtime — used to apply the theme to the page and to toggle full-screen in a browser.</summary>
    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can match elements across
    /// renders. A conditional block keeps its numbers whether or not it renders this time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The pos-mode class is added only in POS mode; otherwise the null concatenates to nothing
        // and the class is just care-app plus a space.
        __builder.AddAttribute(1, "class", "care-app " + (Vm.IsPosMode ? "pos-mode" : null));
        __builder.AddAttribute(2, "dir", "rtl");
        __builder.AddAttribute(3, "lang", "ar");

        __builder.OpenElement(4, "header");
        __builder.AddAttribute(5, "class", "topbar");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "topbar-start");
        // The theme toggle appears only when the view model allows theme changes. Its icon shows a
        // sun while dark and a moon while light.
        if (Vm.CanChangeTheme)
        {
            __builder.OpenComponent<Btn>(8);
            __builder.AddComponentParameter(9, "Command", Vm.ToggleThemeCommand);
            __builder.AddComponentParameter(10, "Class", "compact");
            __builder.AddComponentParameter(11, "Kind", "ghost");
            __builder.AddComponentParameter(12, "Title", "المظهر الفاتح / الداكن");
            __builder.AddAttribute(13, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
                __builder2.OpenElement(14, "span");
                __builder2.AddAttribute(15, "aria-hidden", "true");
                __builder2.AddContent(16, Vm.IsDarkTheme ? "☀" : "🌙");
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }

        if (!string.IsNullOrEmpty(Vm.ThemeNoticeAr))
        {
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "theme-notice ellipsis");
            __builder.AddContent(19, Vm.ThemeNoticeAr);
            __builder.CloseElement();
        }

        // In POS mode, an extra compact button calls ShowShift, giving the reduced layout a way
        // back to the shift view.
        if (Vm.IsPosMode)
        {
            __builder.OpenComponent<Btn>(20);
            __builder.AddComponentParameter(21, "Text", "القائمة");
            __builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create(this, Vm.ShowShift));
            __builder.AddComponentParameter(23, "Class", "compact");
            __builder.CloseComponent();
        }

        // Export, print and the alert bell appear only for a signed-in user. The export message
        // shows only when it is non-empty, so a blank string hides the span entirely.
        if (Vm.IsSignedIn)
        {
            __builder.OpenComponent<Btn>(24);
            __builder.AddComponentParameter(25, "Text", "تصدير Excel");
            __builder.AddComponentParameter(26, "Command", Vm.ExportCurrentCommand);
            __builder.AddComponentParameter(27, "Class", "compact");
            __builder.CloseComponent();
            __builder.AddMarkupContent(28, "\r\n                ");
            __builder.OpenComponent<Btn>(29);
            __builder.AddComponentParameter(30, "Text", "طباعة");
            __builder.AddComponentParameter(31, "Command", Vm.PrintCurrentCommand);
            __builder.AddComponentParameter(32, "Class", "compact");
            __builder.CloseComponent();
            if (!string.IsNullOrEmpty(Vm.ExportMessageAr))
            {
                __builder.OpenElement(33, "span");
                __builder.AddAttribute(34, "class", "export-message ellipsis");
                __builder.AddContent(35, Vm.ExportMessageAr);
                __builder.CloseElement();
            }

            __builder.OpenComponent<AlertBell>(36);
            __builder.AddComponentParameter(37, "Model", Vm.Alerts);
            __builder.CloseComponent();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(38, "\r\n        ");
        __builder.OpenElement(39, "div");
        __builder.AddAttribute(40, "class", "topbar-center");
        if (Vm.IsSignedIn)
        {
            __builder.OpenElement(41, "span");
            // The pill gets the open class only while a shift is open. ShiftPillAr supplies its
            // label in both states.
            __builder.AddAttribute(42, "class", "shift-pill " + (Vm.IsShiftOpen ? "open" : null));
            __builder.AddMarkupContent(43, "<span class=\"dot\"></span>");
            __builder.AddContent(44, Vm.ShiftPillAr);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(45, "\r\n        ");
        __builder.OpenElement(46, "div");
        __builder.AddAttribute(47, "class", "topbar-end");
        __builder.OpenElement(48, "span");
        __builder.AddAttribute(49, "class", "clock-time num");
        __builder.AddContent(50, Vm.ClockTimeText);
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\r\n            ");
        __builder.OpenElement(52, "span");
        __builder.AddAttribute(53, "class", "clock-date");
        __builder.AddContent(54, Vm.ClockDateText);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\r\n\r\n    ");
        __builder.OpenElement(56, "div");
        __builder.AddAttribute(57, "class", "syncrow");
        __builder.OpenComponent<SyncStatusView>(58);
        __builder.AddComponentParameter(59, "Model", Vm.SyncStatus);
        __builder.CloseComponent();
        __builder.CloseElement();

        // The licence banner renders only when there is text. It uses the danger tone when the
        // licence locks, otherwise the warning tone.
        if (!string.IsNullOrEmpty(Vm.LicenceBannerAr))
        {
            __builder.OpenElement(60, "div");
            __builder.AddAttribute(61, "class", "care-banner " + (Vm.LicenceLocks ? "tone-danger" : "tone-warn"));
            // A thin banner above the body, like the sync row — the rail stays.
            __builder.AddAttribute(62, "style", "margin:0 20px 8px;flex:none;padding:6px 12px");

            __builder.OpenElement(63, "div");
            __builder.AddAttribute(64, "class", "care-banner-text");
            __builder.AddContent(65, Vm.LicenceBannerAr);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(66, "div");
        __builder.AddAttribute(67, "class", "shell-body");
        if (Vm.IsSignedIn)
        {
            __builder.OpenElement(68, "nav");
            __builder.AddAttribute(69, "class", "rail");
            __builder.AddAttribute(70, "aria-label", "القائمة");
            __builder.OpenElement(71, "div");
            __builder.AddAttribute(72, "class", "brand-lockup");
            __builder.OpenComponent<BrandMark>(73);
            __builder.AddComponentParameter(74, "Size", 32);
            __builder.CloseComponent();
            __builder.AddMarkupContent(75, "\r\n                    ");
            __builder.AddMarkupContent(76, "<span class=\"brand-wordmark\">CARE</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(77, "\r\n                ");
            __builder.OpenElement(78, "div");
            __builder.AddAttribute(79, "class", "pharmacy-name");
            __builder.AddAttribute(80, "title", Vm.PharmacyName);
            __builder.AddContent(81, Vm.PharmacyName);
            __builder.CloseElement();
            // The rail lists the destinations PrimaryFor returns for the signed-in role. Each is
            // marked active by comparing its key with the current screen's key.
            foreach (ShellDestination destination in ShellNavigator.PrimaryFor(Vm.SignedInRole))
            {
                __builder.OpenComponent<RailButton>(82);
                __builder.AddComponentParameter(83, "Destination", destination);
                __builder.AddComponentParameter(84, "Active", IsActive(destination));
                __builder.AddComponentParameter(85, "OnPick", EventCallback.Factory.Create<ShellDestination>(this, Pick));
                __builder.CloseComponent();
            }

            __builder.OpenElement(86, "div");
            __builder.AddAttribute(87, "class", "rail-more");
            __builder.OpenElement(88, "button");
            __builder.AddAttribute(89, "type", "button");
            __builder.AddAttribute(90, "class", "btn btn-rail " + (_moreOpen ? "active" : null));
            // Clicking More only flips the flag; the re-render that follows shows or hides the
            // drawer below.
            __builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _moreOpen = !_moreOpen));
            __builder.OpenComponent<Icon>(92);
            __builder.AddComponentParameter(93, "Name", "More");
            __builder.CloseComponent();
            __builder.AddMarkupContent(94, "<span>المزيد</span>");
            __builder.CloseElement();
            if (_moreOpen)
            {
                __builder.OpenElement(95, "div");
                __builder.AddAttribute(96, "class", "rail-drawer");
                foreach (ShellDestination overflow in ShellNavigator.OverflowFor(Vm.SignedInRole))
                {
                    // Attendance is skipped in the browser host even when the role's overflow list
                    // includes it. Other overflow entries render unchanged.
                    if (overflow.Key == "Attendance" && Session.IsWeb)
                    {
                        continue;
                    }

                    __builder.OpenComponent<RailButton>(97);
                    __builder.AddComponentParameter(98, "Destination", overflow);
                    __builder.AddComponentParameter(99, "Active", IsActive(overflow));
                    __builder.AddComponentParameter(100, "OnPick", EventCallback.Factory.Create<ShellDestination>(this, Pick));
                    __builder.CloseComponent();
                }

                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.AddMarkupContent(101, "\r\n\r\n                ");
            __builder.OpenElement(102, "div");
            __builder.AddAttribute(103, "class", "rail-foot");
            __builder.OpenElement(104, "div");
            __builder.AddAttribute(105, "class", "user-chip ellipsis");
            __builder.AddAttribute(106, "title", Vm.UserText);
            __builder.AddContent(107, Vm.UserText);
            __builder.CloseElement();
            // The second-window button and its status text appear only when the session has an
            // IWindowControl. Where Find returns null, this whole block is skipped.
            IWindowControl? windowControl = Session.Find<IWindowControl>();
            if (windowControl is not null)
            {
                __builder.OpenComponent<Btn>(108);
                __builder.AddComponentParameter(109, "Text", "افتح نافذة قراءة ثانية");
                __builder.AddComponentParameter(110, "Key", "Ctrl+Shift+N");
                // The lambda captures this render's windowControl and routes through
                // OpenSecondWindow, so the returned message lands in _secondWindowMessage.
                __builder.AddComponentParameter(111, "OnClick", EventCallback.Factory.Create(this, () => this.OpenSecondWindow(windowControl)));
                __builder.AddComponentParameter(112, "Class", "compact wide");
                __builder.CloseComponent();
                if (!string.IsNullOrEmpty(_secondWindowMessage))
                {
                    __builder.OpenElement(113, "div");
                    __builder.AddAttribute(114, "class", "status-text");
                    __builder.AddContent(115, _secondWindowMessage);
                    __builder.CloseElement();
                }
            }

            __builder.OpenComponent<Btn>(116);
            __builder.AddComponentParameter(117, "Text", "قفل الشاشة");
            __builder.AddComponentParameter(118, "Key", "Ctrl+L");
            __builder.AddComponentParameter(119, "OnClick", EventCallback.Factory.Create(this, Vm.Lock));
            __builder.AddComponentParameter(120, "Class", "compact wide");
            __builder.CloseComponent();
            // Logout is a plain link because signing out of the web host is a server round trip,
            // not a view-model action; it opts out of enhanced navigation so the page reloads and
            // its circuit ends.
            if (Session.IsWeb)
            {
                __builder.AddMarkupContent(121, "<a class=\"btn btn-link\" href=\"/logout\" data-enhance-nav=\"false\">خروج من الصيدلية</a>");
            }

            __builder.OpenElement(122, "div");
            __builder.AddAttribute(123, "class", "status-text");
            // The footer status line joins the host's location text with the app name and the
            // version string from AppVersion.Display.
            __builder.AddContent(124, Session.Host.WhereAr);
            __builder.AddMarkupContent(125, " · CARE ");
            __builder.AddContent(126, AppVersionText);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(127, "main");
        __builder.AddAttribute(128, "class", "screen-host");
        // Any click inside the screen host closes the overflow drawer, so it does not linger over
        // the screen once the user works there.
        __builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _moreOpen = false));
        __builder.OpenComponent<ScreenHost>(130);
        __builder.AddComponentParameter(131, "Screen", Vm.CurrentScreen);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        // The lock overlay is added only while the view model reports the shell locked; the rail
        // and host stay in the tree underneath.
        if (Vm.IsLocked)
        {
            __builder.OpenComponent<LockOverlay>(132);
            __builder.CloseComponent();
        }

        // When the account is closed, a veil with its own z-index is drawn after the lock overlay.
        // It carries no controls, only the brand mark and the notice text.
        if (Vm.IsAccountClosed)
        {
            __builder.OpenElement(133, "div");
            __builder.AddAttribute(134, "class", "lock-veil");
            __builder.AddAttribute(135, "style", "z-index:300");

            __builder.OpenElement(136, "div");
            __builder.AddAttribute(137, "class", "card col gap-12");
            __builder.AddAttribute(138, "style", "max-width:640px;padding:32px;text-align:center;align-items:center");
            __builder.OpenComponent<BrandMark>(139);
            __builder.AddComponentParameter(140, "Size", 56);
            __builder.CloseComponent();
            __builder.AddMarkupContent(141, "\r\n                ");
            __builder.AddMarkupContent(142, "<h2 class=\"h-dialog\">حساب الصيدلية مغلق</h2>\r\n                ");
            __builder.AddMarkupContent(143, "<p style=\"line-height:28px;margin:0\">أُغلق حساب هذه الصيدلية، فتوقّف البرنامج على هذا الجهاز. بياناتك محفوظة كما هي.\r\n                    تواصل مع الدعم لإعادة فتح الحساب، ويعود العمل فور إعادة فتحه.</p>");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The tour overlay is always in the tree; what it shows is left to the Tour model, which
        // is started from OnAfterRenderAsync.
        __builder.OpenComponent<TourOverlay>(144);
        __builder.AddComponentParameter(145, "Model", Vm.Tour);
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>
    /// Both the rail button and the Ctrl+Shift+N chord end here. The host receives the last rail
    /// destination key, and its returned text is kept for display.
    /// </summary>
    private void OpenSecondWindow(IWindowControl window) => _secondWindowMessage = window.OpenSecondWindow(Vm.LastRailDestinationKey);

    private static string AppVersionText => AppVersion.Display;

    /// <summary>
    /// Watching Alerts lets alert-model changes re-render the shell. The key handler is pushed once
    /// and kept for the component's lifetime.
    /// </summary>
    protected override void OnViewModelSet()
    {
        Watch(Vm.Alerts);
        _keys ??= Session.Get<KeyRouter>().Push(ShellKeysAsync, false);
    }

    /// <summary>The shell is the root: on first render it starts the clock, loads the brand and offers the first-run tour once; after each theme change it mirrors the theme onto the page.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The clock starts before branding is awaited, so the time keeps ticking while branding
        // loads.
        if (firstRender)
        {
            Vm.StartClock();
            await Vm.LoadBrandingAsync();

            // The tour is offered only outside the browser.
            if (!Session.IsWeb)
            {
                Vm.Tour.StartIfUnseen();
            }
        }

        // Because _themeApplied is updated before the JS call, a failed call is not retried until
        // the theme actually changes again.
        if (_themeApplied != Vm.IsDarkTheme)
        {
            _themeApplied = Vm.IsDarkTheme;
            try
            {
                // The page receives "dark" or "light", matching IsDarkTheme at this moment.
                await Js.InvokeVoidAsync("trio.setTheme", Vm.IsDarkTheme ? "dark" : "light");
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }

    /// <summary>
    /// Destinations are matched by ordinal key comparison. When there is no current screen, nothing
    /// is active.
    /// </summary>
    private bool IsActive(ShellDestination destination) => Vm.CurrentScreen is { } current && string.Equals(current.Key, destination.Key, StringComparison.Ordinal);

    /// <summary>
    /// Picking a destination always closes the drawer first, so choosing an overflow entry does not
    /// leave the drawer open over the new screen.
    /// </summary>
    private void Pick(ShellDestination destination)
    {
        _moreOpen = false;
        Vm.Navigate(destination.Key);
    }

    /// <summary>The global chords. Ctrl+L locks; Alt+Enter toggles full-screen; Ctrl+Shift+A opens the attendance kiosk window, and Ctrl+Shift+N a second read-only one (when the host offers them). A chord that does nothing here is not handled.</summary>
    private async Task<bool> ShellKeysAsync(string chord)
    {
        // A chord returns true only when something here acted. For example, Ctrl+L while signed
        // out fails its guard, falls to default and returns false, leaving the chord to the
        // router's other handlers.
        switch (chord)
        {
            case "Ctrl+L" when Vm.IsSignedIn:
                Vm.Lock();
                return true;
            // Alt+Enter is always handled: a native window toggles itself, otherwise the page's
            // JavaScript does it.
            case "Alt+Enter":

                // A native window can change state itself; a browser chord needs
                // the Fullscreen API — same key, host-appropriate action.
                IWindowControl? window = Session.Find<IWindowControl>();
                if (window is not null)
                {
                    window.ToggleFullScreen();
                }
                else
                {
                    await Js.InvokeVoidAsync("trio.toggleFullScreen");
                }

                return true;
            // Without an IWindowControl, this guard and the Ctrl+Shift+N guard both fail, so those
            // chords reach default and are reported as unhandled.
            case "Ctrl+Shift+A" when Session.Find<IWindowControl>() is { } attendanceWindow:
                attendanceWindow.OpenAttendanceKiosk();
                return true;
            case "Ctrl+Shift+N" when Session.Find<IWindowControl>() is { } extraWindow:
                OpenSecondWindow(extraWindow);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The key registration is released before the base disposal so the router no longer calls into
    /// this component.
    /// </summary>
    public override void Dispose()
    {
        _keys?.Dispose();
        base.Dispose();
    }
}
