namespace AlsaNor.Data.Sales;

/// <summary>
/// The tenant's pharmacy block and business timezone — the building and the day every invoice is filed
/// under, read fresh per print (ADR-025).
/// </summary>
public sealed record ReceiptBranding(
    string PharmacyNameArabic,
    string AddressArabic,
    string PhoneArabic,
    string TimeZoneId,
    string FooterThanksArabic,
    string FooterBrand);
