using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Security;
using AlsaNor.Hardware.Printing;

namespace AlsaNor.Desktop.Services;

/// <summary>
/// Kicks the cash drawer, and only ever through the path that leaves a record.
/// </summary>
/// <remarks>
/// <para><b>The open is after the record, never before it.</b> The drawer either opens after a drawer-open
/// entry has been written, or nothing opens at all.</para>
/// </remarks>
public sealed class CashDrawerService
{
    private readonly IReceiptPrinter _printer;
    private readonly IDrawerOpenRecorder _recorder;
    private readonly PermissionChecker _permissions;
    private readonly PrinterOptions _options;

    public CashDrawerService(
        IReceiptPrinter printer,
        IDrawerOpenRecorder recorder,
        PermissionChecker permissions,
        PrinterOptions options)
    {
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(options);

        _printer = printer;
        _recorder = recorder;
        _permissions = permissions;
        _options = options;
    }

    /// <summary>
    /// Opens the drawer on behalf of <paramref name="actingUser"/>, once the open-drawer permission is
    /// granted — and not otherwise.
    /// </summary>
    /// <remarks>
    /// <para>When <paramref name="alreadyAuthorised"/> is supplied it is used as the grant, and the permission
    /// checker is not asked again.</para>
    /// <para><c>false</c> means <b>the drawer did not open and nothing was recorded</b>.</para>
    /// </remarks>
    public async Task<bool> KickAsync(
        SignedInUser actingUser,
        DrawerOpenReason reason,
        Guid? documentId,
        Func<Task<(Guid ManagerAppUserId, string ElementRef)?>> promptForApproval,
        Guid? cashSessionId = default,
        PermissionGrant? alreadyAuthorised = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actingUser);
        ArgumentNullException.ThrowIfNull(promptForApproval);

        // A supplied grant skips the checker entirely, so the caller alone is responsible for it
        // coming from the same permission and user.
        var result = alreadyAuthorised
            ?? await _permissions.RequireAsync(
                actingUser,
                PosPermission.OpenDrawerWithoutSale,
                promptForApproval,
                cancellationToken).ConfigureAwait(false);

        // Returning here leaves both the log and the drawer untouched, matching the "false means
        // nothing happened" rule.
        if (!result.Granted)
        {
            return false;
        }

        // A grant with no approver throws before anything is written, so a recorded open always
        // names a person.
        var approver = result.ApprovedByAppUserId
            ?? throw new InvalidOperationException(
                "A granted permission named no approver; a drawer opening may not be recorded against a person who does not exist.");

        // The record is awaited first; if it throws, the printer is never reached and the drawer
        // stays shut.
        await _recorder.RecordAsync(new DrawerKickRequest(actingUser.AppUserId, approver, reason, documentId, NoteFor(reason), cashSessionId), cancellationToken).ConfigureAwait(false);

        // If this call fails after the record was written, the log shows an open that did not
        // happen; it never shows a missing open.
        await _printer.OpenCashDrawerRealtimeAsync(_options.DrawerPin, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The switch throws for any unmapped reason, and it runs inside the record call above, so a
    /// new reason fails before the drawer moves.
    /// </summary>
    private static string NoteFor(DrawerOpenReason reason) => reason switch
    {
        DrawerOpenReason.NoSale        => "فتح الدرج بلا بيع",
        DrawerOpenReason.CashRefund    => "إرجاع نقدي",
        _ => throw new ArgumentOutOfRangeException(
            nameof(reason),
            reason,
            "Every DrawerOpenReason must name the note it is recorded with; an unmapped one would otherwise "
            + "write a blank reason into an append-only log."),
    };
}
