/*
 * Drives a screen that lists backups, previews the selected one, replaces the live database with
 * it, and writes a diagnostics bundle, all through the injected gateway. Selecting a row clears
 * the preview and the typed confirmation, then an unawaited preview fills DetailsAr and WarningAr.
 * CanRestore combines the selection, a non-empty warning, the busy and restart flags and the typed
 * confirmation word, and each property it reads raises its change notice. A successful restore
 * sets RestartRequired, which keeps CanRestore false for the rest of this instance's life.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Security;
using AlsaNor.Data.Backup;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

public sealed partial class BackupRestoreViewModel : ObservableObject
{
    /// <summary>
    /// The user must type exactly this word before CanRestore turns true; surrounding spaces are
    /// trimmed and the comparison is ordinal, so no other spelling or form passes.
    /// </summary>
    public const string ConfirmationWordAr = "استعادة";

    public const string CloudDifferenceAr =
        "هذه الاستعادة تُعيد قاعدة البيانات كاملة من نسخة أخذها هذا الجهاز: "
        + "كل شيء كما كان لحظة النسخة، ولا شيء ممّا جرى بعدها. "
        + "أمّا «استعادة من السحابة» فهي لجهاز بديل بلا نسخة احتياطية: "
        + "يُربط بالسحابة من شاشة المزامنة فتعود إليه بيانات الصيدلية كما تحفظها السحابة — "
        + "المبيعات والمدفوعات والورديّات والزبائن معها.";

    public const string EncryptionNoticeAr =
        "النسخ الاحتياطية غير مشفّرة. من يحمل الفلاشة يقرأ كل شيء فيها. "
        + "التشفير ينتظر مفتاحًا يُصدر من السحابة — ونسخة غير مشفّرة أفضل من لا نسخة.";

    public const string DiagnosticsNoticeAr =
        "الحزمة تحتوي: إصدار المخطّط وسجلّ الترحيل، فحوص السلامة، حالة بوّابة المزامنة، "
        + "أعداد الصفوف، وملفّات السجلّ. ولا تحتوي: أرقامًا سرّية ولا بصماتها، "
        + "ولا أسماء زبائن ولا هواتفهم، ولا وصفات، ولا قاعدة البيانات نفسها.";

    private readonly IBackupRestoreGateway _gateway;
    private readonly PosSession _session;
    private readonly ILogger<BackupRestoreViewModel> _logger;

    public ObservableCollection<BackupRow> Backups { get; } = new();

    [ObservableProperty] private BackupRow? _selected;
    [ObservableProperty] private string _detailsAr = string.Empty;
    /// <summary>
    /// Filled only by a successful preview of the row that is still selected; CanRestore uses its
    /// being non-empty as proof that the selected backup can be restored.
    /// </summary>
    [ObservableProperty] private string _warningAr = string.Empty;
    [ObservableProperty] private string _confirmationText = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _messageAr = string.Empty;
    /// <summary>
    /// Set only when a restore succeeds and never reset here, so further restores stay disabled.
    /// </summary>
    [ObservableProperty] private bool _restartRequired;

    public BackupRestoreViewModel(
        IBackupRestoreGateway gateway, PosSession session, ILogger<BackupRestoreViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _logger = logger;
    }

    /// <summary>
    /// A null ConfirmationText gives null after the conditional Trim and fails the comparison
    /// rather than throwing.
    /// </summary>
    public bool CanRestore =>
        Selected is not null
        && WarningAr.Length > 0
        && !IsBusy
        && !RestartRequired
        && string.Equals(ConfirmationText?.Trim(), ConfirmationWordAr, StringComparison.Ordinal);

    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        try
        {
            // Resumes on the captured context, so the bound Backups collection and the properties
            // are changed there. The old rows are cleared only after the list arrives, so a failed
            // listing leaves the previous rows in place.
            var entries = await _gateway.ListAsync(cancellationToken).ConfigureAwait(true);
            Backups.Clear();
            foreach (var entry in entries)
            {
                // Sizes use integer division: 1536 bytes shows as 1 and anything under 1024 bytes
                // as 0.
                Backups.Add(new BackupRow(
                    entry,
                    Stamp(entry.TakenAtUtcMs),
                    entry.DirectoryPath,
                    string.Create(CultureInfo.InvariantCulture, $"{entry.Bytes / 1024} ك.ب")));
            }

            MessageAr = Backups.Count == 0 ? "لا توجد نسخ احتياطية على هذا الجهاز ولا على الوجهة الثانية." : string.Empty;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«النسخ والاسترجاع» could not list the backups");
            MessageAr = "تعذّر قراءة قائمة النسخ.";
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanRestore));
        }
    }

    partial void OnSelectedChanged(BackupRow? value)
    {
        // Clearing WarningAr first keeps restore disabled until the new row's preview answers, so
        // a warning left from the previous row can never confirm a different backup.
        DetailsAr = string.Empty;
        WarningAr = string.Empty;
        ConfirmationText = string.Empty;
        OnPropertyChanged(nameof(CanRestore));

        if (value is null)
        {
            return;
        }

        // The preview runs without being awaited; DescribeAsync drops an answer that lands
        // after the user has picked another row.
        _ = DescribeAsync(value);
    }

    /// <summary>
    /// CanRestore has no backing field, so each input it reads raises CanRestore's notice from its
    /// own change hook.
    /// </summary>
    partial void OnConfirmationTextChanged(string value)
    {
        OnPropertyChanged(nameof(CanRestore));
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRestore));
    }

    partial void OnRestartRequiredChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRestore));
    }

    private async Task DescribeAsync(BackupRow row)
    {
        try
        {
            var preview = await _gateway.PreviewAsync(row.Entry).ConfigureAwait(true);
            // The comparison is by reference, so a row rebuilt by a later LoadAsync counts as a
            // different row and its old preview is dropped.
            if (!ReferenceEquals(Selected, row))
            {
                return;
            }

            // A refused backup shows the gateway's reason and leaves WarningAr empty, which keeps
            // CanRestore false.
            if (!preview.CanRestore)
            {
                DetailsAr = preview.RefusalAr;
                WarningAr = string.Empty;
                return;
            }

            var attendance = preview.HasAttendance ? "تتضمّن سجلّ الحضور" : "بلا سجلّ حضور";
            DetailsAr = string.Create(
                CultureInfo.InvariantCulture,
                $"مخطّط {preview.SchemaVersion} · فحص السلامة: {preview.IntegrityVerdict} · "
                + $"أصناف: {preview.Items} · فواتير: {preview.Sales} · حركات مخزون: {preview.StockMovements} · "
                + $"زبائن: {preview.Customers} · {attendance}");

            WarningAr = string.Create(
                CultureInfo.InvariantCulture,
                $"ستُستبدل قاعدة البيانات الحالية بالكامل بنسخة {row.WhenAr}. "
                + $"كل بيعة وكل دفعة وكل حركة مخزون جرت بعد ذلك الوقت ستُمحى. "
                + $"تُحفظ نسخة من الوضع الحالي قبل الاستبدال حتى يمكن التراجع.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«النسخ والاسترجاع» could not read the selected backup");
            // Every failure is logged, but the error text is shown only if this row is still
            // selected.
            if (!ReferenceEquals(Selected, row))
            {
                return;
            }

            DetailsAr = "تعذّر قراءة هذه النسخة.";
            WarningAr = string.Empty;
        }
        finally
        {
            OnPropertyChanged(nameof(CanRestore));
        }
    }

    /// <summary>
    /// Replaces the live database with the selected backup.
    /// Owner only; the caller must type «استعادة».
    /// </summary>
    [RelayCommand]
    public async Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        // Checked again here because the command can be invoked without going through the
        // binding's enabled state.
        if (!CanRestore || Selected is null)
        {
            return;
        }

        // This check comes after CanRestore, so a non-owner who has typed the word gets a refusal
        // message instead of a silent return.
        if (!IsOwner())
        {
            MessageAr = "الاسترجاع للمالك فقط.";
            return;
        }

        IsBusy = true;
        try
        {
            // Selected.Entry is read before the await. While IsBusy holds, CanRestore stays false,
            // so a second restore cannot start.
            var result = await _gateway.RestoreAsync(Selected.Entry, cancellationToken).ConfigureAwait(true);
            MessageAr = result.Restored
                ? $"{result.MessageAr} النسخة السابقة محفوظة في: {result.SafetyCopyPath}"
                : result.MessageAr;
            // After a success RestartRequired blocks further restores; after a refusal the screen
            // stays usable for another attempt.
            RestartRequired = result.Restored;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«الاسترجاع» failed");
            MessageAr = "فشل الاسترجاع. قاعدة البيانات الحالية كما هي.";
        }
        finally
        {
            IsBusy = false;
            // Cleared on every outcome, including failure, so each attempt needs the word typed
            // again.
            ConfirmationText = string.Empty;
            OnPropertyChanged(nameof(CanRestore));
        }
    }

    [RelayCommand]
    public async Task WriteDiagnosticsAsync(string? destinationRoot)
    {
        // A null or blank folder returns before IsBusy is set, so nothing is locked.
        if (string.IsNullOrWhiteSpace(destinationRoot))
        {
            MessageAr = "اختر مجلّدًا لحفظ حزمة التشخيص.";
            return;
        }

        IsBusy = true;
        try
        {
            var bundle = await _gateway.WriteDiagnosticsAsync(destinationRoot).ConfigureAwait(true);
            MessageAr = string.Create(
                CultureInfo.InvariantCulture,
                $"حُفظت حزمة التشخيص: {bundle.ZipPath} ({bundle.LogFiles} ملفّ سجلّ).");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«حزمة التشخيص» could not be written");
            MessageAr = "تعذّر إنشاء حزمة التشخيص.";
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanRestore));
        }
    }

    /// <summary>
    /// A user counts as owner only when signed in and when the permission matrix grants their role
    /// ManageTaxSettings; with no user, restore is refused.
    /// </summary>
    private bool IsOwner() =>
        _session.User is { } user && PosPermissionMatrix.IsGrantedTo(user.Role, PosPermission.ManageTaxSettings);

    private static string Stamp(long utcMs)
    {
        // Converts epoch milliseconds to UTC minute precision with a Z suffix and drops the
        // seconds; 0 becomes 1970-01-01 00:00Z and 90061000 becomes 1970-01-02 01:01Z.
        var at = DateTimeOffset.FromUnixTimeMilliseconds(utcMs);
        return at.UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "Z";
    }
}
