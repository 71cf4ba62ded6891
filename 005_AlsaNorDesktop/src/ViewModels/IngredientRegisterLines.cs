using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>One row of the register, for display.</summary>
public sealed record IngredientLine(IngredientRow Row)
{
    public Guid IngredientId => Row.IngredientId;
    public string NameEn => Row.NameEn;
    public string NameAr => Row.NameAr;
    /// <summary>"N صنف", or "بلا أصناف" when no item uses the ingredient.</summary>
    public string ItemsAr => Row.ItemCount == 0
        ? "بلا أصناف"
        : string.Create(CultureInfo.InvariantCulture, $"{Row.ItemCount} صنف");
}

/// <summary>
/// One ingredient in a product's composition.
/// </summary>
public sealed record CompositionLine(CompositionRow Row)
{
    public Guid ItemIngredientId => Row.ItemIngredientId;
    public Guid IngredientId => Row.IngredientId;
    public string NameEn => Row.NameEn;
    public string NameAr => Row.NameAr;
    /// <summary>The strength as read, not the scaled integer.</summary>
    public string StrengthAr => StrengthScale.Describe(Row.StrengthScaled, Row.StrengthUnit);
    /// <summary>
    /// Non-primary ingredients show an empty string rather than a "no" label.
    /// </summary>
    public string PrimaryAr => Row.IsPrimary ? "أساسيّة" : string.Empty;
}
