using System;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// One product sharing an active ingredient with another product ("معها"), with
/// its quantity on hand at this branch.
/// </summary>
/// <param name="StrengthScaled">Fixed-point ×1000, this product's strength of the
/// shared ingredient, in <paramref name="StrengthUnit"/>.</param>
public sealed record SharesIngredientRow(
    Guid ItemId,
    string NameAr,
    string Sku,
    long StrengthScaled,
    string StrengthUnit,
    long QuantityOnHandBase);
