using Microsoft.Data.Sqlite;
using AlsaNor.Core;
using AlsaNor.Core.Inventory;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// Thrown when a barcode the user is trying to save already belongs to
/// another product. <see cref="Barcode"/> and <see cref="OwnerNameAr"/>
/// are set when the conflicting barcode and its owner are known, and
/// left empty otherwise.
/// </summary>
public sealed class DuplicateBarcodeException : Exception
{
    /// <summary>
    /// Defaults to empty rather than null, so display code can read Barcode and OwnerNameAr from
    /// any constructor without null checks.
    /// </summary>
    public string Barcode { get; } = string.Empty;
    public string OwnerNameAr { get; } = string.Empty;

    public DuplicateBarcodeException() : base("That barcode already belongs to another item.") { }
    public DuplicateBarcodeException(string message) : base(message) { }
    public DuplicateBarcodeException(string message, Exception innerException) : base(message, innerException) { }
    /// <summary>
    /// Only this overload fills both properties; the message-only overloads leave them empty.
    /// </summary>
    public DuplicateBarcodeException(string barcode, string ownerNameAr)
        : base($"Barcode '{barcode}' is already registered to '{ownerNameAr}'.")
    {
        Barcode = barcode;
        OwnerNameAr = ownerNameAr;
    }
}
