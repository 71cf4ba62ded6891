/*
 * Covers the item search stack. ArabicTextNormalizer folds both the query and the names.
 * ItemSearchEngine.Rank sorts matches into the Exact, StartsWith, Contains and Fuzzy layers, with
 * EditDistance bounding the fuzzy check. LasaGuard.Evaluate reads the ranked list to offer a
 * did-you-mean or raise the look-alike banner.
 */
using AlsaNor.Core.Search;
using AlsaNor.Core.Text;

namespace AlsaNor.Tests.Core;

public class SearchTests
{
    private static SearchCandidate Item(string name, bool inStock = true, long rank = 0) =>
        new(Guid.NewGuid(), name, [name], inStock, rank);

    [Theory]
    [InlineData("أَسْبِرِين", "اسبرين")]
    [InlineData("  إبـــر  مُسكّنة ", "ابر مسكنه")]
    [InlineData("فيتامين د ١٠٠٠", "فيتامين د 1000")]
    [InlineData("Panadol ÉXTRA", "panadol extra")]
    public void Arabic_search_text_is_folded(string text, string expected)
    {
        Assert.Equal(expected, ArabicTextNormalizer.Normalize(text));
    }

    [Fact]
    public void Items_rank_by_layer_then_stock()
    {
        var exact = Item("بنادول");
        var prefixOutOfStock = Item("بنادول اكسترا", inStock: false);
        var prefixInStock = Item("بنادول نايت");
        var contains = Item("شراب بنادول");

        // The query carries a fatha and still matches exactly once folded. Within StartsWith, the
        // in-stock item comes before the out-of-stock one.
        var ranked = ItemSearchEngine.Rank("بَنادول", [contains, prefixOutOfStock, prefixInStock, exact]);

        Assert.Equal([exact.ItemId, prefixInStock.ItemId, prefixOutOfStock.ItemId, contains.ItemId], ranked.Select(m => m.ItemId));
        Assert.Equal([SearchLayer.Exact, SearchLayer.StartsWith, SearchLayer.StartsWith, SearchLayer.Contains], ranked.Select(m => m.Layer));
    }

    [Fact]
    public void A_one_letter_slip_is_found_and_offered_as_did_you_mean()
    {
        var panadol = Item("بنادول");

        // بندول lacks one letter of بنادول, so it lands in Fuzzy at distance 1, and the unrelated
        // name is dropped.
        var ranked = ItemSearchEngine.Rank("بندول", [panadol, Item("اموكسيل")]);

        var top = Assert.Single(ranked);
        Assert.Equal((SearchLayer.Fuzzy, 1), (top.Layer, top.Distance));
        var verdict = LasaGuard.Evaluate(ranked);
        Assert.Equal(LasaGuard.DidYouMeanAr("بنادول"), verdict.DidYouMean);
        Assert.False(verdict.IsAmbiguous);
    }

    [Fact]
    public void Two_look_alike_drugs_in_one_band_raise_the_ambiguity_banner()
    {
        // Both names are one edit from the query, so neither is offered as the one meant.
        var ranked = ItemSearchEngine.Rank("زيرتك", [Item("زيرتيك"), Item("زيرتاك")]);

        var verdict = LasaGuard.Evaluate(ranked);

        Assert.True(verdict.IsAmbiguous);
        Assert.Empty(verdict.DidYouMean);
    }

    [Fact]
    public void A_look_alike_ranked_behind_an_unrelated_prefix_match_still_raises_the_banner()
    {
        // All three names start with the query. The two single-word look-alikes are still paired,
        // even though the multi-word name holds the rank value between them.
        var ranked = ItemSearchEngine.Rank("بنادول",
            [Item("بنادولين", rank: 3), Item("بنادول اكسترا فورت", rank: 2), Item("بنادولاس", rank: 1)]);

        Assert.Equal(LasaGuard.AmbiguityAr("بنادولين", "بنادولاس"), LasaGuard.Evaluate(ranked).Ambiguity);
    }

    /// <summary>
    /// An adjacent swap counts as one edit. A result above the ceiling is -1: abc to abcdef takes
    /// three insertions against a ceiling of 2.
    /// </summary>
    [Theory]
    [InlineData("abcd", "abdc", 1, 1)]       // a swapped pair is one edit
    [InlineData("kitten", "sitting", 3, 3)]
    [InlineData("kitten", "sitting", 2, -1)] // farther than the ceiling
    [InlineData("abc", "abcdef", 2, -1)]
    public void Edit_distance_is_bounded(string a, string b, int ceiling, int expected)
    {
        Assert.Equal(expected, EditDistance.Within(a, b, ceiling));
    }
}
