/*
 * Describes how a stocked item is counted: a base unit from a fixed list, a pack size in those
 * units, and an optional subpack size that must divide the pack exactly. The constructor is
 * private, so Create is the only path that checks these rules. Quantities are passed in base units
 * as long and split into whole packs or subpacks with a remainder. PackSize throws for a
 * default-initialised value, whose pack size is still 0, so the split helpers cannot run on an
 * unvalidated model.
 */
using System.Collections.Frozen;

namespace AlsaNor.Core.Inventory;

public readonly record struct PackModel
{
    /// <summary>
    /// Matching is ordinal and case-sensitive, so Create refuses "Tablet" or "ML".
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedBaseUnitCodes =
        new[] { "tablet", "capsule", "ml", "g", "bottle", "tube", "piece", "sachet", "ampoule", "patch", "suppository" }
            .ToFrozenSet(StringComparer.Ordinal);

    private readonly string baseUnitCode;
    private readonly int unitsPerPack;
    private readonly int? unitsPerSubpack;

    private PackModel(string baseUnitCode, int unitsPerPack, int? unitsPerSubpack)
    {
        this.baseUnitCode = baseUnitCode;
        this.unitsPerPack = unitsPerPack;
        this.unitsPerSubpack = unitsPerSubpack;
    }

    public string BaseUnitCode => baseUnitCode;

    public int UnitsPerPack => unitsPerPack;

    public int? UnitsPerSubpack => unitsPerSubpack;

    public static PackModel Create(string baseUnitCode, int unitsPerPack, int? unitsPerSubpack)
    {
        // Null or blank input is rejected before trimming; surrounding spaces are then dropped, so
        // " ml " is stored as "ml".
        if (string.IsNullOrWhiteSpace(baseUnitCode))
        {
            throw new ArgumentException("Base unit code must not be blank.", nameof(baseUnitCode));
        }

        var trimmed = baseUnitCode.Trim();
        if (!AllowedBaseUnitCodes.Contains(trimmed))
        {
            throw new ArgumentException(
                $"Base unit code '{trimmed}' is not one of: {string.Join(", ", AllowedBaseUnitCodes)}.",
                nameof(baseUnitCode));
        }

        // This lower bound is what keeps PackSize a safe divisor for IsWholePacks and SplitPacks.
        if (unitsPerPack < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(unitsPerPack),
                unitsPerPack,
                "Units per pack must be at least 1.");
        }

        // The subpack must divide the pack exactly: 30 tablets in strips of 10 passes, while 30 in
        // strips of 7 fails because 30 % 7 = 2.
        if (unitsPerSubpack is { } unitsPerSubpackValue)
        {
            if (unitsPerSubpackValue < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(unitsPerSubpack),
                    unitsPerSubpack,
                    "Units per subpack must be at least 1.");
            }

            if (unitsPerPack % unitsPerSubpackValue != 0)
            {
                throw new ArgumentException(
                    $"Units per pack ({unitsPerPack}) must be a whole number of subpacks of {unitsPerSubpackValue}; " +
                    $"{unitsPerPack} % {unitsPerSubpackValue} = {unitsPerPack % unitsPerSubpackValue}.",
                    nameof(unitsPerSubpack));
            }
        }

        return new PackModel(trimmed, unitsPerPack, unitsPerSubpack);
    }

    /// <summary>
    /// For example, 30 units per pack with 10 per subpack gives 3; the result is null when there is
    /// no subpack level.
    /// </summary>
    public int? SubpacksPerPack => UnitsPerSubpack is { } subpack ? PackSize / subpack : null;

    /// <summary>
    /// With a pack of 30, a quantity of 60 gives true and 45 gives false.
    /// </summary>
    public bool IsWholePacks(long qtyBase) => qtyBase % PackSize == 0;

    public (long Packs, long Remainder) SplitPacks(long qtyBase)
    {
        // DivRem truncates toward zero: 75 with a pack of 30 gives (2, 15), and -75 gives (-2,
        // -15).
        var packs = Math.DivRem(qtyBase, PackSize, out var remainder);
        return (packs, remainder);
    }

    public (long Subpacks, long Remainder) SplitSubpacks(long qtyBase)
    {
        // Callers should check UnitsPerSubpack first, because a model without a subpack level
        // throws here instead of returning a pair.
        if (UnitsPerSubpack is not { } subpackSize)
        {
            throw new InvalidOperationException("This pack model has no subpack level; UnitsPerSubpack is null.");
        }

        var subpacks = Math.DivRem(qtyBase, subpackSize, out var remainder);
        return (subpacks, remainder);
    }

    private int PackSize
    {
        get
        {
            // default(PackModel) skips Create and leaves unitsPerPack at 0, so this check stops a
            // division by zero.
            if (unitsPerPack < 1)
            {
                throw new InvalidOperationException("PackModel must be created through PackModel.Create.");
            }

            return unitsPerPack;
        }
    }
}
