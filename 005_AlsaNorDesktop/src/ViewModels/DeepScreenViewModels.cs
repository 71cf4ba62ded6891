/*
 * Read-only row records that turn branch and transfer listings into display text and badge tones
 * for the branch screens. Each property is recomputed from the wrapped listing every time it is
 * read. Because these are records, equality compares the whole listing.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Data.Branches;
using AlsaNor.Data.Inventory;
using AlsaNor.Desktop.Controls;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

// -----------------------------------------------------------------------------
// Frozen row projections.
// -----------------------------------------------------------------------------

public sealed record BranchRow(BranchListing Listing)
{
    public Guid Id => Listing.Id;

    public string CodeAr => Listing.BranchCode;

    public string NameAr => Listing.NameAr;

    /// <summary>
    /// Appends a separator and a suffix when the branch is not active, so an approved but inactive
    /// branch shows both the state label and that marker.
    /// </summary>
    public string StateAr => BranchApprovalStates.LabelAr(Listing.ApprovalState)
        + (Listing.IsActive ? string.Empty : " · مخفي");

    /// <summary>
    /// The comparison is ordinal and case-sensitive. "Approved" with `IsActive` true gives `Ok`,
    /// "Approved" with `IsActive` false gives `Neutral`, and any other state string, including
    /// "approved", gives `Warn`.
    /// </summary>
    public BadgeTone StateTone
        => string.Equals(Listing.ApprovalState, "Approved", StringComparison.Ordinal)
            ? (Listing.IsActive ? BadgeTone.Ok : BadgeTone.Neutral)
            : BadgeTone.Warn;

    public string ActiveAr => Listing.IsThisDevice ? "◀ هذا الجهاز" : string.Empty;
}

public sealed record BranchTransferRow(BranchTransferListing Listing)
{
    public Guid Id => Listing.Id;

    public string NumberAr => Listing.TransferNumber;

    public string RouteAr => $"{Listing.FromBranchNameAr} ← {Listing.ToBranchNameAr}";

    public string StatusAr => Listing.StatusAr;

    /// <summary>
    /// The milli amount is wrapped with `Money.FromMilli` before formatting as whole dinars, with
    /// the currency suffix added.
    /// </summary>
    public string TotalAr => $"{MoneyText.FormatWholeDinars(Money.FromMilli(Listing.TotalCostMilli))} د.ع";

    public string LinesAr => Listing.LineCount.ToString(CultureInfo.InvariantCulture);
}
