using System.Reflection;
using System.Windows.Data;
using System.Windows.Markup;
using AlsaNor.Core;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Pricing;

namespace AlsaNor.Desktop.Diagnostics;

/// <summary>
/// The single place that decides what an unhandled exception means for the till.
///
/// <para>The taxonomy is deliberately closed. Process-corrupting faults are always
/// <see cref="FailureScope.Fatal"/>. XAML parse failures, unavailable binding values and invalid casts
/// raised by PresentationFramework are <see cref="FailureScope.Presentation"/>.
/// <see cref="FailureScope.SaleDraftMutation"/> covers the typed faults thrown while mutating an
/// in-progress sale draft. Everything else classifies as <see cref="FailureScope.Fatal"/>.</para>
///
/// <para>The <see cref="ArgumentOutOfRangeException"/> and <see cref="OverflowException"/> entries are
/// deliberate: draft setters guard themselves with <see cref="ArgumentOutOfRangeException"/>, and money
/// math raises <see cref="OverflowException"/> for absurd quantities or rates.</para>
/// </summary>
public static class ExceptionClassifier
{
    /// <summary>
    /// A null exception throws.
    /// </summary>
    public static FailureScope Classify(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Classification looks through reflection wrappers, so a fault raised via a reflected call
        // is judged by its real cause.
        var inner = Unwrap(exception);

        // Checked first so a corrupting fault can never be downgraded by a later rule.
        if (inner is OutOfMemoryException or StackOverflowException or AccessViolationException)
        {
            return FailureScope.Fatal;
        }

        // An InvalidCastException counts as presentation only when its Source is
        // PresentationFramework; the same cast failure from other code falls through.
        if (inner is XamlParseException or ValueUnavailableException
            || (inner is InvalidCastException && inner.Source == "PresentationFramework"))
        {
            return FailureScope.Presentation;
        }

        // Order matters: these are tested only after the fatal and presentation checks, so an
        // overflow from PresentationFramework code would still reach this branch only if no
        // earlier rule matched.
        if (inner is PaymentMismatchException
            or CreditLimitExceededException
            or CashBelowSmallestNoteException
            or UnsupportedPaymentMethodException
            or FractionalMoneyInputException
            or ArgumentOutOfRangeException
            or OverflowException
            or StockShortageException)
        {
            return FailureScope.SaleDraftMutation;
        }

        // Anything unrecognised is fatal by default, keeping the taxonomy closed.
        return FailureScope.Fatal;
    }

    // Strips reflection wrappers; a missing InnerException ends the chain.
    private static Exception Unwrap(Exception exception) =>
        exception is TargetInvocationException { InnerException: { } inner}
            ? Unwrap(inner)
            : exception;
}
