/*
 * Builds the sync review screen from three gateway reads: the upload queue, the server conflicts
 * and the quarantined changes. LoadAsync reads all three lists, takes one clock reading, and turns
 * every source row into a display row of Arabic text. The three collections are then refilled in
 * place, and busy and error flags are kept for the view. The banner model is passed in from
 * outside, and LocalApiAr is read from its last-pull sentence. Enrolment navigation runs through a
 * callback that the shell sets.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Reports;
using AlsaNor.Desktop.Composition;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The sync review screen: what is waiting, what was refused, and the account-state banner. Rows
/// come only from <see cref="ISyncReviewGateway"/>.
/// </summary>
public sealed partial class SyncReviewViewModel : ObservableObject
{
    private readonly ISyncReviewGateway _gateway;
    private readonly AlsaNor.Core.Time.IClock _clock;
    private readonly ILogger<SyncReviewViewModel> _log;

    public SyncReviewViewModel(
        SyncStatusViewModel status,
        ISyncReviewGateway gateway,
        AlsaNor.Core.Time.IClock clock,
        ILogger<SyncReviewViewModel> log)
    {
        // Each dependency is checked here, so a missing one fails at construction instead of at
        // the first load.
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        Status = status;
        _gateway = gateway;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// These get-only collections are cleared and refilled by Replace rather than swapped, so views
    /// bound to them stay attached.
    /// </summary>
    public ObservableCollection<SyncReviewRow> Queue { get; } = [];
    public ObservableCollection<SyncReviewRow> Conflicts { get; } = [];
    public ObservableCollection<SyncReviewRow> Quarantine { get; } = [];

    /// <summary>The live banner model.</summary>
    public SyncStatusViewModel Status { get; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string ErrorAr { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasError { get; set; }

    /// <summary>
    /// Stays empty unless the last load returned 200 or more queue rows.
    /// </summary>
    [ObservableProperty]
    public partial string QueueTruncationAr { get; set; } = string.Empty;

    /// <summary>
    /// The honest engine circle's meaning. A green circle is about the CLOUD, not about the local
    /// API, and this line says that in words the operator does not have to guess at.
    /// </summary>
    public string LocalApiAr => Describe(Status);

    /// <summary>The write-coverage warning title.</summary>
    public static string ProjectionWarningTitleAr => AlsaNor.Data.Sync.SyncProjectionCoverage.WarningTitleAr;

    /// <summary>See <see cref="ProjectionWarningTitleAr"/>.</summary>
    public static string ProjectionWarningBodyAr => AlsaNor.Data.Sync.SyncProjectionCoverage.WarningBodyAr;

    /// <summary>
    /// The consequence sentence the emergency dialog shows and the operator must read before the
    /// box becomes editable.
    /// </summary>
    public static string EmergencyConsequenceAr =>
        "سيبدأ البيع قبل استلام ما كُتب على الويب. قد تظهر فروق في المخزون تحتاج مراجعة.";

    /// <summary>The one Arabic word that unlocks the confirm button.</summary>
    public static string EmergencyConfirmationWordAr => "موافق";

    public static string OpenEnrolmentAr => "ربط هذا الجهاز بالسحابة";

    /// <summary>
    /// Where the screen sends the operator when this device has no account boundary. Wired by the
    /// shell to a navigation that already exists — the screen never names another view model.
    /// </summary>
    public Action? OpenEnrolmentRequested { get; set; }

    /// <summary>
    /// Does nothing while OpenEnrolmentRequested is unset.
    /// </summary>
    [RelayCommand]
    public void OpenEnrolment() => OpenEnrolmentRequested?.Invoke();

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Clearing the error first means a message from an earlier failed load does not survive a
        // later successful one.
        IsBusy = true;
        ErrorAr = string.Empty;
        HasError = false;
        try
        {
            // The three reads run one after another, and every collection is replaced only after
            // all three finish. If any read throws, the screen keeps its previous rows.
            // ConfigureAwait(true) resumes on the captured context for the collection and property
            // updates that follow.
            IReadOnlyList<SyncQueueRow> queue = await _gateway.ReadQueueAsync().ConfigureAwait(true);
            IReadOnlyList<SyncConflictRow> conflicts = await _gateway.ReadConflictsAsync().ConfigureAwait(true);
            IReadOnlyList<SyncQuarantineRow> quarantine = await _gateway.ReadQuarantineAsync().ConfigureAwait(true);

            // One reading serves every row, so all ages are measured from the same moment. For
            // example, now 10:00 and enqueued 09:30 gives Duration of 30 minutes, shown as "قبل 30
            // دقيقة".
            DateTimeOffset now = DateTimeOffset.FromUnixTimeMilliseconds(_clock.UnixMillisecondsUtc());
            Replace(Queue, queue, (row) => new SyncReviewRow(
                WhenAr: SyncStatusText.Ago(now - DateTimeOffset.FromUnixTimeMilliseconds(row.EnqueuedAtUtc)),
                WhatAr: row.EntityType,
                DetailAr: DescribeAttempts(row),
                ValueAr: string.Empty,
                StateAr: StatusAr(row.Status)));

            // When the server message is blank, the detail falls back to the conflict-type
            // sentence, so detail and state can then read the same.
            Replace(Conflicts, conflicts, (row) => new SyncReviewRow(
                WhenAr: SyncStatusText.Ago(now - DateTimeOffset.FromUnixTimeMilliseconds(row.DetectedAtUtc)),
                WhatAr: row.EntityType,
                DetailAr: string.IsNullOrWhiteSpace(row.ServerMessage) ? ConflictTypeAr(row.ConflictType) : row.ServerMessage,
                ValueAr: string.Empty,
                StateAr: ConflictTypeAr(row.ConflictType)));

            // A zero money impact leaves the value column blank. Any other amount is read as milli
            // units, formatted as whole dinars and given the currency suffix.
            Replace(Quarantine, quarantine, (row) => new SyncReviewRow(
                WhenAr: SyncStatusText.Ago(now - DateTimeOffset.FromUnixTimeMilliseconds(row.QuarantinedAtUtc)),
                WhatAr: row.EntityType,
                DetailAr: string.IsNullOrWhiteSpace(row.ServerErrorDetail) ? row.ServerErrorCode : row.ServerErrorDetail,
                ValueAr: row.MoneyImpactMinor == 0
                    ? string.Empty
                    : MoneyText.FormatWholeDinars(AlsaNor.Core.Money.FromMilli(row.MoneyImpactMinor)) + " د.ع",
                StateAr: LedgerClassAr(row.LedgerClass)));

            // At 200 or more rows, the notice compares what is shown with the banner's pending
            // count. For example, 200 rows with PendingCount 950 gives "معروض 200 من أصل 950 في
            // الطابور.".
            QueueTruncationAr = queue.Count >= 200
                ? string.Format(CultureInfo.InvariantCulture, "معروض {0} من أصل {1} في الطابور.", queue.Count, Status.PendingCount)
                : string.Empty;

            // LocalApiAr is computed, not stored, so the view is told to re-read it after each
            // successful load.
            OnPropertyChanged(nameof(LocalApiAr));
        }
        catch (Exception faultDetail) when (faultDetail is not OperationCanceledException)
        {
            // OperationCanceledException is kept out of this catch and passes to the caller, but
            // the finally block still runs.
            _log.LogError(faultDetail, "The sync review screen could not read its lists");
            ErrorAr = "تعذّرت قراءة سجل المزامنة.";
            HasError = true;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the busy state cannot stick.
            IsBusy = false;
        }
    }

    /// <summary>The last-pull sentence, or empty while none has been published.</summary>
    private static string Describe(SyncStatusViewModel status)
    {
        // A null or empty last-pull sentence both come back as empty.
        if (!string.IsNullOrEmpty(status.LastPullAr))
        {
            return status.LastPullAr;
        }

        return string.Empty;
    }

    private static string DescribeAttempts(SyncQueueRow row)
    {
        // Zero attempts gives the "not tried yet" sentence. Otherwise the count is shown, with the
        // last error appended when there is one. For example, 3 attempts with LastError "timeout"
        // gives "3 محاولة — timeout".
        if (row.AttemptCount == 0)
        {
            return "لم تُحاوَل بعد";
        }

        return string.IsNullOrWhiteSpace(row.LastError)
            ? string.Format(CultureInfo.InvariantCulture, "{0} محاولة", row.AttemptCount)
            : string.Format(CultureInfo.InvariantCulture, "{0} محاولة — {1}", row.AttemptCount, row.LastError);
    }

    /// <summary>
    /// Clears the target and then adds each projected row in source order. Each Add raises its own
    /// collection-change notification.
    /// </summary>
    private static void Replace<TSource>(
        ObservableCollection<SyncReviewRow> target,
        IReadOnlyList<TSource> source,
        Func<TSource, SyncReviewRow> project)
    {
        target.Clear();
        foreach (TSource item in source)
        {
            target.Add(project(item));
        }
    }

    /// <summary>
    /// A status not listed here is shown as its raw text.
    /// </summary>
    private static string StatusAr(string status) => status switch
    {
        "Pending" => "بانتظار الرفع",
        "InFlight" => "قيد الإرسال",
        "Failed" => "فشلت وستُعاد",
        "Buffered" => "محفوظة على الخادم بانتظار بقيّة الأجزاء",
        "Quarantined" => "محجورة — تحتاج قرارًا",
        "Dead" => "متوقّفة نهائيًا",
        "Superseded" => "تجاوزها تعديل أحدث على الخادم",
        _ => status,
    };

    /// <summary>
    /// An unlisted conflict type is shown as its raw text.
    /// </summary>
    private static string ConflictTypeAr(string conflictType) => conflictType switch
    {
        "LastWriterWinsRejected" => "تم تجاهل تعديلك لوجود نسخة أحدث على الخادم",
        "StaleVersion" => "نسخة قديمة",
        "DuplicateKey" => "مُكرّر",
        "MissingForeignKey" => "مرجع غير موجود",
        "ValidationRejected" => "رفضه الخادم للتحقق",
        "SchemaMismatch" => "اختلاف في بنية البيانات",
        "Unauthorized" => "غير مصرّح",
        _ => conflictType,
    };

    /// <summary>
    /// Any value other than "money" or "master", including an empty one, falls to the generic
    /// label.
    /// </summary>
    private static string LedgerClassAr(string ledgerClass) => ledgerClass switch
    {
        "money" => "مالي",
        "master" => "بيانات أساسية",
        _ => "سجل",
    };
}
