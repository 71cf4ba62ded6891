using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sales;

/// <summary>
/// The tenant settings a sale depends on: the time zone for the business
/// date, the currency's decimals, the cash-rounding step and the day cutoff.
/// </summary>
public sealed record TenantSettings(
    string TimeZoneId,
    int CurrencyDecimals,
    long CashRoundingStepMinor,
    int DayCutoffMinutes);
