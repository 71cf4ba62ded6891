/*
 * Adapts the catalogue store, the catalogue loader, the price-list preview reader, the margin
 * planner and the import service to the gateway interfaces. It also wraps plan lines and catalogue
 * entries as read-only display rows. The two gateway classes hold only their injected services and
 * pass each call straight through with the caller's cancellation token. The row classes derive
 * display text and badge tones from the wrapped record, recomputing them on every read.
 */
using System.Globalization;

using AlsaNor.Core;
using AlsaNor.Core.Import;
using AlsaNor.Data.Catalogue;
using AlsaNor.Data.Import;
using AlsaNor.Desktop.Controls;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The real catalogue store and loader.</summary>
public sealed class DrugCatalogueGateway : IDrugCatalogueGateway
{
    /// <summary>A bounded page of search results.</summary>
    private const int SearchLimit = 25;

    private readonly DrugCatalogueStore _catalogue;
    private readonly DrugCatalogueImportService _loader;

    public DrugCatalogueGateway(DrugCatalogueStore catalogue, DrugCatalogueImportService loader)
    {
        // Rejecting null here makes a missing dependency fail at construction rather than on first
        // use.
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(loader);
        _catalogue = catalogue;
        _loader = loader;
    }

    public Task<long> CountAsync(CancellationToken cancellationToken = default) => _catalogue.CountAsync(cancellationToken);
    public Task<IReadOnlyList<CatalogueEntry>> SearchAsync(string query, CancellationToken cancellationToken = default)
        => _catalogue.SearchAsync(query, SearchLimit, cancellationToken);
    public Task<Guid> PullAsync(Guid catalogueId, CataloguePull choices, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _catalogue.PullAsync(catalogueId, choices, actingAppUserId, cancellationToken);
    /// <summary>
    /// Loading a sheet goes to the import service rather than the store, so catalogue reads and
    /// catalogue loads go through separate objects.
    /// </summary>
    public Task<CatalogueLoadOutcome> LoadCatalogueAsync(ImportSheet sheet, CatalogueColumns map, string sourceName, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _loader.LoadAsync(sheet, map, sourceName, actingAppUserId, cancellationToken);
}

/// <summary>The real preview, margin planner and import.</summary>
public sealed class PriceImportGateway : IPriceImportGateway
{
    private readonly PriceListPreviewReader _preview;
    private readonly MarginPlanReader _margins;
    private readonly PriceListImportService _import;

    public PriceImportGateway(PriceListPreviewReader preview, MarginPlanReader margins, PriceListImportService import)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(margins);
        ArgumentNullException.ThrowIfNull(import);
        _preview = preview;
        _margins = margins;
        _import = import;
    }

    public Task<ImportPlan> PreviewAsync(ImportSheet sheet, string sourceLabel, CancellationToken cancellationToken = default)
        => _preview.PreviewAsync(sheet, sourceLabel, cancellationToken);
    /// <summary>
    /// Takes only the percentage and no sheet, unlike PreviewAsync, yet returns the same ImportPlan
    /// type.
    /// </summary>
    public Task<ImportPlan> PlanMarginAsync(int marginPercent, CancellationToken cancellationToken = default)
        => _margins.PlanAsync(marginPercent, cancellationToken);
    /// <summary>
    /// Accepts any ImportPlan, the type that both PreviewAsync and PlanMarginAsync return, together
    /// with the file name and the acting user.
    /// </summary>
    public Task<ImportOutcome> ConfirmAsync(ImportPlan plan, string fileName, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _import.ConfirmAsync(plan, fileName, actingAppUserId, cancellationToken);
}

/// <summary>
/// One planned line of a price-list import, shown before it is confirmed.
/// Prices are written as whole dinars through <see cref="MoneyText"/>; a zero price shows empty.
/// </summary>
public sealed class ImportPreviewRow
{
    public ImportPreviewRow(ImportPlanLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        Line = line;
    }

    public ImportPlanLine Line { get; }

    /// <summary>
    /// Invariant culture keeps the digits the same under any user locale, and the default integer
    /// format adds no group separators.
    /// </summary>
    public string LineNumberText => Line.LineNumber.ToString(CultureInfo.InvariantCulture);
    public string SourceNameAr => Line.SourceName;
    public string MatchedNameAr => Line.MatchedNameAr;

    /// <summary>
    /// Any verdict outside the three named cases gets the unknown label, so an unexpected enum
    /// value still renders.
    /// </summary>
    public string VerdictAr => Line.Verdict switch
    {
        ImportLineVerdict.PriceChange => "تغيّر سعر",
        ImportLineVerdict.Unchanged => "بلا تغيير",
        ImportLineVerdict.New => "جديدة",
        _ => "مجهولة",
    };

    /// <summary>
    /// Unknown verdicts share the Warn tone with price changes.
    /// </summary>
    public BadgeTone VerdictTone => Line.Verdict switch
    {
        ImportLineVerdict.PriceChange => BadgeTone.Warn,
        ImportLineVerdict.Unchanged => BadgeTone.Neutral,
        ImportLineVerdict.New => BadgeTone.Info,
        _ => BadgeTone.Warn,
    };

    /// <summary>
    /// Zero is treated as "no price" and shows an empty cell; every other value, including a
    /// negative one, is formatted.
    /// </summary>
    public string OldPriceAr => Line.OldPriceMilli == 0 ? string.Empty : MoneyText.FormatWholeDinars(Money.FromMilli(Line.OldPriceMilli));
    public string NewPriceAr => Line.NewPriceMilli == 0 ? string.Empty : MoneyText.FormatWholeDinars(Money.FromMilli(Line.NewPriceMilli));
    public string ReasonAr => Line.ReasonAr;
}

/// <summary>One catalogue line. The Arabic scientific name, company and form fall back
/// to the English ones when empty.</summary>
public sealed class CatalogueRow
{
    public CatalogueRow(CatalogueEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Entry = entry;
    }

    public CatalogueEntry Entry { get; }

    public string NameAr => Entry.DisplayNameAr;
    /// <summary>
    /// Because the check is IsNullOrWhiteSpace, a whitespace-only Arabic value also falls back. The
    /// English value is returned as is, even when it is empty too.
    /// </summary>
    public string ScientificAr => string.IsNullOrWhiteSpace(Entry.ScientificNameAr) ? Entry.ScientificNameEn : Entry.ScientificNameAr;
    public string CompanyAr => string.IsNullOrWhiteSpace(Entry.CompanyAr) ? Entry.CompanyEn : Entry.CompanyAr;
    public string FormAr => string.IsNullOrWhiteSpace(Entry.DosageFormAr) ? Entry.DosageFormEn : Entry.DosageFormAr;
    public string StrengthAr => Entry.StrengthText;

    /// <summary>
    /// Any PulledItemId value marks the entry with the pulled label and the Danger tone. Otherwise
    /// the cell is blank and Neutral.
    /// </summary>
    public string StateAr => Entry.PulledItemId.HasValue ? "مسحوب" : string.Empty;
    public BadgeTone StateTone => Entry.PulledItemId.HasValue ? BadgeTone.Danger : BadgeTone.Neutral;
}
