namespace AlsaNor.Data.Inventory;

/// <summary>One active ingredient of the register, with how many items carry it.</summary>
public sealed record IngredientRow(Guid IngredientId, string NameEn, string NameAr, int ItemCount);
