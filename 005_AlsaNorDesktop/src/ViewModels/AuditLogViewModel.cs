using System.Collections.ObjectModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

using AlsaNor.Data.Reports;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The audit log browser: a filtered page of the append-only trail plus an on-demand chain check.
/// Every read goes through <see cref="IAuditLogGateway"/>.
/// </summary>
public sealed partial class AuditLogViewModel : ObservableObject
{
    /// <summary>Rows per page.</summary>
    public const int PageSize = 50;

    /// <summary>What a chain check can and cannot demonstrate, stated beside its result.</summary>
    public const string ChainLimitAr =
        "وهذا كلّ ما يمكن قياسه هنا: من يملك الملفّ يستطيع حذف الذيل وإعادة كتابة الرأس معه، " +
        "ولا صفُّ تدقيقٍ يغادر الجهاز ليناقضه.";

    private readonly IAuditLogGateway _gateway;
    private readonly ILogger<AuditLogViewModel> _logger;

    public AuditLogViewModel(IAuditLogGateway gateway, ILogger<AuditLogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(logger);

        _gateway = gateway;
        _logger = logger;
    }

    /// <summary>The loaded page, newest first.</summary>
    public ObservableCollection<AuditLogLine> Lines { get; } = new();

    /// <summary>
    /// The first entry carries an empty token, which the query takes as every event.
    /// </summary>
    public IReadOnlyList<AuditActionChoice> Actions { get; } = AuditActionChoice.All;

    [ObservableProperty]
    public partial AuditActionChoice SelectedAction { get; set; } = AuditActionChoice.All[0];

    [ObservableProperty]
    public partial string Severity { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string FromBusinessDate { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ToBusinessDate { get; set; } = string.Empty;

    /// <summary>Rows skipped so far; the page advances in <see cref="PageSize"/> steps.</summary>
    [ObservableProperty]
    public partial int Skip { get; set; }

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string ErrorMessageAr { get; set; } = string.Empty;

    /// <summary>"تُعرض 50 من 1,937" — the scale of the trail, which a silent row-cap would misstate.</summary>
    [ObservableProperty]
    public partial string FooterAr { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasMore { get; set; }

    [ObservableProperty]
    public partial string ChainMessageAr { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool ChainIntact { get; set; }

    public bool HasPrevious => Skip > 0;

    /// <summary>
    /// HasPrevious is computed from Skip, so bindings are told it changed whenever Skip does.
    /// </summary>
    partial void OnSkipChanged(int value) => OnPropertyChanged(nameof(HasPrevious));

    [RelayCommand]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        ErrorMessageAr = string.Empty;

        try
        {
            var query = new AuditLogQuery(
                FromBusinessDate.Trim(),
                ToBusinessDate.Trim(),
                SelectedAction.Token,
                Severity,
                AppUserId: null,
                Skip,
                Take: PageSize);

            var page = await _gateway.ReadAsync(query, cancellationToken).ConfigureAwait(true);

            // The old page is cleared only after the read succeeds, so a cancelled load leaves the
            // previous rows, footer and paging state in place.
            Lines.Clear();
            foreach (var entry in page.Rows)
            {
                Lines.Add(new AuditLogLine(entry));
            }

            // HasMore is derived by the page from the current offset, so it must be computed after
            // Skip has settled for this load.
            HasMore = page.HasMore(Skip);
            FooterAr = Footer(Skip, page.Rows.Count, page.MatchingCount, HasMore);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Detail goes to the log sink; the surface gets a sentence it can act on.
            _logger.LogWarning(ex, "The audit log could not be read");
            // Clearing the rows with the message avoids showing a stale page under an error about
            // the current filter.
            ErrorMessageAr = "تعذّر قراءة سجلّ التدقيق. حاول مرّةً أخرى.";
            Lines.Clear();
            FooterAr = string.Empty;
            HasMore = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task ApplyAsync(CancellationToken cancellationToken)
    {
        // A changed filter makes the old offset meaningless, so applying always restarts from the
        // first page.
        Skip = 0;
        return LoadAsync(cancellationToken);
    }

    [RelayCommand]
    private Task NextAsync(CancellationToken cancellationToken)
    {
        // Guarded here as well as by the view, so a repeated invocation cannot page past the last
        // row.
        if (!HasMore)
        {
            return Task.CompletedTask;
        }

        Skip += PageSize;
        return LoadAsync(cancellationToken);
    }

    [RelayCommand]
    private Task PreviousAsync(CancellationToken cancellationToken)
    {
        if (Skip == 0)
        {
            return Task.CompletedTask;
        }

        // Clamped so an offset that is not a multiple of PageSize still lands on zero rather than
        // going negative.
        Skip = Math.Max(0, Skip - PageSize);
        return LoadAsync(cancellationToken);
    }

    /// <summary>
    /// Walks the hash chain and records what that walk can and cannot demonstrate; an intact
    /// result carries <see cref="ChainLimitAr"/> beside it.
    /// </summary>
    [RelayCommand]
    private async Task VerifyChainAsync(CancellationToken cancellationToken)
    {
        try
        {
            var verification = await _gateway.VerifyChainAsync(cancellationToken).ConfigureAwait(true);

            ChainIntact = verification.IsIntact;
            // Invariant culture keeps the digit grouping in the counts the same on every machine.
            ChainMessageAr = verification.IsIntact
                ? string.Create(
                    CultureInfo.InvariantCulture,
                    $"سلسلة متّصلة — {verification.RowsChecked:N0} صفًّا تُطابق رأس السلسلة. {ChainLimitAr}")
                : string.Create(
                    CultureInfo.InvariantCulture,
                    $"سلسلة مكسورة عند الموضع {verification.FirstBrokenChainSeq:N0}. " +
                    $"صفٌّ بعد ذلك الموضع عُدِّل أو حُذف. احتفظ بنسخةٍ من الملفّ قبل أيّ عملٍ آخر.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed walk is not evidence of tampering; the sentence must not claim that it is.
            _logger.LogWarning(ex, "The audit chain could not be verified");
            // Cleared on failure so a previous intact result is not left showing beside the retry
            // message.
            ChainIntact = false;
            ChainMessageAr = "تعذّر فحص السلسلة. هذا لا يعني أنّها مكسورة — أعد المحاولة.";
        }
    }

    /// <summary>
    /// Reports "shown of matching", and says the older rows are not loaded unless this page
    /// covers the whole trail.
    /// </summary>
    private static string Footer(int skip, int shown, long total, bool hasMore)
    {
        // With no matching rows the footer is blank rather than "0 of 0"; an empty filter result
        // shows no count at all.
        if (total == 0)
        {
            return string.Empty;
        }

        var counts = string.Create(
            CultureInfo.InvariantCulture,
            $"تُعرض {shown:N0} من {total:N0}");

        // The end is only claimable when nothing lies beyond either edge of this page.
        return !hasMore && skip <= 0 ? counts + "." : counts + " — الأقدم غير محمّل.";
    }
}

/// <summary>One filter-bar entry: the English token the query carries and its Arabic label.</summary>
public sealed record AuditActionChoice(string Token, string LabelAr)
{
    /// <summary>All-values entry first, then the catalogue ordered by label.</summary>
    public static IReadOnlyList<AuditActionChoice> All { get; } =
    [
        new(string.Empty, "كل الأحداث"),
        .. AlsaNor.Core.Audit.AuditAction.All
            .Select(token => new AuditActionChoice(token, AlsaNor.Core.Audit.AuditActionLabels.LabelAr(token)))
            .OrderBy(choice => choice.LabelAr, StringComparer.Ordinal),
    ];
}
