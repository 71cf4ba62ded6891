/*
 * Holds the counts from one price import against its price list, and formats them as a one-line
 * Arabic summary.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Import;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using static AlsaNor.Core.Text.ArabicTextNormalizer;

namespace AlsaNor.Data.Import;

/// <summary>Result of an import, ar-EG summary.</summary>
public sealed record ImportOutcome(Guid PriceListId, int PricesUpdated, int ItemsCreated, int Skipped)
{
    /// <summary>
    /// The counts are formatted with the invariant culture, so the digits do not depend on the
    /// current thread culture.
    /// </summary>
    public string SummaryAr =>
        $"حُدِّث {PricesUpdated.ToString(CultureInfo.InvariantCulture)} سعرًا · " +
        $"أُنشئت {ItemsCreated.ToString(CultureInfo.InvariantCulture)} أصناف · " +
        $"تُخطّيت {Skipped.ToString(CultureInfo.InvariantCulture)} سطور.";
}
