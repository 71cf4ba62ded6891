/*
 * Covers the validation of new customer entries and the id helpers. A credit limit is written in
 * whole dinars and returned in minor units, at 1 000 per dinar. The refusals cover four cases,
 * each with its own Arabic message. Ids are version 7, their big-endian bytes sort by creation
 * time, and converting to bytes and back returns the same Guid.
 */
using AlsaNor.Core;
using AlsaNor.Core.Ids;

namespace AlsaNor.Tests.Core;

public class EntryAndIdsTests
{
    [Theory]
    [InlineData("120", 120_000L)]
    [InlineData("١٢٠", 120_000L)]       // Arabic-Indic digits from an Arabic keyboard
    [InlineData("1,000", 1_000_000L)]
    [InlineData("", null)]              // no cap
    public void New_customer_credit_limit_is_taken_in_whole_dinars(string text, long? expectedMinor)
    {
        // "120" gives 120 000. Arabic-Indic digits and a thousands comma are accepted, and empty
        // text means no limit.
        Assert.True(NewCustomerEntry.TryValidate("أحمد علي", true, text, out var limit, out var error));
        Assert.Null(error);
        Assert.Equal(expectedMinor, limit);
    }

    [Theory]
    [InlineData("  ", true, "", "اسم الزبون مطلوب.")]
    [InlineData("أحمد", false, "100", "سقف الدَّين لا يُكتب لزبونٍ لا يشتري بالأجل.")]
    [InlineData("أحمد", true, "12.5", "سقف الدَّين يُكتب بالدنانير الصحيحة فقط، بلا فلوس.")]
    [InlineData("أحمد", true, "مئة", "سقف الدَّين يُكتب بالدنانير الصحيحة فقط، بلا فلوس.")]
    public void New_customer_entry_refusals(string name, bool credit, string limitText, string expectedError)
    {
        // A refused entry never returns a limit, even when the limit text itself would have
        // parsed.
        Assert.False(NewCustomerEntry.TryValidate(name, credit, limitText, out var limit, out var error));
        Assert.Null(limit);
        Assert.Equal(expectedError, error);
    }

    [Fact]
    public void New_ids_are_version_7_and_sort_by_creation_time()
    {
        var first = Ids.NewId();
        // The 2 ms pause puts the second id in a later millisecond, so its timestamp is greater
        // than the first.
        Thread.Sleep(2);
        var second = Ids.NewId();

        Assert.Equal(7, first.Version);
        // Comparing the big-endian bytes shows that the earlier id sorts first.
        Assert.True(GuidBigEndian.ToBytes(first).AsSpan().SequenceCompareTo(GuidBigEndian.ToBytes(second)) < 0);
        Assert.Equal(first, GuidBigEndian.FromBytes(GuidBigEndian.ToBytes(first)));
    }
}
