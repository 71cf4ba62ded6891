/*
 * Tests the price-list import from sheet text to a plan for each line. A delimited sheet is read
 * and its header mapped to columns. Each row's name is ranked against a fixed three-item
 * inventory, and PriceImportPlanner.Decide turns the row into an ImportPlanLine. Plan does that
 * join for each row and pairs every match with its current price. The other tests call Decide with
 * hand-built candidates to pin down the basis-point measure and the refusal of weak or split
 * matches.
 */
using System.Text;
using AlsaNor.Core;
using AlsaNor.Core.Import;
using AlsaNor.Core.Search;

namespace AlsaNor.Tests.Core;

public class ImportTests
{
    private static readonly Guid Panadol = Guid.NewGuid(), Brufen = Guid.NewGuid(), Zyrtec = Guid.NewGuid();

    private static readonly SearchCandidate[] Inventory =
    [
        new(Panadol, "بنادول", ["بنادول"]),
        new(Brufen, "بروفين", ["بروفين"]),
        new(Zyrtec, "زيرتك", ["زيرتك"]),
    ];

    /// <summary>
    /// Prices are in milli, so 2,000 is two dinars. Every inventory id has an entry here, which
    /// Plan relies on when it indexes this map.
    /// </summary>
    private static readonly Dictionary<Guid, long> CurrentPrice = new() { [Panadol] = 2_000, [Brufen] = 3_000, [Zyrtec] = 4_000 };

    [Fact]
    public void Price_sheet_is_read_and_planned_line_by_line()
    {
        // The rows cover each verdict: a raised price, the same unchanged price written once in
        // ASCII and once as an Arabic-Indic digit, a name with no match, and a fractional price.
        // The whole-dinar parser refuses the fractional price, which leaves that line Unknown.
        var csv = "اسم الصنف;سعر الشراء;سعر البيع\n" +
                  "بنادول;1500;5000\n" +
                  "بروفين;2500;3\n" +
                  "بروفين;2500;٣\n" +
                  "دواء جديد;100;1\n" +
                  "زيرتك;1;1.5\n";
        var sheet = DelimitedSheetReader.Read(new MemoryStream(Encoding.UTF8.GetBytes(csv)));
        var columns = PriceListColumnMap.For(sheet.Header);

        var plan = new ImportPlan("test.csv", [.. sheet.Rows.Select((row, i) => Plan(i + 2, row, columns))]);

        Assert.Equal(new PriceListColumns(0, 2, -1), columns); // the purchase price column is passed over
        Assert.Equal(
            [ImportLineVerdict.PriceChange, ImportLineVerdict.Unchanged, ImportLineVerdict.Unchanged, ImportLineVerdict.New, ImportLineVerdict.Unknown],
            plan.Lines.Select(l => l.Verdict));
        var panadol = plan.Lines[0];
        // 5000 whole dinars become 5,000,000 milli, against a current price of 2,000.
        Assert.Equal((2_000, 5_000_000, Panadol), (panadol.OldPriceMilli, panadol.NewPriceMilli, panadol.ItemId!.Value));
        Assert.Equal(1, plan.PriceChangeCount);
        Assert.Equal(1, plan.UnknownCount);
    }

    /// <summary>
    /// (5,000 − 2,000) / 2,000 = 1.5, which is 15,000 bp. An increase of 1 on 2,000 is 5 bp, and a
    /// halving is −5,000 bp.
    /// </summary>
    [Theory]
    [InlineData(2_000, 5_000, 15_000, true)]  // the code's example: 150% is flagged
    [InlineData(2_000, 2_001, 5, false)]
    [InlineData(2_000, 1_000, -5_000, false)]
    public void Price_jump_is_measured_in_basis_points(long oldMilli, long newMilli, int bp, bool suspect)
    {
        var line = PriceImportPlanner.Decide(2, "بنادول", "", newMilli, "", [new ImportCandidate(Panadol, "بنادول", SearchLayer.Exact, oldMilli)]);

        Assert.Equal(bp, PriceImportPlanner.ChangeBasisPoints(oldMilli, newMilli));
        Assert.Equal((ImportLineVerdict.PriceChange, bp, suspect), (line.Verdict, line.ChangeBp, line.IsSuspect));
    }

    [Fact]
    public void A_weak_or_ambiguous_match_is_left_to_the_operator()
    {
        // A single Fuzzy candidate still leaves the line Unknown, with no item id.
        var fuzzy = PriceImportPlanner.Decide(2, "بنادل", "", 1_000, "1", [new ImportCandidate(Panadol, "بنادول", SearchLayer.Fuzzy, 900)]);
        var twoItems = PriceImportPlanner.Decide(3, "بنادول", "", 1_000, "1",
            [new ImportCandidate(Panadol, "بنادول", SearchLayer.StartsWith, 900), new ImportCandidate(Brufen, "بنادول اكسترا", SearchLayer.StartsWith, 900)]);

        Assert.Equal((ImportLineVerdict.Unknown, (Guid?)null), (fuzzy.Verdict, fuzzy.ItemId));
        Assert.Equal(ImportLineVerdict.Unknown, twoItems.Verdict);
    }

    private static ImportPlanLine Plan(int lineNumber, IReadOnlyList<string> row, PriceListColumns columns)
    {
        var name = ImportSheet.Cell(row, columns.Name);
        var priceText = ImportSheet.Cell(row, columns.Price);
        // A price that fails the whole-dinar parse becomes null and reaches Decide that way.
        long? price = MoneyEntry.TryParseWholeDinars(priceText, out var milli) ? milli : null;
        var candidates = ItemSearchEngine.Rank(name, Inventory)
            .Select(m => new ImportCandidate(m.ItemId, m.DisplayNameAr, m.Layer, CurrentPrice[m.ItemId]))
            .ToList();
        return PriceImportPlanner.Decide(lineNumber, name, string.Empty, price, priceText, candidates);
    }
}
