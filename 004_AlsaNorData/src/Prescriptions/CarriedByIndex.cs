using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;

namespace AlsaNor.Data.Prescriptions;

/// <summary>An ingredient carried by more than one stocked item.</summary>
/// <param name="IngredientId">The substance the items share.</param>
/// <param name="IngredientNameAr">Its Arabic name.</param>
/// <param name="Items">Every stocked item carrying it, with the strength it carries it at.</param>
public sealed record DuplicatedIngredient(
    Guid IngredientId,
    string IngredientNameAr,
    IReadOnlyList<CarriedBy> Items);

/// <summary>One item that carries a given ingredient.</summary>
public sealed record CarriedBy(
    Guid ItemId,
    string ItemNameAr,
    long? StrengthValue,
    string StrengthUnit);
