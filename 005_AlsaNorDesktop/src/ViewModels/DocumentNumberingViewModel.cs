using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Sequences;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Read-only view over the sequence states: it exposes no write path, so this page cannot move a
/// counter.
/// </summary>
public sealed class DocumentNumberingGateway : IDocumentNumberingGateway
{
    private readonly NumberSequenceReader _reader;

    public DocumentNumberingGateway(NumberSequenceReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
    }

    public Task<IReadOnlyList<NumberSequenceState>> ReadAllAsync(CancellationToken cancellationToken = default)
    {
        return _reader.ReadAllAsync(cancellationToken);
    }
}

/// <summary>One row of the states grid. There is deliberately no way to edit a row here
/// (see the VM class doc).</summary>
public sealed class DocumentNumberingLine
{
    public DocumentNumberingLine(NumberSequenceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        State = state;
    }

    public NumberSequenceState State { get; }

    /// <summary>
    /// Arabic display name per sequence; an unlisted sequence falls through to its raw
    /// SequenceName.
    /// </summary>
    public string NameAr => State.SequenceName switch
    {
        // A sequence without an entry shows its machine name.
        "sale_invoice" => "فاتورة بيع",
        "sale_return" => "مرتجع بيع",
        "purchase_invoice" => "فاتورة شراء",
        "supplier_return" => "مرتجع مورّد",
        "supplier_settlement" => "تسوية مورّد",
        "stock_count" => "جرد",
        "branch_transfer" => "نقل بين فروع",
        "cash_session" => "وردية درج",
        "customer_payment" => "دفعة زبون",
        "customer_code" => "رمز زبون",
        "item_sku" => "رمز صنف",
        "supplier_code" => "رمز مورّد",
        "employee_code" => "رمز موظّف",
        _ => State.SequenceName,
    };

    /// <summary>The counter's period key (the suffix its <c>{period}</c> renders as) — the empty
    /// key means the counter numbers forever.</summary>
    public string PeriodAr => State.PeriodKey.Length == 0 ? "دائم" : State.PeriodKey;

    /// <summary>True when the counter runs per period.</summary>
    public bool IsPeriodic => State.PeriodKey.Length > 0;

    /// <summary>The last allocated number, exactly as printed (padded).</summary>
    public string LastNumberText => State.CurrentValue.ToString(new string('0', State.PadWidth), CultureInfo.InvariantCulture);

    /// <summary>What the NEXT document will print — the template over the counter's
    /// prefix / period / next number.</summary>
    public string NextNumberText
    {
        get
        {
            var next = (State.CurrentValue + 1).ToString(new string('0', State.PadWidth), CultureInfo.InvariantCulture);
            // Each Replace runs on the result of the one before, so {number} is filled last; with
            // template "{prefix}-{period}-{number}", prefix "INV" and period "2024" the row shows
            // "INV-2024-00042".
            return State.FormatTemplate
                .Replace("{prefix}", State.Prefix, StringComparison.Ordinal)
                .Replace("{period}", State.PeriodKey, StringComparison.Ordinal)
                .Replace("{number}", next, StringComparison.Ordinal);
        }
    }

    /// <summary>When the counter last moved, for operator eyes (empty for a row that never moved).</summary>
    public string LastMovedText =>
        State.UpdatedAtUtcMs == 0
            ? string.Empty
            : DateTimeOffset.FromUnixTimeMilliseconds(State.UpdatedAtUtcMs)
                .ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}

/// <summary>
/// The document-numbering page: "ترقيم المستندات" — per series, the last number issued, the NEXT
/// number the system will assign (prefix / period / padding composed), and when it last moved.
/// Read-only by design: lowering a counter by hand re-issues numbers already printed, and raising
/// it leaves a gap. A wrong number is corrected by a return, never by moving the counter.
/// </summary>
public sealed partial class DocumentNumberingViewModel : ObservableObject
{
    /// <summary>The explanation the screen carries.</summary>
    public const string ReadOnlyNoticeAr = "لا تُعدَّل العدّادات من هنا: خفضُ عدّادٍ يعيد إصدار أرقامٍ مطبوعةٍ سلفًا، ورفعُه يترك فجوة. الرقم الخاطئ يُصحَّح بمرتجعٍ لا بعدّاد.";

    public const string NothingAr = "لم يُصدَر أيُّ مستندٍ بعد.";

    private readonly IDocumentNumberingGateway _gateway;
    private readonly ILogger<DocumentNumberingViewModel> _logger;

    [ObservableProperty]
    private string _summaryAr = "لم يُصدَر أيُّ مستندٍ بعد.";

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    public ObservableCollection<DocumentNumberingLine> Rows { get; } = [];

    public DocumentNumberingViewModel(IDocumentNumberingGateway gateway, ILogger<DocumentNumberingViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _logger = logger;
    }

    /// <summary>
    /// Clears any earlier error and sets IsBusy for the whole read; the finally block always resets
    /// IsBusy.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            var states = await _gateway.ReadAllAsync(cancellationToken).ConfigureAwait(true);
            // Rows are cleared only after the read succeeds, so a failed read keeps the previous
            // rows on screen beside the error.
            Rows.Clear();
            foreach (var state in states)
                Rows.Add(new DocumentNumberingLine(state));

            if (Rows.Count == 0)
            {
                // No document has been issued yet, so there is no counter to show.
                SummaryAr = NothingAr;
                return;
            }

            // A periodic counter has one row per period, so distinct sequence names count the
            // series while Rows.Count counts the rows; two periods of sale_invoice give 1 series
            // and 2 rows.
            var seriesCount = Rows.Select(static r => r.State.SequenceName).Distinct(StringComparer.Ordinal).Count();
            SummaryAr = string.Create(CultureInfo.InvariantCulture, $"عدّادات: {seriesCount} · صفوف (بالفترات): {Rows.Count}");
        }

        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "document_numbering.read_failed");
            ErrorMessageAr = "تعذّرت قراءة العدّادات.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
