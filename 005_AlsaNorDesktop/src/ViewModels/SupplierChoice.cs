using AlsaNor.Data.Purchasing;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One entry in the receiving page's supplier selector: the id the writer needs and the Arabic
/// name the cashier reads back. Two fields by design — the Arabic name is for the cashier, never
/// for a database query.
/// </summary>
public sealed record SupplierChoice(Guid SupplierId, string NameAr)
{
    /// <summary>
    /// Copies each active supplier row into a choice holding only the id and the Arabic name; an
    /// empty supplier list yields an empty selector list.
    /// </summary>
    internal static async Task<IReadOnlyList<SupplierChoice>> ReadActiveAsync(
        SupplierReader suppliers, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(suppliers);
        var listed = await suppliers.ListActiveAsync(cancellationToken).ConfigureAwait(false);
        // Sized to the row count, since exactly one choice is added per listed supplier.
        var choices = new List<SupplierChoice>(listed.Count);
        foreach (var row in listed) choices.Add(new SupplierChoice(row.SupplierId, row.NameAr));
        return choices;
    }
}
