namespace AlsaNor.Core.Text;

/// <summary>Bounded edit distance between two search texts.</summary>
public static class EditDistance
{
    /// <summary>
    /// The number of insertions, deletions, substitutions and swaps of two neighbouring letters
    /// (one edit each) that turn <paramref name="a"/> into <paramref name="b"/>, when it is at most
    /// <paramref name="ceiling"/>; otherwise -1.
    /// </summary>
    public static int Within(string a, string b, int ceiling)
    {
        if (ceiling < 0 || Math.Abs(a.Length - b.Length) > ceiling)
        {
            return -1;
        }

        // Three rows of the optimal-string-alignment table: two back for the swap case.
        var before = new int[b.Length + 1];
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            var rowMinimum = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                var value = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                {
                    value = Math.Min(value, before[j - 2] + 1);
                }

                current[j] = value;
                rowMinimum = Math.Min(rowMinimum, value);
            }

            if (rowMinimum > ceiling)
            {
                return -1;
            }

            (before, previous, current) = (previous, current, before);
        }

        return previous[b.Length] <= ceiling ? previous[b.Length] : -1;
    }
}
