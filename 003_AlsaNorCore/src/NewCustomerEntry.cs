using System.Diagnostics.CodeAnalysis;

namespace AlsaNor.Core;

/// <summary>
/// Validation for the add-a-new-customer sheet: a full name plus an optional credit limit in whole dinars.
/// Pure — no UI types, no DB — so it is unit-testable headlessly: the page passes its raw text.
/// </summary>
public static class NewCustomerEntry
{
    /// <summary>
    /// Validate one raw submission of the add-a-customer sheet. The name is required; a credit limit may
    /// only be given for a customer who buys on credit, and only in whole dinars. On failure it returns
    /// the Arabic reason for the sheet's inline error area; on success the cap arrives as minor units or null.
    /// </summary>
    public static bool TryValidate(string? fullName, bool isCreditAllowed, string? creditLimitText,
        out long? creditLimitMinor, [NotNullWhen(false)] out string? errorAr)
    {
        // Both outs are reset up front so every early return leaves a defined state: no cap and no
        // error on success.
        creditLimitMinor = null;
        errorAr = null;

        if ((fullName ?? string.Empty).Trim().Length == 0)
        {
            errorAr = "اسم الزبون مطلوب.";
            return false;
        }

        // A blank limit means "no cap" and is accepted even for a cash-only customer, so the
        // credit check below only runs when a number was actually typed.
        var raw = (creditLimitText ?? string.Empty).Trim();
        if (raw.Length == 0) return true;

        if (!isCreditAllowed)
        {
            errorAr = "سقف الدَّين لا يُكتب لزبونٍ لا يشتري بالأجل.";
            return false;
        }

        // A value with fils or a fraction fails here rather than being rounded, so the stored cap
        // is always a whole number of dinars in minor units.
        if (!MoneyEntry.TryParseWholeDinars(raw, out var minor))
        {
            errorAr = "سقف الدَّين يُكتب بالدنانير الصحيحة فقط، بلا فلوس.";
            return false;
        }

        creditLimitMinor = minor;
        return true;
    }
}
