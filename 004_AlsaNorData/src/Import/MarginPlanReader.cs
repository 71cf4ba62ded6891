/*
 * Builds a price-change plan that applies one fixed margin to every active, non-deleted item.
 * PlanAsync checks the margin and opens a read connection. It reads the tenant's cash rounding
 * step, then streams the candidate items in name order and passes each row to Decide. Decide puts
 * each item into one of three verdicts: Hold when there is no recorded cost, Unchanged when the
 * suggested price equals the current one, and PriceChange otherwise. It relies on MarginPricing
 * for the suggested price and the effective margin. A missing or invalid rounding step stops the
 * whole plan before any item is read.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using AlsaNor.Core;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Import;
using AlsaNor.Core.Pricing;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Import;

/// <summary>
/// اقتراح الأسعار من الكلفة والهامش الثابت. المصدر هنا هو
/// <c>items.last_purchase_price</c>، ويُقرَّب السعر المقترح صعودًا
/// إلى خطوة التقريب النقدي.
/// </summary>
public sealed class MarginPlanReader
{
    /// <summary>
    /// ترتيب ثابت بالاسم العربي.
    /// </summary>
    internal const string CandidatesSql =
        """
        SELECT id, name_ar, units_per_pack, last_purchase_price, pack_sale_price
          FROM items
         WHERE is_deleted = 0 AND is_active = 1
         ORDER BY name_ar;
        """;

    private readonly IMainDbConnectionSource _connections;

    public MarginPlanReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<ImportPlan> PlanAsync(
        int marginPercent, CancellationToken cancellationToken = default)
    {
        // The margin is accepted from 0 to 900 percent inclusive, and out-of-range values throw
        // before any connection is opened.
        ArgumentOutOfRangeException.ThrowIfNegative(marginPercent);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(marginPercent, 900);

        var lines = new List<ImportPlanLine>();

        var connection = _connections.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);
        // The step is read once per plan and passed to every Decide call; if it is invalid,
        // ReadCashStepAsync throws and no lines are produced.
        var cashStepMilli = await ReadCashStepAsync(connection, cancellationToken).ConfigureAwait(false);

        var command = connection.CreateCommand();
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = CandidatesSql;
        var reader = await command
            .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using var readerScope = reader.ConfigureAwait(false);

        // Line numbers start at 1 and follow the name_ar order, counting held and unchanged items
        // as well as changed ones.
        var lineNumber = 1;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var itemId = GuidBigEndian.FromBytes((byte[])reader[0]);
            // Column positions 0 to 4 must stay in step with the SELECT list of CandidatesSql.
            lines.Add(Decide(
                lineNumber,
                itemId,
                reader.GetString(1),
                reader.GetInt32(2),
                reader.GetInt64(3),
                reader.GetInt64(4),
                marginPercent,
                cashStepMilli));
            lineNumber++;
        }

        return new ImportPlan(
            string.Create(CultureInfo.InvariantCulture, $"هامش ثابت {marginPercent}٪"),
            lines);
    }

    private static ImportPlanLine Decide(
        int lineNumber,
        Guid itemId,
        string nameAr,
        int unitsPerPack,
        long unitCostMilli,
        long currentPackPriceMilli,
        int marginPercent,
        long cashStepMilli)
    {
        // A zero or negative cost gives a Hold line with a null item id and zero for both the
        // suggested price and the change.
        if (unitCostMilli <= 0)
        {
            // لا كلفة ⇒ لا هامش.
            return new ImportPlanLine(
                lineNumber, nameAr, string.Empty, null, nameAr,
                ImportLineVerdict.Hold, currentPackPriceMilli, 0, 0, false,
                "لا كلفة مسجّلة لهذا الصنف — الهامش لا يُحسب من صفر.");
        }

        var suggested = MarginPricing.SuggestPackPrice(
            unitCostMilli, unitsPerPack, marginPercent, cashStepMilli);
        var suggestedMilli = suggested.Milli;

        if (suggestedMilli == currentPackPriceMilli)
        {
            // مطابق لا يعاد كتابته.
            return new ImportPlanLine(
                lineNumber, nameAr, string.Empty, itemId, nameAr,
                ImportLineVerdict.Unchanged, currentPackPriceMilli, suggestedMilli, 0, false,
                "السعر مطابق للهامش أصلًا.");
        }

        // الهامش الفعلي من السعر المقترح بعينه:
        // الرقم المعروض هو الذي سيُخزَّن.
        var effective = MarginPricing.EffectiveMarginBp(unitCostMilli, unitsPerPack, suggestedMilli);
        // The change is measured from the current pack price to the suggested one, in basis
        // points.
        var changeBp = PriceImportPlanner.ChangeBasisPoints(currentPackPriceMilli, suggestedMilli);

        // The effective margin is in basis points, so dividing by 100 shows it as a percent; for
        // example, 2500 becomes 25.
        return new ImportPlanLine(
            lineNumber, nameAr, string.Empty, itemId, nameAr,
            ImportLineVerdict.PriceChange, currentPackPriceMilli, suggestedMilli, changeBp, false,
            string.Create(CultureInfo.InvariantCulture,
                $"الهامش اقترح، والتقريب حكم — الفعلي {effective / 100}٪"));
    }

    private static async Task<long> ReadCashStepAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = "SELECT cash_rounding_step FROM tenant WHERE singleton_guard = 1;";

        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync gives null when no tenant row matches, and a NULL column does not
        // match long either, so both cases land in this throw, as does a step of zero or less.
        if (value is not long step || step < 1)
        {
            // لا خطوة صالحة ⇒ رفض: بلا تقريب يُخزَّن خارج القسمة خامًا.
            throw new InvalidOperationException(
                "tenant.cash_rounding_step is missing or below one milli; the margin has no step to round up to and would store a raw quotient (ت-٩).");
        }

        return step;
    }
}
