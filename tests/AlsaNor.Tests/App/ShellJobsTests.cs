/*
 * Drives the desktop shell end to end on a fresh temp database from ShellHost.StartAsync, one host
 * per test. Each test creates users through the real stores, signs in through
 * ShellHost.EnterPinAsync so PosSession is set the way the PIN pad sets it, then steers
 * ShellNavigator and the view models it hands out. Checks cover screen keys, Arabic messages and
 * stored rows. Navigations the shell does not await are waited on with ShellHost.UntilAsync.
 * Export tests replace the save dialog with TempDestination and use OneRowGrid where a grid is
 * needed that is not a screen. Disposing each host deletes its data root.
 */
using AlsaNor.Core.Export;
using AlsaNor.Core.Import;
using AlsaNor.Core.Security;
using AlsaNor.Data;
using AlsaNor.Data.Hr;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sync;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.Session;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Tests.App;

/// <summary>The shell's jobs through the real view models the container builds, on a real database.</summary>
public sealed class ShellJobsTests
{
    [Fact]
    public async Task An_empty_database_sends_the_shell_to_the_welcome_flow_which_creates_the_owner_employees_and_shifts()
    {
        // A fresh host per test keeps every case on an empty database with no owner yet.
        await using var host = await ShellHost.StartAsync();
        var shell = host.Shell;
        // The shell opens on the login screen even on an empty database, so this cast holds before
        // any user exists.
        var login = (LoginViewModel)shell.CurrentScreen!.ViewModel;

        // Loading an empty user list is what moves the shell to Welcome, so the key check below
        // only holds after this call.
        await login.LoadUsersCommand.ExecuteAsync(null);

        Assert.Equal("Welcome", shell.CurrentScreen!.Key);
        var welcome = (WelcomeViewModel)shell.CurrentScreen.ViewModel;
        welcome.PharmacyNameAr = "صيدلية الشفاء";
        welcome.Phone = "07700000000";
        welcome.Address = "بغداد";
        // The chained assignment gives PIN and confirmation the same value; a mismatch is refused,
        // as the last test shows.
        welcome.Pin = welcome.PinConfirmation = "2468";
        await welcome.CreateOwnerCommand.ExecuteAsync(null);
        welcome.EmployeeCode = "E1";
        welcome.EmployeeNameAr = "سارة";
        welcome.EmployeeWageText = "500";
        await welcome.AddEmployeeCommand.ExecuteAsync(null);
        welcome.ShiftNameAr = "الصباحي";
        welcome.ShiftEndText = "16:00";
        await welcome.AddShiftCommand.ExecuteAsync(null);
        // Finish is run synchronously and the navigation it starts is not awaited, so the checks
        // below poll instead of reading the screen at once.
        welcome.FinishCommand.Execute(null);

        Assert.Equal(string.Empty, welcome.ErrorMessageAr);
        // The original login view model is polled, so this passes only if the shell returns to
        // that same instance and it reloads to exactly the one owner.
        await ShellHost.UntilAsync(() => shell.CurrentScreen!.Key == "Login" && login.Users.Count == 1);
        Assert.Equal(PosRole.Owner, login.Users[0].Role);
        // The employee and the shift added in the welcome flow are read back from the store, one
        // of each.
        var files = host.Get<EmployeeFileStore>();
        Assert.Equal("سارة", Assert.Single(await files.ListAsync()).FullNameAr);
        Assert.Equal("الصباحي", Assert.Single(await files.ListShiftsAsync()).NameAr);
    }

    [Fact]
    public async Task The_owner_signs_in_with_the_pin_pad_and_a_wrong_pin_is_refused()
    {
        await using var host = await ShellHost.StartAsync();
        var owner = await host.ProvisionOwnerAsync("1234");
        var shell = host.Shell;
        var login = (LoginViewModel)shell.CurrentScreen!.ViewModel;

        // A wrong PIN sets an error, leaves the session signed out and keeps the shell on Login.
        await ShellHost.EnterPinAsync(login, owner.AppUserId, "9999");

        Assert.NotEqual(string.Empty, login.ErrorMessageAr);
        Assert.False(shell.IsSignedIn);
        Assert.Equal("Login", shell.CurrentScreen!.Key);

        // The same login view model takes the retry; EnterPinAsync reloads users and retypes every
        // digit.
        await ShellHost.EnterPinAsync(login, owner.AppUserId, "1234");

        Assert.True(shell.IsSignedIn);
        // Sign-in writes the chosen user into PosSession, which the shell and the stores share.
        Assert.Equal(owner.AppUserId, host.Get<PosSession>().User!.AppUserId);
        // No shift is open yet, so the signed-in owner lands where one is opened.
        Assert.Equal("Shift", shell.CurrentScreen!.Key);
    }

    [Fact]
    public async Task The_rail_shows_a_cashier_only_its_screens_and_the_shell_refuses_one_it_lacks()
    {
        await using var host = await ShellHost.StartAsync();
        var owner = await host.ProvisionOwnerAsync();
        // CreateAsync returns the new user's id, which goes straight to the PIN pad below.
        var cashier = await host.Get<AppUserStore>().CreateAsync("cashier1", "علي", PosRole.Cashier, "5555", owner.AppUserId);
        var shell = host.Shell;
        await ShellHost.EnterPinAsync((LoginViewModel)shell.CurrentScreen!.ViewModel, cashier, "5555");

        // The rail is the primary and overflow destinations for the role together; the exact count
        // of 8 means any screen added to or removed from a cashier's rail fails this test.
        var rail = ShellNavigator.PrimaryFor(shell.SignedInRole).Concat(ShellNavigator.OverflowFor(shell.SignedInRole)).Select(d => d.Key).ToList();
        Assert.Contains("Sale", rail);
        Assert.DoesNotContain("Reports", rail);
        Assert.DoesNotContain("Users", rail);
        Assert.DoesNotContain("Settings", rail);
        Assert.Equal(8, rail.Count);

        // Users and Prescriptions have no permission check of their own: only the role on the rail keeps them shut.
        shell.Navigate("Users");
        shell.Navigate("Prescriptions");
        // Both refused navigations leave the shell where sign-in put it, on Shift, because no
        // shift is open yet.
        Assert.Equal("Shift", shell.CurrentScreen!.Key);
        shell.Navigate("Cashbox");
        // Cashbox is on the cashier's rail, so it opens even with no shift open.
        Assert.Equal("Cashbox", shell.CurrentScreen!.Key);
    }

    [Fact]
    public async Task The_lock_screen_locks_the_till_and_only_the_right_pin_unlocks_it()
    {
        await using var host = await ShellHost.StartAsync();
        var owner = await host.ProvisionOwnerAsync("1234");
        var shell = host.Shell;
        await ShellHost.EnterPinAsync((LoginViewModel)shell.CurrentScreen!.ViewModel, owner.AppUserId, "1234");

        // Locking keeps the signed-in user but makes the session refuse to name an acting user, so
        // calls that need one throw.
        shell.Lock();

        Assert.True(shell.IsLocked);
        Assert.Throws<InvalidOperationException>(() => host.Get<PosSession>().RequireActingAppUserId());
        // The lock screen's PIN pad is a sign-in form on the locked session.
        await ShellHost.EnterPinAsync(host.Get<LoginViewModel>(), owner.AppUserId, "0000");
        // A wrong PIN on the lock screen leaves the till locked.
        Assert.True(shell.IsLocked);
        await ShellHost.EnterPinAsync(host.Get<LoginViewModel>(), owner.AppUserId, "1234");
        // Only the right PIN for the same user unlocks, and the acting user is that owner again.
        Assert.False(shell.IsLocked);
        Assert.Equal(owner.AppUserId, host.Get<PosSession>().RequireActingAppUserId());
    }

    [Fact]
    public async Task The_grid_on_screen_exports_to_an_xlsx_file_that_opens_with_its_rows()
    {
        // TempDestination records the suggested name and returns a fresh temp .xlsx path, since
        // Cancel is left false.
        var destination = new TempDestination();
        await using var host = await ShellHost.StartAsync(destination);
        var owner = await host.ProvisionOwnerAsync("1234");
        var shell = host.Shell;
        await ShellHost.EnterPinAsync((LoginViewModel)shell.CurrentScreen!.ViewModel, owner.AppUserId, "1234");
        var shift = (ShiftViewModel)shell.CurrentScreen!.ViewModel;
        // A shift opened with a float of 100 gives the cash book at least one line; the cashbox
        // loads it asynchronously, hence the wait below.
        shift.OpeningFloatText = "100";
        await shift.OpenShiftCommand.ExecuteAsync(null);
        shell.Navigate("Cashbox");
        var cashbox = (CashboxViewModel)shell.CurrentScreen!.ViewModel;
        await ShellHost.UntilAsync(() => cashbox.CashBook.Count > 0);

        // The export acts on whatever screen is current, which here is the cashbox.
        await shell.ExportCurrentCommand.ExecuteAsync(null);

        try
        {
            Assert.StartsWith("دفتر النقد ", destination.SuggestedName);
            Assert.EndsWith(".xlsx", destination.SuggestedName);
            // The success message names only the file, not its folder.
            Assert.Equal("حُفظ الملف: " + Path.GetFileName(destination.Path), shell.ExportMessageAr);
            await using var file = File.OpenRead(destination.Path!);
            var sheet = XlsxSheetReader.Read(file);
            var expected = cashbox.BuildExportSheet()!;
            Assert.Equal(expected.ColumnsAr, sheet.Header);
            // Each expected row is compared as the plain text of its cells, and only as many sheet
            // rows as the grid built are checked; any later rows are not compared.
            Assert.Equal(
                expected.Rows.Select(row => row.Select(cell => cell.ToPlainText())),
                sheet.Rows.Take(expected.Rows.Count));
            // The float typed as 100 appears in some row in the form "100.000".
            Assert.Contains(sheet.Rows, row => row.Contains("100.000"));
        }
        finally
        {
            // The file is written to the temp folder, not under the data root that host disposal
            // deletes, so it is removed here.
            File.Delete(destination.Path!);
        }
    }

    [Fact]
    public async Task The_licence_state_reads_the_stored_lease_and_a_lapsed_one_locks_reports_and_export()
    {
        await using var host = await ShellHost.StartAsync();
        var owner = await host.ProvisionOwnerAsync("1234");
        var shell = host.Shell;
        await ShellHost.EnterPinAsync((LoginViewModel)shell.CurrentScreen!.ViewModel, owner.AppUserId, "1234");
        // The approval dialog is given the owner and the right PIN before Reports is opened, so
        // any approval the navigation asks for is granted; the wait then lets the un-awaited
        // navigation land.
        host.Approval.Answer = (owner.AppUserId, "1234");
        shell.Navigate("Reports");
        await ShellHost.UntilAsync(() => shell.CurrentScreen!.Key == "Reports");
        // Leaving Reports makes the later refused navigation visible as staying on Dashboard.
        shell.Navigate("Dashboard");

        // A stored lease that does not verify (no key is made here) reads as lapsed once the store loads it.
        host.Get<IMainDbWriteGate>().Execute(WriteIntent.On("app_settings"), connection =>
        {
            using var insert = WriteGate.CreateCommand(connection);
            insert.CommandText = """
                INSERT INTO app_settings (setting_key, setting_value, value_type, scope, is_secret, updated_at_utc)
                VALUES ('licence.lease', 'e30.e30.AAAA', 'string', 'Device', 0, 0), ('licence.server_key', 'AAAA', 'string', 'Device', 0, 0);
                """;
            return insert.ExecuteNonQuery();
        });
        // The licence store reads these settings only when it loads, so the lapse shows up only
        // after this call.
        await host.Get<LicenceStore>().LoadAsync(CancellationToken.None);

        var licence = host.Get<ILicenceState>();
        Assert.Equal(LicenceLevel.Lapsed, licence.Level);
        // With the licence locked, Reports is refused: the shell stays on Dashboard and puts the
        // lapsed message in ExportMessageAr.
        Assert.True(shell.LicenceLocks);
        shell.Navigate("Reports");
        Assert.Equal("Dashboard", shell.CurrentScreen!.Key);
        Assert.Equal(LicenceState.LockedLapsedAr, shell.ExportMessageAr);
        // The export service refuses a non-empty grid for a signed-in owner with the same lapsed
        // message.
        var export = await host.Get<GridExportService>().ExportAsync(new OneRowGrid());
        Assert.Equal(LicenceState.LockedLapsedAr, export.MessageAr);
    }

    [Fact]
    public async Task Export_is_refused_to_a_cashier_and_writes_nothing_for_an_empty_grid_or_a_cancelled_dialog()
    {
        // With Cancel set, the destination records the suggested name but returns null, as a
        // closed save dialog does.
        var destination = new TempDestination { Cancel = true };
        await using var host = await ShellHost.StartAsync(destination);
        var owner = await host.ProvisionOwnerAsync();
        var cashier = await host.Get<AppUserStore>().CreateAsync("cashier1", "علي", PosRole.Cashier, "5555", owner.AppUserId);
        var session = host.Get<PosSession>();
        var export = host.Get<GridExportService>();

        // The session is signed in directly, bypassing the PIN pad, using the user row as
        // ListActiveWithPinAsync returns it.
        session.SignIn((await host.Get<AppUserStore>().ListActiveWithPinAsync()).Single(u => u.AppUserId == cashier));
        // A cashier is refused with the owner-only message.
        Assert.Equal(GridExportService.OwnerOnlyAr, (await export.ExportAsync(new OneRowGrid())).MessageAr);

        session.SignIn(owner);
        // With no shift open the cashbox has nothing on screen, so export stops with the no-data
        // message before asking where to save, which leaves SuggestedName null.
        Assert.Equal("لا توجد بيانات معروضة لتصديرها.", (await export.ExportAsync(host.Get<CashboxViewModel>())).MessageAr);
        Assert.Null(destination.SuggestedName);
        // A grid with a row reaches the dialog, whose null answer cancels the export with no path.
        var cancelled = await export.ExportAsync(new OneRowGrid());
        Assert.Equal("أُلغي التصدير.", cancelled.MessageAr);
        Assert.Null(cancelled.Path);
    }

    [Fact]
    public async Task The_welcome_flow_refuses_a_mismatched_pin_and_a_second_owner()
    {
        await using var host = await ShellHost.StartAsync();
        var welcome = host.Get<WelcomeViewModel>();
        welcome.PharmacyNameAr = "صيدلية الشفاء";
        welcome.Phone = "07700000000";
        welcome.Address = "بغداد";
        welcome.Pin = "2468";
        welcome.PinConfirmation = "2469";

        // The mismatched confirmation is refused with its own message.
        await welcome.CreateOwnerCommand.ExecuteAsync(null);
        Assert.Equal(WelcomeViewModel.PinConfirmationMessageAr, welcome.ErrorMessageAr);

        // The owner is made behind the view model's back, so a now-matching PIN is refused as
        // already provisioned, and the store still holds one user.
        await host.ProvisionOwnerAsync();
        welcome.PinConfirmation = "2468";
        await welcome.CreateOwnerCommand.ExecuteAsync(null);
        Assert.Equal(WelcomeViewModel.AlreadyProvisionedMessageAr, welcome.ErrorMessageAr);
        Assert.Single(await host.Get<AppUserStore>().ListAllAsync());
    }

    private sealed class TempDestination : IExportDestination
    {
        public bool Cancel { get; init; }

        public string? SuggestedName { get; private set; }

        public string? Path { get; private set; }

        /// <summary>
        /// A null return stands for a cancelled dialog; otherwise the chosen path is kept for the
        /// test to open and delete.
        /// </summary>
        public string? AskWhereToSave(string suggestedFileName)
        {
            SuggestedName = suggestedFileName;
            if (Cancel)
            {
                return null;
            }

            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            return Path;
        }
    }

    /// <summary>
    /// The smallest grid that is not empty: one column and one row.
    /// </summary>
    private sealed class OneRowGrid : IExportableGrid
    {
        public ExportSheet? BuildExportSheet()
        {
            var sheet = new ExportSheet("قائمة", "عمود");
            sheet.Add(ExportCell.Of("سطر"));
            return sheet;
        }
    }
}
