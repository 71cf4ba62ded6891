using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Alerts;
using AlsaNor.Core.Time;
using AlsaNor.Data.Alerts;
using AlsaNor.Data.Backup;
using AlsaNor.Data.Reports;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Reads the alert signals of the branch open onscreen. It never transmits,
/// never starts a backup run, never alters a setting.
/// </summary>
public interface IAlertGateway
{
    Task<LowStockReport> ReadLowStockAsync(CancellationToken cancellationToken = default);

    Task<ExpiryHorizonReport> ReadExpiryAsync(CancellationToken cancellationToken = default);

    Task<BackupHealth> ReadBackupHealthAsync(CancellationToken cancellationToken = default);
}

public sealed class AlertGateway(
    StockOnHandReader stock,
    ExpiryHorizonReader expiry,
    BackupDestinationReader backups
) : IAlertGateway
{
    /// <summary>
    /// Constructor checks fail at startup wiring rather than at the first refresh.
    /// </summary>
    private readonly StockOnHandReader _stock = stock ?? throw new ArgumentNullException(nameof(stock));
    private readonly ExpiryHorizonReader _expiry = expiry ?? throw new ArgumentNullException(nameof(expiry));
    private readonly BackupDestinationReader _backups = backups ?? throw new ArgumentNullException(nameof(backups));

    public Task<LowStockReport> ReadLowStockAsync(CancellationToken cancellationToken = default) =>
        _stock.ReadLowStockThisBranchAsync(cancellationToken);

    public Task<ExpiryHorizonReport> ReadExpiryAsync(CancellationToken cancellationToken = default) =>
        _expiry.ReadThisBranchAsync(cancellationToken);

    public Task<BackupHealth> ReadBackupHealthAsync(CancellationToken cancellationToken = default) =>
        _backups.ReadHealthAsync(cancellationToken);
}

/// <summary>
/// One line in the bell panel. `StateAr` is the word a reader sees when
/// colour alone would carry the meaning (BV-27/36).
/// </summary>
public sealed record AlertLine(string TextAr, bool IsUrgent)
{
    /// <summary>عاجل or تحذير.</summary>
    public string StateAr => IsUrgent ? "عاجل" : "تحذير";

    /// <summary>A tone name the view maps to a resource. Never transmitted.</summary>
    public string StateTone => IsUrgent ? "Danger" : "Warn";
}

/// <summary>
/// The top-bar bell. It owns no store and no lock. A refresh failure keeps
/// the badge it already had rather than silently reading quiet (BV-35).
/// </summary>
public sealed partial class AlertCenterViewModel : ObservableObject
{
    public const string NothingAr = "لا تنبيهات الآن.";
    public const int MaxLines = 8;

    [ObservableProperty]
    private bool _isBellOpen;

    [ObservableProperty]
    private string _badgeText = "0";

    [ObservableProperty]
    private bool _hasAlerts;

    [ObservableProperty]
    private bool _isUrgent;

    [ObservableProperty]
    private string _summaryAr = NothingAr;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    public ObservableCollection<AlertLine> Lines { get; } = new();

    private readonly IAlertGateway _gateway;
    private readonly IClock _clock;
    private readonly ILogger<AlertCenterViewModel> _logger;

    public AlertCenterViewModel(
        IAlertGateway gateway,
        IClock clock,
        ILogger<AlertCenterViewModel> logger
    )
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _gateway = gateway;
        _clock = clock;
        _logger = logger;
    }

    [RelayCommand]
    public void ToggleBell() => IsBellOpen = !IsBellOpen;

    [RelayCommand]
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The three reads run one after another, and Compose runs only once all of them have
            // succeeded. A failure in any of them therefore leaves the badge, summary and lines
            // exactly as they were, never half old and half new. ConfigureAwait(true) resumes on
            // the captured context, so the observable properties below are set there.
            LowStockReport stock = await _gateway.ReadLowStockAsync(cancellationToken).ConfigureAwait(true);
            ExpiryHorizonReport expiry = await _gateway.ReadExpiryAsync(cancellationToken).ConfigureAwait(true);
            BackupHealth backup = await _gateway.ReadBackupHealthAsync(cancellationToken).ConfigureAwait(true);

            // The error message is cleared only after a full successful read, so a stale warning
            // goes away on the next good refresh.
            ErrorMessageAr = string.Empty;
            Compose(stock, expiry, BackupHealthRules.Assess(_clock.UnixMillisecondsUtc(), backup));
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // The number shown stays. An empty badge where there were
            // alerts is how a shop misses a stock-out.
            _logger.LogError(failure, "alerts.read_failed: the alert source did not load.");
            ErrorMessageAr = "تعذّر قراءة التنبيهات. الرقم المعروض قد يكون قديمًا.";
        }
    }

    private void Compose(
        LowStockReport stock,
        ExpiryHorizonReport expiry,
        IReadOnlyList<BackupWarning> backups
    )
    {
        int expired = expiry.AlreadyExpired.Count;
        int soon = expiry.Within30.Count;
        // Each source row counts once: every low-stock row including those out of stock, plus
        // expired, soon-expiring and backup warnings. For example, 3 stock rows, 1 expired, 2 soon
        // and 1 backup give a badge of 7.
        int total = stock.Rows.Count + expired + soon + backups.Count;

        BadgeText = total.ToString(System.Globalization.CultureInfo.InvariantCulture);
        HasAlerts = total > 0;
        // Soon-expiring batches and low-but-not-empty stock alone never make the bell urgent.
        IsUrgent = expired > 0 || stock.OutOfStockCount > 0 || backups.Any(w => w.IsUrgent);

        string backupPart = backups.Count == 0
            ? string.Empty
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $" · النسخ الاحتياطي: {backups.Count}");

        SummaryAr = total == 0
            ? NothingAr
            : string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"مخزون منخفض: {stock.Rows.Count} (نفد: {stock.OutOfStockCount}) · " +
                $"صلاحية منتهية: {expired} · تنتهي خلال 30 يومًا: {soon}{backupPart}");

        // Lines is rebuilt from scratch on each successful refresh. Nothing from the previous read
        // is carried over.
        Lines.Clear();

        // Urgent first, so an expired batch is never pushed below a low
        // stock row by what the query happened to return.
        foreach (AlertLine line in AlertComposition.All(stock, expiry, backups))
        {
            // TryAdd reports false once the eighth line is in, so the loop stops without walking
            // the rest of the list.
            if (!TryAdd(line.TextAr, line.IsUrgent))
            {
                break;
            }
        }

        // The list can only be empty here when every source was empty. The placeholder keeps the
        // panel from showing nothing.
        if (Lines.Count == 0)
        {
            Lines.Add(new AlertLine(NothingAr, false));

            return;
        }

        // For example, with a total of 11 and 8 lines shown, this adds "and 3 more". The panel
        // then holds 9 entries, because this line sits outside MaxLines.
        if (total > Lines.Count)
        {
            Lines.Add(new AlertLine(
                string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"و{total - Lines.Count} تنبيهًا آخر — انظر «المخزون» و«الصلاحيات»."),
                false));
        }
    }

    /// <summary>
    /// This returns false when there is no room left, or when this add just filled the last slot.
    /// Both cases tell the caller to stop.
    /// </summary>
    private bool TryAdd(string textAr, bool urgent)
    {
        if (Lines.Count >= MaxLines)
        {
            return false;
        }

        Lines.Add(new AlertLine(textAr, urgent));

        return Lines.Count < MaxLines;
    }
}

/// <summary>
/// Sorting alone, so it is tested without a store. A backup alert leads:
/// it says the data itself is at risk.
/// </summary>
public static class AlertComposition
{
    /// <summary>
    /// Order is backups, then expired batches, out-of-stock items, low stock, and finally batches
    /// expiring within 30 days. Each group keeps its source order.
    /// </summary>
    public static IReadOnlyList<AlertLine> All(
        LowStockReport stock,
        ExpiryHorizonReport expiry,
        IReadOnlyList<BackupWarning> backups
    )
    {
        var lines = new List<AlertLine>();

        foreach (BackupWarning warning in backups)
        {
            lines.Add(new AlertLine(warning.TextAr, warning.IsUrgent));
        }

        foreach (ExpiringBatchRow row in expiry.AlreadyExpired)
        {
            lines.Add(new AlertLine(
                string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"منتهية الصلاحية: {row.ItemNameAr} — {row.QtyOnHandBase} وحدة"),
                true));
        }

        // Rows are walked twice so every out-of-stock item comes before any merely low item,
        // whatever order the report lists them in. The two passes together yield one line per row,
        // which matches the stock part of the total.
        foreach (LowStockItemRow row in stock.Rows)
        {
            if (row.IsOutOfStock)
            {
                lines.Add(new AlertLine(
                    string.Create(System.Globalization.CultureInfo.InvariantCulture, $"نفد من المخزون: {row.NameAr}"),
                    true));
            }
        }

        foreach (LowStockItemRow row in stock.Rows)
        {
            if (!row.IsOutOfStock)
            {
                lines.Add(new AlertLine(
                    string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"مخزون منخفض: {row.NameAr} — {row.OnHandBase} من {row.ReorderLevelBase}"),
                    false));
            }
        }

        foreach (ExpiringBatchRow row in expiry.Within30)
        {
            lines.Add(new AlertLine(
                string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"تنتهي خلال {row.DaysUntilExpiry} يومًا: {row.ItemNameAr}"),
                false));
        }

        return lines;
    }
}

/// <summary>Reads and dismisses the local open alerts.</summary>
public interface IAlertInboxGateway
{
    /// <summary>
    /// take caps how many open alerts one read returns. The default is 50.
    /// </summary>
    Task<AlertInboxPage> ReadOpenAsync(int take = 50, CancellationToken cancellationToken = default);

    /// <summary>
    /// Acknowledge one alert.
    /// </summary>
    Task<bool> DismissAsync(Guid alertId, Guid actingAppUserId, CancellationToken cancellationToken = default);
}

public sealed class AlertInboxGateway(AlertInboxReader reader, AlsaNor.Data.Alerts.AlertStore alerts) : IAlertInboxGateway
{
    private readonly AlertInboxReader _reader = reader ?? throw new ArgumentNullException(nameof(reader));
    private readonly AlsaNor.Data.Alerts.AlertStore _alerts = alerts ?? throw new ArgumentNullException(nameof(alerts));

    public Task<AlertInboxPage> ReadOpenAsync(int take = 50, CancellationToken cancellationToken = default) =>
        _reader.ReadOpenAsync(take, cancellationToken);

    public Task<bool> DismissAsync(Guid alertId, Guid actingAppUserId, CancellationToken cancellationToken = default) =>
        _alerts.DismissAsync(alertId, actingAppUserId, cancellationToken);
}

/// <summary>
/// One row of the local alert inbox, cut to what the screen prints, so the
/// view decorates a row instead of composing its own text.
/// </summary>
public sealed class AlertInboxLine
{
    public AlertInboxLine(AlertInboxRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
    }

    public AlertInboxRow Row { get; }

    public string TypeAr => AlertTypeLabels.LabelAr(Row.AlertType);

    public string TitleAr => Row.TitleAr;

    public string BodyAr => Row.BodyAr;

    /// <summary>
    /// This is shown in the local time zone of the machine running the app, in a fixed invariant
    /// format.
    /// </summary>
    public string WhenText =>
        DateTimeOffset.FromUnixTimeMilliseconds(Row.CreatedAtUtcMs)
            .ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The match is exact and case-sensitive. Any other severity, including null, shows as
    /// ordinary.
    /// </summary>
    public string SeverityAr => Row.Severity switch
    {
        "Critical" => "حرج",
        "Warning" => "تحذير",
        _ => "عادي",
    };

    /// <summary>"Danger" | "Warn" | "Neutral" — a tone name, never a raw colour.</summary>
    public string SeverityTone => Row.Severity switch
    {
        "Critical" => "Danger",
        "Warning" => "Warn",
        _ => "Neutral",
    };
}
