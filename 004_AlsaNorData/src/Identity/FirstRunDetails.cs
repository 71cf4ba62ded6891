namespace AlsaNor.Data.Identity;

/// <summary>
/// What the first-run screen collects: the three lines a tax invoice
/// is printed under, and the PIN that will open the app from now on.
/// </summary>
/// <param name="PharmacyNameAr">
/// <c>tenant.pharmacy_name_ar</c> — the header line of every printed
/// invoice.
/// </param>
/// <param name="Phone"><c>tenant.phone</c> — printed under the header.</param>
/// <param name="Address"><c>tenant.address</c> — printed under the header.</param>
/// <param name="Pin">The first owner's PIN.</param>
public sealed record FirstRunDetails(
    string PharmacyNameAr,
    string Phone,
    string Address,
    string Pin)
{
    /// <summary>
    /// Shortest PIN accepted.
    /// </summary>
    public const int MinPinLength = 4;

    /// <summary>
    /// Longest PIN accepted; with MinPinLength this is the 4–12 range PinShapeMessageAr quotes, so
    /// changing either means changing the message too.
    /// </summary>
    public const int MaxPinLength = 12;

    public const string PinShapeMessageAr =
        "الرقم السرّي: من ٤ إلى ١٢ خانة، أرقامًا إنجليزية فقط.";

    public const string PharmacyNameRequiredMessageAr =
        "اسم الصيدلية مطلوب — يُطبع في ترويسة كل فاتورة.";

    public const string PhoneRequiredMessageAr =
        "هاتف الصيدلية مطلوب — يُطبع في ترويسة كل فاتورة.";

    public const string AddressRequiredMessageAr =
        "عنوان الصيدلية مطلوب — يُطبع في ترويسة كل فاتورة.";

    /// <summary>
    /// The message for the first field to fail, in the order the operator
    /// meets the fields — or <c>null</c> when all four are acceptable.
    /// Arabic because the message lands on a screen the operator reads
    /// without changing the language.
    /// </summary>
    public string? ValidateAr()
    {
        // Whitespace-only counts as missing, since the provisioner trims these values and would
        // print a blank header line.
        if (string.IsNullOrWhiteSpace(PharmacyNameAr))
        {
            return PharmacyNameRequiredMessageAr;
        }

        if (string.IsNullOrWhiteSpace(Phone))
        {
            return PhoneRequiredMessageAr;
        }

        if (string.IsNullOrWhiteSpace(Address))
        {
            return AddressRequiredMessageAr;
        }

        // Length is checked before the digit loop, so "12" fails on length and "12a4" fails on
        // content; both get the same message. A null Pin throws here instead of being reported.
        if (Pin.Length < MinPinLength || Pin.Length > MaxPinLength)
        {
            return PinShapeMessageAr;
        }

        foreach (var character in Pin)
        {
            // ASCII, not IsDigit: the latter accepts Arabic-Indic digits,
            // and a PIN an operator can type on the Latin keyboard they
            // use for everything else is the property the sign-in depends
            // on being the obvious one.
            if (!char.IsAsciiDigit(character))
            {
                return PinShapeMessageAr;
            }
        }

        return null;
    }
}
