/*
 * Pack and price settings, defaulting to one piece per pack, zero prices and no barcode.
 */
namespace AlsaNor.Data.Catalogue;

public sealed record CataloguePull(
    string BaseUnitCode = "piece",
    int UnitsPerPack = 1,
    int? UnitsPerSubpack = null,
    long PackSalePriceMilli = 0,
    long DefaultSalePriceMilli = 0,
    string Barcode = ""
);
