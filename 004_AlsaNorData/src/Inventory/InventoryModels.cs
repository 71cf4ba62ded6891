using System;

namespace AlsaNor.Data.Inventory;

/// <summary>One sellable product to be added to the inventory.</summary>
/// <remarks>Money values are integer milliunits; quantities are base (smallest) units.</remarks>
public sealed record NewItem(
    string NameAr,
    string NameEn,
    string ScientificName,
    string BaseUnitCode,
    int UnitsPerPack,
    int? UnitsPerSubpack,
    string SaleMode,
    long PackSalePriceMilli,
    long DefaultSalePriceMilli,
    Guid? CategoryId = null,
    Guid? ManufacturerId = null,
    Guid? DosageFormId = null,
    string StrengthText = "",
    string PackDescription = "",
    long UnitCostMilli = 0,
    long ReorderLevelBase = 0,
    long ReorderQtyBase = 0,
    bool RequiresPrescription = false,
    bool IsControlled = false,
    bool TrackBatches = true,
    bool IsActive = true,
    string Notes = "",
    string Barcode = "",
    long PackWholesalePriceMilli = 0);

/// <summary>One storage section with its batch count and quantity.</summary>
public sealed record SectionRow(
    Guid SectionId,
    string Code,
    string NameAr,
    string Kind,
    long SortOrder,
    string Notes,
    int BatchCount,
    long QuantityBase);

/// <summary>A stock location code that no registered section claims.</summary>
public sealed record UnregisteredLocation(
    string Code,
    int BatchCount,
    long QuantityBase);
