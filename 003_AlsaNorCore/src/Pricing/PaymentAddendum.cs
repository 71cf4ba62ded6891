using System;
using System.Collections.Generic;
using System.Linq;

namespace AlsaNor.Core.Pricing;

/// <summary>
/// One <c>sale_payments</c> row, reduced to what the totals arithmetic needs. <paramref name="Method" /> is the
/// stored value - <see cref="SaleTotalsCalculator.CashMethod" />, <see cref="SaleTotalsCalculator.CreditMethod" /> or
/// <see cref="SaleTotalsCalculator.InsuranceMethod" /> - so the string shared across the schema lives in one place,
/// not in every caller.
/// </summary>
/// <param name="Method">One of the three <c>sale_payments.method</c> values.</param>
/// <param name="AmountMinor">
/// What the sale is credited. Strictly positive; <c>CK_sale_payments_amount</c> enforces it, so zero and negative
/// rows are writer bugs and are rejected rather than silently dropped.
/// </param>
/// <param name="AmountTenderedMinor">
/// What the client physically handed over. Only a cash tender carries one; every other method is tendered as-is, so
/// <c>CK_sale_payments_tender_charge</c> demands this be <c>0</c> for those rows.
/// </param>
/// <param name="ChangeMinor">Cash returned; <c>0</c> for every method other than cash.</param>
public sealed record TotalsPayment(string Method, long AmountMinor, long AmountTenderedMinor, long ChangeMinor);

/// <summary>
/// One line's contribution to the sale totals: what the line was grossed at and the discount taken on it. This
/// record is the shape <see cref="SaleTotalsCalculator" /> needs and nothing more, so the sum-of-lines identity is
/// testable in isolation.
/// </summary>
/// <param name="SaleLineId">Identifies the line for the deterministic tie-breaks in the distribution helpers.</param>
/// <param name="GrossAmountMinor">
/// <c>sale_lines.gross_amount</c> - quantity × unit price. <c>CK_sale_lines_quantity_price_nonnegative</c> guarantees
/// it is not negative on a persisted row, so the calculator treats a negative value as a caller bug.
/// </param>
/// <param name="LineDiscountMinor">
/// <c>sale_lines.line_discount_amount</c>, subtracted from the gross to give the line's net. Must not exceed the
/// gross - <c>CK_sale_lines_line_discount_within_gross</c> is the server's wall, and the calculator fails the same
/// way rather than letting a line vanish behind a negative net.
/// </param>
public sealed record TotalsLine(Guid SaleLineId, long GrossAmountMinor, long LineDiscountMinor);

/// <summary>
/// The header totals a <c>trade</c> sale persists, all in integer minor units:
///   <c>SubtotalMinor - LineDiscountsMinor - InvoiceDiscountMinor = TaxableBaseMinor</c>, and, when no cash is
///   tendered, <c>TaxableBaseMinor = TotalMinor</c>; with cash, <see cref="RoundingAdjustmentMinor" /> is what the
///   cash residual was rounded up by.
/// Every property mirrors a <c>sales</c> column of the same meaning; persistence maps them one to one.
/// </summary>
/// <param name="SubtotalMinor"><c>sales.subtotal_amount</c> - the sum of the lines' gross.</param>
/// <param name="LineDiscountsMinor"><c>sales.line_discount_total_amount</c> - the sum of the lines' own discounts.</param>
/// <param name="InvoiceDiscountMinor"><c>sales.invoice_discount_amount</c> - taken after the line discounts.</param>
/// <param name="TaxableBaseMinor"><c>sales.taxable_amount</c>.</param>
/// <param name="TaxMinor"><c>sales.tax_amount</c>.</param>
/// <param name="RoundingAdjustmentMinor">
/// <c>sales.rounding_adjustment_amount</c>: zero unless the sale is paid partly or wholly in cash, in which case it
/// lifts the cash part to the till's smallest note (<c>§6.11</c> decision 3).
/// </param>
/// <param name="TotalMinor"><c>sales.total_amount</c> - what the client actually pays.</param>
public sealed record SaleTotals(
	long SubtotalMinor,
	long LineDiscountsMinor,
	long InvoiceDiscountMinor,
	long TaxableBaseMinor,
	long TaxMinor,
	long RoundingAdjustmentMinor,
	long TotalMinor);

/// <summary>
/// Computes the financial totals of a <c>trade</c> sale (FUNCTIONAL_SPECIFICATION §6.11) from its lines, its optional
/// invoice discount and its payment breakdown, all in integer minor units so the identity the tests and the
/// persistence CHECKs rely on (<c>subtotal - line_discount_total - invoice_discount = taxable_amount</c>) holds by
/// construction rather than by remembering to round the right term.
/// </summary>
/// <remarks>
/// The invoice discount is taken off the subtotal after line discounts, never off a line: nothing here reaches into
/// a line to thin it out. <see cref="Compute" /> refuses an invoice discount that exceeds what the lines leave after
/// their own discounts, because <c>sales.subtotal_amount - sales.line_discount_total_amount -
/// sales.invoice_discount_amount</c> is a non-negative total or it is a caller bug, and
/// <c>CK_sales_invoice_discount_within_pretax_subtotal</c> would refuse the row anyway with a far less legible message.
/// </remarks>
public static class SaleTotalsCalculator
{
	/// <summary><c>sale_payments.method = 'Cash'</c> - the only method that may carry a cash rounding adjustment.</summary>
	public const string CashMethod = "Cash";

	/// <summary>
	/// <c>sale_payments.method = 'Credit'</c> - the method whose amount is not collected at the counter and is summed
	/// by <see cref="CreditPortion" /> (§6.15).
	/// </summary>
	public const string CreditMethod = "Credit";

	/// <summary>
	/// <c>sale_payments.method = 'Insurance'</c> - the value is carried by the schema so the CHECK and the enum stay
	/// in step, but it is **not coded**: every calculation here refuses a payment row with this value (§6.16). Naming
	/// the constant keeps the refusal below from being a bare string literal.
	/// </summary>
	public const string InsuranceMethod = "Insurance";

	/// <summary>
	/// Computes the totals of a sale from its lines, its optional invoice discount, its payment breakdown and the
	/// till's smallest cash note. Throws rather than clamping on any shape the schema would refuse - a negative line,
	/// a discount that outruns its subtotal, a tender list that is not coherent with itself: all are arithmetic
	/// defects, not input a screen legitimately produces.
	/// </summary>
	/// <param name="lines">The sale's lines. May be empty, but an empty list cannot carry a total above the discount it subtracts.</param>
	/// <param name="invoiceDiscountMinor">
	/// <c>sales.invoice_discount_amount</c>. Zero for the overwhelmingly common case of a sale with none. Must not be
	/// negative on its own - that is a discount UPLIFTING the total - and must not exceed what the lines leave after
	/// their own discounts.
	/// </param>
	/// <param name="payments">
	/// The tender breakdown. Every row must already satisfy the shape its method demands - <see cref="CashMethod" />
	/// balances; the rest are tendered as-is. Use <see cref="RequirePaymentsMatch" /> afterwards to confirm the rows
	/// add up to <see cref="SaleTotals.TotalMinor" />.
	/// </param>
	/// <param name="cashRoundingStepMinor">
	/// The smallest note the till pays out (<c>§6.11</c> decision 3), in integer minor units; must be positive.
	/// Left deliberately without a default: guessing a value here would silently move money between ledger lines.
	/// </param>
	public static SaleTotals Compute(
		IReadOnlyList<TotalsLine> lines,
		long invoiceDiscountMinor,
		IReadOnlyList<TotalsPayment> payments,
		long cashRoundingStepMinor)
	{
		ArgumentNullException.ThrowIfNull(lines);
		ArgumentNullException.ThrowIfNull(payments);
		ArgumentOutOfRangeException.ThrowIfNegative(invoiceDiscountMinor);
		ArgumentOutOfRangeException.ThrowIfLessThan(cashRoundingStepMinor, 1L);

		// Tender rows are checked before any line is summed, so a malformed payment list fails
		// even when the lines are also wrong.
		ValidateTenders(payments);

		var grossTotal = 0L;
		var lineDiscountsTotal = 0L;
		foreach (var line in lines)
		{
			ValidateLine(line);
			// Each running sum is checked, so an overflowing total throws OverflowException
			// instead of wrapping into a plausible wrong figure.
			grossTotal = checked(grossTotal + line.GrossAmountMinor);
			lineDiscountsTotal = checked(lineDiscountsTotal + line.LineDiscountMinor);
		}

		// All three terms are already non-negative here, so this can only be negative through one
		// of the two cases below. Zero is a valid base, for example on an empty line list with no
		// invoice discount.
		var taxableBase = checked(grossTotal - lineDiscountsTotal - invoiceDiscountMinor);
		switch (taxableBase)
		{
			// The order of the cases matters. This guarded case must come first, or the plain case
			// would blame the invoice discount for a line defect. ValidateLine already rejects a
			// per-line excess, so this case is not reached through the loop above.
			case < 0L when lineDiscountsTotal > grossTotal:
				// Names the lines rather than the invoice discount, so the caller looks at the field that is
				// actually out of range.
				throw new ArgumentOutOfRangeException(
					nameof(lines),
					lineDiscountsTotal,
					$"The lines' own discounts exceed their gross of {grossTotal}; sales.total_amount may not be negative.");
			// Example: gross 1000, line discounts 300 and invoice discount 800 give a base of
			// -100. This case then reports 700 as what was left.
			case < 0L:
				throw new ArgumentOutOfRangeException(
					nameof(invoiceDiscountMinor),
					invoiceDiscountMinor,
					$"The invoice discount exceeds the {grossTotal - lineDiscountsTotal} left after the lines' own discounts; " +
					"sales.total_amount may not be negative.");
		}

		// Only the presence of a cash row matters here, not its amount. The cash part is derived
		// below as what the non-cash tenders leave of the base.
		var hasCash = false;
		var nonCashTendered = 0L;
		foreach (var payment in payments)
		{
			if (string.Equals(payment.Method, CashMethod, StringComparison.Ordinal))
			{
				hasCash = true;
			}
			else
			{
				// Credit rows count as non-cash. They reduce the cash residual just as any other
				// non-cash method does.
				nonCashTendered = checked(nonCashTendered + payment.AmountMinor);
			}
		}

		// With no cash row the total is the base unchanged and the adjustment stays zero. Rounding
		// is never applied to a sale paid without cash.
		var total = taxableBase;
		var roundingAdjustment = 0L;
		if (hasCash)
		{
			var cashResidual = checked(taxableBase - nonCashTendered);
			// A zero residual is allowed. The non-cash rows cover the whole base, the adjustment
			// stays 0 and the total equals the base.
			if (cashResidual < 0L)
			{
				throw new ArgumentOutOfRangeException(
					nameof(payments),
					nonCashTendered,
					$"The non-cash tenders already exceed the {taxableBase} invoice, so there is no cash residual " +
					"to round. That is a wrong tender list, not a rounding case.");
			}

			var roundedResidual = CeilingToStep(cashResidual, cashRoundingStepMinor);
			// Only a positive residual that comes back as 0 is refused. A residual of 0 that
			// rounds to 0 passes through.
			if (cashResidual > 0L && roundedResidual == 0L)
			{
				// Thrown rather than settled silently - a cash residual that rounds to nothing is surfaced, never
				// reconciled away.
				throw new CashBelowSmallestNoteException(cashResidual, cashRoundingStepMinor);
			}

			// The adjustment is never negative when rounding goes upward. For example, if a
			// residual of 1034 is lifted to 1050, the adjustment is 16 and the total is 1050 plus
			// the non-cash tenders.
			roundingAdjustment = checked(roundedResidual - cashResidual);
			// The total is rebuilt from the rounded cash plus the non-cash amount.
			// RequirePaymentsMatch then expects the cash row to carry the rounded figure, not the
			// raw residual.
			total = checked(roundedResidual + nonCashTendered);
		}

		return new SaleTotals(
			SubtotalMinor: grossTotal,
			LineDiscountsMinor: lineDiscountsTotal,
			InvoiceDiscountMinor: invoiceDiscountMinor,
			TaxableBaseMinor: taxableBase,
			TaxMinor: 0L,
			RoundingAdjustmentMinor: roundingAdjustment,
			TotalMinor: total);
	}

	/// <summary>
	/// Spreads an invoice discount across the lines in proportion to each line's net (gross minus its own discount).
	/// Largest-remainder method on the unscaled remainder — the share each line forfeits by its floor is contested in
	/// descending remainder, ties broken by ascending <see cref="System.Guid" /> over its big-endian bytes so
	/// persistence and a byte-compare agree on which line gets the extra minor unit.
	/// </summary>
	/// <param name="lines">The sale's lines.</param>
	/// <param name="invoiceDiscountMinor">The sale's invoice discount, to be apportioned in integer minor units. Must not exceed the lines' total net.</param>
	/// <returns>One apportioned amount per input line, summing to <paramref name="invoiceDiscountMinor" />.</returns>
	public static IReadOnlyList<long> DistributeInvoiceDiscount(
		IReadOnlyList<TotalsLine> lines, long invoiceDiscountMinor)
	{
		ArgumentNullException.ThrowIfNull(lines);
		ArgumentOutOfRangeException.ThrowIfNegative(invoiceDiscountMinor);

		// A zero discount returns all-zero allocations before the net is summed, so the lines are
		// not validated on this path.
		if (invoiceDiscountMinor == 0L)
		{
			return new long[lines.Count];
		}

		var totalNet = TotalNet(lines);
		// A positive discount over a zero net is refused here, because any positive amount exceeds
		// 0. Split therefore never divides by zero from this path.
		return invoiceDiscountMinor > totalNet
			? throw new ArgumentOutOfRangeException(
				nameof(invoiceDiscountMinor),
				invoiceDiscountMinor,
				$"The invoice discount exceeds the lines' net of {totalNet}, so it cannot be distributed over them.")
			: Split(lines, totalNet, invoiceDiscountMinor);
	}

	/// <summary>
	/// Splits <paramref name="amountMinor" /> across the lines in proportion to their net (gross minus their own
	/// discount), a shared-amount primitive.
	/// </summary>
	/// <param name="lines">The lines the amount is split across, in their stored order.</param>
	/// <param name="amountMinor">The amount to split. Must not be negative — zero returns all-zero allocations.</param>
	/// <returns>One apportioned amount per input line, summing to <paramref name="amountMinor" />.</returns>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="amountMinor" /> is over zero while the lines' total net is not — there is nothing for it to be split over.</exception>
	public static IReadOnlyList<long> Apportion(IReadOnlyList<TotalsLine> lines, long amountMinor)
	{
		ArgumentNullException.ThrowIfNull(lines);
		ArgumentOutOfRangeException.ThrowIfNegative(amountMinor);

		// Here too, zero returns early without validating the lines. A caller cannot rely on this
		// call to check them.
		if (amountMinor == 0L)
		{
			return new long[lines.Count];
		}

		var totalNet = TotalNet(lines);
		// Split is only reached with a positive totalNet, which keeps the division in Split
		// defined.
		return totalNet <= 0L
			? throw new ArgumentOutOfRangeException(
				nameof(lines),
				totalNet,
				$"An amount of {amountMinor} cannot be apportioned over lines whose nets sum to {totalNet}.")
			: Split(lines, totalNet, amountMinor);
	}

	private static long TotalNet(IReadOnlyList<TotalsLine> lines)
	{
		var totalNet = 0L;
		for (var i = 0; i < lines.Count; i++)
		{
			// Every line is validated here, so Split sees only lines whose net is between 0 and
			// gross. The Max in LineNet never clamps a validated line.
			ValidateLine(lines[i]);
			totalNet = checked(totalNet + LineNet(lines[i]));
		}

		return totalNet;
	}

	private static IReadOnlyList<long> Split(
		IReadOnlyList<TotalsLine> lines, long totalNet, long amountMinor)
	{
		var allocations = new long[lines.Count];
		var remainders = new Int128[lines.Count];
		var allocated = 0L;
		for (var i = 0; i < lines.Count; i++)
		{
			// Int128 holds amount × net without overflow, since both fit in long. The floor share
			// then fits back into long because net ≤ totalNet, so the share ≤ amount.
			var numerator = (Int128)amountMinor * LineNet(lines[i]);
			var share = (long)(numerator / totalNet);
			allocations[i] = share;
			// The remainder is kept unscaled, in totalNet units, not as a fraction. Comparing
			// remainders across lines is exact because they all share the divisor totalNet.
			remainders[i] = numerator - (Int128)share * totalNet;
			allocated = checked(allocated + share);
		}

		// Example: an amount of 10 over three lines with net 1 each gives shares of 3, 3, 3 and
		// remainders of 1, 1, 1. The leftover of 1 goes to the line whose id sorts lowest by
		// big-endian bytes.
		var leftover = amountMinor - allocated;
		var order = Enumerable.Range(0, lines.Count).ToArray();
		// Lines are sorted by descending remainder, then by ascending id bytes. The same input
		// always picks the same lines for the extra units, whatever order the list arrives in.
		Array.Sort(order, (a, b) =>
		{
			var byRemainder = remainders[b].CompareTo(remainders[a]);
			return byRemainder is 0
				? CompareIds(lines[a].SaleLineId, lines[b].SaleLineId)
				: byRemainder;
		});

		if (leftover < 0 || leftover >= lines.Count)
		{
			// The floor loses less than one minor unit per line, so a leftover outside [0, lines.Count) means the
			// proportional product overflowed somewhere before it could be divided out. Throwing rather than carrying
			// on is the point: a wrong amount is surfaced, never reconciled away.
			throw new InvalidOperationException(
				$"Largest-remainder distribution produced a leftover of {leftover} over {lines.Count} lines, " +
				"which is arithmetically impossible; the proportional product must have overflowed.");
		}

		// Each of the first leftover lines in sorted order gains exactly one minor unit, so the
		// allocations sum back to the amount.
		for (var i = 0; i < leftover; i++)
		{
			allocations[order[i % order.Length]]++;
		}

		return allocations;
	}

	/// <summary>
	/// The tender breakdown's credit component - the part of a sale's payment that is **not** collected at the
	/// counter (§6.15). Callers that have nothing to add to a sale's balance (the no-credit case) get <c>0</c> back.
	/// </summary>
	/// <param name="payments">The sale's final tender breakdown. Every row must pass <see cref="ValidateTenders" />' per-method shape checks.</param>
	/// <returns>The sum of every <c>Credit</c> row's amount; <c>0</c> when the list has none.</returns>
	public static long CreditPortion(IReadOnlyList<TotalsPayment> payments)
	{
		ArgumentNullException.ThrowIfNull(payments);
		// The per-row shape checks run here too, so an Insurance row or a malformed cash row fails
		// this call even when it holds no credit.
		ValidateTenders(payments);

		var credit = 0L;
		foreach (var payment in payments)
		{
			if (string.Equals(payment.Method, CreditMethod, StringComparison.Ordinal))
			{
				credit = checked(credit + payment.AmountMinor);
			}
		}

		return credit;
	}

	/// <summary>
	/// Confirms a payment breakdown adds up to the sale's final total - the server's pre-persist wall, independent of
	/// <see cref="ValidateTenders" />' per-row shape checks: rows that each look right in isolation can still
	/// disagree with <see cref="SaleTotals.TotalMinor" /> as a whole.
	/// </summary>
	/// <param name="totals">The totals the sale finalizes with; <see cref="SaleTotals.TotalMinor" /> is the figure the tenders must add to.</param>
	/// <param name="payments">The sale's tender breakdown. Must pass every per-row shape check, or this throws for that instead.</param>
	public static void RequirePaymentsMatch(SaleTotals totals, IReadOnlyList<TotalsPayment> payments)
	{
		ArgumentNullException.ThrowIfNull(totals);
		ArgumentNullException.ThrowIfNull(payments);
		// Shape errors are reported before the sum check. A malformed list therefore throws its
		// own exception, not PaymentMismatchException.
		ValidateTenders(payments);

		var tendered = 0L;
		foreach (var payment in payments)
		{
			// Change is not subtracted here. For cash, AmountMinor is already tendered minus
			// change, so the sum is what the sale is credited.
			tendered = checked(tendered + payment.AmountMinor);
		}

		if (tendered != totals.TotalMinor)
		{
			throw new PaymentMismatchException(totals.TotalMinor, tendered);
		}
	}

	/// <summary>
	/// The credit-limit wall run before finalizing a sale with a credit tender: refuses when crediting
	/// <paramref name="creditAmountMinor" /> would take the client past <paramref name="creditLimitMinor" />
	/// (§6.15), and - a separate refusal - when crediting is not allowed for this client at all.
	/// A null limit means no limit.
	/// </summary>
	public static void RequireCreditWithinLimit(
		long currentBalanceMinor,
		long creditAmountMinor,
		long? creditLimitMinor,
		bool isCreditAllowed)
	{
		// This return comes before the allowed flag is read, so a client barred from credit still
		// passes when nothing is credited.
		if (creditAmountMinor == 0L)
		{
			// Nothing will be credited at all - no limit to check, and `is_credit_allowed` only ever gates a
			// non-zero Credit tender.
			return;
		}

		if (!isCreditAllowed)
		{
			throw new CreditLimitExceededException(
				CreditRefusalReason.CreditNotAllowed, currentBalanceMinor, creditAmountMinor, creditLimitMinor);
		}

		// The comparison is strict, so reaching the limit exactly is accepted. For example, a
		// balance of 800 plus 200 against a limit of 1000 passes, while plus 201 is refused. A
		// null limit skips this check entirely.
		if (creditLimitMinor is { } limit && checked(currentBalanceMinor + creditAmountMinor) > limit)
		{
			throw new CreditLimitExceededException(
				CreditRefusalReason.LimitExceeded, currentBalanceMinor, creditAmountMinor, limit);
		}
	}

	/// <summary>
	/// The clamp at zero only matters for lines that skipped ValidateLine. On validated lines, net
	/// lies between 0 and gross.
	/// </summary>
	private static long LineNet(TotalsLine line) => Math.Max(0L, checked(line.GrossAmountMinor - line.LineDiscountMinor));

	/// <summary>
	/// The three checks run in order, and the first failure decides which value is reported.
	/// </summary>
	private static void ValidateLine(TotalsLine line)
	{
		// The schema's `CK_sale_lines_quantity_price_nonnegative` already guarantees this on a persisted row; the
		// check here is for the arithmetic in isolation, where a caller that skipped it would compute a wrong total
		// silently.
		if (line.GrossAmountMinor < 0L)
		{
			throw new ArgumentOutOfRangeException(
				nameof(line),
				line.GrossAmountMinor,
				$"Line {line.SaleLineId} has a negative gross; sale_lines.gross_amount may not be negative.");
		}

		if (line.LineDiscountMinor < 0L)
		{
			throw new ArgumentOutOfRangeException(
				nameof(line),
				line.LineDiscountMinor,
				$"Line {line.SaleLineId} has a negative discount, which would inflate the invoice; " +
				"sale_lines.line_discount_amount may not be negative.");
		}

		if (line.LineDiscountMinor > line.GrossAmountMinor)
		{
			// `CK_sale_lines_line_discount_within_gross`'s wall, reproduced rather than left to the CHECK: a line
			// whose own discount outruns its own gross would otherwise reduce the sale's totals by more than the
			// line is worth, effectively taking the excess off the other lines.
			throw new ArgumentOutOfRangeException(
				nameof(line),
				line.LineDiscountMinor,
				$"Line {line.SaleLineId} carries a discount of {line.LineDiscountMinor} against a " +
				$"gross of {line.GrossAmountMinor}; the excess would be taken off OTHER lines, " +
				"which nobody approved.");
		}
	}

	private static void ValidateTenders(IReadOnlyList<TotalsPayment> payments)
	{
		foreach (var payment in payments)
		{
			// Method matching is ordinal and case-sensitive. Any other spelling, such as "cash",
			// is treated as a non-cash method and must carry zero tendered and change.
			if (string.Equals(payment.Method, InsuranceMethod, StringComparison.Ordinal))
			{
				// The schema carries the value so the enum and CHECKs stay in step, but no payment row may use it
				// yet (§6.16). Thrown here rather than trusting every future caller to spell that rule out.
				throw new UnsupportedPaymentMethodException(payment.Method);
			}

			// `CK_sale_payments_amount`'s own wall, reproduced rather than left to the CHECK: a zero or negative row
			// that reached here would compute a perfectly consistent total while the rows no longer say what the
			// client handed over.
			if (payment.AmountMinor <= 0L)
			{
				throw new ArgumentOutOfRangeException(
					nameof(payments),
					payment.AmountMinor,
					"A '" + payment.Method + "' tender must be strictly positive; sale_payments.amount " +
					"carries CHECK (amount > 0).");
			}

			if (payment.AmountTenderedMinor < 0L || payment.ChangeMinor < 0L)
			{
				throw new ArgumentOutOfRangeException(
					nameof(payments),
					payment.AmountTenderedMinor,
					"A '" + payment.Method + "' tender has a negative tendered or change amount.");
			}

			if (string.Equals(payment.Method, CashMethod, StringComparison.Ordinal))
			{
				// `CK_sale_payments_cash_balanced`: cash is the one method whose credited amount is not necessarily
				// what the client handed over - a high-denomination note comes back partly as change.
				if (checked(payment.AmountTenderedMinor - payment.ChangeMinor) != payment.AmountMinor)
				{
					throw new ArgumentException(
						$"A cash tender must satisfy amount_tendered - change_amount = amount, " +
						$"but {payment.AmountTenderedMinor} - {payment.ChangeMinor} is not {payment.AmountMinor}.",
						nameof(payments));
				}
			}
			else if (payment.AmountTenderedMinor != 0L || payment.ChangeMinor != 0L)
			{
				// `CK_sale_payments_tender_charge`: every non-cash method is tendered as-is, so both are zero.
				throw new ArgumentException(
					"A '" + payment.Method + "' tender carries no tendered or change amount; both are 0 for every " +
					"method but cash.",
					nameof(payments));
			}
		}
	}

	/// <summary>
	/// Ids are compared over their big-endian byte form, not Guid.CompareTo, so the tie-break
	/// agrees with a byte-wise ordering of the stored ids.
	/// </summary>
	private static int CompareIds(Guid left, Guid right) => Ids.GuidBigEndian.ToBytes(left)
		.AsSpan().SequenceCompareTo(Ids.GuidBigEndian.ToBytes(right));

	private static long CeilingToStep(long value, long stepMinor)
	{
		var money = Money.FromMilli(value);
		money = money.CeilingToStep(stepMinor);
		return money.Milli;
	}
}
