/*
 * Checks the sync status widget, the review queue and the enrolment screen against a real
 * database, with the sync client registered through AddSyncClient. StartAsync removes the outbox
 * flush and watchdog hosted services, so nothing sends changes or moves the sync state during a
 * test. Tests that read status call ISyncStatusGateway.CaptureAsync themselves first, so the view
 * models see a snapshot taken after the test's own setup.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AlsaNor.Attendance.Hosting;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Sync;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Tests.Data;

namespace AlsaNor.Tests.App;

/// <summary>The sync status widget through its gateway and the sync client on a real database.</summary>
public sealed class BackOfficeSyncTests
{
    /// <summary>The sync client as the hosts add it, without its two background loops, and the sync screens.</summary>
    private static Task<BackOfficeRig> StartAsync() => BackOfficeRig.StartAsync(services =>
    {
        // Device facts come from SyncTill's test type rather than from the machine.
        services.AddSingleton<IDeviceFacts, SyncTill.TestDeviceFacts>();
        services.AddSyncClient(new SyncClientOptions());
        // ToArray copies the matching descriptors first, because removing items from the
        // collection while Where is enumerating it would throw.
        foreach (var loop in services.Where(d => d.ServiceType == typeof(IHostedService)
            && (d.ImplementationType == typeof(OutboxFlushService) || d.ImplementationType == typeof(SyncWatchdogService))).ToArray())
        {
            services.Remove(loop);
        }
        services.AddSingleton<AttendanceStatus>();
        services.AddSingleton<ISyncStatusGateway, SyncStatusGateway>();
        services.AddSingleton<IEmergencyBypassGateway, EmergencyBypassGateway>();
        services.AddSingleton<SyncStatusViewModel>();
        services.AddSingleton<ISyncReviewGateway, SyncReviewGateway>();
        services.AddSingleton<SyncReviewViewModel>();
        services.AddSingleton<IEnrolmentClient, EnrolmentClient>();
        services.AddSingleton<EnrolmentViewModel>();
    });

    [Fact]
    public async Task The_enrolment_screen_links_the_till_to_the_server_typed_in_it()
    {
        // Registers one tenant, and the test then types the tenant name, a device name and the
        // server's address into the screen.
        await using var server = await AlsaNor.Stubs.SyncServer.SyncServerStandIn.StartAsync(0);
        server.AddTenant("pharmacy", "secret", "صيدلية الشفاء");
        await using var rig = await StartAsync();
        var vm = rig.Get<EnrolmentViewModel>();
        (vm.TenantUsername, vm.DeviceName, vm.ServerAddress) = ("pharmacy", "الكاشير 1", server.BaseAddress.ToString());

        // Without a password the link does not enrol the till. Once the password is set, the
        // second link enrols it and the credential store holds the server's address.
        await vm.LinkCommand.ExecuteAsync(null);
        Assert.False(vm.IsEnrolled);
        vm.Password = "secret";
        await vm.LinkCommand.ExecuteAsync(null);

        // MessageAr is passed as the failure text, so a failed link shows the screen's own
        // message.
        Assert.True(vm.IsEnrolled, vm.MessageAr);
        Assert.Equal(server.BaseAddress, rig.Get<ICloudCredentialStore>().Current.BaseAddress);
    }

    [Fact]
    public async Task A_change_not_yet_sent_waits_in_the_review_queue_and_the_widget_counts_it()
    {
        await using var rig = await StartAsync();
        // Creating an item leaves a change waiting to be sent. CaptureAsync takes the status
        // snapshot that the review view model reads for its pending count.
        await rig.Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(), rig.Owner.AppUserId);
        await rig.Get<ISyncStatusGateway>().CaptureAsync();
        var vm = rig.Get<SyncReviewViewModel>();

        await vm.LoadCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ErrorAr);
        Assert.NotEmpty(vm.Queue);
        // The widget's pending count must match the number of queued rows.
        Assert.Equal(vm.Queue.Count, vm.Status.PendingCount);
        Assert.Empty(vm.Quarantine);
    }

    [Fact]
    public async Task An_owed_restore_blocks_selling_until_the_owner_bypasses_it_with_the_confirmation_word()
    {
        await using var rig = await StartAsync();
        // Writing awaiting_recovery_pull to the sync gate puts recovery into Required, and the
        // widget then blocks selling and offers the owner's emergency bypass.
        await rig.Get<SyncGateWriter>().ApplyAsync("awaiting_recovery_pull", "test");
        await rig.Get<ISyncStatusGateway>().CaptureAsync();
        var vm = rig.Get<SyncStatusViewModel>();
        Assert.Equal((true, true, SyncStatusText.RecoveryRequiredAr), (vm.IsBlocking, vm.CanAuthoriseEmergencyBypass, vm.StatusTextAr));
        vm.ApprovalPrompt = () => Task.FromResult<(Guid, string)?>((rig.Owner.AppUserId, "1234"));

        // A reply other than the confirmation word leaves the typed text in place and recovery
        // still Required, even though the prompt supplies the owner's id and PIN.
        vm.EmergencyConfirmation = "نعم";
        await vm.AuthoriseEmergencyBypassCommand.ExecuteAsync(null);
        Assert.Equal("نعم", vm.EmergencyConfirmation);
        Assert.Equal(RecoveryState.Required, rig.Get<ISyncStatusSource>().Current.Recovery);

        // The exact confirmation word clears the field, moves recovery to Bypassed and lifts the
        // block, and the status text becomes the emergency banner.
        vm.EmergencyConfirmation = EmergencyBypass.ConfirmationWord;
        await vm.AuthoriseEmergencyBypassCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.EmergencyConfirmation);
        var snapshot = rig.Get<ISyncStatusSource>().Current;
        Assert.Equal((RecoveryState.Bypassed, false), (snapshot.Recovery, snapshot.IsBlocking));
        Assert.Equal(SyncStatusText.EmergencyBannerAr, SyncStatusText.Status(snapshot));
    }
}
