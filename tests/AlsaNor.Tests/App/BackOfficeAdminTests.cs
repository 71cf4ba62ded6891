/*
 * Drives the back-office admin screens end to end. Each test starts a BackOfficeRig over a real
 * database and registers only the gateway and view model under test. It then resolves the view
 * model and runs its commands the way the UI would. Results are checked in two places: the Arabic
 * messages left on the view model, and the state read back through stores, the printer probe or a
 * freshly restarted host. The rig is disposed by await using at the end of each test. The tour
 * test stands apart and uses a TourStore on a temporary file instead of the rig.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Attendance;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Devices;
using AlsaNor.Attendance.Employees;
using AlsaNor.Attendance.Hosting;
using AlsaNor.Core.Security;
using AlsaNor.Data.Backup;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Feedback;
using AlsaNor.Data.Hr;
using AlsaNor.Data.Support;
using AlsaNor.Desktop;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.Onboarding;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.Session;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Tests.Data;

namespace AlsaNor.Tests.App;

/// <summary>Users, settings and backup through their view models, gateways and a real database.</summary>
public sealed class BackOfficeAdminTests
{
    /// <summary>
    /// The first create carries a letter in the PIN and must stop at validation. The second create
    /// uses digits only and must succeed. The PIN is then checked through AppUserStore itself, so
    /// the test proves the account can really sign in and not only that the view model reported
    /// success.
    /// </summary>
    [Fact]
    public async Task A_user_is_created_and_listed_and_a_pin_with_letters_is_refused()
    {
        // The callback adds registrations to the rig's container before it is built, so the
        // screen's own gateway and view model resolve with the rig's database and session behind
        // them.
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IUsersGateway, UsersGateway>();
            services.AddSingleton<UsersViewModel>();
        });
        var vm = rig.Get<UsersViewModel>();
        (vm.NewUsername, vm.NewDisplayName, vm.NewRole, vm.NewPin) = ("sara", "سارة", PosRole.Pharmacist, "12a4");

        await vm.CreateCommand.ExecuteAsync(null);
        Assert.Equal("الرمز السرّي أرقامٌ فقط، وأربعة على الأقل.", vm.ErrorMessageAr);

        // Only the PIN changes, so the second attempt shows that the PIN was the sole reason for
        // the refusal.
        vm.NewPin = "4321";
        await vm.CreateCommand.ExecuteAsync(null);
        Assert.Equal(("أُنشئ الحساب «سارة».", string.Empty), (vm.MessageAr, vm.ErrorMessageAr));
        // Reloads before the lookup so the row is read back from storage rather than taken from
        // the create step.
        await vm.LoadAsync();
        var row = Assert.Single(vm.Users, u => u.Username == "sara");
        Assert.Equal(PosRole.Pharmacist, row.Role);
        var verified = await rig.Get<AppUserStore>().VerifyPinAsync(row.Id, "4321");
        Assert.Equal(PinVerifyOutcome.Ok, verified.Outcome);
    }

    /// <summary>
    /// Saving works while the rig's owner is signed in, and the same view model then refuses once a
    /// cashier holds the session. This shows the role check reads the current PosSession at save
    /// time, not at construction.
    /// </summary>
    [Fact]
    public async Task A_setting_is_saved_the_test_page_reaches_the_printer_and_a_cashier_is_kept_out()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<ISettingsGateway, SettingsGateway>();
            services.AddSingleton<SettingsViewModel>();
        });
        var vm = rig.Get<SettingsViewModel>();

        vm.UseDarkTheme = true;
        await vm.SaveThemeCommand.ExecuteAsync(null);
        Assert.Equal("حُفظ المظهر. يتغيّر المظهر فور الحفظ.", vm.ThemeMessageAr);
        // The theme is read back from the settings gateway under the key "ui.theme", compared
        // ignoring case.
        Assert.Equal("dark", (await rig.Get<ISettingsGateway>().ReadSettingsAsync())["ui.theme"], ignoreCase: true);

        await vm.TestPrintCommand.ExecuteAsync(null);
        Assert.Equal("أُرسل الاختبار إلى الطابعة.", vm.PrinterMessageAr);
        Assert.True(await rig.PrintedAsync());

        // The cashier account is recorded as created by the owner's AppUserId.
        var cashierId = await rig.Get<AppUserStore>().CreateAsync("ali", "علي", PosRole.Cashier, "5678", rig.Owner.AppUserId);
        // PosSession is the rig's shared session, so signing in here changes who the
        // already-resolved view model sees.
        rig.Get<PosSession>().SignIn(new SignedInUser(cashierId, "ali", "علي", PosRole.Cashier));
        vm.UseDarkTheme = false;
        await vm.SaveThemeCommand.ExecuteAsync(null);
        Assert.Equal("الإعدادات للمالك فقط.", vm.ThemeMessageAr);
    }

    /// <summary>
    /// The backup is taken before an item is stocked. A successful restore must therefore make that
    /// item disappear. The first restore attempt without the confirmation word must leave
    /// RestartRequired false.
    /// </summary>
    [Fact]
    public async Task A_backup_is_restored_over_later_changes_once_the_confirmation_word_is_typed()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            // Built by a factory because the gateway's last argument is a directory path, here the
            // system temp folder, which the container cannot supply.
            services.AddSingleton<IBackupRestoreGateway>(provider => new BackupRestoreGateway(
                provider.GetRequiredService<DatabaseRestoreService>(),
                provider.GetRequiredService<BackupDestinationReader>(),
                provider.GetRequiredService<DiagnosticBundleBuilder>(),
                Path.GetTempPath()));
            services.AddSingleton<BackupRestoreViewModel>();
        });
        await rig.Get<BackupService>().RunAsync();
        var (itemId, _) = await rig.StockedItemAsync();
        var vm = rig.Get<BackupRestoreViewModel>();

        await vm.LoadCommand.ExecuteAsync(null);
        vm.Selected = Assert.Single(vm.Backups);
        // Polls for up to 250 × 20 ms = 5 s, because the warning for the selected backup arrives
        // after the setter returns.
        for (var i = 0; i < 250 && vm.WarningAr.Length == 0; i++)
        {
            await Task.Delay(20);
        }
        await vm.RestoreCommand.ExecuteAsync(null);
        Assert.False(vm.RestartRequired);

        vm.ConfirmationText = BackupRestoreViewModel.ConfirmationWordAr;
        await vm.RestoreCommand.ExecuteAsync(null);
        // MessageAr is passed as the assertion's message so a failed restore shows its reason.
        Assert.True(vm.RestartRequired, vm.MessageAr);

        // The rig's host is disposed before a new MainDatabaseHost opens the same DataRoot, so the
        // check reads the restored database from disk.
        await rig.Host.DisposeAsync();
        await using var restarted = await MainDatabaseHost.StartAsync(rig.Host.DataRoot);
        Assert.Null(await restarted.Get<ItemStore>().ReadAsync(itemId));
    }

    /// <summary>
    /// Raising with only a subject must be refused; adding the body lets the same command succeed.
    /// The single ticket starts live and is no longer live after CloseSelectedCommand. The feedback
    /// part is reached through vm.Feedback on the same screen.
    /// </summary>
    [Fact]
    public async Task A_support_ticket_is_raised_and_closed_and_a_feedback_note_is_kept()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            // Both services are built by factories because they take AppVersion.Display as an
            // extra constructor argument beside their container dependencies.
            services.AddSingleton(provider => new InternalFeedbackService(
                provider.GetRequiredService<IMainDbWriteGate>(), provider.GetRequiredService<IMainDbConnectionSource>(),
                provider.GetRequiredService<AlsaNor.Core.Time.IClock>(), AppVersion.Display));
            services.AddSingleton(provider => new SupportTicketService(
                provider.GetRequiredService<IMainDbWriteGate>(), provider.GetRequiredService<IMainDbConnectionSource>(),
                provider.GetRequiredService<AlsaNor.Core.Time.IClock>(), AppVersion.Display));
            services.AddSingleton<IFeedbackGateway, FeedbackGateway>();
            services.AddSingleton<FeedbackViewModel>();
            services.AddSingleton<ISupportGateway, SupportGateway>();
            services.AddSingleton<SupportViewModel>();
        });
        var vm = rig.Get<SupportViewModel>();

        vm.SubjectText = "الطابعة لا تقطع الورق";
        await vm.RaiseCommand.ExecuteAsync(null);
        Assert.Equal("اكتب الموضوع والشرح أولًا.", vm.ErrorMessageAr);
        vm.BodyText = "بعد كل فاتورة يبقى الورق متصلًا.";
        await vm.RaiseCommand.ExecuteAsync(null);
        vm.SelectedLine = Assert.Single(vm.Lines);
        Assert.True(vm.SelectedLine.Ticket.IsLive);
        await vm.CloseSelectedCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.False(Assert.Single(vm.Lines).Ticket.IsLive);

        vm.Feedback.BodyText = "زر البحث صغير.";
        await vm.Feedback.SaveCommand.ExecuteAsync(null);
        Assert.Equal("زر البحث صغير.", Assert.Single(vm.Feedback.Lines).Body);
    }

    /// <summary>
    /// With no advance on record, an advance deduction of 5 is refused. Clearing it and entering a
    /// bonus of "10" issues the payslip with a bonus line of 10_000 minor units, so typed amounts
    /// are scaled by 1000. The payslip is then printed.
    /// </summary>
    [Fact]
    public async Task A_payslip_is_issued_with_a_bonus_and_printed_and_an_advance_deduction_without_an_advance_is_refused()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            // Gives the attendance stores their own fresh directory under the temp folder so runs
            // do not share files.
            services.AddAttendanceLan(new AttendanceLanOptions
            {
                DataDirectory = Path.Combine(Path.GetTempPath(), "alsanor-att-" + Guid.NewGuid().ToString("N")),
            });
            // Removes the registration whose implementation type is AttendanceLanHostedService so
            // that hosted service is not part of the container. Single throws if that registration
            // is missing or appears more than once.
            services.Remove(services.Single(d => d.ImplementationType == typeof(AttendanceLanHostedService)));
            services.AddSingleton<IStaffGateway, StaffGateway>();
            services.AddSingleton<StaffViewModel>();
        });
        // The three stores' schemas are created here because the test sets up their tables itself
        // instead of through the hosted service.
        await rig.Get<EmployeeStore>().EnsureSchemaAsync();
        await rig.Get<AttendanceEventStore>().EnsureSchemaAsync();
        await rig.Get<EmployeeDeviceStore>().EnsureSchemaAsync();
        await rig.Get<EmployeeFileStore>().CreateAsync(
            string.Empty, "سارة كاظم", "صيدلانية", "الصيدلية", string.Empty, 600_000, WageTypes.Monthly, rig.Owner.AppUserId);
        var vm = rig.Get<StaffViewModel>();
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Equal("سارة كاظم", vm.SelectedEmployee!.NameAr);
        (vm.PeriodStart, vm.PeriodEnd, vm.AdvanceDeductionText) = ("2026-11-01", "2026-11-30", "5");

        await vm.IssuePayslipCommand.ExecuteAsync(null);
        Assert.Equal("خصم السلفة أكبر من الرصيد الجاري.", vm.ErrorMessageAr);

        (vm.AdvanceDeductionText, vm.BonusText) = (string.Empty, "10");
        await vm.IssuePayslipCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.StartsWith("الكشف مُسجَّل", vm.PayslipStatusAr);
        Assert.Contains(vm.PayslipLines, l => l.Line.NoteAr == "مكافأة" && l.Line.AmountMinor == 10_000);
        await vm.PrintPayslipCommand.ExecuteAsync(null);
        Assert.True(await rig.PrintedAsync());
    }

    /// <summary>
    /// An item expiring ten days from today supplies the computed shelf alerts. The sync writer
    /// records one stored alert. Dismissing before anything is loaded or selected must fail; after
    /// loading, the one recorded alert is dismissed and the recorded list ends empty.
    /// </summary>
    [Fact]
    public async Task The_alert_inbox_lists_a_recorded_alert_beside_the_shelf_alerts_and_dismisses_it()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IAlertGateway, AlertGateway>();
            services.AddSingleton<IAlertInboxGateway, AlertInboxGateway>();
            services.AddSingleton<AlertsCenterViewModel>();
        });
        await rig.StockedItemAsync(expiry: DateTime.Today.AddDays(10).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        await rig.Get<AlsaNor.Data.Sync.SyncGateWriter>().RaiseSyncAlertAsync("SyncStalled", "warning", "المزامنة متوقّفة", "لم يُرفع شيء منذ ساعة.");
        var vm = rig.Get<AlertsCenterViewModel>();

        await vm.DismissCommand.ExecuteAsync(null);
        Assert.Equal("اختر تنبيهًا مسجَّلًا أوّلًا.", vm.ErrorMessageAr);

        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        vm.SelectedRecorded = Assert.Single(vm.Recorded);
        Assert.NotEmpty(vm.Computed);
        await vm.DismissCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.Empty(vm.Recorded);
    }

    /// <summary>
    /// A branch with a name but no code is refused. Once the code is set, creation adds exactly one
    /// branch, pending approval, and approving it clears any error.
    /// </summary>
    [Fact]
    public async Task A_branch_is_created_pending_and_approved_and_one_without_a_code_is_refused()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IBranchesGateway, BranchesGateway>();
            services.AddSingleton<BranchesViewModel>();
        });
        var vm = rig.Get<BranchesViewModel>();
        await vm.LoadCommand.ExecuteAsync(null);
        var before = vm.Branches.Count;

        vm.NewBranchName = "فرع الكرادة";
        await vm.CreateBranchCommand.ExecuteAsync(null);
        Assert.Equal("اكتب رمز الفرع واسمه.", vm.ErrorMessageAr);

        vm.NewBranchCode = "KRD";
        await vm.CreateBranchCommand.ExecuteAsync(null);
        Assert.Equal((string.Empty, "أُنشئ الفرع «فرع الكرادة» بانتظار الموافقة."), (vm.ErrorMessageAr, vm.StatusMessageAr));
        Assert.Equal(before + 1, vm.Branches.Count);
        vm.SelectedBranch = vm.Branches.Single(b => b.NameAr == "فرع الكرادة");
        await vm.ApproveBranchCommand.ExecuteAsync(null);
        Assert.Equal(("اعتُمد الفرع «فرع الكرادة».", string.Empty), (vm.StatusMessageAr, vm.ErrorMessageAr));
    }

    /// <summary>
    /// The tour is run to its end by pressing Next until IsRunning turns false. The destinations
    /// raised must match, in order, every step that has one. The loop relies on NextCommand
    /// eventually ending the tour.
    /// </summary>
    [Fact]
    public void The_tour_walks_every_screen_once_and_is_not_offered_again_after_it_is_finished()
    {
        // A fresh directory per run keeps an earlier run's seen-marker from suppressing the tour.
        var path = Path.Combine(Path.GetTempPath(), "alsanor-tour-" + Guid.NewGuid().ToString("N"), "tour-seen.txt");
        var vm = new TourViewModel(new TourStore(path));
        var visited = new List<string>();
        vm.DestinationRequested += (_, destination) => visited.Add(destination);

        vm.StartIfUnseen();
        while (vm.IsRunning)
        {
            vm.NextCommand.Execute(null);
        }

        Assert.Equal(TourViewModel.Steps.Where(s => s.Destination is not null).Select(s => s.Destination!), visited);
        // A new view model over the same file stands in for the next program start, and it must
        // not offer the tour again.
        Assert.False(new TourViewModel(new TourStore(path)).ShouldRunOnStartup);
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }
}
