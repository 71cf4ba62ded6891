namespace AlsaNor.Core.Import;

/// <summary>What an imported line means for the catalogue.</summary>
public enum ImportLineVerdict
{
    /// <summary>
    /// The explicit numbers are the integer values; renumbering changes the meaning of stored or
    /// transmitted integers.
    /// </summary>
    PriceChange = 0,
    Unchanged = 1,
    New = 2,
    Unknown = 3,

    /// <summary>Held at its current price: there is nothing to compute the new one from.</summary>
    Hold = 4,

    /// <summary>Left out: an earlier line of the same sheet already names this item.</summary>
    Skip = 5,
}
