using System;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// One ingredient line of a drug, with its strength in the strength's own unit
/// (e.g. Bactrim DS: 800 / 160 mg).
/// </summary>
/// <param name="StrengthScaled">Fixed-point ×1000.</param>
public sealed record CompositionRow(
    Guid ItemIngredientId,
    Guid IngredientId,
    string NameEn,
    string NameAr,
    long StrengthScaled,
    string StrengthUnit,
    bool IsPrimary);
