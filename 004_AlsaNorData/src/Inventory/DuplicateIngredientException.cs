namespace AlsaNor.Data.Inventory;

/// <summary>
/// The ingredient name is already taken.
/// </summary>
public sealed class DuplicateIngredientException : Exception
{
    /// <summary>
    /// Holds the English name that caused the duplicate.
    /// </summary>
    public string NameEn { get; }

    public DuplicateIngredientException(string nameEn)
        : base($"An ingredient named '{nameEn}' is already in the register.")
    {
        NameEn = nameEn;
    }
}
