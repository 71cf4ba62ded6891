using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Security;
using AlsaNor.Data.Backup;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.Session;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Tests.Data;

namespace AlsaNor.Tests.App;

/// <summary>Users, settings and backup through their view models, gateways and a real database.</summary>
public sealed class BackOfficeAdminTests
{
    [Fact]
    public async Task A_user_is_created_and_listed_and_a_pin_with_letters_is_refused()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IUsersGateway, UsersGateway>();
            services.AddSingleton<UsersViewModel>();
        });
        var vm = rig.Get<UsersViewModel>();
        (vm.NewUsername, vm.NewDisplayName, vm.NewRole, vm.NewPin) = ("sara", "سارة", PosRole.Pharmacist, "12a4");

        await vm.CreateCommand.ExecuteAsync(null);
        Assert.Equal("الرمز السرّي أرقامٌ فقط، وأربعة على الأقل.", vm.ErrorMessageAr);

        vm.NewPin = "4321";
        await vm.CreateCommand.ExecuteAsync(null);
        Assert.Equal(("أُنشئ الحساب «سارة».", string.Empty), (vm.MessageAr, vm.ErrorMessageAr));
        await vm.LoadAsync();
        var row = Assert.Single(vm.Users, u => u.Username == "sara");
        Assert.Equal(PosRole.Pharmacist, row.Role);
        var verified = await rig.Get<AppUserStore>().VerifyPinAsync(row.Id, "4321");
        Assert.Equal(PinVerifyOutcome.Ok, verified.Outcome);
    }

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
        Assert.Equal("dark", (await rig.Get<ISettingsGateway>().ReadSettingsAsync())["ui.theme"], ignoreCase: true);

        await vm.TestPrintCommand.ExecuteAsync(null);
        Assert.Equal("أُرسل الاختبار إلى الطابعة.", vm.PrinterMessageAr);
        var bytes = rig.Printer.ReceivedBytes();
        for (var i = 0; i < 250 && !bytes.AsSpan().EndsWith(new byte[] { 0x1D, 0x56, 0x01 }); i++)
        {
            await Task.Delay(20);
            bytes = rig.Printer.ReceivedBytes();
        }
        Assert.Equal([0x1B, 0x40], bytes[..2]);

        var cashierId = await rig.Get<AppUserStore>().CreateAsync("ali", "علي", PosRole.Cashier, "5678", rig.Owner.AppUserId);
        rig.Get<PosSession>().SignIn(new SignedInUser(cashierId, "ali", "علي", PosRole.Cashier));
        vm.UseDarkTheme = false;
        await vm.SaveThemeCommand.ExecuteAsync(null);
        Assert.Equal("الإعدادات للمالك فقط.", vm.ThemeMessageAr);
    }

    [Fact]
    public async Task A_backup_is_restored_over_later_changes_once_the_confirmation_word_is_typed()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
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
        for (var i = 0; i < 250 && vm.WarningAr.Length == 0; i++)
        {
            await Task.Delay(20);
        }
        await vm.RestoreCommand.ExecuteAsync(null);
        Assert.False(vm.RestartRequired);

        vm.ConfirmationText = BackupRestoreViewModel.ConfirmationWordAr;
        await vm.RestoreCommand.ExecuteAsync(null);
        Assert.True(vm.RestartRequired, vm.MessageAr);

        await rig.Host.DisposeAsync();
        await using var restarted = await MainDatabaseHost.StartAsync(rig.Host.DataRoot);
        Assert.Null(await restarted.Get<ItemStore>().ReadAsync(itemId));
    }
}
