namespace AlsaNor.Data.Settings;

/// <summary>
/// What prints at the top of every invoice, credit note, and expense voucher. One row
/// holds all four — they have one owner on the screen («الهوية») and one audit entry.
/// </summary>
/// <remarks>
/// The shape matches the tenant-row columns exactly so that
/// <see cref="Sync.TenantProfileSync"/> can queue these four values onto the <c>tenant</c>
/// row: <c>pharmacy_name_ar</c>, <c>phone</c>, <c>address</c>, <c>receipt_footer_thanks</c>.
/// Every A4 document reads these values, so editing them on one page retargets all
/// documents; they are never hardcoded at the call site.
/// </remarks>
public sealed record PharmacyIdentity(
    string PharmacyNameAr,
    string Phone,
    string Address,
    string FooterThanks)
{
    /// <summary>
    /// The first complaint a Save would hit, or null when the required fields are all present.
    /// </summary>
    /// <remarks>
    /// Returns a specific Arabic reason saying WHICH field is blank, which a
    /// <c>NOT NULL constraint failed</c> does not. The screen shows it next to its Save
    /// button; <see cref="PharmacySettingsStore"/> throws it for a caller that skips the
    /// screen. Returns the message rather than a <c>(bool, string)</c> tuple so there is no
    /// success-bit that can drift out of step with the reason.
    /// </remarks>
    public string? ValidateAr()
    {
        // Checked in print order: name first, then phone, then address, so only the first blank
        // field is reported even when several are empty.
        if (string.IsNullOrWhiteSpace(PharmacyNameAr))
            return "اسم الصيدلية مطلوب — يُطبع في ترويسة كل فاتورة.";

        // Whitespace-only counts as blank, matching the Trim the store applies before writing.
        if (string.IsNullOrWhiteSpace(Phone))
            return "هاتف الصيدلية مطلوب — يُطبع في ترويسة كل فاتورة.";

        if (string.IsNullOrWhiteSpace(Address))
            return "عنوان الصيدلية مطلوب — يُطبع في ترويسة كل فاتورة.";

        // FooterThanks is never checked, so an empty thank-you line is a valid identity.
        return null;
    }
}
