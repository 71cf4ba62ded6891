using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Export;
using AlsaNor.Data.Reports;
using AlsaNor.Desktop.Controls;
using AlsaNor.Desktop.Services;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One bucket of the dashboard: a heading, a count and a running
/// <em>value-at-risk</em> figure, and the rows themselves. The last heading
/// follows the report's horizon, so it is rebuilt when the report arrives.
/// </summary>
public sealed partial class ExpiryBucketSection : ObservableObject
{
    public ExpiryBucketSection(string titleAr)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(titleAr);
        _titleAr = titleAr;
        // The summary starts at zero batches and zero value so the heading reads sensibly before
        // the first refresh.
        SummaryAr = Summarise(0, 0);
    }

    [ObservableProperty]
    private string _titleAr;

    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private string _summaryAr = string.Empty;

    public ObservableCollection<ExpiringBatchLine> Rows { get; } = new();

    public long TotalValueAtCostMilli { get; private set; }

    /// <summary>The batches the operator marked.</summary>
    public IEnumerable<ExpiringBatchLine> SelectedRows
    {
        get
        {
            foreach (var row in Rows)
            {
                if (row.IsSelected) yield return row;
            }
        }
    }

    public void Fill(IReadOnlyList<ExpiringBatchRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Fill replaces the rows outright, which also drops any marks the operator had set in this
        // bucket.
        Rows.Clear();
        var total = 0L;
        foreach (var row in rows)
        {
            Rows.Add(new ExpiringBatchLine(row));
            // Checked addition throws OverflowException rather than wrapping, so a huge batch
            // total fails the refresh instead of showing a negative value at risk.
            total = checked(total + row.ValueAtCostMilli);
        }

        // The setter is private and not generated, so the change is raised by hand for bindings.
        TotalValueAtCostMilli = total;
        OnPropertyChanged(nameof(TotalValueAtCostMilli));
        SummaryAr = Summarise(rows.Count, total);
    }

    /// <summary>
    /// Invariant culture keeps the grouping separator stable, e.g. 1234567 fils shows as 1,234,567
    /// whatever the machine's culture.
    /// </summary>
    private static string Summarise(int count, long totalMilli)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{count} دفعة — {totalMilli:N0} فلس بالكلفة");
}

/// <summary>
/// The expiry dashboard — the horizon buckets, per-bucket value at risk,
/// Refresh, Export, and the hand-off to a write-off or a supplier return.
/// </summary>
public sealed partial class ExpiryDashboardViewModel : ObservableObject, IExportableGrid
{
    private readonly IExpiryGateway _gateway;
    private readonly ILogger<ExpiryDashboardViewModel> _logger;

    public ExpiryDashboardViewModel(IExpiryGateway gateway, ILogger<ExpiryDashboardViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _logger = logger;
    }

    public ExpiryBucketSection AlreadyExpired { get; } = new("منتهية الصلاحية");

    public ExpiryBucketSection Within30 { get; } = new("خلال ٣٠ يومًا");

    public ExpiryBucketSection Within60 { get; } = new("خلال ٦٠ يومًا");

    public ExpiryBucketSection Within90 { get; } = new("خلال ٩٠ يومًا");

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    [ObservableProperty]
    private string _asOfDate = string.Empty;

    /// <summary>Raised with the marked batches the operator wants to return to their supplier.</summary>
    public event EventHandler<IReadOnlyList<SupplierReturnSeed>>? ReturnToSupplierRequested;

    /// <summary>
    /// Raised when the operator asks the shell to open the write-off form for one
    /// batch. This view does not rebuild that form, it hands the batch over.
    /// </summary>
    public event EventHandler<ExpiredBatchHandover>? WriteOffRequested;

    [RelayCommand]
    private async Task RefreshAsync()
    {
        ErrorMessageAr = string.Empty;
        try
        {
            // ConfigureAwait(true) returns to the UI context, since the sections and observable
            // properties below are bound to the view.
            var report = await _gateway.ReadAsync().ConfigureAwait(true);
            AsOfDate = report.Today;
            AlreadyExpired.Fill(report.AlreadyExpired);
            Within30.Fill(report.Within30);
            Within60.Fill(report.Within60);
            Within90.Fill(report.Within90);
            // The last heading is rebuilt from HorizonDays, so a report with a 120-day horizon
            // titles this bucket with 120 rather than the fixed 90 set at construction.
            Within90.TitleAr = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"خلال {report.HorizonDays} يومًا");
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّر قراءة تقرير الصلاحيات. أعد المحاولة أو راجع السجل.";
            _logger.LogError(failure, "The expiry dashboard could not read its report");
        }
    }

    /// <summary>
    /// Opens the write-off form for the single marked batch. Several marks are
    /// refused — each write-off carries its own quantity, reason, and
    /// authorisation.
    /// </summary>
    [RelayCommand]
    private void WriteOff()
    {
        ErrorMessageAr = string.Empty;
        var marked = new List<ExpiringBatchLine>();
        // All four buckets are searched, so a mark in any bucket counts towards the single-batch
        // rule.
        foreach (var section in new[] { AlreadyExpired, Within30, Within60, Within90 })
            marked.AddRange(section.SelectedRows);

        if (marked.Count == 0)
        {
            ErrorMessageAr = "حدّد الدفعة التي ستُتلَف أولًا.";
            return;
        }

        // Two marks, even in different buckets, are refused rather than opening the form for the
        // first one.
        if (marked.Count > 1)
        {
            ErrorMessageAr = "الإتلاف يُسجَّل دفعةً واحدة في كلّ مرّة — لكلٍّ سببُها وكمّيّتها وموافقتُها.";
            return;
        }

        var row = marked[0].Row;
        WriteOffRequested?.Invoke(this, new ExpiredBatchHandover(row.ItemId, row.ItemBatchId));
    }

    /// <summary>
    /// Marked batches going back to their supplier instead of being written off.
    /// </summary>
    [RelayCommand]
    private void ReturnToSupplier()
    {
        ErrorMessageAr = string.Empty;
        var rows = new List<SupplierReturnSeed>();
        // Unlike a write-off, a return takes every marked batch across all buckets in one request.
        foreach (var section in new[] { AlreadyExpired, Within30, Within60, Within90 })
        {
            foreach (var line in section.SelectedRows)
            {
                rows.Add(new SupplierReturnSeed(
                    line.Row.ItemBatchId, line.Row.ItemNameAr, line.Row.BatchNo,
                    line.Row.ExpiryDate, line.Row.Status,
                    line.Row.QtyOnHandBase, line.Row.UnitCostMilli));
            }
        }

        if (rows.Count == 0)
        {
            ErrorMessageAr = "حدّد الدفعات التي ستُرجَع إلى المورّد أولًا.";
            return;
        }

        ReturnToSupplierRequested?.Invoke(this, rows);
    }

    public ExportSheet? BuildExportSheet()
    {
        var sheet = new ExportSheet("الصلاحيات",
        [
            "المدى", "الصنف", "الدفعة", "تاريخ الانتهاء", "الحالة", "المتبقّي",
            "الكمية", "القيمة بالكلفة (د.ع)",
        ]);
        // Rows go out in bucket order, each tagged with its bucket's current heading, so the
        // horizon heading follows the last refresh.
        foreach (var section in new[] { AlreadyExpired, Within30, Within60, Within90 })
        {
            foreach (var line in section.Rows)
            {
                sheet.Add(
                    ExportCell.Of(section.TitleAr),
                    ExportCell.Of(line.ItemNameAr),
                    ExportCell.Of(line.BatchNo),
                    ExportCell.Of(line.ExpiryDate),
                    ExportCell.Of(line.StatusText),
                    ExportCell.Of(line.DaysText),
                    ExportCell.Count(line.Row.QtyOnHandBase),
                    ExportCell.Money(line.Row.ValueAtCostMilli));
            }
        }

        sheet.NotesAr.Add("هذه أُفق إدارية — لا تمنع البيع. الدواء الصالح يُباع بسعره حتى يوم انتهائه.");
        // An empty dashboard yields null rather than a sheet with headers and a note only.
        return sheet.Rows.Count == 0 ? null : sheet;
    }
}

/// <summary>The batch a write-off is to be logged against.</summary>
public sealed record ExpiredBatchHandover(Guid ItemId, Guid ItemBatchId);
