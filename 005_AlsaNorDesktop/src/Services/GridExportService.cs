/*
 * Saves or prints a screen's grid only after a fixed order of gates: a grid must exist, the
 * licence must not lock reports, someone must be signed in and the ExportTables permission must be
 * granted. Only then is the sheet built and checked for rows. Each refusal, empty case or write
 * failure comes back as an ExportOutcome carrying an operator message, and cancellation is the
 * only failure that propagates as an exception. Path is set only when the file was saved locally
 * and not handed to a delivery destination.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Export;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.Services;

/// <summary>Saves or prints a Desktop surface's current grid if the user is allowed to export list data.</summary>
public sealed class GridExportService
{
    /// <summary>
    /// Returned by both ExportAsync and PrintAsync whenever the permission check is not granted.
    /// </summary>
    public const string OwnerOnlyAr = "التصدير للمالك فقط — الملف يخرج من البرنامج ولا يبقى له أثر.";

    private readonly PosSession _session;
    private readonly PermissionChecker _permissions;
    private readonly IExportDestination _destination;
    private readonly IGridPrinter _printer;
    private readonly IClock _clock;
    private readonly ILogger<GridExportService> _logger;
    /// <summary>
    /// Null when the host has no licence state, in which case the licence gate is skipped entirely.
    /// </summary>
    private readonly ILicenceState? _licence;

    public GridExportService(
        PosSession session,
        PermissionChecker permissions,
        IExportDestination destination,
        IGridPrinter printer,
        IClock clock,
        ILogger<GridExportService> logger,
        // Optional: a host without licence state.
        ILicenceState? licence = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _session = session;
        _permissions = permissions;
        _destination = destination;
        _printer = printer;
        _clock = clock;
        _logger = logger;
        _licence = licence;
    }

    /// <summary>
    /// Builds the live sheet, gates the export permission, and writes an xlsx where the user chose.
    /// </summary>
    /// <remarks>
    /// The grid may be null when the surface has no list, and a list with no rows says so rather than
    /// writing an empty file.
    /// </remarks>
    public async Task<ExportOutcome> ExportAsync(
        IExportableGrid? grid,
        CancellationToken cancellationToken = default)
    {
        if (grid is null)
        {
            return new ExportOutcome("لا توجد قائمة على هذه الشاشة لتصديرها.", null);
        }

        // The property pattern matches only a non-null licence whose LocksReports is true, and its
        // LockedAr text explains the reason to the operator.
        if (_licence is { LocksReports: true } licence)
        {
            return new ExportOutcome(licence.LockedAr, null);
        }

        var actingUser = _session.User;
        if (actingUser is null)
        {
            return new ExportOutcome("سجّل الدخول أولاً.", null);
        }

        // CancelledPrompt always answers with no approver, so no manager approval is supplied
        // here. The cancellation token is not passed to this call.
        var check = await _permissions.RequireAsync(
            actingUser,
            PosPermission.ExportTables,
            requireApprovalPin: false,
            promptForApproval: CancelledPrompt).ConfigureAwait(true);

        if (!check.Granted)
        {
            return new ExportOutcome(OwnerOnlyAr, null);
        }

        // The sheet is built only after the permission gate.
        var sheet = grid.BuildExportSheet();
        // A null sheet and a sheet with zero rows get different messages here, while PrintAsync
        // merges them into one.
        if (sheet is null)
        {
            return new ExportOutcome("لا توجد بيانات معروضة لتصديرها.", null);
        }

        if (sheet.Rows.Count == 0)
        {
            return new ExportOutcome("القائمة فارغة — لا شيء لتصديره.", null);
        }

        // The clock gives UTC Unix milliseconds, which are converted to the local offset so the
        // suggested file name carries local time.
        var nowLocal = DateTimeOffset
            .FromUnixTimeMilliseconds(_clock.UnixMillisecondsUtc())
            .ToLocalTime();
        var suggested = ExportFileName.For(sheet.TitleAr, nowLocal, ".xlsx");

        // Null means the user dismissed the save choice, and nothing is written.
        var path = _destination.AskWhereToSave(suggested);
        if (path is null)
        {
            return new ExportOutcome("أُلغي التصدير.", null);
        }

        try
        {
            // FileMode.Create overwrites an existing file, and FileShare.None makes the open fail
            // if the file is held elsewhere; that IOException lands in the catch below.
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            // Disposing before delivery ensures the file is flushed and closed before DeliverAsync
            // uses it.
            await using (stream.ConfigureAwait(false))
            {
                XlsxWriter.Write(sheet, stream);
            }

            // Checked only after the file is written, so a cancelled export leaves the file on
            // disk and the exception escapes the catch filter.
            cancellationToken.ThrowIfCancellationRequested();

            // A destination that also delivers gets the written file, and the outcome names the
            // suggested file instead of returning a path.
            if (_destination is IExportDelivery delivery)
            {
                await delivery.DeliverAsync(path, suggested, cancellationToken).ConfigureAwait(true);
                return new ExportOutcome("نُزِّل الملف: " + suggested, null);
            }

            return new ExportOutcome("حُفظ الملف: " + Path.GetFileName(path), path);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogError(error, "«التصدير» could not write {Path}", path);
            return new ExportOutcome(
                "تعذّر حفظ الملف. تأكّد من وجود مساحة ومن أن الملف ليس مفتوحًا.",
                null);
        }
    }

    /// <summary>
    /// Prints the live sheet, gated by the same permission export uses.
    /// </summary>
    public async Task<ExportOutcome> PrintAsync(
        IExportableGrid? grid,
        CancellationToken cancellationToken = default)
    {
        if (grid is null)
        {
            return new ExportOutcome("لا توجد قائمة على هذه الشاشة لطباعتها.", null);
        }

        if (_licence is { LocksReports: true } licence)
        {
            return new ExportOutcome(licence.LockedAr, null);
        }

        var actingUser = _session.User;
        if (actingUser is null)
        {
            return new ExportOutcome("سجّل الدخول أولاً.", null);
        }

        var check = await _permissions.RequireAsync(
            actingUser,
            PosPermission.ExportTables,
            requireApprovalPin: false,
            promptForApproval: CancelledPrompt).ConfigureAwait(true);

        if (!check.Granted)
        {
            return new ExportOutcome(OwnerOnlyAr, null);
        }

        var sheet = grid.BuildExportSheet();
        if (sheet is null || sheet.Rows.Count == 0)
        {
            return new ExportOutcome("القائمة فارغة — لا شيء لطباعته.", null);
        }

        // Unlike ExportAsync, cancellation is checked before any output is produced.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Print returning false is reported as the user cancelling, not as a failure.
            return _printer.Print(sheet)
                ? new ExportOutcome("أُرسلت القائمة إلى الطابعة.", null)
                : new ExportOutcome("أُلغيت الطباعة.", null);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogError(error, "«طباعة القائمة» failed for «{Title}»", sheet.TitleAr);
            return new ExportOutcome("تعذّرت الطباعة. تأكّد من توصيل الطابعة وتشغيلها.", null);
        }
    }

    /// <summary>
    /// Completes at once with null, the value meaning no approver was given.
    /// </summary>
    private static Task<(Guid, string)?> CancelledPrompt() => Task.FromResult<(Guid, string)?>(null);
}
