namespace AlsaNor.Core.Pricing;

/// <summary>
/// Validation of a price a person TYPED, before it becomes minor units.
///
/// <para>A line's unit price, an invoice or line discount, a tender amount,
/// the amount handed over and a debt payment are all typed by a person, and
/// each must be a whole number of displayed units.</para>
/// </summary>
public static class HandEnteredMoney
{
    /// <summary>
    /// Throws <see cref="FractionalMoneyInputException"/> when a typed
    /// amount is not a whole number of displayed units.
    ///
    /// <para>The check is on <c>amountMinor % step</c>, where the step is
    /// <c>LineRounding.DisplayStepMilli(currencyDecimals)</c>.</para>
    /// </summary>
    /// <param name="input">What the rejected amount was for.</param>
    /// <param name="amountMinor">The typed amount, already in minor units.</param>
    /// <param name="currencyDecimals">The currency's displayed decimals.</param>
    /// <exception cref="FractionalMoneyInputException">The amount is not a whole number of displayed units.</exception>
    public static void RequireWholeDisplayUnits(SaleMoneyInput input, long amountMinor, int currencyDecimals)
    {
        // With a step of 250 minor units, 1,250 passes and 1,100 is refused; the remainder is zero
        // for any exact multiple, including zero and negatives.
        var step = LineRounding.DisplayStepMilli(currencyDecimals);
        // In C# a negative amount gives a negative or zero remainder, so negatives pass when they
        // are exact multiples.
        if (amountMinor % step != 0)
        {
            throw new FractionalMoneyInputException(input, amountMinor, step, currencyDecimals);
        }
    }
}

/// <summary>
/// Raised by <see cref="HandEnteredMoney.RequireWholeDisplayUnits"/>: a
/// typed amount that is not a whole number of displayed units.
///
/// <para>Carries an English message and an Arabic one for the cashier.</para>
/// </summary>
public sealed class FractionalMoneyInputException : Exception
{
    /// <param name="input">What the rejected amount was for.</param>
    /// <param name="amountMinor">The amount that was typed, in minor units.</param>
    /// <param name="displayStepMilli">The step the amount is expected to be a multiple of, in minor units.</param>
    /// <param name="currencyDecimals">The currency's displayed decimals.</param>
    public FractionalMoneyInputException(SaleMoneyInput input, long amountMinor, long displayStepMilli, int currencyDecimals)
        : base(string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "Money amount \"{0}\" = {1}, which is not a multiple of {2} (currency decimals {3}), and the points will refuse it.",
            input,
            Money.FromMilli(amountMinor),
            Money.FromMilli(displayStepMilli),
            currencyDecimals))
    {
        // The raw values are kept so a caller can rebuild the Arabic message without parsing the
        // English one.
        Input = input;
        AmountMinor = amountMinor;
        DisplayStepMilli = displayStepMilli;
        CurrencyDecimals = currencyDecimals;
    }

    public SaleMoneyInput Input { get; }

    public long AmountMinor { get; }

    public long DisplayStepMilli { get; }

    public int CurrencyDecimals { get; }

    /// <summary>
    /// Amounts are formatted through Money.FromMilli with the invariant culture, so the digits are
    /// not localized for Arabic.
    /// </summary>
    public string ArabicMessage =>
        string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "المبلغ المُدخل في «{0}» هو {1} د.ع ولا يمكن قبوله: يجب أن يكون من مضاعفات {2} د.ع.",
            ArabicLabel(Input),
            Money.FromMilli(AmountMinor),
            Money.FromMilli(DisplayStepMilli));

    // The cashier's own words for what these amounts are, kept beside the
    // message that uses them.
    private static string ArabicLabel(SaleMoneyInput input) => input switch
    {
        SaleMoneyInput.InvoiceDiscount => "خصم الفاتورة",
        SaleMoneyInput.LineDiscount => "خصم السطر",
        SaleMoneyInput.TenderAmount => "مبلغ الدفع",
        SaleMoneyInput.AmountTendered => "المبلغ المستلم من الزبون",
        SaleMoneyInput.DebtPayment => "مبلغ التحصيل",
        _ => input.ToString(),
    };
}
