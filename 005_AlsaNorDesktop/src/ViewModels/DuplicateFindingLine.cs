using System.Globalization;
using AlsaNor.Core;
using AlsaNor.Data.Prescriptions;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One coarse salt the basket carries more than once: its Arabic head and the
/// items that both carry it — the comparison the pharmacist weighs.
/// </summary>
public sealed record DuplicateFindingLine(DuplicatedIngredient Finding)
{
    /// <summary>The ingredient both items share, in its Arabic form.</summary>
    public string IngredientNameAr => Finding.IngredientNameAr;

    /// <summary>Every carrier, joined: each item's name and its dose in this salt.</summary>
    public string CarriersAr => string.Join(" · ", Finding.Items.Select(Describe));

    /// <summary>How many items carry it — two is a double, three a real stack.</summary>
    public string CountAr => string.Create(CultureInfo.InvariantCulture, $"{Finding.Items.Count} أصناف");

    /// <summary>
    /// A strength is shown only when both value and unit exist; with a value but an empty unit,
    /// only the item name appears, so a bare number never reads as a dose.
    /// </summary>
    private static string Describe(CarriedBy carrier) =>
        carrier.StrengthValue is { } strength && carrier.StrengthUnit.Length > 0
            ? carrier.ItemNameAr + " " + StrengthScale.Format(strength) + " " + carrier.StrengthUnit
            : carrier.ItemNameAr;
}
